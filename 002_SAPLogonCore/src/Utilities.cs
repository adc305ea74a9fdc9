/*
 * Static helpers for the logon core: a static constructor sets up logging once, and many of the
 * other methods turn a RegistrationContext2 into absolute addresses. Every address builder takes
 * the scheme from IsHttps, the host from ServerHost and the port from InternalServerPort, where -1
 * lets UriBuilder use the scheme's default port. Path prefixes come from ResourcePath and FarmId
 * and are normalized by GetResourcePath and GetFormattedPathComponent.
 * MapRegistrationServiceVersionToString supplies the version segment. The remaining helpers map
 * HTTP status codes to logon error codes, hash strings, report the assembly version and device
 * facts, and look up localized text.
 */
using System;
using System.Reflection;
using SAP.Supportability;
using SAP.Supportability.Logging;
using Windows.ApplicationModel.Resources;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using Windows.Web.Http;

namespace SAP.Logon.Core
{
    internal static class Utilities
    {
        /// <summary>
        /// Runs once before the first use of Utilities, so every Log, LogWarning and LogError call
        /// goes through a logger set to level ALL with the default destination.
        /// </summary>
        static Utilities()
        {
            SupportabilityFacade.Instance.ClientLogManager.SetLogLevel(ClientLogLevel.ALL);
            SupportabilityFacade.Instance.ClientLogManager.SetLogDestination(ClientLogDestinations.Default);
            Logger = SupportabilityFacade.Instance.GetClientLogger("com.sap.smp.logoncore");
        }

        public static IClientLogger Logger { get; private set; }

        public static void Log(ClientLogLevel clientLogLevel, String message) => Logger.Log(clientLogLevel, message);
        public static void LogWarning(string message) => Logger.LogWarning(message);
        public static void LogError(string message) => Logger.LogError(message);

        /// <summary>
        /// Only 401 and 404 get their own codes. Every other status, success codes included, yields
        /// Unknown, so Forbidden (403) returns Unknown.
        /// </summary>
        internal static LogonErrorCode MapHttpStatusCodeToExceptionType(HttpStatusCode statusCode)
        {
            var errorCode = LogonErrorCode.Unknown;
            switch (statusCode)
            {
                case HttpStatusCode.Unauthorized:
                    errorCode = LogonErrorCode.Unauthorized;
                    break;
                case HttpStatusCode.NotFound:
                    errorCode = LogonErrorCode.NotFound;
                    break;
            }
            return errorCode;
        }

        internal static string GetAssemblyVersion()
        {
            // The assembly containing LogonCore2 must carry an AssemblyFileVersionAttribute,
            // because the lookup result is dereferenced without a null check.
            return typeof(LogonCore2).GetTypeInfo().Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
        }

        internal static string GetDeviceType()
        {
            return "Windows8";
        }

        internal static bool IsWindowsPhone()
        {
                return Windows.System.Profile.AnalyticsInfo.VersionInfo.DeviceFamily == "Windows.Mobile";
        }

        /// <summary>
        /// Joins resource path, farm id, the optional registration segment, the application id and
        /// the suffix into one relative path. Example: ResourcePath "app", FarmId "f1", version
        /// "v2", ApplicationId "com.x.app" and suffix "/$metadata" give
        /// app/f1/odata/applications/v2/com.x.app/$metadata. With isGateway true, the application
        /// id is left out.
        /// </summary>
        private static Uri GetUrlPattern(RegistrationContext2 context, string suffix, bool isApplicationRegistration = true, bool isGateway = false, string registrationServiceVersion = "v1")
        {
            var resourcePath = context.ResourcePath;
            var farmId = context.FarmId;
            var path = ((string.IsNullOrEmpty(resourcePath)) ? "" : resourcePath.EndsWith("/") ? resourcePath : resourcePath + "/") +
                      ((string.IsNullOrEmpty(farmId)) ? "" : farmId.EndsWith("/") ? farmId : farmId + "/") +
                      ((isApplicationRegistration) ? "odata/applications/" + registrationServiceVersion + "/" : "") +
                      ((isGateway) ? "" : context.ApplicationId) + suffix;

            var copyServerPort = context.InternalServerPort;
            return new UriBuilder(context.IsHttps ? "https" : "http", context.ServerHost, copyServerPort, path).Uri;
        }

