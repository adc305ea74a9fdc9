/*
 * Internal twin of CollectionKind, with the same names and numeric values.
 */
namespace SAP.Logon.Core.Settings
{
    internal enum SettingsCollectionMode
    {
        None,
        Collection
    }
}
