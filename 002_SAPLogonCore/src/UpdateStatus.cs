/*
 * Reports an update's outcome; the zero default is Unknown.
 */
namespace SAP.Logon.Core
{
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    internal enum UpdateStatus
    {
        Unknown = 0,
        Unchanged = 1,
        Updated = 2,
    }
}
