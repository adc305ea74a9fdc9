/*
 * Registers a device user with a gateway. CompleteRegistrationAsync builds a protocol filter with
 * proxy, cache and client-certificate settings and wraps it in a client. It then passes a request
 * generator to SendRequestAsync, which starts the request on the main view's dispatcher and waits
 * on a completion source for the response. A successful response whose final path ends in the ping
 * path stores the endpoint URL, builds application settings and marks the state registered.
 * UpdateApplicationSettingsFromResponseAsync parses returned settings as XML or JSON and may set
 * the device user's display name. CheckResourcePathAsync picks a relay server path from the
 * configured or reported server type.
 */
using SAP.Logon.Core.Settings;
using SAP.Net.Http;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;
using HttpClient = SAP.Net.Http.HttpClient;

namespace SAP.Logon.Core
{
    public sealed partial class LogonCore2 : INotifyPropertyChanged, IDisposable, ILogonCoreClass
    {
        /// <summary>
        /// A new filter is built on every call. The certificate is added last, once the proxy, UI
        /// and cache settings are in place.
        /// </summary>
        private async Task<HttpBaseProtocolFilter> CreateHandlerAsync(CertificateProviderHelper provider)
        {
            HttpBaseProtocolFilter handler = new HttpBaseProtocolFilter
            {
                UseProxy = NetworkingParameters.UseProxy
            };
            // Setting AllowUI may throw. Any exception is swallowed, so the filter keeps its
            // default for that property and handler creation goes on.
            try
            {
                handler.AllowUI = NetworkingParameters.AllowUI;
            }
            catch (Exception)
            {
                // exception ignored.
            }
            // Reads ask for the most recent content, and responses are not written to the local
            // cache.
            handler.CacheControl.ReadBehavior = HttpCacheReadBehavior.MostRecent;
            handler.CacheControl.WriteBehavior = HttpCacheWriteBehavior.NoCache;
            await provider.AddCertificateToHttpHandlerAsync(handler);
            return handler;
        }

        /// <summary>
        /// Asynchronously starts the registration on the backend.
        /// </summary>
        /// <returns>The Task object</returns>
        public async Task CompleteRegistrationAsync(LogonContextData logonContext)
        {
            this.logonContext = logonContext;
            CertificateProviderHelper provider = this.CreateCertificateProviderHelper();
            HttpBaseProtocolFilter handler = await CreateHandlerAsync(provider);
            // Redirects are turned off for registration. The success check below looks at the path
            // of the response's request message.
            handler.AllowAutoRedirect = false;
            Uri uri = Utilities.BuildGatewayRegistrationUrl(logonContext.RegistrationContext);
            //Request registration on the backend
            HttpClient client = CreateHttpClient(handler);
            try
            {
                client.ShouldHandleSamlRequests = ShouldHandleSamlRequests;
                // Each call builds a fresh GET message. Credentials and the X-SUP-SC header go
                // onto the shared handler and client rather than the message, so they also apply
                // to later requests made through this client.
                Func<HttpRequestMessage> registrationRequestGenerator = () =>
                {
                    HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, uri);
                    // The wildcard has quality 0.9 and the registration type has the default
                    // quality, so the server is asked to prefer the registration type.
                    message.Headers.Accept.Add(new HttpMediaTypeWithQualityHeaderValue("*/*", 0.9));
                    message.Headers.Accept.Add(new HttpMediaTypeWithQualityHeaderValue(RegistrationAcceptHeader));
                    message.Headers.Add("User-Agent", string.Format("Windows SDK {0}", Utilities.GetAssemblyVersion()));
                    this.AddCredentials(logonContext.RegistrationContext, handler, client);
                    if (!string.IsNullOrEmpty(logonContext.RegistrationContext.SecurityConfig))
                    {
                        client.DefaultRequestHeaders.TryAddWithoutValidation("X-SUP-SC",
                            logonContext.RegistrationContext.SecurityConfig);
                    }

                    return message;
                };
                HttpResponseMessage response = await SendRequestAsync(tokenSource, registrationRequestGenerator, client);
                // Registration counts only when the status is a success and the request path ends
                // in sap/bc/ping. Any other response returns without error and leaves
                // State.IsRegistered unchanged.
                if (response.IsSuccessStatusCode && response.RequestMessage.RequestUri.AbsolutePath.EndsWith(RegistrationContext2.DefaultPingPath) == true)
                {
                    CheckSamlChallange(client, response);

                    // The endpoint URL is rebuilt from the same registration context that produced
                    // the request URI.
                    logonContext.RegistrationContext.ApplicationEndpointUrl = Utilities.BuildGatewayRegistrationUrl(logonContext.RegistrationContext).AbsoluteUri;
                    //Complete registration
                    this.applicationSettings = await ApplicationSettings2.CreateApplicationSettingsForDirectGatewayAsync(
                        logonContext.RegistrationContext, networkingParameters, ShouldHandleSamlRequests);
                    State.IsRegistered = true;
                }
            }
            finally
            {
                // The client is disposed in every case, including when sending or creating the
                // settings throws.
                if (client != null)
                {
                    client.Dispose();
                }
            }
        }

