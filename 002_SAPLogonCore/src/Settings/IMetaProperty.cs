namespace SAP.Logon.Core.Settings
{
    /// <summary>
    /// Represents a property (metadata) definition defined by the application. Property type should be one
    /// of the supported primitive types specified by the <seealso cref="PropertyType"/>.
    /// </summary>
    public interface IMetaProperty
    {
        /// <summary>
        /// Gets property name as per the defintion.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets value indicating if the property value can be null.
        /// </summary>
        bool IsNullable { get; }

        /// <summary>
        /// Gets value indicing if the property is read-only; can be overridden by undrelying flag in extendibility metadata.
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// Gets property type name.
        /// </summary>
        string TypeName { get; }

        /// <summary>
        /// Gets property type.
        /// </summary>
        PropertyType Type { get; }

        /// <summary>
        /// Gets value indicating if the property holds a collection.
        /// </summary>
        CollectionKind CollectionKind { get; }

        /// <summary>
        /// Checks if the specified property value is correct and valid.
        /// </summary>
        /// <param name="propertyValue">Property value.</param>
        /// <returns>True if property value is correct, false otherwise.</returns>
        bool Validate(object propertyValue);
    }
}
