/*
 * Names a server kind; the zero default is None.
 */
namespace SAP.Logon.Core
{
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    internal enum ServerType
    {
        None = 0,
        Iis = 1,
        Apache = 2,
    }
}
