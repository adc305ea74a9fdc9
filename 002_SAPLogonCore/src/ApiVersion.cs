/*
 * Enumerates API versions; the zero default is Default, and Latest is 5.
 */
namespace SAP.Logon.Core
{
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    public enum ApiVersion
    {
        Default = 0,
        V1 = 1,
        V2 = 2,
        V3 = 3,
        V4 = 4,
        Latest = 5,
    }
}
