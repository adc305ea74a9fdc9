/*
 * Registers the app user with the server's registration service and records the result locally. An
 * HTTP client with certificate and credential handling is built first. A service version is then
 * chosen: the server is asked when the context requests the latest, otherwise the fixed one is
 * used. The registration request is sent, stepping down to lower versions while the server rejects
 * it, and relay routing and single sign-on settings are applied first. Only a 201 Created response
 * leads on to storing the cookie URL and parsing application settings. A parse failure deletes the
 * registration and rethrows; otherwise the state is marked registered.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ClientLogLevel = SAP.Supportability.Logging.ClientLogLevel;
using HttpClient = SAP.Net.Http.HttpClient;

namespace SAP.Logon.Core
{
    public sealed partial class LogonCore2
    {
        #region Private methods

        /// <summary>
        /// Register the user
        /// </summary>
        private async Task SafeRegisterUserAsync(LogonContextData context, CancellationTokenSource tokenSource, string domain)
        {
            // The builder's registrationContext is set just below, before its methods are handed
            // out as delegates, because both delegates read it.
            var requestBuilder = new RegistrationRequestBuilder(this);

            // Store LogonContext
            logonContext = context;
            // The context is kept in the logonContext field, and ApplicationId is set here because
            // later log messages and the local-settings key are built from it.
            RegistrationContext2 registrationContext = logonContext.RegistrationContext;
            requestBuilder.registrationContext = registrationContext;

            ApplicationId = registrationContext.ApplicationId;

            var certificateProviderHelper = CreateCertificateProviderHelper();
            var filter = await CreateHandlerAsync(certificateProviderHelper);
            // The client is disposed when this block exits, whether by return or by any of the
            // exceptions thrown below.
            using (var client = CreateHttpClient(filter))
            {
                AddCredentials(registrationContext, filter, client);

                // Both delegates are bound to the same builder and passed down, so each fallback
                // attempt can rebuild the URL and request for a different version.
                Func<Uri, HttpRequestMessage> requestCreator = requestBuilder.CreateRegistrationRequest;
                Func<string, ApiVersion, Uri> uriCreator = requestBuilder.BuildRegistrationUrl;

                ApiVersion registrationServiceVersionToUse;
                // Latest asks the server for its highest supported version; any explicit version
                // is used as is, and the sender will then not fall back either.
                if (registrationContext.RegistrationServiceVersion == ApiVersion.Latest)
                {
                    registrationServiceVersionToUse =
                        await GetRegistrationServiceVersionFromServerAsync(registrationContext, client, tokenSource);
                }
                else
                {
                    registrationServiceVersionToUse = registrationContext.RegistrationServiceVersion;
                }

                // Send the HTTP request
                var versionedResponse = await SendRequestWithRegistrationServiceVersionAsync(
                    registrationServiceVersionToUse, registrationContext, client, uriCreator, requestCreator);
                var response = versionedResponse.responseMessage;
                // The sender may have stepped down from the version passed in, so the version
                // actually used replaces it before settings parsing.
                registrationServiceVersionToUse = versionedResponse.registrationServiceVersion;

                // Only a Latest request is overwritten with the negotiated version; an explicitly
                // chosen version on the context is left untouched.
                if (registrationContext.RegistrationServiceVersion == ApiVersion.Latest)
                {
                    registrationContext.registrationServiceVersion = registrationServiceVersionToUse;
                }

                // Only 201 Created counts as success here; every other code, including 200 OK and
                // 401 Unauthorized, ends in a LogonCoreException.
                if (response.StatusCode != HttpStatusCode.Created)
                {
                    var errorMessage = await response.Content.ReadAsStringAsync();

                    var exceptionType = Utilities.MapHttpStatusCodeToExceptionType(response.StatusCode);
                    Utilities.Log(ClientLogLevel.Warning, "Registration failed. Details: " + response.StatusCode + ", " + errorMessage + " AppID: " + this.ApplicationId);

                    // MAM-1371: Extract the server exception thrown as part of registration flow
                    Exception serverException = null;
                    // EnsureSuccessStatusCode throws only for codes outside 200–299, so for a 200
                    // OK it does not throw, serverException stays null, and the LogonCoreException
                    // carries no inner exception.
                    try
                    {
                        response.EnsureSuccessStatusCode();
                    }
                    catch (Exception ex)
                    {
                        serverException = ex;
                    }
                    throw new LogonCoreException(exceptionType, "Registration failed. Details: " + response.StatusCode + ", " + errorMessage, serverException);
                }

                var localSettings = ApplicationData.Current;
                var url = Utilities.BuildCookieUrl(context.RegistrationContext);
                // The cookie URL is stored per application, keyed by ApplicationId followed by
                // cookieDomain, replacing any earlier value for the same key.
                var key = ApplicationId + cookieDomain;
                if (localSettings.LocalSettings.Values.ContainsKey(key))
                {
                    localSettings.LocalSettings.Values[key] = url.AbsoluteUri;
                }
                else
                {
                    localSettings.LocalSettings.Values.Add(key, url.AbsoluteUri);
                }

                // ExceptionDispatchInfo keeps the original stack trace, so the settings exception
                // can be rethrown after the cleanup delete has run.
                var success = false;
                ExceptionDispatchInfo applicationSettingsException = null;
                try
                {
                    await ParseApplicationSettingsAsync(response, domain, registrationServiceVersionToUse);
                    success = true;
                }
                catch (Exception ex)
                {
                    applicationSettingsException = ExceptionDispatchInfo.Capture(ex);
                }

                // The caller receives the settings-parsing exception; any exception from the
                // cleanup delete below is discarded so it cannot replace it.
                if (!success)
                {
                    // We attempt to delet because we want the application to be able to call RegisterUser again without having to call DeleteRegisteredUser first.
                    // DeleteRegisteredUser already takes into account if registration was left incomplete, so we can safely issue it even if it fails.
                    try
                    {
                        await DeleteRegisteredUserWithLogonContextAsync(context, null, null);
                    }
                    catch (Exception)
                    {
                        //Intentionally left empty.
                    }

                    //There was an error, we're going to rethrow the exception
                    applicationSettingsException.Throw();
                }

                // Saving the application URL is best effort: a failure is only logged, and the
                // user is still marked registered.
                try
                {
                    this.SaveToLocalSettings(keyApplicationUri, this.ApplicationSettings.ApplicationUrl.AbsoluteUri);
                }
                catch (Exception ex)
                {
                    Utilities.Log(ClientLogLevel.Warning, "Could not save application url to the local settings " + ex.Message);
                }

                // This is reached only after a 201 Created response and a successful settings
                // parse.
                this.State.IsRegistered = true;
            }
        }

        /// <summary>
        /// Sends the registration request with the given registration service version. When the server rejects it and the
        /// application asked for the latest version, the request is repeated with the next lower version.
        /// </summary>
        internal async Task<ResponseWithRegistrationServiceVersion> SendRequestWithRegistrationServiceVersionAsync(
            ApiVersion registrationServiceVersionCurrent, RegistrationContext2 registrationContext, HttpClient client,
            Func<string, ApiVersion, Uri> uriCreator, Func<Uri, HttpRequestMessage> requestCreator)
        {
            // The URL is first built for the version passed in; the relay step below may rebuild
            // it.
            string formattedResourcePath = Utilities.GetFormattedPathComponent(registrationContext.ResourcePath);
            Uri registrationUrl = uriCreator(formattedResourcePath, registrationServiceVersionCurrent);
            // The version the application asked for decides whether falling back is allowed,
            // independent of the version currently being tried.
            ApiVersion requestedVersion = registrationContext.RegistrationServiceVersion;
            // The lambda captures the registrationUrl variable, not its current value, so the
            // relay reassignment below also changes the URL the generator uses.
            Func<HttpRequestMessage> requestGenerator = () => requestCreator(registrationUrl);

            // A relay is looked up only when a farm id is set and no resource path was given; the
            // returned path replaces the formatted one.
            if (!string.IsNullOrEmpty(registrationContext.FarmId) &&
                string.IsNullOrEmpty(registrationContext.ResourcePath))
            {
                // Send a GET request to check if relay server is configured
                formattedResourcePath = await CheckResourcePathAsync(client, registrationContext, formattedResourcePath,
                    registrationUrl, tokenSource);

                // have the registration service path point to the traffic cop assigned relay for regular
                // registration
                registrationUrl = uriCreator(formattedResourcePath, registrationServiceVersionCurrent);
            }

            // The single sign-on settings are copied onto the client before sending so its
            // handling of identity-provider responses uses the current networking parameters.
            client.ShouldHandleSamlRequests = ShouldHandleSamlRequests;

            // The finish endpoint is set only when a non-blank suffix is configured; otherwise
            // whatever the client already holds is kept.
            if (!string.IsNullOrWhiteSpace(this.NetworkingParameters.SamlFinishEndpointSuffix))
            {
                // PRQL10280, for cross-platform compatibility
                var samlFinishEndpointPath =
                    Utilities.BuildSamlFinishEndpoint(registrationContext, this.networkingParameters);

                client.SamlAuthenticationProperties.SamlFinishEndpoint = samlFinishEndpointPath;
            }

            client.SamlAuthenticationProperties.SamlIdentifyingHeader =
                this.NetworkingParameters.SamlIdentifyingHeader;
            client.SamlAuthenticationProperties.SamlFinishEndpointParameter =
                this.NetworkingParameters.SamlFinishEndpointParameter;

            // The in-progress flag is set here and is not reset in this method.
            this.State.IsExecutionInProgress = true;

            // Registration service protected by SAML, remove any SAML cookies
            // to enforce SAML authentication flow
            string[] cookieNames = { "X-SMP-APPCID", "X-SUP-APPCID" };
            // Cookies are deleted for the final registration URL, which after the relay step
            // points at the relay path.
            SAP.Net.Http.Utilities.DeleteSharedCookies(registrationUrl, cookieNames);

            var response = await SendRequestAsync(tokenSource, requestGenerator, client);

            // Fallback applies only when Latest was requested and the status is not 200, 201 or
            // 401; a 401 is returned as is. Starting at version 3 with the server answering 404
            // each time, versions 3, 2 and 1 are tried, and the 404 from version 1 is returned
            // together with version 1.
            if (response.StatusCode != HttpStatusCode.Ok && response.StatusCode != HttpStatusCode.Created &&
                response.StatusCode != HttpStatusCode.Unauthorized && requestedVersion == ApiVersion.Latest)
            {
                var canUseLowerVersion = true;
                // Versions below 2 have no lower version, so the last response is returned
                // unchanged.
                if (registrationServiceVersionCurrent >= ApiVersion.V2)
                {
                    registrationServiceVersionCurrent = registrationServiceVersionCurrent - 1;
                }
                else
                {
                    canUseLowerVersion = false;
                }

                if (canUseLowerVersion)
                {
                    return await SendRequestWithRegistrationServiceVersionAsync(registrationServiceVersionCurrent,
                        registrationContext, client, uriCreator, requestCreator);
                }
            }

            // The version returned is the one that produced this response, which may be lower than
            // the one the caller passed in.
            return new ResponseWithRegistrationServiceVersion(response, registrationServiceVersionCurrent);
        }

        /// <summary>
        /// Determining registration service version needed to be used when v2 registration service version is supported by server
        /// </summary>
        /// <param name="registrationContext">registration</param>
        /// <param name="client">client handle</param>
        /// <param name="tokenSource">cancellation token source, may be null</param>
        /// <returns> RegistrationServiceVersion to use</returns>
        private async Task<ApiVersion> GetRegistrationServiceVersionFromServerAsync(
            RegistrationContext2 registrationContext, HttpClient client, CancellationTokenSource tokenSource)
        {
            // The formatted path is used only by the relay check below; the versions URL itself is
            // built from the raw fields, with a null resource path or farm id treated as empty.
            string formattedResourcePath = Utilities.GetFormattedPathComponent(registrationContext.ResourcePath);
            string versionsPath = "mobileservices/management/versions";
            Uri odataUrl = new UriBuilder(
                    registrationContext.IsHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                    registrationContext.ServerHost,
                    registrationContext.InternalServerPort,
                    Path.Combine(registrationContext.resourcePath ?? "", registrationContext.FarmId ?? "", versionsPath)
                ).Uri;
            // The versions query is routed through the relay under the same condition as the
            // registration request, so both reach the same server path.
            if (!string.IsNullOrEmpty(registrationContext.FarmId) &&
                string.IsNullOrEmpty(registrationContext.ResourcePath))
            {
                // Send a GET request to check if relay server is configured
                var relayPath = await CheckResourcePathAsync(client, registrationContext, formattedResourcePath,
                    odataUrl, tokenSource);

                // have the registration service information be obtained from the traffic cop assigned relay, so that client can find out what
                // registration service version supported by the server
                odataUrl = new UriBuilder(
                        registrationContext.IsHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                        registrationContext.ServerHost,
                        registrationContext.InternalServerPort,
                        Path.Combine(relayPath, registrationContext.FarmId, versionsPath)
                    ).Uri;
            }

            // Any failure here, whether a network error, a non-success status or malformed JSON,
            // is swallowed and leads to the default version at the end.
            try
            {
                HttpResponseMessage httpResponse = await client.GetAsync(odataUrl,
                    tokenSource == null ? CancellationToken.None : tokenSource.Token);
                httpResponse.EnsureSuccessStatusCode();

                string serializedQueryResult = await httpResponse.Content.ReadAsStringAsync();
                // The expected body is an object whose "services" object holds "onboarding" as a
                // string, for example {"services":{"onboarding":"2"}}, which yields 2. A JSON
                // number such as 2 is not read as a string, so it falls through to the default.
                JObject jObject = JsonConvert.DeserializeObject(serializedQueryResult) as JObject;
                JToken jToken = null;
                if (jObject != null && jObject.TryGetValue("services", out jToken))
                {
                    JObject servicesAvailable = jToken as JObject;
                    jToken = null;
                    if (servicesAvailable != null && servicesAvailable.TryGetValue("onboarding", out jToken))
                    {
                        string odataResult = (jToken as JValue)?.Value as string;
                        if (!string.IsNullOrEmpty(odataResult))
                        {
                            ushort odataServiceContractVersionMaxSupported = 0;
                            // The parsed value must fit in a ushort and not exceed the largest
                            // defined ApiVersion value; a negative number or text such as "2.0"
                            // fails the parse.
                            if (ushort.TryParse(odataResult, out odataServiceContractVersionMaxSupported) &&
                                Enum.GetValues(typeof(ApiVersion)).Cast<int>().Max() >= odataServiceContractVersionMaxSupported)
                            {
                                return (ApiVersion) odataServiceContractVersionMaxSupported;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Either version numbers obtained from server cannot be parsed as int or server configuration do not support any registration
            // service contract positioned within the range known to trust. The minus two is to help account for the latest enum placeholder
            // and the index being zero based.
            return (ApiVersion) (Enum.GetNames(typeof(ApiVersion)).Length - 2);
        }

        /// <summary>
        /// Returns a task which will complete when the request returns from the network.
        /// </summary>
        /// <param name="tokenSource">Cancellation token source, may be null.</param>
        /// <param name="registrationRequestGenerator">Function which returns the http request that will be used to send the request to obtain registration options.</param>
        /// <param name="client">Http client used to send the request.</param>
        /// <returns></returns>
        private Task<HttpResponseMessage> CreateNetworkTask(CancellationTokenSource tokenSource,
            Func<HttpRequestMessage> registrationRequestGenerator, HttpClient client)
        {
            // The completion source turns the result of the async lambda below into a task the
            // caller can await.
            var completionSource = new TaskCompletionSource<HttpResponseMessage>();

            // The async lambda runs as an async void Action, so every exception is caught inside
            // and forwarded to the task; otherwise it would escape with no caller to observe it.
            Action task = async () =>
            {
                try
                {
                    var result =
                        await client.SendAsync(registrationRequestGenerator,
                            HttpCompletionOption.ResponseContentRead,
                            tokenSource == null ? CancellationToken.None : tokenSource.Token);
                    // A cancelled request reaches the catch below and is passed on through
                    // SetException, so the task faults with the cancellation exception instead of
                    // ending in the canceled state.
                    completionSource.SetResult(result);
                }
                catch (Exception ex)
                {
                    completionSource.SetException(ex);
                }
            };
            // The lambda starts at once and runs until its first await; the task is returned right
            // away and completes when the send finishes or fails.
            task();

            return completionSource.Task;
        }

        #endregion
    }
}
