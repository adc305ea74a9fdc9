/*
 * Holds the server-side settings of one application connection as a read-only dictionary of typed
 * Property objects, parsed from an OData metadata document and an entity payload in Atom XML or
 * JSON. Every factory here ends in ParseApplicationSettingsAsync, which gets the metadata, builds
 * the Metadata model, parses the payload, then derives feature vector policies, the endpoint URL
 * and the password policy. RestoreApplicationSettingsAsync rebuilds an instance from DataVault
 * entries, or builds fresh settings when those entries are incomplete. Download and update calls
 * share one HTTP client factory, reparse the server's entity and write it back through Vault,
 * which must be assigned first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SAP.Logon.Core.Settings.LinqToXmlExtensions;

using Windows.Foundation;
using SAP.Net.Http;
using SAP.SecureStore;
using DataVault = SAP.SecureStore.DataVault;
using DataVaultPasswordPolicy = SAP.SecureStore.DataVaultPasswordPolicy;
using HttpClient = SAP.Net.Http.HttpClient;
using HttpMethod = Windows.Web.Http.HttpMethod;
using HttpRequestMessage = Windows.Web.Http.HttpRequestMessage;
using HttpResponseMessage = Windows.Web.Http.HttpResponseMessage;
using HttpStringContent = Windows.Web.Http.HttpStringContent;
using IBuffer = Windows.Storage.Streams.IBuffer;
using Windows.Web.Http.Headers;
using Windows.Web.Http.Filters;

namespace SAP.Logon.Core.Settings
{
    /// <summary>
    ///     Class for managing application settings of a mobile business application.
    /// </summary>
    public sealed partial class ApplicationSettings2 : IReadOnlyDictionary<string, IReadOnlyProperty>, IApplicationSettingsClass
    {
        /// <summary>
        /// Name of the entity set whose entity type describes the settings payload.
        /// </summary>
        private const string SettingsEntitySetName = "Connections";

        /// <summary>
        /// Vault key for the raw metadata document. StoreAsync writes it, and
        /// RestoreApplicationSettingsAsync restores from the vault only when this key, KeySettings
        /// and KeySettingsFormat are all present; otherwise it takes the migration path.
        /// </summary>
        private const string KeyMetadata = "{70D8918F-56C4-41F3-B92E-1955E659F041}";

        /// <summary>
        /// Vault key for the raw settings payload exactly as downloaded, so a restore can reparse
        /// it against the stored metadata without a network call.
        /// </summary>
        private const string KeySettings = "{2B1C2A92-4394-40E0-9C89-18DAA5126C18}";

        /// <summary>
        /// Vault key for the payload format, stored as the four bytes BitConverter produces for the
        /// enum's int value and read back with BitConverter.ToInt32.
        /// </summary>
        private const string KeySettingsFormat = "{DF24DE21-01ED-460F-A87B-FB3051DB824F}";

        /// <summary>
        /// Vault key for a password policy serialized with DataContractSerializer; StoreAsync
        /// writes it only while the policy is not enabled, and a restore passes it in as the
        /// user-defined policy when the key exists.
        /// </summary>
        private const string KeyCustomPasswordPolicy = "{E28F7EB5-0272-4C56-9478-09225E01AEE0}";

        /// <summary>
        /// Vault key for the cookie string; a restore reads it back only when the cookie URL key is
        /// also present.
        /// </summary>
        private const string KeyCookieString = "{3B094CBD-D6D3-4B0C-B56D-6232C2061D27}";

        /// <summary>
        /// Vault key for the cookie URL's absolute URI; it is paired with the cookie string, and
        /// both must exist for either to be restored.
        /// </summary>
        private const string KeyCookieUrl = "{D91D9B9F-CE25-4EFF-ACB7-6B2DEEA0F810}";

        /// <summary>
        /// Vault key for the registration service version as text; if reading it throws, a restore
        /// falls back to ApiVersion.V1.
        /// </summary>
        private const string KeyRegistrationServiceVersion = "{9DC5FBBF-FA2D-43FF-99F4-ED7BD76D9CCA}";

        /// <summary>
        /// Name of the JSON member that wraps the entity properties in a settings payload;
        /// ParseJsonEntityPayload reads a member with this same name.
        /// </summary>
        private const string JsonRootElementName = "d";

        /// <summary>
        /// Settings key for the application endpoint; SetApplicationEndpointUrl may overwrite its
        /// server value, and ApplicationEndpointUrl turns the stored string into a Uri.
        /// </summary>
        internal const string ProxyApplicationEndpoint = "ProxyApplicationEndpoint";

        /// <summary>
        /// Boolean setting that decides whether RefreshPasswordPolicy copies the server's password
        /// policy values; when it is false the existing policy object is left as it is.
        /// </summary>
        internal const string PasswordPolicyEnabled = "PasswordPolicyEnabled";

        /// <summary>
        /// Boolean setting copied into IsDefaultPasswordAllowed of the policy object.
        /// </summary>
        internal const string PasswordPolicyDefaultPasswordAllowed = "PasswordPolicyDefaultPasswordAllowed";

        /// <summary>
        /// Integer setting read as int and cast to uint for MinLength, so in an unchecked context a
        /// negative server value wraps, for example -1 becomes 4294967295.
        /// </summary>
        internal const string PasswordPolicyMinLength = "PasswordPolicyMinLength";

        /// <summary>
        /// Boolean setting copied into HasDigits.
        /// </summary>
        internal const string PasswordPolicyDigitRequired = "PasswordPolicyDigitRequired";

        /// <summary>
        /// Boolean setting copied into HasUppercaseLetter.
        /// </summary>
        internal const string PasswordPolicyUpperRequired = "PasswordPolicyUpperRequired";

        /// <summary>
        /// Boolean setting copied into HasLowercaseLetters.
        /// </summary>
        internal const string PasswordPolicyLowerRequired = "PasswordPolicyLowerRequired";

        /// <summary>
        /// Boolean setting copied into HasSpecialLetters.
        /// </summary>
        internal const string PasswordPolicySpecialRequired = "PasswordPolicySpecialRequired";

        /// <summary>
        /// Integer setting cast through int to uint for ExpirationDays, with the same wrapping of
        /// negative values as the other integer policy keys.
        /// </summary>
        internal const string PasswordPolicyExpiresInNDays = "PasswordPolicyExpiresInNDays";

        /// <summary>
        /// Integer setting cast through int to uint for MinUniqueChars.
        /// </summary>
        internal const string PasswordPolicyMinUniqueChars = "PasswordPolicyMinUniqueChars";

        /// <summary>
        /// Integer setting cast through int to uint for LockTimeout, copied without any unit
        /// conversion.
        /// </summary>
        internal const string PasswordPolicyLockTimeout = "PasswordPolicyLockTimeout";

        /// <summary>
        /// Integer setting cast through int to uint for RetryLimit.
        /// </summary>
        internal const string PasswordPolicyRetryLimit = "PasswordPolicyRetryLimit";

        /// <summary>
        /// Settings key text for the maximum connection wait time used for client usage;
        /// KeyMaxConnectionWaitTimeForClientUsage returns the same text.
        /// </summary>
        internal const string Usage3GUploadTimeKey = "MaxConnectionWaitTimeForClientUsage";

        /// <summary>
        /// Settings key for collecting client usage reports, also exposed as
        /// KeyCollectClientUsageReports.
        /// </summary>
        internal const string CollectClientUsageReports = "CollectClientUsageReports";

        /// <summary>
        /// Settings key also exposed as KeyEnableAppSpecificClientUsageKeys.
        /// </summary>
        internal const string EnableAppSpecificClientUsageKeys = "EnableAppSpecificClientUsageKeys";

        /// <summary>
        /// Fixed metadata document used by CreateApplicationSettingsForDirectGatewayAsync, so that
        /// path needs no metadata download. It declares one entity type, applications.Connection,
        /// with two read-only, non-nullable properties, ProxyApplicationEndpoint and IsDGW, plus
        /// the Connections entity set; its DataServiceVersion 2.0 makes Metadata read the newer EDM
        /// namespace, and with no ComplexType element Metadata.ComplexTypes ends up null.
        /// </summary>
        internal const string MetadataXmlForGateway = "<?xml version=\"1.0\" encoding=\"utf-8\"?><edmx:Edmx Version=\"1.0\" xmlns:edmx=\"http://schemas.microsoft.com/ado/2007/06/edmx\" xmlns:sup=\"http://schemas.vendor.example/mobile/odata\">  <edmx:DataServices m:DataServiceVersion=\"2.0\" xmlns:m=\"http://schemas.microsoft.com/ado/2007/08/dataservices/metadata\">    <Schema Namespace=\"applications\" xmlns=\"http://schemas.microsoft.com/ado/2008/09/edm\">      <EntityType Name=\"Connection\">        <Property Name=\"ProxyApplicationEndpoint\" Type=\"Edm.String\" Nullable=\"false\" sup:ReadOnly=\"true\" />        <Property Name=\"IsDGW\" Type=\"Edm.Boolean\" Nullable=\"false\" sup:ReadOnly=\"true\" />      </EntityType>      <EntityContainer Name=\"Container\" m:IsDefaultEntityContainer=\"true\">        <EntitySet Name=\"Connections\" EntityType=\"applications.Connection\"></EntitySet>      </EntityContainer>    </Schema>  </edmx:DataServices></edmx:Edmx>";

        /// <summary>
        ///     Parses the application settings asynchronous.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <returns>A Task&lt;ApplicationSettings2&gt;.</returns>
        /// <exception cref="ArgumentException">
        ///     rawSettings;Application settings cannot be null
        /// </exception>
        internal static async Task<ApplicationSettings2> ParseApplicationSettingsAsync(
            ApplicationSettingsCreationSettings settings)
        {
            // Unpacks the creation settings into locals; RegistrationServiceVersion is read
            // straight from settings when the instance is built below.
            var rawSettings = settings.RawSettings;
            var context = settings.RegistrationContext;
            var format = settings.Format;
            var networkingParameters = settings.NetworkingParameters;
            var shouldHandleSamlRequests = settings.ShouldHandleSamlRequests;
            var certificateProvider = settings.CertificateProvider;
            var rawMetadata = settings.MetadataXml;
            var userdefinedPasswordPolicy = settings.UserdefinedPasswordPolicy;

            // A null payload is rejected before any network work; an empty string is not checked
            // here and fails later in XDocument.Parse or in the JSON parser.
            if (rawSettings == null)
            {
                throw new ArgumentException("rawSettings", "Application settings cannot be null");
            }

            // The registration context is required because the metadata download, the endpoint URI
            // and later uploads are all built from it.
            if (context == null)
            {
                throw new ArgumentException("RegistrationContext", "Registration context cannot be null, used for upload");
            }

            // The instance is created before the metadata exists because DownloadMetadataAsync is
            // an instance method that reads RegistrationContext, NetworkingParameters,
            // ShouldHandleSamlRequests, SettingsFormat, the certificate provider and the service
            // version from it.
            var applicationSettings = new ApplicationSettings2
                                      {
                                          RawSettings = rawSettings,
                                          SettingsFormat = format,
                                          RegistrationContext = context,
                                          NetworkingParameters = networkingParameters,
                                          ShouldHandleSamlRequests = shouldHandleSamlRequests,
                                          certificateProvider = certificateProvider,
                                          registrationServiceVersion =
                                              settings.RegistrationServiceVersion
                                      };
            // Metadata is downloaded only when the caller supplies none; the restore and
            // direct-gateway paths pass it in, so they make no request here.
            if (rawMetadata == null)
            {
                rawMetadata = await applicationSettings.DownloadMetadataAsync();
            }

            // A user-defined policy replaces the default policy object; RefreshPasswordPolicy
            // later writes into this same object, so server values overwrite its fields whenever
            // the server enables the password policy.
            if (userdefinedPasswordPolicy != null)
            {
                applicationSettings.passwordPolicy = userdefinedPasswordPolicy;
            }

            // Building the Metadata model throws ApplicationSettingsException for a structurally
            // invalid document, and XDocument.Parse inside it throws XmlException for text that is
            // not XML, before any payload parsing starts.
            applicationSettings.SettingsMetadata = new Metadata(rawMetadata);
            // Kept as text so StoreAsync can persist exactly the document that was parsed.
            applicationSettings.RawMetadata = rawMetadata;

            // The indexer throws KeyNotFoundException when the metadata has no Connections entity
            // set; its entity type drives both payload parsers.
            EntityType connectionsEntityType = applicationSettings.SettingsMetadata.EntitySets[SettingsEntitySetName].Type;

            // Only RawSettingsFormat.Xml selects the Atom parser; any other format value is
            // treated as JSON.
            Entry parsedObject = format == RawSettingsFormat.Xml
                                     ? PayloadParser.ParseXmlEntityPayload(
                                         rawSettings, connectionsEntityType, applicationSettings.SettingsMetadata)
                                     : PayloadParser.ParseJsonEntityPayload(
                                         rawSettings, connectionsEntityType,
                                         applicationSettings.SettingsMetadata);

            // Copies the parsed Entry into a mutable dictionary; the Property objects themselves
            // are shared by reference, so SetApplicationEndpointUrl can override one in place.
            applicationSettings.settings = parsedObject.ToDictionary(e => e.Key, e => e.Value);

            // Feature vector policies come either from the Entry's inline entries or from the
            // settings dictionary, so they are derived only after settings is assigned.
            SetFeatureVectorPolicy(applicationSettings, parsedObject.InlineEntries);
            // Must run after settings is filled because it replaces the endpoint value stored
            // there.
            applicationSettings.SetApplicationEndpointUrl();
            // Runs last; it reads the password policy keys from settings or, for settings with the
            // IsDGW key, from Vault, which is still null at this point on the restore and
            // migration paths.
            applicationSettings.RefreshPasswordPolicy();
            return applicationSettings;
        }

        /// <summary>
        ///     Sets the endpoint url.
        /// </summary>
        private void SetApplicationEndpointUrl()
        {
            // Settings without the IsDGW key have their endpoint replaced by a URI computed from
            // the registration context with the second argument false; settings with the key keep
            // the value in their payload, which the direct-gateway builder computes with true.
            // When the endpoint key is missing nothing changes.
            if (this.settings.ContainsKey("IsDGW") == false)
            {
                // The cast relies on the parsers storing Property instances; OverrideValue skips
                // the read-only check, validation and dirty flag, so the replaced endpoint is not
                // picked up as a change by InternalUpdateSettingsAsync.
                if (this.settings.ContainsKey(KeyProxyApplicationEndpoint))
                {
                    ((Property)this[KeyProxyApplicationEndpoint]).OverrideValue(
                        Utilities.CreateApplicationEndpointUri(this.RegistrationContext, false).AbsoluteUri);
                }
            }
        }

        /// <summary>
        ///     Sets the feature vector policy.
        /// </summary>
        /// <param name="applicationSettings"> The application settings.</param>
        /// <param name="inlineEntries"> The inline entries.</param>
        private static void SetFeatureVectorPolicy(
            ApplicationSettings2 applicationSettings, Dictionary<string, object> inlineEntries)
        {
            // Checks for a complex type keyed exactly FeatureVectorPolicy; ComplexTypes is null
            // when the metadata declares no complex types, hence the null test first.
            var metadataHasFeatureVectorPolicyAsComplexType =
                applicationSettings.SettingsMetadata.ComplexTypes != null &&
                applicationSettings.SettingsMetadata.ComplexTypes.ContainsKey("FeatureVectorPolicy");

            if (applicationSettings == null)
            {
                throw new ArgumentNullException("applicationSettings", "applicationSettings cannot be null.");
            }

            // The settings dictionary is the source for the complex-property form of the policies.
            var settings = applicationSettings.settings;
            IEnumerable<object> featureVectorPoliciesAsRaw = null;

            // The service version chooses where the policies are read from.
            var serviceVersion = applicationSettings.registrationServiceVersion;

            // Inline entries are only considered when a dictionary was supplied; both parsers
            // create one, empty when nothing was inlined.
            if (inlineEntries != null)
            {
                // Because && binds tighter than ||, this is V2, V3 or V4 unconditionally, or
                // Latest only when the metadata lacks the FeatureVectorPolicy complex type. For
                // example, Latest with that complex type skips this branch and goes to the
                // complex-property read below.
                if (serviceVersion == ApiVersion.V2 || serviceVersion == ApiVersion.V3 ||
                    serviceVersion == ApiVersion.V4 ||
                    serviceVersion == ApiVersion.Latest &&
                    !metadataHasFeatureVectorPolicyAsComplexType)
                {
                    // Returns null when there is no FeatureVectorPolicy inline entry, which lets
                    // the fallback below run.
                    featureVectorPoliciesAsRaw = ReadFeatureVectorPoliciesAsInline(inlineEntries);
                }
            }

            // Fallback for V1, or for Latest when the complex type exists; for V2 to V4 without an
            // inline entry it does not apply, so no policies are derived.
            if (featureVectorPoliciesAsRaw == null)
            {
                if (serviceVersion == ApiVersion.V1 ||
                    serviceVersion == ApiVersion.Latest &&
                    metadataHasFeatureVectorPolicyAsComplexType)
                {
                    featureVectorPoliciesAsRaw = ReadFeatureVectorPoliciesAsComplex(settings);
                }
            }

            // When neither source yields a sequence, featureVectorPolicies keeps its previous
            // value: null for a new instance, or the earlier dictionary when settings are
            // downloaded again.
            if (featureVectorPoliciesAsRaw != null)
            {
                // The lazy Select is forced by ToDictionary, so an invalid policy throws here,
                // during parsing, rather than on first access to FeatureVectorPolicies.
                applicationSettings.featureVectorPolicies = featureVectorPoliciesAsRaw.Select(
                    el =>
                        {
                            // Each raw item must be a property dictionary; inline entries and
                            // parsed complex values are both Dictionary<string, IProperty>, and
                            // anything else throws InvalidEntityPayload.
                            var complexProperties = el as Dictionary<string, IProperty>;
                            if (!(el is Dictionary<string, IProperty>))
                            {
                                throw new ApplicationSettingsException(
                                    SettingsErrorKind.InvalidEntityPayload, "FeatureVectorPolicy is invalid.");
                            }

                            IProperty name = null;
                            IProperty description = null;
                            IProperty idAsProperty = null;
                            IProperty jsModule = null;
                            IProperty displayName = null;
                            IProperty version = null;
                            IProperty whiteList = null;
                            IProperty pluginName = null;

                            // TryGetValue leaves a local null when its member is missing; each
                            // optional field later becomes null when absent or not a string.
                            complexProperties.TryGetValue("Name", out name);
                            complexProperties.TryGetValue("Description", out description);
                            complexProperties.TryGetValue("Id", out idAsProperty);
                            complexProperties.TryGetValue("JSModule", out jsModule);
                            complexProperties.TryGetValue("DisplayName", out displayName);
                            complexProperties.TryGetValue("Version", out version);
                            complexProperties.TryGetValue("Whitelist", out whiteList);
                            complexProperties.TryGetValue("PluginName", out pluginName);

                            // Id is the only mandatory member because it becomes the dictionary
                            // key.
                            if (idAsProperty == null)
                            {
                                throw new ApplicationSettingsException(
                                    SettingsErrorKind.InvalidEntityPayload, "FeatureVectorPolicy does not have the mandatory property Id.");
                            }

                            // Values that are not strings become null through the as-casts rather
                            // than throwing. The resulting dictionary is keyed by each policy's Id
                            // property, so two entries with equal Ids make ToDictionary throw
                            // ArgumentException.
                            return new FeatureVectorPolicy2(idAsProperty.Value as string)
                                   {
                                       Name = name != null ? name.Value as string : null,
                                       Description = description != null ? description.Value as string : null,
                                       JsModule = jsModule != null ? jsModule.Value as string : null,
                                       DisplayName = displayName != null ? displayName.Value as string : null,
                                       Version = version != null ? version.Value as string : null,
                                       WhiteList = whiteList != null ? whiteList.Value as string : null,
                                       PluginName = pluginName != null ? pluginName.Value as string : null,
                                   };
                        }).ToDictionary(e => e.Id, e => e);
            }
        }

        /// <summary>
        ///     Reads the feature vector policies.
        /// </summary>
        /// <param name="inlineEntries"> The inline entries.</param>
        /// <returns> The raw feature vector policies.</returns>
        private static IEnumerable<object> ReadFeatureVectorPoliciesAsInline(Dictionary<string, object> inlineEntries)
        {
            // TryGetValue sets the local to null when the key is missing.
            object featureVectorPoliciesAsObject = null;
            inlineEntries.TryGetValue("FeatureVectorPolicy", out featureVectorPoliciesAsObject);
            // The as-cast yields null for a missing or differently typed entry; the lists of
            // property dictionaries built by both parsers pass through IEnumerable covariance.
            return featureVectorPoliciesAsObject as IEnumerable<IReadOnlyDictionary<string, IProperty>>;
        }

        /// <summary>
        ///     Reads the feature vector policies.
        /// </summary>
        /// <param name="settings"> The settings.</param>
        /// <returns> The raw feature vector policies.</returns>
        private static IEnumerable<object> ReadFeatureVectorPoliciesAsComplex(IDictionary<string, IProperty> settings)
        {
            // Reads the FeatureVectorPolicy setting itself, for payloads where the policies arrive
            // as a complex-typed property rather than as inline entries.
            IProperty featureVectorPolicyAsProperty = null;
            settings.TryGetValue("FeatureVectorPolicy", out featureVectorPolicyAsProperty);
            // A collection property holds a List, which is an IEnumerable<object>; a single
            // complex value is a Dictionary, whose KeyValuePair items are value types, so the cast
            // yields null and no policies are derived.
            return (featureVectorPolicyAsProperty != null ? featureVectorPolicyAsProperty.Value : null) as
                   IEnumerable<object>;
        }

        /// <summary>
        ///     Creates the application settings for direct gateway asynchronous.
        /// </summary>
        /// <param name="registrationContext">The registration context.</param>
        /// <param name="networkingParameters">The networking parameters.</param>
        /// <param name="shouldHandleSamlRequests">Indicates the SAML authentication should be handled or not</param>
        /// <returns>A Task&lt;ApplicationSettings2&gt;.</returns>
        internal static Task<ApplicationSettings2> CreateApplicationSettingsForDirectGatewayAsync(
            RegistrationContext2 registrationContext, NetworkSettings networkingParameters, bool shouldHandleSamlRequests)
        {
            // The backend URL serves only as the Atom id of the generated payload; for https with
            // port 443 the resulting URI carries no explicit port, because the scheme's default
            // port is dropped.
            var backendUrl = new UriBuilder(
                registrationContext.IsHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, registrationContext.ServerHost,
                registrationContext.ServerPort).Uri;
            // The two properties mirror MetadataXmlForGateway, both read-only and non-nullable, so
            // the generated payload parses against that metadata; the endpoint is computed with
            // the second argument true, unlike the override in SetApplicationEndpointUrl.
            var nodes = new Dictionary<string, IProperty>
                        {
                            {
                                KeyProxyApplicationEndpoint,
                                new Property(
                                    new MetaProperty(KeyProxyApplicationEndpoint, MetaValueType.String)
                                    {
                                        IsReadOnly = true,
                                        IsNullable = false,
                                        TypeName = "Edm.String"
                                    },
                                    Utilities.CreateApplicationEndpointUri(registrationContext, true).AbsoluteUri)
                            },
                            {
                                "IsDGW",
                                new Property(
                                    new MetaProperty(
                                        "IsDGW", MetaValueType.Boolean)
                                    {
                                        IsReadOnly = true,
                                        IsNullable = false,
                                        TypeName = "Edm.Boolean"
                                    },
                                    true)
                            }
                        };

            // The local settings go through the normal parse path: they are written as an Atom
            // entry whose category term applications.Connection matches the qualified entity type
            // name, then parsed against the fixed metadata, so no request is sent. The null
            // connection id makes string.Format produce Connections('') in the edit link.
            return ParseApplicationSettingsAsync(
                new ApplicationSettingsCreationSettings(
                    PayloadParser.CreateXmlPayload(nodes, backendUrl, null, "applications.Connection"),
                    registrationContext)
                {
                    Format = RawSettingsFormat.Xml,
                    NetworkingParameters = networkingParameters,
                    ShouldHandleSamlRequests = shouldHandleSamlRequests,
                    MetadataXml = MetadataXmlForGateway
                });
        }

        /// <summary>
        ///     Downloads the metadata asynchronous.
        /// </summary>
        /// <returns>A Task.</returns>
        internal async Task<string> DownloadMetadataAsync()
        {
            // The metadata URI depends on the registration service version, so the version must be
            // set before this runs.
            var metadataUri = Utilities.CreateMetadataUri(this.RegistrationContext, this.registrationServiceVersion);
            // The client is disposed after the single request.
            using (var httpClient =
                await
                CreateHttpClientAsync(
                    this.RegistrationContext, this.NetworkingParameters, this.ShouldHandleSamlRequests, this.SettingsFormat,
                    null, this.certificateProvider))
            {
                // The Accept header built by CreateHttpClientAsync prefers the media type matching
                // SettingsFormat.
                HttpResponseMessage response = await httpClient.GetAsync(metadataUri);
                // A non-success status throws before anything is assigned, leaving RawMetadata
                // unchanged.
                response.EnsureSuccessStatusCode();
                // RawMetadata is updated as a side effect as well as returned;
                // ParseApplicationSettingsAsync assigns the same text again afterwards.
                this.RawMetadata = await response.Content.ReadAsStringAsync();
                return this.RawMetadata;
            }
        }

        /// <summary>
        ///     Stores the data to the DataVault.
        /// </summary>
        /// <returns>Task</returns>
        internal async Task StoreAsync()
        {
            // Writes each item under its fixed key; Vault must already be assigned, as the
            // migration and download paths do before calling this.
            await this.Vault.SetStringAsync(KeyMetadata, this.RawMetadata);
            await this.Vault.SetStringAsync(KeySettings, this.RawSettings);
            // The version is stored as text produced by the mapping helper, and a restore reads it
            // back with Enum.TryParse.
            await this.Vault.SetStringAsync(KeyRegistrationServiceVersion, Utilities.MapRegistrationServiceVersionToString(this.registrationServiceVersion));
            // The enum is stored as the four bytes of its int value in the machine's byte order,
            // matching the BitConverter.ToInt32 read in RestoreApplicationSettingsAsync.
            await this.Vault.SetValueAsync(KeySettingsFormat, BitConverter.GetBytes((int) this.SettingsFormat));
            // Cookie values are written only when set; a null value does not remove an entry
            // stored earlier.
            if (this.CookieUrl != null)
            {
                await this.Vault.SetStringAsync(KeyCookieUrl, this.CookieUrl.AbsoluteUri);
            }
            if (this.CookieString != null)
            {
                await this.Vault.SetStringAsync(KeyCookieString, this.CookieString);
            }

            // While the policy is not enabled, the current policy object is serialized under
            // KeyCustomPasswordPolicy so a restore can pass it back as the user-defined policy;
            // when it is enabled nothing is written here and an earlier entry stays.
            if (!this.PasswordPolicy.IsEnabled)
            {
                await
                    this.Vault.SetValueAsync(
                        KeyCustomPasswordPolicy, SerializeObject(this.passwordPolicy));
            }
        }

        /// <summary>
        /// Serializes with DataContractSerializer for the static type T, so DeserializeObject must
        /// be called with the same type to read the bytes back.
        /// </summary>
        private static byte[] SerializeObject<T>(T objectToSerialize) where T : class
        {
            var serializer = new DataContractSerializer(typeof (T));
            using (var memoryStream = new MemoryStream())
            {
                serializer.WriteObject(memoryStream, objectToSerialize);
                memoryStream.Seek(0, SeekOrigin.Begin);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Reads bytes written by SerializeObject; a type mismatch or damaged data makes ReadObject
        /// throw.
        /// </summary>
        private static T DeserializeObject<T>(byte[] serializedObject) where T : class
        {
            var serializer = new DataContractSerializer(typeof (T));
            using (var memoryStream = new MemoryStream(serializedObject))
            {
                return (T) serializer.ReadObject(memoryStream);
            }
        }

        /// <summary>
        ///     Restores the application settings asynchronous.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="registrationContext">The registration context.</param>
        /// <param name="networkingParameters">The networking parameters</param>
        /// <param name="shouldHandleSamlRequests">Indicates the SAML authentication should be handled or not</param>
        /// <param name="logonCore">
        ///     The logon core instance is needed only in case of using the v4 service to process legacy retry
        /// </param>
        /// <param name="certificateProvider">The certificate provider helper</param>
        /// <param name="usedRegistrationServiceVersion">
        ///     We only needed this in case of using the v4 service to process legacy
        ///     retry
        /// </param>
        /// <returns>A Task&lt;ApplicationSettings2&gt;.</returns>
        internal static async Task<ApplicationSettings2> RestoreApplicationSettingsAsync(
            DataVault vault, RegistrationContext2 registrationContext, NetworkSettings networkingParameters,
            bool shouldHandleSamlRequests, LogonCore2 logonCore = null,
            LogonCore2.CertificateProviderHelper certificateProvider = null,
            ApiVersion usedRegistrationServiceVersion = ApiVersion.V4)
        {
            // The fast path needs all three of metadata, settings and format in the vault; any
            // other count sends control into migration, which rebuilds and stores them.
            if (vault.DataNames.Where(dn => dn.Name == KeyMetadata || dn.Name == KeySettings || dn.Name == KeySettingsFormat).Count() != 3)
            {
                // An application connection id in the obsolete connection data decides between
                // downloading existing settings and building local ones.
                object applicationConnectionId = null;
                registrationContext.ConnectionDataObsolete.TryGetValue(KeyApplicationConnectionId, out applicationConnectionId);
                // With no connection id the settings are built locally from the fixed metadata;
                // the returned instance has no Vault assigned and nothing is stored here.
                if (applicationConnectionId == null)
                {
                    return await CreateApplicationSettingsForDirectGatewayAsync(
                        registrationContext, networkingParameters, shouldHandleSamlRequests);
                }

                string downloadedSettings = null;
                // Starts as XML so the client's Accept header prefers Atom; the real format is
                // taken from the response.
                RawSettingsFormat format = RawSettingsFormat.Xml;
                // The default value keeps resp definitely assigned after the try block; it is
                // overwritten when the request succeeds, and any failure throws before it is read.
                LogonCore2.ResponseWithRegistrationServiceVersion resp =
                    default(LogonCore2.ResponseWithRegistrationServiceVersion);
                try
                {
                    // The connection id is passed so the client sends it as a request header.
                    using (var httpClient =
                            await CreateHttpClientAsync(
                                registrationContext, networkingParameters, shouldHandleSamlRequests, format,
                                (string) applicationConnectionId,
                                certificateProvider))
                    {
                        // logonCore must be non-null on this path; otherwise the call fails and
                        // the catch below turns that into MigrationFailed. The URI factory ignores
                        // its arguments and always builds the application URI from
                        // usedRegistrationServiceVersion.
                        resp =
                            await
                            logonCore.SendRequestWithRegistrationServiceVersionAsync(
                                usedRegistrationServiceVersion, registrationContext, httpClient,
                                (urlSuffix, registrationServiceVersion) => Utilities.CreateApplicationUri(
                                    registrationContext,
                                    (string) applicationConnectionId,
                                    usedRegistrationServiceVersion),
                                uri => new HttpRequestMessage(HttpMethod.Get, uri));

                        // A non-success status throws and is wrapped as MigrationFailed by the
                        // catch below.
                        var response = resp.responseMessage;
                        response.EnsureSuccessStatusCode();

                        // MediaType excludes parameters, so application/json;odata=verbose yields
                        // application/json and selects JSON; only the two XML media types select
                        // XML.
                        var contentType = response.Content.Headers.ContentType.MediaType;
                        format = contentType == "application/atom+xml" || contentType == "application/xml"
                                     ? RawSettingsFormat.Xml
                                     : RawSettingsFormat.Json;
                        downloadedSettings = await response.Content.ReadAsStringAsync();
                    }
                }
                catch (Exception migrationException)
                {
                    // Every failure in the download step, including HTTP errors, surfaces as one
                    // ApplicationSettingsException that keeps the original as its inner exception.
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.MigrationFailed, migrationException.Message, migrationException);
                }

                // No metadata is passed, so this parse downloads it, using the service version
                // reported with the response.
                var migratedSettings = await ParseApplicationSettingsAsync(
                    new ApplicationSettingsCreationSettings(downloadedSettings, registrationContext)
                    {
                        Format = format,
                        NetworkingParameters = networkingParameters,
                        ShouldHandleSamlRequests = shouldHandleSamlRequests,
                        RegistrationServiceVersion = resp.registrationServiceVersion
                    });

                // Vault is assigned before StoreAsync because StoreAsync writes through it; after
                // storing, the next restore finds all three keys and skips migration.
                migratedSettings.Vault = vault;
                await migratedSettings.StoreAsync();

                return migratedSettings;
            }

            // V1 is the fallback when reading the stored version throws.
            var serviceVersion = ApiVersion.V1;
            try
            {
                var storedServiceVersion = await vault.GetStringAsync(KeyRegistrationServiceVersion);
                // StoreAsync writes the lowercase fragment ("v4", "latest"), so case is ignored. If the
                // text does not parse, Enum.TryParse sets serviceVersion to the enum's zero value
                // rather than keeping V1; its return value is not checked.
                Enum.TryParse(storedServiceVersion, true, out serviceVersion);
            }
            catch (Exception)
            {
                serviceVersion = ApiVersion.V1;
            }

            // The stored payload is reparsed on every restore rather than kept as parsed objects.
            string rawSettings = await vault.GetStringAsync(KeySettings);
            ApplicationSettingsCreationSettings settings = new ApplicationSettingsCreationSettings(rawSettings, registrationContext);

            // Reads back the four-byte int written by StoreAsync; BitConverter.ToInt32 uses the
            // first four bytes of the stored value.
            settings.Format = (RawSettingsFormat) BitConverter.ToInt32((await vault.GetValueAsync(KeySettingsFormat)).ToArray(), 0);
            settings.NetworkingParameters = networkingParameters;
            settings.ShouldHandleSamlRequests = shouldHandleSamlRequests;

            // Supplying the stored metadata means the parse below makes no network call.
            string metadataAsString = await vault.GetStringAsync(KeyMetadata);

            settings.MetadataXml = metadataAsString;

            // The custom policy is optional; without the key the parse keeps the default policy
            // object.
            var storedCustomPasswordPolicy = vault.DataNames.FirstOrDefault(dn => dn.Name == KeyCustomPasswordPolicy);
            DataVaultPasswordPolicy customPasswordPolicy;
            if (storedCustomPasswordPolicy != null)
            {
                customPasswordPolicy =
                   DeserializeObject<DataVaultPasswordPolicy>(
                        (await vault.GetValueAsync(KeyCustomPasswordPolicy)).ToArray());
            }
            else
            {
                customPasswordPolicy = null;
            }

            settings.UserdefinedPasswordPolicy = customPasswordPolicy;
            // The version read above, which controls request URIs and the source of feature vector
            // policies.
            settings.RegistrationServiceVersion = serviceVersion;

            // Parsing happens before Vault is assigned, so RefreshPasswordPolicy cannot copy the
            // vault policy for settings with the IsDGW key during this call.
            var applicationSettings = await ParseApplicationSettingsAsync(settings);

            applicationSettings.Vault = vault;
            // Cookies are restored only when both keys exist; new Uri throws UriFormatException if
            // the stored text is not an absolute URI.
            if (vault.DataNames.Where(dn => dn.Name == KeyCookieString || dn.Name == KeyCookieUrl).Count() == 2)
            {
                string cookieUrlAsString = await vault.GetStringAsync(KeyCookieUrl);
                var cookieUrl = new Uri(cookieUrlAsString);
                applicationSettings.CookieUrl = cookieUrl;
                string cookieString = await vault.GetStringAsync(KeyCookieString);
                applicationSettings.CookieString = cookieString;
            }

            return applicationSettings;
        }

        /// <summary>
        ///     Download settings asynchronous.
        /// </summary>
        /// <returns>A Task.</returns>
        public IAsyncAction DownloadSettingsAsync()
        {
            // Exposes the Task-based download as a Windows Runtime IAsyncAction; exceptions
            // surface when the action is awaited.
            return InternalDownloadSettingsAsync().AsAsyncAction();
        }

        /// <summary>
        ///     Creates the HTTP client asynchronous.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="networkingParameters">The networking parameters to configure</param>
        /// <param name="shouldHandleSamlRequests">Indicates the SAML authentication should be handled or not</param>
        /// <param name="format">The format.</param>
        /// <param name="connectionId">The connection id to set in the http request header</param>
        /// <param name="certificateProvider">The certificate helper who delivers the certificate in the needed format</param>
        /// <returns>A Task&lt;HttpClient&gt;.</returns>
        private static async Task<HttpClient> CreateHttpClientAsync(
            RegistrationContext2 context, NetworkSettings networkingParameters, bool shouldHandleSamlRequests, RawSettingsFormat format = RawSettingsFormat.Xml, 
            string connectionId = null, LogonCore2.CertificateProviderHelper certificateProvider = null)
        {
            // A new filter per client carries the proxy, UI, cache and certificate settings.
            HttpBaseProtocolFilter filter = new HttpBaseProtocolFilter();

            filter.UseProxy = networkingParameters.UseProxy;
            // AllowUI starts false and keeps that value if reading or applying the networking
            // setting throws, since the exception is discarded.
            filter.AllowUI = false;
            
            try
            {
                filter.AllowUI = networkingParameters.AllowUI;
            }
            catch (Exception)
            {
            }

            // Reads ask for the most recent data and responses are not written to the HTTP cache.
            filter.CacheControl.ReadBehavior = HttpCacheReadBehavior.MostRecent;
            filter.CacheControl.WriteBehavior = HttpCacheWriteBehavior.NoCache;

            // The certificate is attached to the filter before the client is created from it.
            if (certificateProvider != null)
            {
                await
                    certificateProvider.AddCertificateToHttpHandlerAsync(filter);
            }

            var httpClient = LogonCore2.CreateHttpClient(filter);

            // The payload format gets quality 1.0 and any other type 0.5, so an XML client prefers
            // Atom and a JSON client prefers JSON while both still accept other types.
            httpClient.DefaultRequestHeaders.Accept.Add(
                new HttpMediaTypeWithQualityHeaderValue(
                    format == RawSettingsFormat.Xml ? "application/atom+xml" : "application/json", 1.0));

            httpClient.DefaultRequestHeaders.Accept.Add(new HttpMediaTypeWithQualityHeaderValue("*/*", 0.5));

            // Credentials are set only when both user name and password are non-empty.
            var password = string.IsNullOrEmpty(context.BackendUserName) || string.IsNullOrEmpty(context.BackendPassword)
                               ? null
                               : new PasswordCredential(context.BackendUserName, context.BackendPassword);
            if (password != null)
            {
                httpClient.PasswordCredential = password;
            }

            // Optional headers are added only for non-blank values; the domain header is added
            // without validating its value.
            if (string.IsNullOrWhiteSpace(context.SecurityConfig) == false)
            {
                httpClient.DefaultRequestHeaders.Add("X-SUP-SC", context.SecurityConfig);
            }

            if (string.IsNullOrWhiteSpace(context.Domain) == false)
            {
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-SUP-DOMAIN", context.Domain);
            }

            // The connection id header is added only when an id is given; metadata requests pass
            // none.
            if (!string.IsNullOrEmpty(connectionId))
            {
                httpClient.DefaultRequestHeaders.Add("X-SMP-APPCID", connectionId);
            }

            // A fixed user agent applies to every request from this client.
            httpClient.DefaultRequestHeaders.Add("User-Agent", "Windows SDK");

            // set the SAML handling mode
            httpClient.ShouldHandleSamlRequests = shouldHandleSamlRequests;

            // configure the SAML authentication properties, if needed
            if (!string.IsNullOrWhiteSpace(networkingParameters.SamlFinishEndpointSuffix))
            {
                // Built only when a finish endpoint suffix is configured.
                httpClient.SamlAuthenticationProperties.SamlFinishEndpoint = Utilities.BuildSamlFinishEndpoint(context, networkingParameters);
            }
            // The identifying header and finish parameter are copied even when they are null or
            // empty.
            httpClient.SamlAuthenticationProperties.SamlIdentifyingHeader = networkingParameters.SamlIdentifyingHeader;
            httpClient.SamlAuthenticationProperties.SamlFinishEndpointParameter = networkingParameters.SamlFinishEndpointParameter;

            return httpClient;
        }

        /// <summary>
        ///     Internals the download settings asynchronous.
        /// </summary>
        /// <returns>A Task.</returns>
        private async Task InternalDownloadSettingsAsync()
        {
            // The indexer throws KeyNotFoundException for settings without
            // ApplicationConnectionId, such as those built for a direct gateway, and
            // InvalidCastException when the value is not a string.
            var applicationId = (string) this.settings[KeyApplicationConnectionId].Value;
            // The URI depends on the stored registration service version.
            var applicationUrl = Utilities.CreateApplicationUri(this.RegistrationContext,
                applicationId, this.registrationServiceVersion);
            using (var httpClient =
                await
                CreateHttpClientAsync(
                    this.RegistrationContext, this.NetworkingParameters, this.ShouldHandleSamlRequests, this.SettingsFormat,
                    this.ApplicationConnectionId, this.certificateProvider))
            {
                HttpResponseMessage response = await httpClient.GetAsync(applicationUrl);
                // A failed status throws before any state changes.
                response.EnsureSuccessStatusCode();
                
                // download has succeeded, now we process the response: need to parse properties and feed them in the internal data structures
                this.RawSettings = await response.Content.ReadAsStringAsync();
                // RawSettings has already been replaced, so if parsing below throws, the raw text
                // and the parsed dictionary disagree until the next successful download.
                string contentType = response.Content.Headers.ContentType.MediaType;
                // The response content type can switch the stored format, for example a JSON
                // response to a request that preferred Atom.
                this.SettingsFormat = contentType == "application/atom+xml" || contentType == "application/xml" ? RawSettingsFormat.Xml : RawSettingsFormat.Json;

                // The existing metadata is reused; it is not downloaded again.
                EntityType connectionsEntityType = this.SettingsMetadata.EntitySets[SettingsEntitySetName].Type;

                Entry parsedObject = this.SettingsFormat == RawSettingsFormat.Xml
                                         ? PayloadParser.ParseXmlEntityPayload(
                                             this.RawSettings, connectionsEntityType, this.SettingsMetadata)
                                         : PayloadParser.ParseJsonEntityPayload(
                                             this.RawSettings, connectionsEntityType, this.SettingsMetadata);

                // The dictionary is replaced with new Property objects, so property references
                // obtained earlier still hold the old values.
                this.settings = parsedObject.ToDictionary(e => e.Key, e => e.Value);

                // Same derivation steps as the initial parse in a different order; neither step
                // depends on the other's result.
                this.SetApplicationEndpointUrl();
                SetFeatureVectorPolicy(this, parsedObject.InlineEntries);
                this.RefreshPasswordPolicy();
                // Pushes the refreshed policy to the vault before storing; this and StoreAsync
                // both need Vault assigned.
                await this.UpdateDataVaultPasswordPolicy();
                await this.StoreAsync();
            }
        }

        /// <summary>
        /// Checks to see if the password policy has changed on the server.
        /// </summary>
        /// <returns>The update state and, if updated, the new policy</returns>
        internal async Task<PasscodePolicyWithState> CheckPasscodePolicyChangedAsync()
        {
            // Taken before the download because the download's RefreshPasswordPolicy writes into
            // the same passwordPolicy object that PasswordPolicy returns.
            DataVaultPasswordPolicy currentPolicy = new DataVaultPasswordPolicy(PasswordPolicy);

            // The download refreshes settings, the policy and the vault contents; any failure
            // propagates to the caller.
            await DownloadSettingsAsync();

            // Rebuilds the policy directly from the fresh settings, so every policy key must be
            // present: a missing key throws KeyNotFoundException and a value of another type
            // throws InvalidCastException.
            DataVaultPasswordPolicy updatedPolicy =
                new DataVaultPasswordPolicy
                {
                    ExpirationDays = (uint) (int) settings[PasswordPolicyExpiresInNDays].Value,
                    HasDigits = (bool) settings[PasswordPolicyDigitRequired].Value,
                    HasLowercaseLetters = (bool) settings[PasswordPolicyLowerRequired].Value,
                    HasSpecialLetters = (bool) settings[PasswordPolicySpecialRequired].Value,
                    HasUppercaseLetter = (bool) settings[PasswordPolicyUpperRequired].Value,
                    IsDefaultPasswordAllowed = (bool) settings[PasswordPolicyDefaultPasswordAllowed].Value,
                    IsEnabled = (bool) settings[PasswordPolicyEnabled].Value,
                    LockTimeout = (uint) (int) settings[PasswordPolicyLockTimeout].Value,
                    MinLength = (uint) (int) settings[PasswordPolicyMinLength].Value,
                    MinUniqueChars = (uint) (int) settings[PasswordPolicyMinUniqueChars].Value,
                    RetryLimit = (uint) (int) settings[PasswordPolicyRetryLimit].Value
                };

            // A disabled server policy is reported as Unchanged with no policy; only an enabled
            // policy that differs from the earlier one by DataVaultPasswordPolicy.Equals counts as
            // Updated.
            if (!updatedPolicy.IsEnabled || currentPolicy.Equals(updatedPolicy))
            {
                return new PasscodePolicyWithState(UpdateStatus.Unchanged, null);
            }
            else
            {
                return new PasscodePolicyWithState(UpdateStatus.Updated, updatedPolicy);
            }
        }

        /// <summary>
        ///     Updates the settings asynchronous.
        /// </summary>
        /// <param name="settingsToUpdate">  The settings to update.</param>
        /// <returns>A Task.</returns>
        public IAsyncAction UpdateSettingsAsync(IReadOnlyDictionary<string, IProperty> settingsToUpdate)
        {
            // Windows Runtime wrapper; a NotModified failure surfaces through the action when
            // nothing writable was changed.
            return this.InternalUpdateSettingsAsync(settingsToUpdate).AsAsyncAction();
        }

        /// <summary>
        ///     Internals the update settings asynchronous.
        /// </summary>
        /// <param name="settingsToUpdate">The settings to update.</param>
        /// <returns>A Task.</returns>
        /// <exception cref="ApplicationSettingsException">No modification in settings</exception>
        internal async Task InternalUpdateSettingsAsync(IReadOnlyDictionary<string, IProperty> settingsToUpdate)
        {
            // The entity type's qualified name goes into the category term of the XML payload.
            EntityType connectionsEntityType = this.SettingsMetadata.EntitySets[SettingsEntitySetName].Type;

            // Only properties that were changed and are writable are sent; GetWritableSettings
            // returns clean copies, so just the values set afterwards qualify.
            var dirtySettings = settingsToUpdate.Where(p => p.Value.IsDirty && !p.Value.IsReadOnly)
                .ToDictionary(kv => kv.Key, kv => kv.Value);

            // An update with nothing to send fails instead of making a request.
            if (dirtySettings.Count == 0)
            {
                throw new ApplicationSettingsException(SettingsErrorKind.NotModified, "No modification in settings");
            }

            // Throws as the download does when ApplicationConnectionId is missing or not a string.
            var connectionId = (string) this.settings[KeyApplicationConnectionId].Value;
            var editUriForConnection = Utilities.CreateApplicationUri(this.RegistrationContext, connectionId, this.registrationServiceVersion); //edit uris are absolute uris

            using (var httpClient =
                await
                CreateHttpClientAsync(
                    this.RegistrationContext, this.NetworkingParameters, this.ShouldHandleSamlRequests, this.SettingsFormat,
                    this.ApplicationConnectionId, this.certificateProvider))
            {
                // SendAsync receives a factory, so the request, its headers and its content are
                // built inside it from the captured payload inputs.
                HttpResponseMessage response = await httpClient.SendAsync(() =>
                    {
                        HttpRequestMessage request = new HttpRequestMessage(
                            /* The version 1 service does not support the PATCH method. */
                            this.registrationServiceVersion == ApiVersion.V1 ? HttpMethod.Put : new HttpMethod("PATCH"),
                            editUriForConnection);

                        // The payload contains only dirtySettings: JSON as a flat object of names
                        // and values, XML as an Atom entry with the edit link.
                        var payload = this.SettingsFormat == RawSettingsFormat.Json
                                          ? PayloadParser.CreateJsonPayload(dirtySettings)
                                          : PayloadParser.CreateXmlPayload(
                                              dirtySettings, editUriForConnection, connectionId,
                                              connectionsEntityType.Name);
                        // The OData version headers are added without validation.
                        request.Headers.TryAddWithoutValidation("DataServiceVersion", "1.0");
                        request.Headers.TryAddWithoutValidation("MaxDataServiceVersion", "3.0");

                        // Accept is Atom here regardless of the payload format.
                        request.Headers.Accept.Add(new HttpMediaTypeWithQualityHeaderValue("application/atom+xml"));
                        // UTF-8 content whose media type matches the payload format.
                        request.Content = new HttpStringContent(
                            payload, Windows.Storage.Streams.UnicodeEncoding.Utf8,
                            this.SettingsFormat == RawSettingsFormat.Json ? "application/json" : "application/atom+xml");

                        return request;
                    });

                // A failed update throws, and the local settings stay as they were.
                response.EnsureSuccessStatusCode();
                // The server's stored entity is downloaded again so local settings, the policy and
                // the vault reflect what the server accepted.
                await this.InternalDownloadSettingsAsync();
            }
        }

        /// <summary>
        ///     Returns settings writable by the application.
        /// </summary>
        /// <returns>A IReadOnlyDictionary&lt;string,IProperty&gt;.</returns>
        public IReadOnlyDictionary<string, IProperty> GetWritableSettings()
        {
            // Each writable property is copied into a new, clean Property by turning its value
            // into text and parsing it back: an Int32 5 becomes "5" and then 5, a Boolean true
            // becomes "true" and then true. A null value of a non-nullable property, or any
            // non-null complex value, makes ParseValue throw, so this succeeds only when every
            // writable property is primitive or null and nullable. The copies are separate
            // objects, so changing them leaves the stored settings alone.
            return
                this.settings.Where(p => !p.Value.IsReadOnly).ToDictionary(
                    kv => kv.Key, kv => new Property(kv.Value, Property.ParseValue(kv.Value, kv.Value.ToString())) as IProperty);
        }

        /// <summary>
        ///     Updates the device information;
        /// </summary>
        /// <param name="deviceInfo">  Device Information.</param>
        /// <returns>A Task.</returns>
        /// <exception cref="ArgumentNullException">The deviceInfo parameter cannot be null.</exception>
        public IAsyncAction UpdateDeviceInfoAsync(DeviceInfo deviceInfo)
        {
            // Wraps the Task as a Windows Runtime IAsyncAction.
            return this.InternalUpdateDeviceInfoAsync(deviceInfo).AsAsyncAction();
        }

        /// <summary>
        ///     Updates the device info asynchronous.
        /// </summary>
        /// <param name="deviceInfo">The device information.</param>
        /// <returns>A Task.</returns>
        /// <exception cref="ArgumentNullException">The deviceInfo parameter cannot be null.</exception>
        private async Task InternalUpdateDeviceInfoAsync(DeviceInfo deviceInfo)
        {
            // Checked first so a null never reaches the property copies.
            if (deviceInfo == null)
            {
                throw new ArgumentNullException("deviceInfo", "The deviceInfo parameter cannot be null.");
            }

            // For settings with the IsDGW key the call completes without any request.
            if (this.ContainsKey("IsDGW") == false)
            {
                // Clean writable copies receive the device values.
                IReadOnlyDictionary<string, IProperty> settingsToSave = this.GetWritableSettings();

                // Copies only device fields that were changed and have a matching writable
                // setting; if none qualify, UpdateSettingsAsync throws NotModified.
                this.SetWritableSettingInDictionary(settingsToSave, deviceInfo.ModelProperty);
                this.SetWritableSettingInDictionary(settingsToSave, deviceInfo.TypeProperty);
                this.SetWritableSettingInDictionary(settingsToSave, deviceInfo.SubTypeProperty);
                this.SetWritableSettingInDictionary(settingsToSave, deviceInfo.PhoneNumberProperty);
                this.SetWritableSettingInDictionary(settingsToSave, deviceInfo.ImsiProperty);

                // Sends the changed fields, then reloads the settings from the server.
                await this.UpdateSettingsAsync(settingsToSave);
            }
        }

        /// <summary>
        ///     Sets the writable setting in dictionary.
        /// </summary>
        /// <param name="writableSettings">   The writable settings.</param>
        /// <param name="source">The source.</param>
        private void SetWritableSettingInDictionary(IReadOnlyDictionary<string, IProperty> writableSettings, IProperty source)
        {
            // The dictionary is read-only but its Property values are mutable; setting Value
            // validates the new value and marks the copy dirty, so InternalUpdateSettingsAsync
            // sends it.
            if (source.IsDirty && writableSettings.ContainsKey(source.Name))
            {
                writableSettings[source.Name].Value = source.Value;
            }
        }

        /// <summary>
        ///     Refresh the passcode policy.
        /// </summary>
        private void RefreshPasswordPolicy()
        {
            // Settings with the IsDGW key take the policy from the vault, field by field, into the
            // existing object; while Vault is null, as during parsing, the policy is left
            // untouched.
            if (this.ContainsKey("IsDGW"))
            {
                if (this.Vault != null)
                {
                    this.passwordPolicy.ExpirationDays     = Vault.PasswordPolicy.ExpirationDays;
                    this.passwordPolicy.HasDigits          = Vault.PasswordPolicy.HasDigits;
                    this.passwordPolicy.HasLowercaseLetters = Vault.PasswordPolicy.HasLowercaseLetters;
                    this.passwordPolicy.HasSpecialLetters  = Vault.PasswordPolicy.HasSpecialLetters;
                    this.passwordPolicy.HasUppercaseLetter = Vault.PasswordPolicy.HasUppercaseLetter;
                    this.passwordPolicy.IsDefaultPasswordAllowed = Vault.PasswordPolicy.IsDefaultPasswordAllowed;
                    this.passwordPolicy.IsEnabled          = Vault.PasswordPolicy.IsEnabled;
                    this.passwordPolicy.LockTimeout        = Vault.PasswordPolicy.LockTimeout;
                    this.passwordPolicy.MinLength          = Vault.PasswordPolicy.MinLength;
                    this.passwordPolicy.MinUniqueChars     = Vault.PasswordPolicy.MinUniqueChars;
                    this.passwordPolicy.RetryLimit         = Vault.PasswordPolicy.RetryLimit;
                }
            }
            else if ((bool) this.settings[PasswordPolicyEnabled].Value)
            {
                // Reached only when the server's PasswordPolicyEnabled is true; the lookup in the
                // condition throws KeyNotFoundException when that key is missing. Integer values
                // are cast through int to uint.
                this.passwordPolicy.ExpirationDays =
                    (uint) (int) this.settings[PasswordPolicyExpiresInNDays].Value;
                this.passwordPolicy.HasDigits = (bool) this.settings[PasswordPolicyDigitRequired].Value;
                this.passwordPolicy.HasLowercaseLetters =
                    (bool) this.settings[PasswordPolicyLowerRequired].Value;
                this.passwordPolicy.HasSpecialLetters =
                    (bool) this.settings[PasswordPolicySpecialRequired].Value;
                this.passwordPolicy.HasUppercaseLetter =
                    (bool) this.settings[PasswordPolicyUpperRequired].Value;
                this.passwordPolicy.IsDefaultPasswordAllowed =
                    (bool) this.settings[PasswordPolicyDefaultPasswordAllowed].Value;
                // IsEnabled is copied as well, and it is true on this branch.
                this.passwordPolicy.IsEnabled = (bool) this.settings[PasswordPolicyEnabled].Value;
                this.passwordPolicy.LockTimeout = (uint) (int) this.settings[PasswordPolicyLockTimeout].Value;
                this.passwordPolicy.MinLength = (uint) (int) this.settings[PasswordPolicyMinLength].Value;
                this.passwordPolicy.MinUniqueChars =
                    (uint) (int) this.settings[PasswordPolicyMinUniqueChars].Value;
                this.passwordPolicy.RetryLimit = (uint) (int) this.settings[PasswordPolicyRetryLimit].Value;
            }
        }


        /// <summary>
        /// Pushes the current policy to the vault; Vault must be assigned.
        /// </summary>
        private async Task UpdateDataVaultPasswordPolicy()
        {
            await this.Vault.SetPasswordPolicyAsync(this.PasswordPolicy);
        }

        #region IReadOnlyDictionary<string, IReadOnlyProperty> Implementation

        /// <summary>
        ///     Returns a value indicating whether the key exists in the settings dictionary.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>True if the key parameter is contained in the dictionary, or false otherwise.</returns>
        public bool ContainsKey(string key)
        {
            return this.settings.ContainsKey(key);
        }

        /// <summary>
        ///     Gets an IEnumerable which can be used to iterate over the keys of the dictionary.
        /// </summary>
        public IEnumerable<string> Keys
        {
            get { return this.settings.Keys; }
        }

        /// <summary>
        ///     Tries to retrieve the value corresponding to the key given as parameter.
        /// </summary>
        /// <param name="key">The key to search for.</param>
        /// <param name="value">This parameter will hold the value that is associated with the key.</param>
        /// <returns>True if the key parameter is contained in the dictionary, false otherwise.</returns>
        public bool TryGetValue(string key, out IReadOnlyProperty value)
        {
            IProperty settingsProperty = null;
            bool found = this.settings.TryGetValue(key, out settingsProperty);
            // The found IProperty is returned through the read-only interface; value is null when
            // the key is missing.
            value = settingsProperty;
            return found;
        }

        /// <summary>
        ///     Gets an IEnumerable which can be used to iterate over the values contained in the dictionary.
        /// </summary>
        public IEnumerable<IReadOnlyProperty> Values
        {
            get { return this.settings.Values; }
        }

        /// <summary>
        ///     Gets the settings property corresponding to the key given as index.
        /// </summary>
        public IReadOnlyProperty this[string key]
        {
            get { return this.settings[key]; }
        }

        /// <summary>
        ///     Gets the number of settings in the dictionary.
        /// </summary>
        public int Count
        {
            get { return this.settings.Count; }
        }

        /// <summary>
        ///     Returns the enumerator object that can be used to iterate over the settings.
        /// </summary>
        /// <returns>The enumerator.</returns>
        public IEnumerator<KeyValuePair<string, IReadOnlyProperty>> GetEnumerator()
        {
            // Re-wraps each pair so the value is typed as IReadOnlyProperty; the iterator is lazy
            // and reads the dictionary as it is at enumeration time.
            foreach (var setting in this.settings)
            {
                yield return new KeyValuePair<string, IReadOnlyProperty>(setting.Key, setting.Value);
            }
        }

        /// <summary>
        ///     Returns the enumerator object that can be used to iterate over the settings.
        /// </summary>
        /// <returns>The enumerator.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion

        /// <summary>
        ///     Gets or sets the vault.
        /// </summary>
        /// <value>The vault.</value>
        internal DataVault Vault { get; set; }

        public Uri CookieUrl { get; internal set; }

        public string CookieString { get; internal set; }

        /// <summary>
        ///     Gets or sets the metadata.
        /// </summary>
        /// <value>The metadata.</value>
        private Metadata SettingsMetadata { get; set; }

        /// <summary>
        ///     Gets or sets the raw metadata.
        /// </summary>
        /// <value>The raw metadata.</value>
        private string RawMetadata { get; set; }

        /// <summary>
        ///     Gets or sets the raw settings.
        /// </summary>
        /// <value>The raw settings.</value>
        private string RawSettings { get; set; }

        /// <summary>
        ///     Gets or sets the raw format.
        /// </summary>
        /// <value>The raw format.</value>
        private RawSettingsFormat SettingsFormat { get; set; }

        /// <summary>
        ///     Gets or sets the registration context.
        /// </summary>
        /// <value>The registration context.</value>
        internal RegistrationContext2 RegistrationContext { get; set; }

        /// <summary>
        ///     Gets or sets the networking parameters.
        /// </summary>
        private NetworkSettings NetworkingParameters { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether [should handle saml requests].
        /// </summary>
        private bool ShouldHandleSamlRequests { get; set; }


        /// <summary>
        ///     Gets the application endpoint url.
        /// </summary>
        /// <value>The application endpoint url.</value>
        public Uri ApplicationEndpointUrl
        {
            get
            {
                string sValue;
                // Returns null when settings are not parsed yet, the key or its property is
                // missing, or the value is not a string.
                if (this.settings == null || !this.settings.ContainsKey(KeyProxyApplicationEndpoint) ||
                    this.settings[KeyProxyApplicationEndpoint] == null ||
                    (sValue = this.settings[KeyProxyApplicationEndpoint].Value as string) == null)
                {
                    return null;
                }

                // Throws UriFormatException when the stored text is not an absolute URI, for
                // example a relative path.
                return new Uri(sValue);
            }
        }

        /// <summary>
        ///     Gets the password policy.
        /// </summary>
        /// <value>The password policy.</value>
        public DataVaultPasswordPolicy PasswordPolicy { get { return this.passwordPolicy; } }

        /// <summary>
        ///     Gets the usage settings.
        /// </summary>
        /// <value>The usage settings.</value>
        public IUsageSettings UsageSettings
        {
            get
            {
                if (this.settings != null)
                {
                    // A new view object is built on each access over the current dictionary; it is
                    // null before parsing.
                    return new UsageSettings((IReadOnlyDictionary<string, IProperty>) this.settings);
                }

                return null;
            }
        }

        /// <summary>
        ///     Gets the application connection identifier.
        /// </summary>
        public string ApplicationConnectionId
        {
            get
            {
                IProperty connectionIdProperty = null;
                // Null when the key is missing or its value is not a string.
                if (this.settings.TryGetValue(KeyApplicationConnectionId, out connectionIdProperty))
                {
                    return connectionIdProperty.Value as string;
                }

                return null;
            }
        }

        /// <summary>
        ///     Gets the user name.
        /// </summary>
        public string UserName
        {
            get
            {
                IProperty userNameProperty = null;
                // Null when the key is missing or its value is not a string.
                if (this.settings.TryGetValue(KeyUserName, out userNameProperty))
                {
                    return userNameProperty.Value as string;
                }

                return null;
            }
        }

        /// <summary>
        ///     Gets the application url; null for a direct gateway connection.
        /// </summary>
        internal Uri ApplicationUrl
        {
            get
            {
                // Settings with the IsDGW key have no application URL.
                if (this.ContainsKey("IsDGW"))
                {
                    return null;
                }

                // Built from the connection id and the service version; a null id is passed
                // through unchanged.
                return Utilities.CreateApplicationUri(this.RegistrationContext, this.ApplicationConnectionId, this.registrationServiceVersion);
            }
        }

        /// <summary>
        ///     Gets the feature vector policies defined for this application.
        /// </summary>
        public IReadOnlyDictionary<string, FeatureVectorPolicy2> FeatureVectorPolicies
        {
            // Null until a policy source has been parsed.
            get { return this.featureVectorPolicies; }
            internal set { this.featureVectorPolicies = value; }
        }

        /// <summary>
        ///     Gets the device information; null for a direct gateway connection.
        /// </summary>
        public DeviceInfo DeviceInfo
        {
            get
            {
                // Settings with the IsDGW key have no device information.
                if (this.ContainsKey("IsDGW"))
                {
                    return null;
                }

                // Built anew on each access; fields without a stored setting keep the values
                // DeviceInfo starts with.
                var deviceInfo = new DeviceInfo();
                IProperty storedProperty = null;
                if (this.settings.TryGetValue(deviceInfo.ModelProperty.Name, out storedProperty))
                {
                    deviceInfo.ModelProperty.Value = storedProperty.Value;
                }

                if (this.settings.TryGetValue(deviceInfo.TypeProperty.Name, out storedProperty))
                {
                    deviceInfo.TypeProperty.Value = storedProperty.Value;
                }

                if (this.settings.TryGetValue(deviceInfo.SubTypeProperty.Name, out storedProperty))
                {
                    deviceInfo.SubTypeProperty.Value = storedProperty.Value;
                }

                if (this.settings.TryGetValue(deviceInfo.PhoneNumberProperty.Name, out storedProperty))
                {
                    deviceInfo.PhoneNumberProperty.Value = storedProperty.Value;
                }

                if (this.settings.TryGetValue(deviceInfo.ImsiProperty.Name, out storedProperty))
                {
                    deviceInfo.ImsiProperty.Value = storedProperty.Value;
                }

                return deviceInfo;
            }
        }

        /// <summary>
        ///     The password policy
        /// </summary>
        private DataVaultPasswordPolicy passwordPolicy = new DataVaultPasswordPolicy();

        /// <summary>
        ///     The settings.
        /// </summary>
        private IDictionary<string, IProperty> settings;

        /// <summary>
        ///     The certificate provider
        /// </summary>
        private LogonCore2.CertificateProviderHelper certificateProvider;

        /// <summary>
        /// This information is used if the client library should use v1 or v4 versions of
        /// the registration service api.
        /// </summary>
        private ApiVersion registrationServiceVersion;

        /// <summary>
        /// The list of feature vector policies that are defined for this application.
        /// </summary>
        private IReadOnlyDictionary<string, FeatureVectorPolicy2> featureVectorPolicies;

        #region Keys

        /// <summary>
        ///     The version key.
        /// </summary>
        public static string KeyETag
        {
            get { return "ETag"; }
        }

        /// <summary>
        ///     The application connection identifier key.
        /// </summary>
        public static string KeyApplicationConnectionId
        {
            // The key the download and update paths read to build the application URI and the
            // connection id header.
            get { return "ApplicationConnectionId"; }
        }

        /// <summary>
        ///     The username key.
        /// </summary>
        public static string KeyUserName
        {
            // The key read by the UserName property.
            get { return "UserName"; }
        }

        /// <summary>
        ///     The android gcm push enabled key.
        /// </summary>
        public static string KeyAndroidGcmPushEnabled
        {
            get { return "AndroidGcmPushEnabled"; }
        }

        /// <summary>
        ///     The android gcm registration identifier key.
        /// </summary>
        public static string KeyAndroidGcmRegistrationId
        {
            get { return "AndroidGcmRegistrationId"; }
        }

        /// <summary>
        ///     The android gcm sender identifier key.
        /// </summary>
        public static string KeyAndroidGcmSenderId
        {
            get { return "AndroidGcmSenderId"; }
        }

        /// <summary>
        ///     The apns push enable key.
        /// </summary>
        public static string KeyApnsPushEnable
        {
            get { return "ApnsPushEnable"; }
        }

        /// <summary>
        ///     The apns device token key.
        /// </summary>
        public static string KeyApnsDeviceToken
        {
            get { return "ApnsDeviceToken"; }
        }

        /// <summary>
        ///     The application version key.
        /// </summary>
        public static string KeyApplicationVersion
        {
            get { return "ApplicationVersion"; }
        }

        /// <summary>
        ///     The BlackBerry push enabled key.
        /// </summary>
        public static string KeyBlackberryPushEnabled
        {
            get { return "BlackberryPushEnabled"; }
        }

        /// <summary>
        ///     The BlackBerry device pin key.
        /// </summary>
        public static string KeyBlackberryDevicePin
        {
            get { return "BlackberryDevicePin"; }
        }

        /// <summary>
        ///     The blackberry BES listener port key.
        /// </summary>
        public static string KeyBlackberryBESListenerPort
        {
            get { return "BlackberryBESListenerPort"; }
        }

        /// <summary>
        ///     The blackberry push application ID key.
        /// </summary>
        public static string KeyBlackberryPushAppID
        {
            get { return "BlackberryPushAppID"; }
        }

        /// <summary>
        ///     The blackberry push base URL key.
        /// </summary>
        public static string KeyBlackberryPushBaseURL
        {
            get { return "BlackberryPushBaseURL"; }
        }

        /// <summary>
        ///     The blackberry push listener port key.
        /// </summary>
        public static string KeyBlackberryPushListenerPort
        {
            get { return "BlackberryPushListenerPort"; }
        }

        /// <summary>
        ///     The type of the blackberry listener key.
        /// </summary>
        public static string KeyBlackberryListenerType
        {
            get { return "BlackberryListenerType"; }
        }

        /// <summary>
        ///     The collect client usage reports key.
        /// </summary>
        public static string KeyCollectClientUsageReports
        {
            // Returns the internal constant, so both names refer to one setting.
            get { return CollectClientUsageReports; }
        }

        /// <summary>
        ///     The connection log level key.
        /// </summary>
        public static string KeyConnectionLogLevel
        {
            get { return "ConnectionLogLevel"; }
        }

        /// <summary>
        ///     The customization bundle identifier key
        /// </summary>
        public static string KeyCustomizationBundleId
        {
            get { return "CustomizationBundleId"; }
        }

        /// <summary>
        ///     The custom custom1 key.
        /// </summary>
        public static string KeyCustomCustom1
        {
            get { return "CustomCustom1"; }
        }

        /// <summary>
        ///     The custom custom2 key.
        /// </summary>
        public static string KeyCustomCustom2
        {
            get { return "CustomCustom2"; }
        }

        /// <summary>
        ///     The custom custom3 key.
        /// </summary>
        public static string KeyCustomCustom3
        {
            get { return "CustomCustom3"; }
        }

        /// <summary>
        ///     The custom custom4 key
        /// </summary>
        public static string KeyCustomCustom4
        {
            get { return "CustomCustom4"; }
        }

        /// <summary>
        ///     The device model key.
        /// </summary>
        public static string KeyDeviceModel
        {
            get { return "DeviceModel"; }
        }

        /// <summary>
        ///     The device type.
        /// </summary>
        public static string KeyDeviceType
        {
            get { return "DeviceType"; }
        }

        /// <summary>
        ///     The device sub type.
        /// </summary>
        public static string KeyDeviceSubType
        {
            get { return "DeviceSubType"; }
        }

        /// <summary>
        ///     The device phone number key.
        /// </summary>
        public static string KeyDevicePhoneNumber
        {
            get { return "DevicePhoneNumber"; }
        }

        /// <summary>
        ///     The device imsi key.
        /// </summary>
        public static string KeyDeviceIMSI
        {
            get { return "DeviceIMSI"; }
        }

        /// <summary>
        ///     The e2e trace level key.
        /// </summary>
        public static string KeyE2ETraceLevel
        {
            get { return "E2ETraceLevel"; }
        }

        /// <summary>
        ///     The limit client usage to app specific keywords key.
        /// </summary>
        public static string KeyEnableAppSpecificClientUsageKeys
        {
            get { return EnableAppSpecificClientUsageKeys; }
        }

        /// <summary>
        ///     The feature vector policy all enabled.
        /// </summary>
        public static string KeyFeatureVectorPolicyAllEnabled
        {
            get { return "FeatureVectorPolicyAllEnabled"; }
        }

        /// <summary>
        ///     The form factor key.
        /// </summary>
        public static string KeyFormFactor
        {
            get { return "FormFactor"; }
        }

        /// <summary>
        ///     The log entry expiry key
        /// </summary>
        public static string KeyLogEntryExpiry
        {
            get { return "LogEntryExpiry"; }
        }

        /// <summary>
        ///     The max connection wait time for client usage key.
        /// </summary>
        public static string KeyMaxConnectionWaitTimeForClientUsage
        {
            // Returns Usage3GUploadTimeKey, so both names refer to one setting.
            get { return Usage3GUploadTimeKey; }
        }

        /// <summary>
        ///     The mpns channel uri key.
        /// </summary>
        public static string KeyMpnsChannelURI
        {
            get { return "MpnsChannelURI"; }
        }

        /// <summary>
        ///     The mpns push enable key
        /// </summary>
        public static string KeyMpnsPushEnable
        {
            get { return "MpnsPushEnable"; }
        }

        /// <summary>
        ///     The password policy enabled key.
        /// </summary>
        public static string KeyPasswordPolicyEnabled
        {
            // Returns the internal constant that RefreshPasswordPolicy and
            // CheckPasscodePolicyChangedAsync read.
            get { return PasswordPolicyEnabled; }
        }

        /// <summary>
        ///     The allow default password key.
        /// </summary>
        public static string KeyPasswordPolicyDefaultPasswordAllowed
        {
            get { return PasswordPolicyDefaultPasswordAllowed; }
        }

        /// <summary>
        ///     The password required min length key.
        /// </summary>
        public static string KeyPasswordPolicyMinLength
        {
            get { return PasswordPolicyMinLength; }
        }

        /// <summary>
        ///     The password required mix digit key.
        /// </summary>
        public static string KeyPasswordPolicyDigitRequired
        {
            get { return PasswordPolicyDigitRequired; }
        }

        /// <summary>
        ///     The password required mix upper key.
        /// </summary>
        public static string KeyPasswordPolicyUpperRequired
        {
            get { return PasswordPolicyUpperRequired; }
        }

        /// <summary>
        ///     The password required mix low key.
        /// </summary>
        public static string KeyPasswordPolicyLowerRequired
        {
            get { return PasswordPolicyLowerRequired; }
        }

        /// <summary>
        ///     The password required mix special key.
        /// </summary>
        public static string KeyPasswordPolicySpecialRequired
        {
            get { return PasswordPolicySpecialRequired; }
        }

        /// <summary>
        ///     The password expires in n days key.
        /// </summary>
        public static string KeyPasswordPolicyExpiresInNDays
        {
            get { return PasswordPolicyExpiresInNDays; }
        }

        /// <summary>
        ///     The password required min unique chars key.
        /// </summary>
        public static string KeyPasswordPolicyMinUniqueChars
        {
            get { return PasswordPolicyMinUniqueChars; }
        }

        /// <summary>
        ///     The password lock timeout key.
        /// </summary>
        public static string KeyPasswordPolicyLockTimeout
        {
            get { return PasswordPolicyLockTimeout; }
        }

        /// <summary>
        ///     The password policy retry limit key.
        /// </summary>
        public static string KeyPasswordPolicyRetryLimit
        {
            get { return PasswordPolicyRetryLimit; }
        }

        /// <summary>
        ///     The proxy application endpoint key.
        /// </summary>
        public static string KeyProxyApplicationEndpoint
        {
            // The key whose value SetApplicationEndpointUrl may override and
            // ApplicationEndpointUrl converts.
            get { return ProxyApplicationEndpoint; }
        }

        /// <summary>
        ///     The proxy push endpoint key.
        /// </summary>
        public static string KeyProxyPushEndpoint
        {
            get { return "ProxyPushEndpoint"; }
        }

        /// <summary>
        ///     The published to mobile place key.
        /// </summary>
        public static string KeyPublishedToMobilePlace
        {
            get { return "PublishedToMobilePlace"; }
        }

        /// <summary>
        ///     The upload logs key
        /// </summary>
        public static string KeyUploadLogs
        {
            get { return "UploadLogs"; }
        }

        /// <summary>
        ///     The wns channel URI key
        /// </summary>
        public static string KeyWnsChannelURI
        {
            get { return "WnsChannelURI"; }
        }

        /// <summary>
        ///     The wns push enable key
        /// </summary>
        public static string KeyWnsPushEnable
        {
            get { return "WnsPushEnable"; }
        }

        /// <summary>
        ///     The in app messaging enabled key.
        /// </summary>
        public static string KeyInAppMessaging
        {
            get { return "InAppMessaging"; }
        }

        /// <summary>
        ///     The user locale key.
        /// </summary>
        public static string KeyUserLocale
        {
            get { return "UserLocale"; }
        }

        /// <summary>
        ///     The time zone key.
        /// </summary>
        public static string KeyTimeZone
        {
            get { return "TimeZone"; }
        }

        /// <summary>
        ///     The last known location key.
        /// </summary>
        public static string KeyLastKnownLocation
        {
            get { return "LastKnownLocation"; }
        }

        /// <summary>
        ///     The created at key.
        /// </summary>
        public static string KeyCreatedAt
        {
            get { return "CreatedAt"; }
        }

        /// <summary>
        ///     The push group key.
        /// </summary>
        public static string KeyPushGroup
        {
            get { return "PushGroup"; }
        }

        /// <summary>
        ///     The email key.
        /// </summary>
        public static string KeyEmail
        {
            get { return "Email"; }
        }

        /// <summary>
        ///     The category key.
        /// </summary>
        public static string KeyCategory
        {
            get { return "Category"; }
        }

        /// <summary>
        ///     The capability name key.
        /// </summary>
        public static string KeyCapabilityName
        {
            get { return "CapabilityName"; }
        }

        /// <summary>
        ///     The capability value key.
        /// </summary>
        public static string KeyCapabilityValue
        {
            get { return "CapabilityValue"; }
        }

        #endregion

        #region Write Operations - Service Calls

        /// <summary>
        ///     Represents a parsed entity: a read-only dictionary of its properties together with its inline entries.
        /// </summary>
        internal class Entry : IReadOnlyDictionary<string, IProperty>
        {
            /// <summary>
            /// The wrapped dictionary is held by reference, so the Entry reflects the parser's
            /// dictionary.
            /// </summary>
            private IReadOnlyDictionary<string, IProperty> properties;

            /// <summary>
            ///     Initializes a new instance of the <see cref="Entry" /> class.
            /// </summary>
            /// <param name="properties">The properties.</param>
            /// <exception cref="ArgumentNullException">Properties cannot be null.</exception>
            public Entry(IReadOnlyDictionary<string, IProperty> properties)
            {
                // A null dictionary is rejected, so every Entry has properties to enumerate.
                if (properties == null)
                {
                    throw new ArgumentNullException("properties", "Properties cannot be null.");
                }

                this.properties = properties;
                // Starts empty so the XML parser can add inline entries; the JSON parser replaces
                // it with its own dictionary.
                this.InlineEntries = new Dictionary<string, object>();
            }

            /// <summary>
            ///     Gets the inline entries.
            /// </summary>
            /// <value>The inline entries.</value>
            public Dictionary<string, object> InlineEntries { get; set; }

            /// <summary>
            ///     Returns a value indicating whether the key exists in the entry dictionary.
            /// </summary>
            /// <param name="key">The key.</param>
            /// <returns>True if the key parameter is contained in the dictionary, or false otherwise.</returns>
            public bool ContainsKey(string key)
            {
                return this.properties.ContainsKey(key);
            }

            /// <summary>
            ///     Gets an IEnumerable which can be used to iterate over the keys of the dictionary.
            /// </summary>
            public IEnumerable<string> Keys
            {
                get { return this.properties.Keys; }
            }

            /// <summary>
            ///     Tries to retrieve the value corresponding to the key given as parameter.
            /// </summary>
            /// <param name="key">The key to search for.</param>
            /// <param name="value">This parameter will hold the value that is associated with the key.</param>
            /// <returns>True if the key parameter is contained in the dictionary, false otherwise.</returns>
            public bool TryGetValue(string key, out IProperty value)
            {
                return this.properties.TryGetValue(key, out value);
            }

            /// <summary>
            ///     Gets an IEnumerable which can be used to iterate over the values contained in the dictionary.
            /// </summary>
            public IEnumerable<IProperty> Values
            {
                get { return this.properties.Values; }
            }

            /// <summary>
            ///     Gets the entry property corresponding to the key given as index.
            /// </summary>
            public IProperty this[string key]
            {
                get { return this.properties[key]; }
            }

            /// <summary>
            ///     Gets the number of entries in the dictionary.
            /// </summary>
            public int Count
            {
                get { return this.properties.Count; }
            }

            /// <summary>
            ///     Returns the enumerator object that can be used to iterate over the entries.
            /// </summary>
            /// <returns>The enumerator.</returns>
            public IEnumerator<KeyValuePair<string, IProperty>> GetEnumerator()
            {
                // Enumerates the wrapped dictionary directly.
                return this.properties.GetEnumerator();
            }

            /// <summary>
            ///     Returns the enumerator object that can be used to iterate over the entries.
            /// </summary>
            /// <returns>The enumerator.</returns>
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }
        }

        /// <summary>
        ///     Represents an OData metadata document.
        /// </summary>
        private class Metadata
        {
            /// <summary>
            ///     The current EDM namespace
            /// </summary>
            private XNamespace currentEdmNs;

            /// <summary>
            ///     Initializes a new instance of the <see cref="Metadata" /> class.
            /// </summary>
            /// <param name="metadata">The metadata.</param>
            /// <exception cref="ApplicationSettingsException">Invalid metadata document. No DataServices tag found.</exception>
            public Metadata(string metadata)
            {
                // XDocument.Parse throws XmlException for malformed text before any structural
                // checks.
                var xDocument = XDocument.Parse(metadata);
                // The DataServices element must sit directly under a root Edmx element in the EDMX
                // namespace.
                XElement dataServicesNode =
                    xDocument.Elements(edmxNs + "Edmx").Elements(edmxNs + "DataServices").FirstOrDefault();
                if (dataServicesNode == null)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "Invalid metadata document. No DataServices tag foubd.");
                }

                // The DataServiceVersion attribute in the metadata namespace is required; a null
                // result counts as missing.
                var dataServicesVersion = dataServicesNode.MandatoryAttribute(metaNs + "DataServiceVersion");
                if (dataServicesVersion == null)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "Invalid metadata document. DataServiceVersion is missing.");
                }

                // Only the exact text 1.0 selects the older EDM namespace; any other version, such
                // as 2.0, selects the newer one, and Schema elements in the other namespace are
                // then not found.
                this.currentEdmNs = dataServicesVersion.Value == "1.0" ? edmNsVersion1 : edmNsVersion2;

                // Every Schema child in the chosen namespace contributes; at least one is
                // required.
                List<XElement> settingsMetadataNodes =
                    xDocument.Elements(edmxNs + "Edmx").Elements(edmxNs + "DataServices").Elements(
                        this.currentEdmNs + "Schema").ToList();
                if (settingsMetadataNodes.Count <= 0)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "Invalid metadata document");
                }

                // complex types
                var complexTypes =
                    settingsMetadataNodes.Elements(this.currentEdmNs + "ComplexType").Select(
                        xe => new ComplexType(this.currentEdmNs, xe)).ToDictionary(ct => ct.Name, ct => ct);

                // An empty result is stored as null, so code reading ComplexTypes must test for
                // null first.
                this.ComplexTypes = complexTypes.Count == 0 ? null : complexTypes;

                // Entity types are keyed by their qualified name, Namespace.Name; duplicate names
                // make ToDictionary throw.
                var entityTypes =
                    settingsMetadataNodes.Elements(this.currentEdmNs + "EntityType").Select(
                        xe => new EntityType(this.currentEdmNs, xe)).ToDictionary(et => et.Name, et => et);
                if (entityTypes.Count <= 0)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "Invalid metadata document, no entity types were found");
                }

                // Assigned before entity sets are built because each EntitySet resolves its type
                // through this table.
                this.EntityTypes = entityTypes;

                // associations
                this.Associations =
                    settingsMetadataNodes.Elements(this.currentEdmNs + "Association").Select(
                        xe => new Association(this.currentEdmNs, xe)).ToDictionary(a => a.Name, a => a);

                // Each EntitySet looks up its EntityType attribute in EntityTypes and throws when
                // that type is not defined.
                var entitySets =
                    settingsMetadataNodes.Elements(this.currentEdmNs + "EntityContainer").Elements(
                        this.currentEdmNs + "EntitySet").Select(xe => new EntitySet(xe, this.EntityTypes)).ToDictionary(
                            es => es.Name, es => es);

                // At least one entity set is required, since the settings entity type is reached
                // through one.
                if (entitySets.Count <= 0)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "Invalid metadata document, no entity sets were found");
                }

                this.EntitySets = entitySets;
            }

            /// <summary>
            ///     Gets or sets the entity types.
            /// </summary>
            /// <value>The entity types.</value>
            public IReadOnlyDictionary<string, EntityType> EntityTypes { get; internal set; }

            /// <summary>
            ///     Gets or sets the entity sets.
            /// </summary>
            /// <value>The entity sets.</value>
            public IReadOnlyDictionary<string, EntitySet> EntitySets { get; internal set; }

            /// <summary>
            ///     Gets or sets the complex types.
            /// </summary>
            /// <value>The complex types.</value>
            public IReadOnlyDictionary<string, ComplexType> ComplexTypes { get; internal set; }

            /// <summary>
            ///     Gets or sets the associations.
            /// </summary>
            /// <value>The associations.</value>
            public IReadOnlyDictionary<string, Association> Associations { get; internal set; }
        }

        /// <summary>
        /// Enumerates the multiplicities allowed in an association end.
        /// </summary>
        private enum Multiplicity
        {
            /// <summary>
            /// The zero or one multiplicity
            /// </summary>
            ZeroOrOne = 0,

            /// <summary>
            /// The one multiplicity
            /// </summary>
            One = 1,

            /// <summary>
            /// The any multiplicity
            /// </summary>
            Any = 2
        }

        /// <summary>
        ///     Class MetaProperty
        ///     This class describes a single property of the metadata model.
        /// </summary>
        [DebuggerDisplay("{Name} : {TypeName}; ReadOnly = {IsReadOnly}, Nullable = {IsNullable}")]
        internal class MetaProperty : IMetaProperty
        {
            /// <summary>
            ///     Maps the name of all known Edm.* type names into the value type enum
            /// </summary>
            /// <param name="name">The name.</param>
            /// <returns>The corresponding value type enum value</returns>
            /// <exception cref="ApplicationSettingsException">Invalid property type</exception>
            internal static MetaValueType MapTypeNameToEdmType(string name)
            {
                // Null, empty or blank type names throw.
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "Invalid property type: name cannot be null, empty or whitespaces only.");
                }

                // Matching is case-insensitive, so Edm.Int32 and edm.int32 both give Int32; any
                // name not listed, including qualified complex type names, maps to Complex.
                switch (name.ToLower())
                {
                    case "edm.string":
                        return MetaValueType.String;
                    case "edm.boolean":
                        return MetaValueType.Boolean;
                    case "edm.byte":
                        return MetaValueType.Byte;
                    case "edm.sbyte":
                        return MetaValueType.Int8;
                    case "edm.int16":
                        return MetaValueType.Int16;
                    case "edm.int32":
                        return MetaValueType.Int32;
                    case "edm.int64":
                        return MetaValueType.Int64;
                    case "edm.double":
                        return MetaValueType.Double;
                    case "edm.single":
                        return MetaValueType.Single;
                    case "edm.datetime":
                        return MetaValueType.DateTime;
                    default:
                        return MetaValueType.Complex;
                }
            }

            /// <summary>
            ///     Initializes a new instance of the <see cref="MetaProperty" /> class.
            /// </summary>
            internal MetaProperty(string name, MetaValueType type)
            {
                // The name must be non-blank; the type is taken as given.
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "Invalid property name", new ArgumentException(name, "Invalid property name"));
                }

                this.Name = name;
                this.Type = type;
            }

            /// <summary>
            ///     Initializes a new instance of the <see cref="MetaProperty" /> class.
            /// </summary>
            /// <param name="element">The element.</param>
            /// <exception cref="ApplicationSettingsException">parameter cannot be null</exception>
            internal MetaProperty(XElement element)
            {
                // A null element is reported as an invalid metadata document with the argument
                // error as inner exception.
                if (element == null)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "parameter cannot be null", new ArgumentNullException("element", "parameter cannot be null"));
                }

                // The Name attribute is required.
                XAttribute nameAttribute = element.MandatoryAttribute("Name");
                if (nameAttribute == null)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "Invalid 'Property' element; the 'Name' attribute is invalid.");
                }

                this.Name = nameAttribute.Value;

                // A missing Type attribute passes null to MapTypeNameToEdmType, which throws
                // before typeAttribute.Value is read on the next line.
                XAttribute typeAttribute = element.MandatoryAttribute("Type");
                this.Type = MapTypeNameToEdmType(typeAttribute == null ? null : typeAttribute.Value);
                this.TypeName = typeAttribute.Value;

                // Nullable defaults to true when the attribute is absent.
                bool? nullable = element.OptionalBoolAttributeValue("Nullable");
                this.IsNullable = nullable == null || nullable.Value;

                // The read-only flag defaults to true when absent, so only properties explicitly
                // marked false are writable and reach GetWritableSettings and updates.
                bool? readonlyAttribute = element.OptionalBoolAttributeValue(supNs + "ReadOnly");
                this.IsReadOnly = readonlyAttribute == null || readonlyAttribute.Value;

                // Only the text collection, in any letter case, marks a collection; an absent or
                // blank attribute leaves CollectionKind at its default value.
                XAttribute collectionKindAttribute = element.Attribute("CollectionKind");
                if (collectionKindAttribute != null && string.IsNullOrWhiteSpace(collectionKindAttribute.Value) == false)
                {
                    var collectionKindString = collectionKindAttribute.Value.ToLower();
                    if (collectionKindString == "collection")
                    {
                        this.CollectionKind = SettingsCollectionMode.Collection;
                    }
                    else
                    {
                        this.CollectionKind = SettingsCollectionMode.None;
                    }
                }
            }

            /// <summary>
            ///     Gets the type of the property.
            /// </summary>
            /// <value>The type of the property.</value>
            public MetaValueType Type { get; private set; }


            /// <summary>
            ///     Validates the specified property value.
            /// </summary>
            /// <param name="propertyValue">The property value.</param>
            /// <returns>True if the value can be assigned to the internal model property; false otherwise.</returns>
            public bool Validate(object propertyValue)
            {
                // Null is valid exactly when the property is nullable.
                if (propertyValue == null)
                {
                    return this.IsNullable;
                }

                switch (this.Type)
                {
                    // Boolean and String require the exact CLR type.
                    case MetaValueType.Boolean:
                        return propertyValue is bool;

                    case MetaValueType.String:
                        return propertyValue is string;

                    // Integer kinds up to Int32 get a range check through ValidateNumber.
                    case MetaValueType.Byte:
                    case MetaValueType.Int8:
                    case MetaValueType.Int16:
                    case MetaValueType.Int32:
                        return this.ValidateNumber(propertyValue);

                    // A complex value passes only for a collection property holding an
                    // ICollection, such as the parsed lists, or a complex Property; anything else
                    // throws instead of returning false.
                    case MetaValueType.Complex:
                        if (this.CollectionKind == SettingsCollectionMode.Collection &&
                            (propertyValue is System.Collections.ICollection || propertyValue is Property &&
                             (propertyValue as Property).Type == MetaValueType.Complex))
                        {
                            return true;
                        }

                        throw new ApplicationSettingsException(
                            SettingsErrorKind.InvalidProperty, "Complex types cannot hold primitive values.");

                    // The remaining types, Int64, Single, Double and DateTime, pass without a
                    // check.
                    default:
                        return true;
                }
            }

            /// <summary>
            ///     Validates the number.
            /// </summary>
            /// <param name="numberValue">The number value.</param>
            /// <returns>A boolean.</returns>
            public bool ValidateNumber(object numberValue)
            {
                // Non-numeric values fail immediately.
                if (!numberValue.IsNumber())
                {
                    return false;
                }

                // Numeric CLR types are widened to double for one range comparison; a numeric type
                // not listed leaves value null and fails.
                double? value = null;

                if (numberValue is sbyte)
                {
                    value = (sbyte) numberValue;
                }

                if (numberValue is byte)
                {
                    value = (byte) numberValue;
                }
                else if (numberValue is short)
                {
                    value = (short) numberValue;
                }
                else if (numberValue is int)
                {
                    value = (int) numberValue;
                }
                else if (numberValue is long)
                {
                    value = (long) numberValue;
                }
                else if (numberValue is double)
                {
                    value = (double) numberValue;
                }
                else if (numberValue is float)
                {
                    value = (float) numberValue;
                }

                if (value == null)
                {
                    return false;
                }

                // Ranges per target type: for example a long 300 fails Byte because it exceeds
                // 255, and 2147483648 fails Int32.
                switch (this.Type)
                {
                    case MetaValueType.Byte:
                        return value >= 0 && value <= 255;
                    case MetaValueType.Int8:
                        return value >= -128 && value <= 127;
                    case MetaValueType.Int16:
                        return value >= -32768 && value <= 32767;
                    case MetaValueType.Int32:
                        return value >= -2147483648 && value <= 2147483647;
                    case MetaValueType.Int64:
                        return value >= -9223372036854775808 && value <= 9223372036854775807;
                    case MetaValueType.Single:
                        return value >= float.MinValue && value <= float.MaxValue;
                }

                // Types without a case here fail.
                return false;
            }

            /// <summary>
            ///     Gets the property name.
            /// </summary>
            /// <value>The name of the property.</value>
            public string Name { get; private set; }

            /// <summary>
            ///     Gets a value indicating whether this property is nullable.
            /// </summary>
            public bool IsNullable { get; internal set; }

            /// <summary>
            ///     Gets a value indicating whether the property is read-only.
            /// </summary>
            public bool IsReadOnly { get; internal set; }

            /// <summary>
            ///     Gets the type name of the property; for the Edm types these should respect the model conventions, e.g Edm.Int32
            ///     should
            ///     be given for a 32 bit number.
            /// </summary>
            public string TypeName { get; internal set; }

            /// <summary>
            ///     Gets the kind of the collection that can be defined for each metadata property.
            /// </summary>
            public SettingsCollectionMode CollectionKind { get; internal set; }

            PropertyType IMetaProperty.Type => (PropertyType)this.Type;

            CollectionKind IMetaProperty.CollectionKind => (CollectionKind)this.CollectionKind;
        }

        /// <summary>
        ///     Class EntityProperty
        /// </summary>
        [DebuggerDisplay("{Name} : {TypeName}; Value: {Value}; ReadOnly = {IsReadOnly}, Nullable = {IsNullable}, IsDirty = {IsDirty}")]
        internal sealed class Property : MetaProperty, IProperty
        {
            /// <summary>
            ///     The property value.
            /// </summary>
            private object propertyValue;

            /// <summary>
            ///     Parses the value for a property, accounting for type and nullable.
            /// </summary>
            /// <param name="metaProperty">The meta property describing the requested parsed value</param>
            /// <param name="value">The string value to parse</param>
            /// <returns>The parsed value, which can be of different type depending upon the type</returns>
            /// <exception cref="ApplicationSettingsException">
            ///     The value cannot be null, or complex types cannot have values.
            /// </exception>
            internal static object ParseValue(IMetaProperty metaProperty, string value)
            {
                // Null input returns null for nullable properties and throws for non-nullable
                // ones.
                if (value == null)
                {
                    if (metaProperty.IsNullable == false)
                    {
                        throw new ApplicationSettingsException(
                            SettingsErrorKind.InvalidProperty, "The value cannot be null.", new ArgumentNullException("value", "The value cannot be null."));
                    }

                    return null;
                }

                // Invariant culture, so "1.5" parses as 1.5 whatever the device locale.
                var formatProvider = CultureInfo.InvariantCulture;

                switch ((MetaValueType)metaProperty.Type)
                {
                    case MetaValueType.Boolean:
                        // bool.Parse accepts true or false in any letter case; other text such as
                        // 1 throws FormatException.
                        return bool.Parse(value);

                    case MetaValueType.Byte:
                        // Number parsing throws FormatException for non-numeric text and
                        // OverflowException when out of range, for example "256" for Byte.
                        return byte.Parse(value, formatProvider);

                    case MetaValueType.Int8:
                        return sbyte.Parse(value, formatProvider);

                    case MetaValueType.Int16:
                        return short.Parse(value, formatProvider);

                    case MetaValueType.Int32:
                        return int.Parse(value, formatProvider);

                    case MetaValueType.Int64:
                        return long.Parse(value, formatProvider);

                    case MetaValueType.Single:
                        return float.Parse(value, formatProvider);

                    case MetaValueType.Double:
                        return double.Parse(value, formatProvider);

                    case MetaValueType.DateTime:
                        return DateTime.Parse(value, formatProvider);

                    // A complex value cannot be built from a single string.
                    case MetaValueType.Complex:
                        throw new ApplicationSettingsException(
                            SettingsErrorKind.InvalidProperty, 
                            "Complex types cannot have values (property: '" + metaProperty.Name + "')!",
                            new ArgumentException(
                                "Complex types cannot have values (property: '" + metaProperty.Name + "')!", "value"));
                    // String and unlisted types return the text unchanged.
                    default:
                        return value;
                }
            }

            /// <summary>
            /// Overrides the value associated internally to this property
            /// </summary>
            /// <param name="value">
            /// The value to be set
            /// </param>
            internal void OverrideValue(object value)
            {
                // Sets the value without the read-only check, validation or dirty flag, which is
                // how SetApplicationEndpointUrl replaces a read-only server value.
                this.propertyValue = value;
            }

            /// <summary>
            ///     Initializes a new instance of the <see cref="Property" /> class.
            /// </summary>
            /// <param name="metaProperty">The meta property.</param>
            internal Property(IMetaProperty metaProperty)
                : base(metaProperty.Name, (MetaValueType)metaProperty.Type)
            {
                // Copies the descriptor fields; IsDirty starts true and the value constructor
                // resets it.
                this.IsNullable = metaProperty.IsNullable;
                this.IsReadOnly = metaProperty.IsReadOnly;
                this.TypeName = metaProperty.TypeName;
                this.IsDirty = true;
                this.CollectionKind = (SettingsCollectionMode)metaProperty.CollectionKind;
            }

            /// <summary>
            ///     Initializes a new instance of the <see cref="Property" /> class.
            /// </summary>
            /// <param name="metaProperty">The meta property.</param>
            /// <param name="propertyValue">The property value.</param>
            internal Property(IMetaProperty metaProperty, object propertyValue)
                : this(metaProperty)
            {
                // The initial value is validated like any assignment, then the property is marked
                // clean so parsed values do not count as changes.
                this.SetPropertyValue(propertyValue);
                this.IsDirty = false;
            }

            /// <summary>
            ///     Gets a value indicating whether this instance is dirty or not.
            /// </summary>
            /// <value><c>true</c> if this instance is dirty; otherwise, <c>false</c>.</value>
            public bool IsDirty { get; private set; }

            /// <summary>
            ///     Gets or sets the value.
            /// </summary>
            public object Value
            {
                get { return this.propertyValue; }

                set
                {
                    // Read-only properties reject assignment; OverrideValue is the route that
                    // bypasses this.
                    if (this.IsReadOnly)
                    {
                        throw new ApplicationSettingsException(
                            SettingsErrorKind.ReadOnlyProperty, "The property value cannot be set because the property is read-only.");
                    }

                    this.SetPropertyValue(value);
                }
            }

            /// <summary>
            ///     Validates the passed object pass as parameter and throws an ApplicationSettingsException
            ///     if the validation of the metadata definition is breached.
            /// </summary>
            /// <param name="value">The value.</param>
            /// <exception cref="ApplicationSettingsException">
            ///     The value of the property ('" + this.Name + "') does not fulfill the restrictions
            ///     defined by the metadata.
            /// </exception>
            private void ValidateAndThrow(object value)
            {
                if (!this.Validate(value))
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidProperty,
                        "The value of the property ('" + this.Name + "') does not fulfill the restrictions defined by the metadata.");
                }
            }

            /// <summary>
            ///     Sets the property value.
            /// </summary>
            /// <param name="value">The value.</param>
            private void SetPropertyValue(object value)
            {
                // Validation runs before assignment, so a rejected value leaves the old value in
                // place; any accepted assignment, even of an equal value, marks the property
                // dirty.
                this.ValidateAndThrow(value);
                this.IsDirty = true;
                this.propertyValue = value;
            }

            /// <summary>
            ///     Serializes the current property to Xml
            ///     (Xml document elements which contains a 'null' attribute)
            /// </summary>
            /// <returns>
            ///     XElement - Xml representation of the current property
            /// </returns>
            public object ToXml()
            {
                // The element sits in the OData data namespace under the property name.
                var propertyElementName = dataNs + this.Name;
                // Strings omit the type attribute, and a null value gets a null marker attribute
                // instead of text; for example an Int32 5 gives an element typed Edm.Int32 with
                // text 5.
                return new XElement(
                    propertyElementName,
                    this.Type == MetaValueType.String ? null : new XAttribute(metaNs + "type", this.TypeName),
                    this.Value != null ? (object) this.ToString() : new XAttribute(metaNs + "null", "true"));
            }

            /// <summary>
            ///     Returns the property value in a string format.
            /// </summary>
            /// <returns>
            ///     A string object that represents the value of the current property.
            /// </returns>
            public override string ToString()
            {
                // Null stays null so ToXml and ParseValue can apply their null rules.
                if (this.Value == null)
                {
                    return null;
                }

                switch (this.Type)
                {
                    // Booleans are written lowercase because bool.ToString gives True or False;
                    // other values are written in the invariant culture that ParseValue reads.
                    case MetaValueType.Boolean:
                        return (bool) this.Value == false ? "false" : "true";
                }

                return Convert.ToString(this.Value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        ///     Class EntitySet - corresponding to the <c>EntitySet</c> element
        /// </summary>
        [DebuggerDisplay("{Name} - {Type.Name}")]
        private class EntitySet
        {
            /// <summary>
            ///     Initializes a new instance of the <see cref="EntitySet" /> class.
            /// </summary>
            /// <param name="name">The entity set name.</param>
            /// <param name="type">The entity type.</param>
            /// <exception cref="ApplicationSettingsException">
            ///     Parameter cannot be null or empty - name | Parameter cannot be null - type
            /// </exception>
            public EntitySet(string name, EntityType type)
            {
                // The name must be non-blank.
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "Parameter cannot be null or empty: name", new ArgumentNullException("name", "Parameter cannot be null or empty"));
                }

                // The entity type must be given.
                if (type == null)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "Parameter cannot be null", new ArgumentNullException("type", "Parameter cannot be null"));
                }

                this.Name = name;
                this.Type = type;
            }

            /// <summary>
            ///     Initializes a new instance of the <see cref="EntitySet" /> class from an <c>EntitySet</c> element.
            /// </summary>
            /// <param name="element">Element with ElementName="EntitySet"</param>
            /// <param name="typeLookupTable">A lookup table for the entity types defined in the model.</param>
            /// <exception cref="ApplicationSettingsException">
            ///     The element must have a 'Name' attribute defined |
            ///     The element must have an 'EntityType' attribute defined | The entity type is not defined in the metadata
            /// </exception>
            public EntitySet(XElement element, IReadOnlyDictionary<string, EntityType> typeLookupTable)
            {
                // The Name attribute is required.
                XAttribute nameAttribute = element.MandatoryAttribute("Name");
                if (nameAttribute == null)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "An entity set must have a 'Name' attribute defined");
                }

                this.Name = nameAttribute.Value;

                XAttribute typeAttribute = element.MandatoryAttribute("EntityType");
                if (typeAttribute == null)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "An entity set must have an 'EntityType' attribute defined");
                }

                EntityType entityType = null;
                // The EntityType attribute must be a qualified name matching a parsed entity type,
                // such as applications.Connection.
                if (!typeLookupTable.TryGetValue(typeAttribute.Value, out entityType))
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "The entity type '" + typeAttribute.Value + "' is not defined in the metadata");
                }

                this.Type = entityType;
            }

            /// <summary>
            ///     Gets the element corresponding to the name parameter given as index.
            /// </summary>
            /// <param name="path">The path.</param>
            /// <returns>A MetaProperty.</returns>
            public MetaProperty this[string path]
            {
                // Delegates to the entity type's property lookup, which throws
                // KeyNotFoundException for unknown names.
                get { return this.Type[path]; }
            }

            /// <summary>
            ///     Gets value of the 'Name' attribute of the entity set element.
            /// </summary>
            public string Name { get; private set; }

            /// <summary>
            ///     Gets the value of the 'Type' attribute of the entity set element.
            /// </summary>
            public EntityType Type { get; private set; }
        }

        /// <summary>
        ///     Class ComplexType - corresponding to the <c>ComplexType</c> element.
        /// </summary>
        [DebuggerDisplay("{Name} - Properties: {Properties.Count}")]
        private class ComplexType : IReadOnlyDictionary<string, MetaProperty>
        {
            /// <summary>
            ///     Namespace in which to find properties.
            /// </summary>
            private XNamespace edmNs;

            /// <summary>
            ///     Initializes a new instance of the <see cref="ComplexType" /> class.
            /// </summary>
            /// <param name="edmNs">The edm namespace.</param>
            /// <param name="fqName">Fully qualified name of the complex type</param>
            /// <exception cref="ApplicationSettingsException">Invalid type name</exception>
            public ComplexType(XNamespace edmNs, string fqName)
            {
                // The namespace is required for later property lookups.
                if (edmNs == null)
                {
                    throw new ArgumentNullException("edmNs", "edmNs cannot be null");
                }

                // The qualified name is given directly, so no Schema parent is needed.
                if (string.IsNullOrWhiteSpace(fqName))
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "Invalid type name");
                }

                this.Name = fqName;
                this.edmNs = edmNs;
            }

            /// <summary>
            ///     Initializes a new instance of the <see cref="ComplexType" /> class.
            /// </summary>
            /// <param name="edmNs">The edm namespace.</param>
            /// <param name="element">The element.</param>
            /// <exception cref="ApplicationSettingsException">Invalid metadata document, schema namespace is missing</exception>
            public ComplexType(XNamespace edmNs, XElement element)
            {
                if (edmNs == null)
                {
                    throw new ArgumentNullException("edmNs", "edmNs cannot be null");
                }

                // The namespace comes from the parent Schema element, so the element must have a
                // parent with a Namespace attribute.
                var namespaceAttribute = element.Parent.MandatoryAttribute("Namespace");
                if (namespaceAttribute == null)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "Invalid metadata document, schema namespace is missing");
                }

                var nameAttribute = element.MandatoryAttribute("Name");
                if (nameAttribute == null)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidMetadataDocument, "Invalid metadata document, schema namespace is missing");
                }

                // For example Namespace applications and Name Connection give
                // applications.Connection, the form used by lookups and category terms.
                this.Name = namespaceAttribute.Value + "." + nameAttribute.Value;
                this.edmNs = edmNs;

                // Properties are parsed eagerly; duplicate names throw, and one invalid Property
                // element fails the whole metadata document.
                this.Properties = element.Elements(edmNs + "Property").Select(xe => new MetaProperty(xe)).ToDictionary(
                    mp => mp.Name, mp => mp);
            }

            /// <summary>
            ///     Gets the metaProperty corresponding to the key given as index.
            /// </summary>
            public MetaProperty this[string name]
            {
                // Throws KeyNotFoundException for unknown names.
                get { return this.Properties[name]; }
            }

            /// <summary>
            ///     Gets or sets the name.
            /// </summary>
            /// <value>The name.</value>
            public string Name { get; set; }

            /// <summary>
            ///     Gets or sets the properties.
            /// </summary>
            /// <value>The properties.</value>
            public IReadOnlyDictionary<string, MetaProperty> Properties { get; set; }

            /// <summary>
            ///     Returns a value indicating whether the key exists in the meta properties dictionary.
            /// </summary>
            /// <param name="key">The key.</param>
            /// <returns>True if the key parameter is contained in the dictionary, or false otherwise.</returns>
            public bool ContainsKey(string key)
            {
                return this.Properties.ContainsKey(key);
            }

            /// <summary>
            ///     Gets an IEnumerable which can be used to iterate over the keys of the dictionary.
            /// </summary>
            public IEnumerable<string> Keys
            {
                get { return this.Properties.Keys; }
            }

            /// <summary>
            ///     Tries to retrieve the value corresponding to the key given as parameter.
            /// </summary>
            /// <param name="key">The key to search for.</param>
            /// <param name="value">This parameter will hold the value that is associated with the key.</param>
            /// <returns>True if the key parameter is contained in the dictionary, false otherwise.</returns>
            public bool TryGetValue(string key, out MetaProperty value)
            {
                return this.Properties.TryGetValue(key, out value);
            }

            /// <summary>
            ///     Gets an IEnumerable which can be used to iterate over the values contained in the dictionary.
            /// </summary>
            public IEnumerable<MetaProperty> Values
            {
                get { return this.Properties.Values; }
            }

            /// <summary>
            ///     Gets the number of meta properties.
            /// </summary>
            public int Count
            {
                get { return this.Properties.Count; }
            }

            /// <summary>
            ///     Returns the enumerator object that can be used to iterate over the metaProperties.
            /// </summary>
            /// <returns>The enumerator.</returns>
            public IEnumerator<KeyValuePair<string, MetaProperty>> GetEnumerator()
            {
                return this.Properties.GetEnumerator();
            }

            /// <summary>
            ///     Returns the enumerator object that can be used to iterate over the metaProperties.
            /// </summary>
            /// <returns>The enumerator.</returns>
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }
        }

        /// <summary>
        ///     The EntityType - corresponding to the <c>EntityType</c> element
        /// </summary>
        [DebuggerDisplay("{Name} - Properties: {Properties.Count}")]
        private class EntityType : ComplexType
        {
            /// <summary>
            ///     Gets or sets the defined navigation properties.
            /// </summary>
            /// <value>The defined navigation properties.</value>
            public Dictionary<string, NavigationProperty> NavigationProperties { get; set; }

            /// <summary>
            ///     Initializes a new instance of the <see cref="EntityType" /> class.
            /// </summary>
            /// <param name="edmNs">The edm namespace.</param>
            /// <param name="element">The element.</param>
            public EntityType(XNamespace edmNs, XElement element)
                : base(edmNs, element)
            {
                // navigation properties
                this.ParseNavigationProperties(edmNs, element);
            }

            /// <summary>
            ///     Parses the navigation properties.
            /// </summary>
            /// <param name="element">The element.</param>
            /// <exception cref="ArgumentNullException">
            ///     edmNs cannot be null - edmNs | element cannot be null -
            ///     element
            /// </exception>
            private void ParseNavigationProperties(XNamespace edmNs, XElement element)
            {
                // Both arguments are checked even though the base constructor already used them.
                if (edmNs == null)
                {
                    throw new ArgumentNullException("edmNs", "edmNs cannot be null");
                }

                if (element == null)
                {
                    throw new ArgumentNullException("element", "element cannot be null");
                }

                // Navigation properties are keyed by name; an entity type without any gets an
                // empty dictionary, which the payload parsers iterate.
                this.NavigationProperties =
                    element.Elements(edmNs + "NavigationProperty").Select(xe => new NavigationProperty(xe)).
                        ToDictionary(np => np.Name, np => np);
            }
        }

        /// <summary>
        ///     The NavigationProperty - corresponding to the <c>NavigationProperty</c> element
        /// </summary>
        [DebuggerDisplay("{Name} - Relationship: {Relationship}")]
        private class NavigationProperty
        {
            /// <summary>
            ///     Initializes a new instance of the <see cref="NavigationProperty" /> class.
            /// </summary>
            /// <param name="element">The element.</param>
            /// <exception cref="ArgumentNullException">
            ///     element cannot be null - element
            /// </exception>
            public NavigationProperty(XElement element)
            {
                if (element == null)
                {
                    throw new ArgumentNullException("element", "element cannot be null");
                }

                // Attribute values are taken as given; Relationship and ToRole are later looked up
                // among the associations and their ends.
                this.Name = element.GetAttributeValue("Name");
                this.Relationship = element.GetAttributeValue("Relationship");
                this.FromRole = element.GetAttributeValue("FromRole");
                this.ToRole = element.GetAttributeValue("ToRole");
            }

            /// <summary>
            ///     Gets or sets the name.
            /// </summary>
            /// <value>The name.</value>
            public string Name { get; set; }

            /// <summary>
            ///     Gets or sets the relationship.
            /// </summary>
            /// <value>The relationship.</value>
            public string Relationship { get; set; }

            /// <summary>
            ///     Gets or sets from role.
            /// </summary>
            /// <value>From role.</value>
            public string FromRole { get; set; }

            /// <summary>
            ///     Gets or sets to role.
            /// </summary>
            /// <value>To role.</value>
            public string ToRole { get; set; }
        }

        /// <summary>
        ///     The Association - corresponding to the <c>Association</c> element
        /// </summary>
        private class Association
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="Association" /> class.
            /// </summary>
            /// <param name="edmNs">The edm namespace.</param>
            /// <param name="element">The element.</param>
            internal Association(XNamespace edmNs, XElement element)
            {
                if (edmNs == null)
                {
                    throw new ArgumentNullException("edmNs", "edmNs cannot be null");
                }

                if (element == null)
                {
                    throw new ArgumentNullException("element", "element cannot be null");
                }

                // The namespace comes from the parent Schema element.
                var namespaceAttribute = element.Parent.MandatoryAttribute("Namespace");
                if (namespaceAttribute == null)
                {
                    throw new ApplicationSettingsException(SettingsErrorKind.InvalidMetadataDocument, "Invalid metadata document, schema namespace is missing");
                }

                // The qualified name matches a navigation property's Relationship value; the ends
                // below are keyed by Role, so duplicate roles throw.
                this.Name = namespaceAttribute.Value + "." + element.GetAttributeValue("Name");

                // ends
                this.AssociationEnds =
                    element.Elements(edmNs + "End").Select(xe => new AssociationEnd(xe)).ToDictionary(
                        ae => ae.Role, ae => ae);
            }

            /// <summary>
            ///     Gets or sets the name.
            /// </summary>
            /// <value>The name.</value>
            public string Name { get; set; }

            /// <summary>
            ///     Gets or sets the association ends.
            /// </summary>
            /// <value>The association ends.</value>
            public IReadOnlyDictionary<string, AssociationEnd> AssociationEnds { get; set; }
        }

        /// <summary>
        ///     The AssociationEnd - corresponding to the <c>End</c> element of an association
        /// </summary>
        private class AssociationEnd
        {
            /// <summary>
            ///     Initializes a new instance of the <see cref="AssociationEnd" /> class.
            /// </summary>
            /// <param name="element">The element.</param>
            /// <exception cref="ArgumentNullException">
            ///     element cannot be null - element
            /// </exception>
            public AssociationEnd(XElement element)
            {
                if (element == null)
                {
                    throw new ArgumentNullException("element", "element cannot be null");
                }

                // Type is the qualified name of an entity type, resolved later against
                // Metadata.EntityTypes.
                this.Type = element.GetAttributeValue("Type");

                var multiplicity = element.GetAttributeValue("Multiplicity");
                // "0..1" gives ZeroOrOne, "*" gives Any, and anything else, including "1" or a
                // missing value, gives One.
                this.Multiplicity = multiplicity == "0..1"
                                        ? Multiplicity.ZeroOrOne
                                        : multiplicity == "*" ? Multiplicity.Any : Multiplicity.One;

                // The role is the key used by Association.AssociationEnds.
                this.Role = element.GetAttributeValue("Role");
            }

            /// <summary>
            ///     Gets or sets the type.
            /// </summary>
            /// <value>The type.</value>
            public string Type { get; set; }

            /// <summary>
            ///     Gets or sets the multiplicity.
            /// </summary>
            /// <value>The multiplicity.</value>
            public Multiplicity Multiplicity { get; set; }

            /// <summary>
            ///     Gets or sets the role.
            /// </summary>
            /// <value>The role.</value>
            public string Role { get; set; }
        }

        /// <summary>
        ///     The EDMX namespace
        /// </summary>
        internal static XNamespace edmxNs = (XNamespace) "http://schemas.microsoft.com/ado/2007/06/edmx";

        /// <summary>
        ///     The vendor OData extensions namespace
        /// </summary>
        internal static XNamespace supNs = (XNamespace) "http://schemas.vendor.example/mobile/odata";

        /// <summary>
        ///     urn:schemas-microsoft-com:ado:metadata prefix
        /// </summary>
        internal static XNamespace metaNs =
            (XNamespace) "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        /// <summary>
        ///     The product model namespace version 2006/04/edm
        /// </summary>
        internal static XNamespace edmNsVersion1 = (XNamespace) "http://schemas.microsoft.com/ado/2006/04/edm";

        /// <summary>
        /// Selected unless the DataServiceVersion is exactly 1.0.
        /// </summary>
        internal static XNamespace edmNsVersion2 = (XNamespace) "http://schemas.microsoft.com/ado/2008/09/edm";

        /// <summary>
        ///     urn:schemas-microsoft-com:ado:data prefix
        /// </summary>
        internal static XNamespace dataNs =
            (XNamespace) "http://schemas.microsoft.com/ado/2007/08/dataservices";

        /// <summary>
        ///     Class PayloadParser
        /// </summary>
        private static class PayloadParser
        {
            /// <summary>
            ///     The atom ns
            /// </summary>
            private static XNamespace atomNs = "http://www.w3.org/2005/Atom";

            /// <summary>
            ///     The meta ns
            /// </summary>
            private static XNamespace metaNs =
                "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

            /// <summary>
            ///     The data services ns
            /// </summary>
            private static XNamespace dataservicesNs =
                "http://schemas.microsoft.com/ado/2007/08/dataservices";

            /// <summary>
            ///     Defines the names of artifacts which are not settings nodes
            /// </summary>
            private static ISet<string> blackListForSettings = new HashSet<string> { "__metadata" };

            // XML payload parser
            #region XML Payload Parsing

            /// <summary>
            ///     Converts a raw entity payload into a dictionary of properties, according to the type and the metadata.
            /// </summary>
            /// <param name="payload">The value.</param>
            /// <param name="payloadType">The type.</param>
            /// <param name="metadata">The metadata.</param>
            /// <returns>The decorated data.</returns>
            /// <exception cref="ApplicationSettingsException">Invalid entity payload!</exception>
            public static Entry ParseXmlEntityPayload(
                string payload, EntityType payloadType, Metadata metadata)
            {
                // Complex types for nested properties; null when the metadata declares none.
                var typedLookupTable = metadata.ComplexTypes;

                // Malformed XML throws XmlException here.
                var xdoc = XDocument.Parse(payload);
                XElement rootNode = xdoc.Root;
                // The root must be an Atom entry element.
                if (rootNode == null || rootNode.Name != atomNs + "entry")
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidEntityPayload, "Invalid entity payload!");
                }

                // category check
                XElement categoryNode = rootNode.Element(atomNs + "category");
                XAttribute termAttribute = null;
                // A category element with a term attribute is required.
                if (categoryNode == null || (termAttribute = categoryNode.MandatoryAttribute("term")) == null)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidEntityPayload, "Invalid entity payload!");
                }

                // The term must equal the qualified entity type name, for example
                // applications.Connection.
                if (termAttribute.Value != payloadType.Name)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidEntityPayload, "Invalid entity payload, wrong type referenced in the category tag.");
                }

                // Properties are expected under entry, content and the metadata properties
                // element.
                List<XElement> propertyNodes =
                    xdoc.Elements(atomNs + "entry").Elements(atomNs + "content").Elements(metaNs + "properties").
                        ToList();

                if (propertyNodes.Count <= 0)
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidEntityPayload, "Invalid entity payload, no properties could be found");
                }

                // Only the first properties block is parsed.
                var entry = new Entry(XmlParseProperties(propertyNodes.First(), payloadType, typedLookupTable));

                // For each navigation property of the type, links whose rel ends with the property
                // name are collected; this is a suffix test, so any rel value ending in that name
                // counts.
                foreach (var navigationPropertyKey in payloadType.NavigationProperties.Keys)
                {
                    var navigationPropertyNodes =
                        xdoc.Elements(atomNs + "entry")
                            .Elements(atomNs + "link")
                            .Where(xe =>
                                {
                                    XAttribute relAttribute = xe.Attribute("rel");
                                    return relAttribute != null && relAttribute.Value.EndsWith(navigationPropertyKey);
                                })
                            .ToList();

                    if (navigationPropertyNodes.Count > 0)
                    {
                        var navigationProperty = payloadType.NavigationProperties[navigationPropertyKey];
                        Association association = null;
                        EntityType inlineEntityType = null;
                        // A missing association, end or entity type leaves the locals null, and
                        // the navigation property is then skipped.
                        metadata.Associations.TryGetValue(navigationProperty.Relationship, out association);
                        AssociationEnd associationEnd = null;
                        if (association != null)
                        {
                            association.AssociationEnds.TryGetValue(navigationProperty.ToRole, out associationEnd);
                        }

                        if (associationEnd != null)
                        {
                            metadata.EntityTypes.TryGetValue(associationEnd.Type, out inlineEntityType);

                            // Only ends with multiplicity Any are read; single-valued ends are
                            // ignored.
                            if (associationEnd.Multiplicity == Multiplicity.Any)
                            {
                                // Each Atom entry inside the inline feed is parsed recursively
                                // against the end's entity type and reduced to its property
                                // dictionary, dropping its own inline entries.
                                var parsedInlineEntities =
                                    navigationPropertyNodes.Elements(metaNs + "inline")
                                        .Elements(atomNs + "feed")
                                        .Elements(atomNs + "entry")
                                        .Select(
                                            xe =>
                                            ParseXmlEntityPayload(xe.ToString(), inlineEntityType, metadata))
                                        .Select(
                                            p => p.ToDictionary(e => e.Key, e => e.Value)).ToList();
                                // Stored under the navigation property name, which
                                // SetFeatureVectorPolicy looks up.
                                entry.InlineEntries.Add(
                                    navigationPropertyKey,
                                    parsedInlineEntities);
                            }
                        }
                    }
                }

                return entry;
            }

            /// <summary>
            ///     Parses the Xml tags that are properties of the entity config
            /// </summary>
            /// <param name="entityProperties">The XML content</param>
            /// <param name="metaNode">The XML schema</param>
            /// <param name="complexTypes">The complex type definition</param>
            /// <returns>A dictionary upon the parsed properties</returns>
            private static Dictionary<string, IProperty> XmlParseProperties(
                XElement entityProperties,
                IReadOnlyDictionary<string, MetaProperty> metaNode,
                IReadOnlyDictionary<string, ComplexType> complexTypes)
            {
                // Only children in the data services namespace are settings; each becomes one
                // Property keyed by name, and duplicate element names throw.
                return
                    entityProperties.Elements()
                        .Where(xe => xe.Name.Namespace == dataservicesNs)
                        .Select(xe => XmlParseProperty(xe, metaNode, complexTypes))
                        .ToDictionary(p => p.Name, p => p);
            }

            /// <summary>
            ///     Parses an Xml tag that is a property of the entity config
            ///     Compares parsed element with schema Tag Name and checks if an additional attribute 'null' is found, suggesting that
            ///     it actually has no meaningful value.
            /// </summary>
            /// <param name="xe">The Xml element which represents the ApplicationConnection property value in Xml format </param>
            /// <param name="metaNode">The Xml schema definition</param>
            /// <param name="complexTypes">The complex types defined in the Xml schema</param>
            /// <returns>
            ///     EntityProperty
            /// </returns>
            /// <exception cref="ApplicationSettingsException">Property with name '" + xe.Name.LocalName + "' does not exist in the metadata</exception>
            private static IProperty XmlParseProperty(
                XElement xe,
                IReadOnlyDictionary<string, MetaProperty> metaNode,
                IReadOnlyDictionary<string, ComplexType> complexTypes)
            {
                MetaProperty metaProperty = null;
                // Unlike the JSON parser, an element without a metadata property throws
                // InvalidProperty.
                if (!metaNode.TryGetValue(xe.Name.LocalName, out metaProperty))
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidProperty, "Property with name '" + xe.Name.LocalName + "' does not exist in the metadata");
                }

                // The element's text content is the raw value.
                var valueAsString = xe.Value;
                var attribute = xe.Attribute(metaNs + "null");
                // A null marker set to true makes the value null, so ParseValue then applies the
                // nullable rule; the marker text must parse as a boolean.
                if (attribute != null && bool.Parse(attribute.Value))
                {
                    valueAsString = null;
                }

                // Primitive types parse the text read above; complex types recurse into the given
                // element's children using the complex type named by TypeName.
                Func<XElement, object> parser =
                    (xElement) =>
                        metaProperty.Type != MetaValueType.Complex
                            ? Property.ParseValue(metaProperty, valueAsString)
                            : XmlParseProperties(
                                xElement, complexTypes[metaProperty.TypeName], complexTypes);

                // Collections parse each element child into a list; other properties parse the
                // element itself. The Property constructor then validates the result.
                return new Property(
                    metaProperty,
                    metaProperty.CollectionKind == SettingsCollectionMode.Collection
                        ? xe.Elements(dataservicesNs + "element").Select(subxe => parser(subxe)).ToList()
                        : parser(xe));
            }

            #endregion

            // XML writer.
            #region XML Payload Writing

            /// <summary>
            ///     Creates a payload containing the dirty settings.
            /// </summary>
            /// <param name="dirtySettings">The dirty settings</param>
            /// <returns>Payload On POST or PUT</returns>
            /// <param name="connectionId">The value to be included in the payload</param>
            /// <param name="id">The fully qualified id to be used for creating the document</param>
            /// <param name="typeName">The application's type name, to be used for creating the document</param>
            internal static string CreateXmlPayload(
                Dictionary<string, IProperty> dirtySettings, Uri id, string connectionId, string typeName)
            {
                // Builds an Atom entry with the id, an empty title, a UTC stamp in the pattern
                // yyyy-MM-ddTHH:mm:ssZ, an empty author, an edit link to Connections('id'), a
                // category with the type name and a properties block from each property's ToXml.
                // Every property passed is written, so callers pass only the ones to send.
                var payloadDoc = new XElement(
                    atomNs + "entry",
                    new XElement(atomNs + "id", id.AbsoluteUri),
                    new XElement(atomNs + "title", new XAttribute("type", "text")),
                    new XElement(atomNs + "updated", DateTime.UtcNow.ToString("yyyy-MM-dd\\THH:mm:ss\\Z")),
                    new XElement(atomNs + "author", new XElement(atomNs + "name")),
                    new XElement(
                        atomNs + "link",
                        new XAttribute("title", "Connection"),
                        new XAttribute("href", string.Format("Connections('{0}')", connectionId)),
                        new XAttribute("rel", "edit")),
                    new XElement(
                        atomNs + "category",
                        new XAttribute("term", typeName)),
                    new XAttribute(XNamespace.Xmlns + "d", dataNs),
                    new XAttribute(XNamespace.Xmlns + "m", metaNs),
                    new XElement(
                        atomNs + "content", new XAttribute("type", "application/xml"),
                        new XElement(metaNs + "properties", dirtySettings.Select(kv => kv.Value.ToXml()))));

                // The XElement text has no XML declaration, so one is prepended.
                const string XmlHeader = "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>\r\n";

                return XmlHeader + payloadDoc;
            }

            #endregion


            // Json payload parser
            #region JSON Payload Parsing

            /// <summary>
            /// Parses the json entity payload.
            /// </summary>
            /// <param name="payload">The value.</param>
            /// <param name="payloadType">Type of the payload.</param>
            /// <param name="metadata">The metadata.</param>
            /// <returns>The parsed entry.</returns>
            public static Entry ParseJsonEntityPayload(string payload, EntityType payloadType, Metadata metadata)
            {
                // Complex types for nested properties; null when the metadata declares none.
                var typedLookupTable = metadata.ComplexTypes;
                Dictionary<string, IProperty> settings = new Dictionary<string, IProperty>();

                // A JSON array or scalar is not a JObject and leads to the exception below;
                // malformed text throws from JsonConvert.
                var jsonObject = JsonConvert.DeserializeObject(payload) as JObject;
                if (jsonObject != null)
                {
                    Dictionary<string, object> inlineEntries = null;
                    // Properties are read from the d member; when it is missing or not an object,
                    // ParseProperties throws ArgumentNullException.
                    ParseProperties(jsonObject.GetValue("d") as JObject, payloadType, typedLookupTable, metadata, out settings, out inlineEntries);
                    // The parser's inline entries replace the Entry's initial empty dictionary.
                    return new Entry(settings)
                           {
                               InlineEntries = inlineEntries
                           };
                }
                else
                {
                    throw new ApplicationSettingsException(
                        SettingsErrorKind.InvalidEntityPayload, "Json payload could not be parsed.");                    
                }
            }

            /// <summary>
            ///     Parses the properties.
            /// </summary>
            /// <param name="rawObject">The raw object.</param>
            /// <param name="entityType">The type.</param>
            /// <param name="complexTypes">The complex types.</param>
            /// <param name="metadata">The metadata.</param>
            /// <param name="properties">The parsed properties.</param>
            /// <param name="inlineEntries">The inline entries.</param>
            /// <exception cref="ArgumentNullException">rawObject</exception>
            internal static void ParseProperties(
                JObject rawObject,
                EntityType entityType, 
                IReadOnlyDictionary<string, ComplexType> complexTypes, 
                Metadata metadata, 
                out Dictionary<string, IProperty> properties,
                out Dictionary<string, object> inlineEntries)
            {
                // properties stays null if parsing throws; inlineEntries is a new dictionary in
                // every case.
                properties = null;
                inlineEntries = new Dictionary<string, object>();

                if (rawObject == null)
                {
                    throw new ArgumentNullException("rawObject", "rawObject cannot be null");
                }

                Dictionary<string, IProperty> parsedProperties = new Dictionary<string, IProperty>();

                // Members are handled in payload order.
                foreach (var kv in rawObject)
                {
                    var name = kv.Key;

                    // Do not process properties named in black list (__metadata)
                    // (i.e. Entity type "Connection" must not contain any property with the name "__metadata")
                    if (blackListForSettings.Contains(name))
                    {
                        continue;
                    }

                    try
                    {
                        var value = kv.Value;

                        // Members naming a metadata property are converted; names that match
                        // neither a property nor a navigation property are skipped without error.
                        if (entityType.ContainsKey(name))
                        {
                            MetaProperty property = entityType[name];
                            parsedProperties.Add(name, ParsePropertyValue(value, property, complexTypes));
                        }
                        else if (entityType.NavigationProperties.ContainsKey(name))
                        {
                            // The association and its ToRole end give the entity type of the
                            // inline entries.
                            var navigationProperty = entityType.NavigationProperties[name];
                            Association association = null;
                            EntityType inlineEntityType = null;
                            metadata.Associations.TryGetValue(navigationProperty.Relationship, out association);
                            AssociationEnd associationEnd = null;
                            if (association != null)
                            {
                                association.AssociationEnds.TryGetValue(navigationProperty.ToRole, out associationEnd);
                            }

                            if (associationEnd != null)
                            {
                                metadata.EntityTypes.TryGetValue(associationEnd.Type, out inlineEntityType);
                            }                

                            // Only ends with multiplicity Any are read, from an object shaped like
                            // {"results": [...]}; when results is missing the name is still added
                            // with an empty list.
                            if (inlineEntityType != null && associationEnd.Multiplicity == Multiplicity.Any)
                            {
                                List<Dictionary<string, IProperty>> entityInlineEntries =
                                    new List<Dictionary<string, IProperty>>();
                                var inlineObject = value as JObject;
                                if (inlineObject != null)
                                {
                                    var results = inlineObject.GetValue("results") as JArray;
                                    if (results != null)
                                    {
                                        foreach (JToken inlineEntry in results)
                                        {
                                            // Every element of results must be a JSON object; the
                                            // cast throws otherwise.
                                            JObject inlineEntryAsJsonObject = (JObject)inlineEntry;
                                            Dictionary<string, IProperty> entityParsedInlineProperties = null;
                                            Dictionary<string, object> parsedInlineEntries = null;
                                            // Nested entries are parsed recursively; their own
                                            // inline entries are discarded.
                                            ParseProperties(
                                                inlineEntryAsJsonObject, 
                                                inlineEntityType, 
                                                complexTypes, 
                                                metadata,
                                                out entityParsedInlineProperties,
                                                out parsedInlineEntries);
                                            entityInlineEntries.Add(entityParsedInlineProperties);
                                        }
                                    }
                                }

                                inlineEntries.Add(name, entityInlineEntries);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failing setting's name is logged and the original exception rethrown
                        // with its stack trace.
                        LogonCore2.Logger.LogError("Could not parse setting " + name + " " + ex.Message);
                        throw;
                    }
                }

                // Assigned only after every member has parsed.
                properties = parsedProperties;
            }

            /// <summary>
            /// Parses the property value.
            /// </summary>
            /// <param name="value">The value.</param>
            /// <param name="metaProperty">The meta property.</param>
            /// <param name="complexTypes">The complex types.</param>
            /// <returns>A Property.</returns>
            /// <exception cref="ApplicationSettingsException">Received property value is invalid and cannot be parsed!</exception>
            private static IProperty ParsePropertyValue(
                JToken value,
                MetaProperty metaProperty,
                IReadOnlyDictionary<string, ComplexType> complexTypes)
            {
                Property parsedValue = null;

                // A complex property requires a JSON object, even for a collection, whose items
                // sit under results.
                if (metaProperty.Type == MetaValueType.Complex)
                {
                    JObject complexObject = value as JObject;
                    if (complexObject == null)
                    {
                        throw new ApplicationSettingsException(SettingsErrorKind.InvalidEntityPayload, "Property " + metaProperty.Name + " is not complex as specified in metadata");
                    }

                    ComplexType complexType = null;

                    // The complex type is found by the property's qualified TypeName.
                    if (!complexTypes.TryGetValue(metaProperty.TypeName, out complexType))
                    {
                        throw new ApplicationSettingsException(SettingsErrorKind.InvalidEntityPayload, "ComplexType " + metaProperty.TypeName + " not found in metadata");
                    }

                    if (metaProperty.CollectionKind == SettingsCollectionMode.Collection)
                    {
                        // A missing results array gives an empty list, and non-object items are
                        // skipped.
                        JArray complextValueArray = complexObject.GetValue("results") as JArray;

                        var parsedProperties = new List<Dictionary<string, IProperty>>();

                        if (complextValueArray != null)
                        {
                            parsedProperties.AddRange(
                                complextValueArray.Where(i => i is JObject)
                                                  .Select(i => ParseComplexPropertyJson(complexTypes, i as JObject, complexType)));
                        }

                        // The value is a list of property dictionaries, the shape
                        // ReadFeatureVectorPoliciesAsComplex and CreateObjectFromProperty expect.
                        parsedValue = new Property(metaProperty, parsedProperties);
                    }
                    else if (metaProperty.CollectionKind == SettingsCollectionMode.None)
                    {
                        // A single complex value becomes one property dictionary.
                        parsedValue = new Property(
                            metaProperty, ParseComplexPropertyJson(complexTypes, complexObject, complexType));
                    }
                }
                else
                {
                    // Primitive values are converted, then validated by the Property constructor.
                    parsedValue = new Property(metaProperty, ConvertJsonValue(value, metaProperty));
                }

                return parsedValue;
            }

            /// <summary>
            /// Parses the complex property json.
            /// </summary>
            /// <param name="complexTypes">The complex types.</param>
            /// <param name="complexObject">The complex object.</param>
            /// <param name="complexType">Type of the complex.</param>
            /// <returns>A Dictionary&lt;string, IProperty&gt;.</returns>
            private static Dictionary<string, IProperty> ParseComplexPropertyJson(IReadOnlyDictionary<string, ComplexType> complexTypes, JObject complexObject, ComplexType complexType)
            {
                Dictionary<string, IProperty> parsedSubValues = new Dictionary<string, IProperty>();

                // Walks the metadata's members, not the JSON's: extra JSON members are ignored,
                // and a missing primitive member gives a null token that ConvertJsonValue rejects
                // with ArgumentNullException.
                foreach (var key in complexType.Keys)
                {
                    var complexValue = complexObject.GetValue(key);
                    parsedSubValues.Add(key, ParsePropertyValue(complexValue, complexType[key], complexTypes));
                }

                return parsedSubValues;
            }

            /// <summary>
            /// Converts the json value.
            /// </summary>
            /// <param name="value">The value.</param>
            /// <param name="metaProperty">The meta property.</param>
            /// <returns>The converted value.</returns>
            /// <exception cref="ApplicationSettingsException">Unsupported type  + metaProperty.Type</exception>
            internal static object ConvertJsonValue(JToken value, MetaProperty metaProperty)
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                // JSON null returns null only for nullable properties; otherwise it is passed on
                // to the conversion below rather than accepted.
                if (value.Type == JTokenType.Null && metaProperty.IsNullable)
                {
                    return null;
                }

                // ToObject converts JSON numbers and strings to the target CLR type; an
                // out-of-range number such as 300 for Byte makes the conversion throw.
                switch (metaProperty.Type)
                {
                    case MetaValueType.Single:
                        return value.ToObject<float>();

                    case MetaValueType.Byte:
                        return value.ToObject<byte>();

                    case MetaValueType.Double:
                        return value.ToObject<double>();

                    case MetaValueType.Int8:
                        return value.ToObject<sbyte>();

                    case MetaValueType.Int16:
                        return value.ToObject<short>();

                    case MetaValueType.Int32:
                        return value.ToObject<int>();

                    case MetaValueType.Int64:
                        return value.ToObject<long>();

                    case MetaValueType.String:
                        return value.ToObject<string>();

                    case MetaValueType.Boolean:
                        return value.ToObject<bool>();
                        
                    // DateTime and Complex have no conversion here.
                    default:
                        throw new ApplicationSettingsException(SettingsErrorKind.JsonParserError, "Unsupported type " + metaProperty.Type);
                }
            }

            #endregion

            // JSON Payload Formatter
            #region JSON Payload Writing

            /// <summary>
            /// Create the structure for a JSON payload.
            /// </summary>
            /// <param name="dictionary">The dictionary.</param>
            /// <returns>The JSON payload structure.</returns>
            /// <exception cref="ArgumentException">Dictionary must contain at least one dirty property.</exception>
            /// <exception cref="ApplicationSettingsException">Invalid property value for complex property  + property.Name</exception>
            internal static string CreateJsonPayload(IReadOnlyDictionary<string, IProperty> dictionary)
            {
                // At least one dirty property is required.
                if (dictionary.Any(p => p.Value.IsDirty) == false)
                {
                    throw new ArgumentException("Dictionary must contain at least one dirty property.");
                }

                // Produces a flat JSON object of dirty names and values, without the d wrapper
                // read by the parser; for example a changed DeviceModel gives
                // {"DeviceModel":"value"}.
                return
                    JsonConvert.SerializeObject(
                        dictionary.Where(e => e.Value.IsDirty).ToDictionary(
                            e => e.Key, e => CreateObjectFromProperty(e.Value)));
            }

            /// <summary>
            /// Creates the object from property.
            /// </summary>
            /// <param name="property">The property.</param>
            /// <returns>The object to serialize.</returns>
            /// <exception cref="ApplicationSettingsException">
            /// Invalid property value for complex property  + property.Name
            /// or
            /// Invalid property value for property  + property.Name
            /// </exception>
            internal static object CreateObjectFromProperty(IProperty property)
            {
                if (property.CollectionKind == CollectionKind.Collection)
                {
                    if (property.Type == PropertyType.Complex)
                    {
                        // A complex collection is a list of property dictionaries, each converted
                        // recursively.
                        var complexValues = property.Value as IEnumerable<Dictionary<string, IProperty>>;
                        if (complexValues == null)
                        {
                            // A value of another shape becomes null for nullable properties and
                            // throws otherwise.
                            if (property.IsNullable)
                            {
                                return null;
                            }

                            throw new ApplicationSettingsException(
                                SettingsErrorKind.InvalidEntityPayload,
                                "Invalid property value for complex property " + property.Name);
                        }

                        return complexValues.Select(
                            e =>
                            e.ToDictionary(
                                kv => kv.Key, kv => CreateObjectFromProperty(kv.Value))).ToList();
                    }

                    // A primitive collection must hold IProperty items, each converted
                    // recursively.
                    var values = property.Value as IEnumerable<IProperty>;
                    if (values == null)
                    {
                        if (property.IsNullable)
                        {
                            return null;
                        }

                        throw new ApplicationSettingsException(
                            SettingsErrorKind.InvalidEntityPayload, "Invalid property value for property " + property.Name);
                    }

                    return values.Select(e => CreateObjectFromProperty(e)).ToList();
                }

                // A single complex value becomes a one-level dictionary of raw values; nested
                // properties are not converted further.
                if (property.Type == PropertyType.Complex)
                {
                    var complexValue = property.Value as IReadOnlyDictionary<string, IProperty>;
                    if (complexValue == null)
                    {
                        if (property.IsNullable)
                        {
                            return null;
                        }

                        throw new ApplicationSettingsException(
                            SettingsErrorKind.InvalidEntityPayload, "Invalid property value for property " + property.Name);
                    }

                    return complexValue.ToDictionary(e => e.Key, e => e.Value.Value);
                }

                // Primitive values are returned as they are for Json.NET to serialize.
                return property.Value;
            }

            #endregion
        }

        #endregion
    }
}
