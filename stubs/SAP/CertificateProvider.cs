// Stand-in for the maker's certificate provider contract (SAP.CertificateProvider): an app hands in
// an implementation; the logon core initializes it, reads its certificate and deletes it.
using System.Threading.Tasks;
using Windows.Security.Cryptography.Certificates;

namespace SAP.CertificateProvider
{
    public interface ICertificateProvider
    {
        Task InitializeAsync();

        Certificate GetCertificate();

        Task DeleteStoredCertificateAsync();
    }
}
