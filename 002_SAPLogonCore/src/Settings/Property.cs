namespace SAP.Logon.Core.Settings
{
    /// <summary>
    /// Represents a readonly property.
    /// </summary>
    public interface IReadOnlyProperty : IMetaProperty
    {
        /// <summary>
        /// Gets property value.
        /// </summary>
        object Value { get; }

        /// <summary>
        /// Gets xml representation.
        /// </summary>
        /// <returns>XmlElement.</returns>
        object ToXml();
    }

    /// <summary>
    /// Represents a modifiable property.
    /// </summary>
    public interface IProperty : IMetaProperty, IReadOnlyProperty
    {
        /// <summary>
        /// Gets value indicating if the property value has been changed.
        /// </summary>
        bool IsDirty { get; }

        /// <summary>
        /// Gets or sets property value.
        /// </summary>
        new object Value { get; set; }
    }
}
