// Stand-in for the Windows Runtime's Windows.Security.Cryptography (.Core, .Certificates) and
// Windows.Security.Credentials: buffers and hashes over global::System.Security.Cryptography, certificates
// over X509Certificate2 with an in-process certificate store, and a password vault in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography
{
    /// <summary>
    /// Strings become byte buffers and are hashed through System.Security.Cryptography. Imported
    /// PFX certificates go into one static list that FindAllAsync filters by friendly name, and
    /// credentials live in one static list shared by every PasswordVault.
    /// </summary>
    public enum BinaryStringEncoding { Utf8, Utf16LE, Utf16BE }

    public static class CryptographicBuffer
    {
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding) =>
            (encoding == BinaryStringEncoding.Utf8 ? Encoding.UTF8 : encoding == BinaryStringEncoding.Utf16LE ? Encoding.Unicode : Encoding.BigEndianUnicode).GetBytes(value).AsBuffer();

        public static string EncodeToBase64String(IBuffer buffer) => Convert.ToBase64String(buffer.ToArray());

        public static string EncodeToHexString(IBuffer buffer) => Convert.ToHexString(buffer.ToArray()).ToLowerInvariant();
    }
}

namespace Windows.Security.Cryptography.Core
{
    public sealed class HashAlgorithmProvider
    {
        private readonly string name;

        private HashAlgorithmProvider(string name) { this.name = name; }

        public static HashAlgorithmProvider OpenAlgorithm(string algorithm) => new HashAlgorithmProvider(algorithm.ToUpperInvariant());

        /// <summary>
        /// Only MD5, SHA1 and SHA256 are known, and any other name throws here on hashing rather
        /// than when the provider is opened.
        /// </summary>
        public IBuffer HashData(IBuffer data)
        {
            byte[] bytes = data.ToArray();
            switch (name)
            {
                case "MD5": return global::System.Security.Cryptography.MD5.HashData(bytes).AsBuffer();
                case "SHA1": return global::System.Security.Cryptography.SHA1.HashData(bytes).AsBuffer();
                case "SHA256": return global::System.Security.Cryptography.SHA256.HashData(bytes).AsBuffer();
                default: throw new ArgumentException("Unknown hash algorithm " + name);
            }
        }
    }
}

namespace Windows.Security.Cryptography.Certificates
{
    public enum ExportOption { NotExportable, Exportable }

    public enum KeyProtectionLevel { NoConsent, ConsentOnly, ConsentWithPassword, ConsentWithFingerprint }

    public enum InstallOptions { None = 0, DeleteExpired = 1 }

    public sealed class Certificate
    {
        public Certificate(IBuffer certBlob) : this(X509CertificateLoader.LoadCertificate(certBlob.ToArray())) { }

        internal Certificate(X509Certificate2 certificate) { X509 = certificate; }

        internal X509Certificate2 X509 { get; }

        public string FriendlyName { get; internal set; }
    }

    public sealed class CertificateQuery
    {
        public string FriendlyName { get; set; }
    }

    public static class CertificateStores
    {
        internal static readonly List<Certificate> Store = new List<Certificate>();

        public static IAsyncOperation<IReadOnlyList<Certificate>> FindAllAsync(CertificateQuery query)
        {
            lock (Store)
            {
                IReadOnlyList<Certificate> found = Store.Where(c => query.FriendlyName == null || c.FriendlyName == query.FriendlyName).ToList();
                return Task.FromResult(found).AsAsyncOperation();
            }
        }
    }

    public static class CertificateEnrollmentManager
    {
        public static IAsyncAction ImportPfxDataAsync(string pfxData, string password, ExportOption exportable, KeyProtectionLevel keyProtectionLevel, InstallOptions installOption, string friendlyName)
        {
            var certificate = new Certificate(X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(pfxData), password)) { FriendlyName = friendlyName };
            lock (CertificateStores.Store)
            {
                if ((installOption & InstallOptions.DeleteExpired) != 0)
                {
                    CertificateStores.Store.RemoveAll(c => c.X509.NotAfter < DateTime.Now);
                }
                CertificateStores.Store.Add(certificate);
            }
            return Task.CompletedTask.AsAsyncAction();
        }
    }
}

namespace Windows.Security.Credentials
{
    public sealed class PasswordCredential
    {
        public PasswordCredential(string resource, string userName, string password)
        {
            Resource = resource;
            UserName = userName;
            Password = password;
        }

        public string Resource { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public sealed class PasswordVault
    {
        private static readonly List<PasswordCredential> Credentials = new List<PasswordCredential>();

        /// <summary>
        /// Each Add appends, so the same resource and user name can be held twice, whereas the
        /// Windows Runtime vault replaces the existing entry.
        /// </summary>
        public void Add(PasswordCredential credential)
        {
            lock (Credentials) { Credentials.Add(credential); }
        }

        public IReadOnlyList<PasswordCredential> RetrieveAll()
        {
            lock (Credentials) { return Credentials.ToList(); }
        }

        public void Remove(PasswordCredential credential)
        {
            lock (Credentials) { Credentials.Remove(credential); }
        }
    }
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        private const string ProductFile = "/sys/devices/virtual/dmi/id/product_name";

        public string SystemSku => global::System.IO.File.Exists(ProductFile) ? global::System.IO.File.ReadAllText(ProductFile).Trim() : string.Empty;
    }
}
