/*
 * Bundles the inputs for creating application settings: raw settings text and its format, the
 * registration context, networking parameters, and optional policy, certificate provider and
 * metadata. The constructor fills defaults: XML format, fresh NetworkSettings, SAML handling on,
 * service version V4, and null for the optional parts.
 */
using SAP.SecureStore;
using Windows.Foundation.Metadata;

namespace SAP.Logon.Core.Settings
{
    internal class ApplicationSettingsCreationSettings
    {
        public ApplicationSettingsCreationSettings(string rawSettings, RegistrationContext2 registrationContext)
        {
            RawSettings = rawSettings;
            // The context is stored by reference, so later changes to it are seen through this
            // object.
            RegistrationContext = registrationContext;
            NetworkingParameters = new NetworkSettings();
            ShouldHandleSamlRequests = true;
            Format = RawSettingsFormat.Xml;
            MetadataXml = null;
            UserdefinedPasswordPolicy = null;
            CertificateProvider = null;
            // V4 here differs from the V2 that BuildSmpRegistrationUrl uses when no version is
            // passed.
            RegistrationServiceVersion = ApiVersion.V4;
        }

        public string RawSettings { get; set; }

        public RawSettingsFormat Format { get; set; }

        public RegistrationContext2 RegistrationContext { get; set; }

        public NetworkSettings NetworkingParameters { get; set; }

        public DataVaultPasswordPolicy UserdefinedPasswordPolicy { get; set; }
        /// <summary>
        /// Unlike the other members this is a field, not a property, and it starts null.
        /// </summary>
        public LogonCore2.CertificateProviderHelper CertificateProvider;

        public bool ShouldHandleSamlRequests { get; set; }

        public string MetadataXml { get; set; }

        public ApiVersion RegistrationServiceVersion { get; set; }
    }
}