        internal static Uri CreateApplicationUri(RegistrationContext2 context, string connectionId, ApiVersion registrationServiceVersion)
        {
            // The connection id goes into OData key syntax: for id abc the suffix is
            // /Connections('abc'), appended right after the application id.
            var queryParams = string.Format("/Connections('{0}')", connectionId);
            var serviceVersionFragment = MapRegistrationServiceVersionToString(registrationServiceVersion);
            return GetUrlPattern(context, queryParams, true, false, serviceVersionFragment);
        }

        internal static Uri CreateMetadataUri(RegistrationContext2 context, ApiVersion registrationServiceVersion)
        {
            var serviceVersionFragment = MapRegistrationServiceVersionToString(registrationServiceVersion);
            return GetUrlPattern(context, "/$metadata", true, false, serviceVersionFragment);
        }

        internal static Uri CreateApplicationEndpointUri(RegistrationContext2 context, bool isGateway = false)
        {
            // Skips the registration segment, so the path is resource path, farm id and
            // application id. With isGateway true, only the resource path and farm id remain.
            return GetUrlPattern(context, "", false, isGateway);
        }

        /// <summary>
        /// Takes the prefix from GetResourcePath, then adds the registration segment for the mapped
        /// version and the application id. Example: no resource path, FarmId "f1", urlSuffix "" and
        /// the default V2 give /f1/odata/applications/v2/, then the application id and
        /// /Connections. shouldReturnBaseUri drops the /Connections part.
        /// </summary>
        internal static Uri BuildSmpRegistrationUrl(RegistrationContext2 registrationContext, string urlSuffix, bool shouldReturnBaseUri = false, ApiVersion serviceVersion = ApiVersion.V2)
        {
            return new UriBuilder(
                    registrationContext.IsHttps ? "https" : "http",
                   registrationContext.ServerHost,
                   registrationContext.InternalServerPort,
                   GetResourcePath(registrationContext, urlSuffix) +
                   "odata/applications/" + MapRegistrationServiceVersionToString(serviceVersion) + "/" +
                   registrationContext.ApplicationId + (shouldReturnBaseUri ? "" : "/Connections")).Uri;
        }

        internal static Uri BuildCookieUrl(RegistrationContext2 registrationContext)
        {
            return new UriBuilder(
                registrationContext.IsHttps ? "https" : "http",
               registrationContext.ServerHost,
               registrationContext.InternalServerPort).Uri;
        }

        /// <summary>
        /// Builds the gateway ping address from the resource path and GatewayPingPath, and FarmId
        /// plays no part. Example: ResourcePath "gw", the default ping path and GatewayClient "100"
        /// give gw/sap/bc/ping with query sap-client=100. A blank resource path leaves just the
        /// ping path, and a blank client adds no query.
        /// </summary>
        internal static Uri BuildGatewayRegistrationUrl(RegistrationContext2 registrationContext)
        {
            var resourcePath = registrationContext.ResourcePath;
            if(string.IsNullOrWhiteSpace(resourcePath))
            {
                resourcePath = registrationContext.GatewayPingPath;
            }
            else
            {
                if (!resourcePath.EndsWith("/") )
                {
                    resourcePath = resourcePath + "/";
                }
                resourcePath = resourcePath + registrationContext.GatewayPingPath;
            }

            UriBuilder builder = new UriBuilder(
                registrationContext.IsHttps ? "https" : "http",
                registrationContext.ServerHost,
                registrationContext.InternalServerPort,
                resourcePath)
            {
                Query = string.IsNullOrWhiteSpace(registrationContext.GatewayClient) ? null : "sap-client="+registrationContext.GatewayClient
            };

            return builder.Uri;
        }

        /// <summary>
        /// urlSuffix must be non-null, since EndsWith is called on it. The suffix appears in the
        /// result only when ResourcePath is blank or made only of slashes. Otherwise the result is
        /// a slash, the trimmed resource path, a slash and the formatted farm id. Example:
        /// ResourcePath "/MyApp/" with FarmId "f1" gives /MyApp/f1/. A null ResourcePath with
        /// suffix "" and FarmId "f1" gives /f1/.
        /// </summary>
        internal static string GetResourcePath(RegistrationContext2 registrationContext, string urlSuffix)
        {
            string resourcePath = registrationContext.ResourcePath;

            if (!urlSuffix.EndsWith("/"))
            {
                urlSuffix = urlSuffix + "/";
            }

            if (string.IsNullOrWhiteSpace(resourcePath))
            {
                return urlSuffix + (!string.IsNullOrWhiteSpace(registrationContext.FarmId) ? GetFormattedPathComponent(registrationContext.FarmId) : "");
            }

            resourcePath = resourcePath.Trim('/');
            if (resourcePath.Length == 0)
            {
                resourcePath = (urlSuffix != null || Convert.ToBoolean(urlSuffix.Length) ? urlSuffix : "") + (registrationContext.FarmId != null ? GetFormattedPathComponent(registrationContext.FarmId) : "");
            }
            else
            {
                resourcePath = "/" + resourcePath + "/" + (registrationContext.FarmId != null ? GetFormattedPathComponent(registrationContext.FarmId) : "");
            }
            return resourcePath;
        }