        private async Task UpdateApplicationSettingsFromResponseAsync(HttpResponseMessage response, ApiVersion usedRegistrationServiceVersion)
        {
            // For example, a content type equal to RegistrationAcceptHeader or to application/xml
            // selects XML. Anything else, such as application/json, falls through to JSON.
            RawSettingsFormat formatType = response.Content.Headers.ContentType.MediaType == RegistrationAcceptHeader ||  response.Content.Headers.ContentType.MediaType == @"application/xml"
                                                   ? RawSettingsFormat.Xml
                                                   : RawSettingsFormat.Json;
            string rawSettingsRetrieved = await response.Content.ReadAsStringAsync();

            this.applicationSettings = await ApplicationSettings2.ParseApplicationSettingsAsync(
                new ApplicationSettingsCreationSettings(rawSettingsRetrieved, this.logonContext.RegistrationContext)
                {   Format = formatType,
                    NetworkingParameters = this.NetworkingParameters,
                    UserdefinedPasswordPolicy = this.logonContext.PasswordPolicy,
                    CertificateProvider = this.CreateCertificateProviderHelper(),
                    ShouldHandleSamlRequests = ShouldHandleSamlRequests,
                    RegistrationServiceVersion = usedRegistrationServiceVersion
                });

            // In multi-user mode a device user is created if there is none. Its display name is
            // the settings' user name, or the backend user name when that is null or empty.
            if (this.MultiUserMode)
            {
                if (this.LogonContext.RegistrationContext.DeviceUser == null)
                {
                    this.LogonContext.RegistrationContext.DeviceUser = new RegistrationUser();
                }
                this.LogonContext.RegistrationContext.DeviceUser.DisplayName = String.IsNullOrEmpty(this.ApplicationSettings.UserName) ? this.LogonContext.RegistrationContext.BackendUserName : this.ApplicationSettings.UserName;
            }
        }

        /// <summary>
        /// When a resource path is already set, the passed suffix is returned unchanged. Otherwise
        /// the suffix comes from WebServerType, and if it is still empty, from the Server header of
        /// a GET to the URL.
        /// </summary>
        private async Task<string> CheckResourcePathAsync(HttpClient client, RegistrationContext2 registrationContext, string urlSuffix, Uri url, CancellationTokenSource tokenSource)
        {
            // Clear expectations
            client.DefaultRequestHeaders.Expect.Clear();
            if (String.IsNullOrEmpty(registrationContext.ResourcePath) || !Convert.ToBoolean(registrationContext.ResourcePath.Length))
            {
                if (registrationContext.WebServerType == WebServerType.Apache)
                {
                    // For Apache or IIS the formatted default path replaces the suffix without any
                    // network call, and resourcePath is not written on this branch.
                    urlSuffix = Utilities.GetFormattedPathComponent(valueRelayServerDefaultPathApache);
                }
                else if (registrationContext.WebServerType == WebServerType.Iis)
                {
                    urlSuffix = Utilities.GetFormattedPathComponent(valueRelayServerDefaultPathIis);
                }
                // This probe is reached when the server type is neither Apache nor IIS, or when
                // formatting gave an empty path. Only a header whose key is exactly "Server" is
                // used, and only its first value.
                if (String.IsNullOrEmpty(urlSuffix))
                {
                    //fetch all server names
                    List<string> serverHeaders = (await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, tokenSource == null ? CancellationToken.None : tokenSource.Token)).Headers.Where((h) => h.Key == "Server").Select((h) => h.Value).ToList();

                    //fetch first server name
                    string server = serverHeaders.Count() == 0 ? null : serverHeaders.First();

                    // Without a Server header the current suffix is returned and resourcePath
                    // stays as it was.
                    if (server == null)
                    {
                        return urlSuffix;
                    }
                    // The checks are case-insensitive and IIS is tested first, so a header
                    // containing both search strings yields the IIS path. A header matching
                    // neither leaves the suffix as it was, and that value is still written to
                    // resourcePath.
                    if (server.ToLower().Contains(keyIisSearchString.ToLower()))
                    {
                        urlSuffix = Utilities.GetFormattedPathComponent(valueRelayServerDefaultPathIis);
                    }
                    else if (server.ToLower().Contains(keyApacheSearchString.ToLower()))
                    {
                        urlSuffix = Utilities.GetFormattedPathComponent(valueRelayServerDefaultPathApache);
                    }
                    //Update resourcepath depending upon server type
                    registrationContext.resourcePath = urlSuffix;
                }
            }

            // The caller receives the suffix chosen on whichever branch ran.
            return urlSuffix;
        }
    }
}
