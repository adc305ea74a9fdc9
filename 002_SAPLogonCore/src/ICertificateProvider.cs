#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace SAP.Logon.Core
{
    [global::Windows.Foundation.Metadata.Guid(2289297758u, 25628, 22168, 104, 98, 4, 104, 195, 100, 184, 119)]
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    public interface ICertificateProvider
    {
        global::Windows.Foundation.IAsyncOperation<global::SAP.Logon.Core.CertificateData> GetCertificateAsync();
        global::Windows.Foundation.IAsyncOperation<global::SAP.Logon.Core.CertificateData> GetStoredCertificateAsync();
        global::Windows.Foundation.IAsyncAction DeleteStoredCertificateAsync();
    }
}
#pragma warning restore 108
#pragma warning restore 114