        /// <summary>
        /// Removes one leading slash and adds a trailing one if it is missing: "/f1" becomes "f1/",
        /// and "//f1" becomes "/f1/". Null returns an empty string, and a whitespace-only value
        /// comes back unchanged.
        /// </summary>
        internal static string GetFormattedPathComponent(string suffix)
        {
            if (!string.IsNullOrWhiteSpace(suffix))
            {
                if (suffix.StartsWith("/"))
                {
                    suffix = suffix.Substring(1);
                }
                if (!suffix.EndsWith("/"))
                {
                    suffix = suffix + "/";
                }
            }
            return suffix ?? "";
        }

        /// <summary>
        /// Appends SamlFinishEndpointSuffix, minus one leading slash, to the prefix that
        /// GetResourcePath returns for an empty suffix. Example: no resource path, no farm and the
        /// default suffix give /SAMLAuthLauncher, while ResourcePath "MyApp" gives
        /// /MyApp/SAMLAuthLauncher. The suffix must be non-null, since StartsWith is called on it.
        /// </summary>
        internal static Uri BuildSamlFinishEndpoint(RegistrationContext2 registrationContext, NetworkSettings networkingParameters)
        {
            return new UriBuilder(
                registrationContext.IsHttps ? "https" : "http",
               registrationContext.ServerHost,
               registrationContext.InternalServerPort,
               GetResourcePath(registrationContext, "") +
               (networkingParameters.SamlFinishEndpointSuffix.StartsWith("/") ?
               networkingParameters.SamlFinishEndpointSuffix.Substring(1) : networkingParameters.SamlFinishEndpointSuffix)).Uri;
        }

        /// <summary>
        /// Default and any value not listed fall back to v2. Latest maps to the literal segment
        /// latest.
        /// </summary>
        internal static string MapRegistrationServiceVersionToString(ApiVersion registrationServiceVersion)
        {
            string serviceVersionFragment = "v2";
            switch (registrationServiceVersion)
            {
                case ApiVersion.Default:
                case ApiVersion.V2:
                    serviceVersionFragment = "v2";
                    break;
                case ApiVersion.Latest:
                    serviceVersionFragment = "latest";
                    break;
                case ApiVersion.V1:
                    serviceVersionFragment = "v1";
                    break;
                case ApiVersion.V3:
                    serviceVersionFragment = "v3";
                    break;
                case ApiVersion.V4:
                    serviceVersionFragment = "v4";
                    break;
                default:
                    serviceVersionFragment = "v2";
                    break;
            }
            return serviceVersionFragment;
        }

        /// <summary>
        /// Returns null for null input. Any other string is UTF-8 encoded and hashed with MD5, and
        /// the 16-byte digest comes back as 32 hex characters.
        /// </summary>
        internal static string GetHash(string raw)
        {
            if (raw == null)
                return null;
            var algorithmProvider = HashAlgorithmProvider.OpenAlgorithm("MD5");
            var buffer = CryptographicBuffer.ConvertStringToBinary(raw, BinaryStringEncoding.Utf8);
            return CryptographicBuffer.EncodeToHexString(algorithmProvider.HashData(buffer));
        }

        /// <summary>
        /// Looks the key up in the library's Resources map. Only if loading or lookup throws is the
        /// error logged and the key itself returned, so a failure shows the raw key instead of
        /// text.
        /// </summary>
        internal static string Localize(string key)
        {
            var result = "";
            try
            {
                ResourceLoader rl = ResourceLoader.GetForViewIndependentUse("SAP.Logon.Core/Resources");
                result = rl.GetString(key);
            }
            catch (Exception e)
            {
                Logger.LogError("Language convertion failed: " + e.Message);
                result = key;
            }
            return result;
        }
    }
}
