namespace SAP.Logon.Core.Settings
{
    /// <summary>
    /// Describes whether a property holds a single value or a collection.
    /// </summary>
    public enum CollectionKind
    {
        /// <summary>
        /// Not a collection.
        /// </summary>
        None,
        /// <summary>
        /// A collection.
        /// </summary>
        Collection
    }
}
