/*
 * Registers one application with a mobile server and keeps that registration in an encrypted data
 * vault opened for the application id. Initialization gets the vault first. Registration then
 * validates the context and detects the registration service version. It fetches and parses the
 * application settings, records the application URL in local settings, marks the state REGISTERED
 * and, when enabled, connects to the gateway. Persisting re-keys the vault with a passcode and
 * stores the logon context, and unlock, lock, passcode and timeout changes all act on the same
 * dataVault field. Unregistering clears the vault, raises RegistrationDestroyed, removes cookies,
 * in-memory state, the certificate, the local setting and stored credentials, in that order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Storage;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;
using Windows.Security.Credentials;
using SAP.Net.Http;
using SAP.Logon.Core.Networking;
using SAP.Logon.Core.Settings;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Certificates;

using SAP.SecureStore;
using SAP.Utilities;
using SAP.Supportability.Logging;
using SAP.Supportability;
using System.Xml.Linq;
using Windows.Security.Cryptography.Core;
using Windows.Foundation.Metadata;

using HttpClient = SAP.Net.Http.HttpClient;

namespace SAP.Logon.Core
{
    /// <summary>
    /// The LogonCore2 is the main class to use <c>LogonCore2</c> functionality.
    /// </summary>
    /// <example>
    /// <code>
    /// LogonCore2 lc = LogonCore2.InitWithApplicationIdAsync("xxx.WindowsSample.trial.sampleapp").GetResults();
    /// </code>
    /// </example>
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(0x030E0000u)]
    [Static(typeof(ILogonCoreStatic), 0x030E0000u)]
    public sealed partial class LogonCore2 : INotifyPropertyChanged, IDisposable
    {
        #region Attributes
        /// <summary>
        /// Raised through NotifyPropertyChanged, in this file for "LogonContext" whenever that
        /// property is set and for "State" around the switch to REGISTERED.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when the registration has been destroyed.
        /// </summary>
        public event EventHandler<RegistrationDestroyedEventArgs> RegistrationDestroyed
        {
            // Handlers are kept in an EventRegistrationTokenTable so the event can be exposed
            // across the Windows Runtime boundary; adding returns the token that identifies the
            // subscription.
            add
            {
                // GetOrCreateEventRegistrationTokenTable creates the table in
                // registrationDestroyedTokens on first use, so the field can stay null until a
                // handler is added or the event is raised.
                EventRegistrationTokenTable<EventHandler<RegistrationDestroyedEventArgs>>
                    .GetOrCreateEventRegistrationTokenTable(ref registrationDestroyedTokens)
                    .AddEventHandler(value);
            }
            remove
            {
                // Removal goes through the same lazily created table and looks the handler up by
                // delegate.
                EventRegistrationTokenTable<EventHandler<RegistrationDestroyedEventArgs>>
                    .GetOrCreateEventRegistrationTokenTable(ref registrationDestroyedTokens)
                    .RemoveEventHandler(value);
            }
        }

            /// <summary>
            /// Created lazily by the State getter under a lock, so every caller shares one
            /// LogonCoreState per instance.
            /// </summary>
            private LogonCoreState state;
            /// <summary>
            /// Backing field of LogonContext; UnregisterAsync in single-user mode reads it
            /// directly, and LockSecureStore and CleanUpStateAsync set it back to null.
            /// </summary>
            private LogonContextData logonContext;
            /// <summary>
            /// Filled only by ParseApplicationSettingsAsync when ShouldHandleApplicationSettings is
            /// true, and reset to null in CleanUpStateAsync; PasswordPolicy prefers it over the
            /// vault's policy.
            /// </summary>
            private ApplicationSettings2 applicationSettings;

            /// <summary>
            /// Token table behind RegistrationDestroyed; RaiseRegistrationDestroyEventAsync reads
            /// its invocation list.
            /// </summary>
            private EventRegistrationTokenTable<EventHandler<RegistrationDestroyedEventArgs>> registrationDestroyedTokens;


            private EventRegistrationTokenTable<EventHandler<UserLoggedOutEventArgs>> lastDeviceUserTokens;


        /// <summary>
        /// Shared by all instances and created once in the static constructor after the log level
        /// and destinations are set.
        /// </summary>
        private static CommonLogger logger;

        /// <summary>
        /// Vault key under which InternalPersistRegistrationAsync stores the LogonContextData.
        /// </summary>
        private const string keyLogonContext = "LOGON_CONTEXT";
        /// <summary>
        /// Substrings looked for in the Server header of a 404 response in CheckIfRelayAsync; the
        /// IIS string is checked before the Apache string.
        /// </summary>
        private const string keyIisSearchString = "Microsoft";
        private const string keyApacheSearchString = "Apache";
        /// <summary>
        /// Relay paths returned by CheckIfRelayAsync, one for each server kind it recognises.
        /// </summary>
        private const string valueRelayServerDefaultPathIis = "ias_relay_server/client/rs_client.dll";
        private const string valueRelayServerDefaultPathApache = "cli/iarelayserver";
        private const string cookieDomain = "CookieDomain";
        /// <summary>
        /// Suffix of the local-settings key that holds the application URL; the full key is the
        /// ApplicationId hash plus this text, plus a device user id where one is given.
        /// </summary>
        private const string keyApplicationUri = "keyApplicationUriLogon";
        /// <summary>
        /// Vault key holding a boolean multi-user flag: SetMultiUserAsync writes true,
        /// RollbackToSingleUserMode writes false.
        /// </summary>
        private const string keyMultiUser = "keyMultiUser";
        private const string keyLastDeviceUser = "keyLastLogonUser_{4F5E1DFC-4774-457E-B7D7-DBC8218E60A5}";
        /// <summary>
        /// Set only by multi-user initialization, to the application id plus the multi-user suffix.
        /// </summary>
        private string storeId;

        /// <summary>
        /// The single-user vault; it is null after Dispose, after RollbackToSingleUserMode and
        /// after SetMultiUserAsync, and most operations throw DataVaultNotAvailable when it is
        /// null.
        /// </summary>
        internal DataVault dataVault;
        /// <summary>
        /// Used instead of dataVault whenever a deviceUserId is passed to the unlock and unregister
        /// helpers.
        /// </summary>
        internal DataVault multiUserDataVault;

        /// <summary>
        /// Cancellation source of the registration in progress; CancelRegistration cancels it and
        /// the registration's finally block disposes it and clears the field.
        /// </summary>
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// Accept header value handed to GetRegistrationUri when the registration URI is built.
        /// </summary>
        private const string RegistrationAcceptHeader = "application/atom+xml";
        private NetworkSettings networkingParameters = new NetworkSettings();
        /// <summary>
        /// Static switch shared by all instances: CreateHttpClient wraps the handler in MockFilter,
        /// and registration skips the certificate import.
        /// </summary>
        internal static bool isMockUsed;

        public string ApplicationId { get; private set; }
        public bool MultiUserMode { get; private set; }
        public bool ShouldHandleSamlRequests { get; set; }
        public bool ShouldHandleApplicationSettings { get; set; } = true;
        public bool ShouldHandleGatewayServer { get; set; } = true;
        internal bool ShouldMigrateToMultiUserMode { get; set; }
        public UserInfo DeviceUser { get; private set; }
        public UserInfo LastDeviceUser { get; private set; }
        internal string CookieString { get; set; }
        private const string HTTP_HEADER_SERVER = "Server";
        public ICertificateProvider CertificateProvider { get; set; }
        public SAP.CertificateProvider.ICertificateProvider X509CertificateProvider { get; set; }

        #endregion

        #region initialization

        /// <summary>
        /// Runs once, before the type is first used, so the log level (INFO) and destinations (ALL)
        /// are in place before the logger is created.
        /// </summary>
        static LogonCore2()
        {
            SupportabilityFacade.Instance.ClientLogManager.SetLogLevel(ClientLogLevel.INFO);
            SupportabilityFacade.Instance.ClientLogManager.SetLogDestination(ClientLogDestinations.ALL);
            logger = CommonLogger.CreateLogger("com.sap.smp.logoncore");
        }

        /// <summary>
        /// Private so instances come only from InitWithApplicationIdAsync, which opens the vault
        /// before returning the object.
        /// </summary>
        private LogonCore2()
        {
        }

        /// <summary>
        /// This method will create a new instance of LogonCore2 class.
        /// </summary>
        /// <param name="applicationId">The application identifier. <seealso cref="LogonCore2.ApplicationId"/></param>
        /// <returns>The new instance of <c>LogonCore2</c> object</returns>
        public static IAsyncOperation<LogonCore2> InitWithApplicationIdAsync([In] string applicationId)
        {
            // Single-user overload; the Task is wrapped as an IAsyncOperation for Windows Runtime
            // callers.
            return InternalInitWithApplicationIdAsync(applicationId, false).AsAsyncOperation();
        }

        private static async Task<LogonCore2> InternalInitWithApplicationIdAsync(string applicationId, bool multiUserMode = false)
        {
            // The instance is returned only after its store has been obtained; if that step
            // throws, the exception reaches the caller and no instance is handed out.
            return await InitializeAsync(applicationId, multiUserMode);
        }

        /// <summary>
        /// Gives the registration context a delegate that returns this instance's
        /// ApplicationSettings at call time, so the context sees settings parsed after
        /// registration; a null context or RegistrationContext makes it a no-op.
        /// </summary>
        [Obsolete]
        [Deprecated("This method should be avoided due to it deprecation state", DeprecationType.Deprecate, 0x030E0000u)]
        private void SetSettingsProvider(LogonContextData context)
        {
            if (context != null && context.RegistrationContext != null)
            {
                context.RegistrationContext.SettingsProvider = ApplicationSettingsProvider;
            }
        }
        #endregion

        #region properties

        /// <summary>
        /// The current state of this instance.
        /// </summary>
        public LogonCoreState State
        {
            // The lock on this ensures that concurrent first reads create only one LogonCoreState,
            // built with the ApplicationId current at that moment.
            get
            {
                lock (this)
                {
                    if (state == null)
                    {
                        state = new LogonCoreState(ApplicationId, this);
                    }
                    return state;
                }
            }
        }

        /// <summary>
        /// The logon context of the current registration.
        /// </summary>
        public LogonContextData LogonContext
        {
            get
            {
                return logonContext;
            }
            set
            {
                // PropertyChanged is raised on every assignment, even when the same value is set
                // again.
                logonContext = value;
                NotifyPropertyChanged("LogonContext");
            }
        }

        /// <summary>
        /// The application settings received from the server.
        /// </summary>
        public ApplicationSettings2 ApplicationSettings
        {
            // Null until registration has parsed settings, and again after CleanUpStateAsync.
            get
            {
                return applicationSettings;
            }
        }

        /// <summary>
        /// The networking parameters.
        /// </summary>
        public NetworkSettings NetworkingParameters
        {
            get
            {
                return networkingParameters;
            }
        }

        #endregion

        #region registration

        /// <summary>
        /// The method will register the app in Mobile Server.
        /// The operation might take some time depending on the SAP Mobile Platform 3.0 version, so the return is asynchronous.
        /// The progress can be cancelled with <see cref="CancelRegistration"/>.
        /// </summary>
        /// <param name="context">The object used to send the parameters needed to register the app.</param>
        /// <returns>
        /// The operation is asynchronous. It has no specific return.
        /// Registration can be cancelled with <see cref="CancelRegistration"/>.
        /// </returns>
        public IAsyncAction RegisterWithContextAsync(LogonContextData context)
        {
            // The disposal and multi-user checks run synchronously, so their exceptions are thrown
            // by this call itself rather than through the returned action.
            CheckIfDisposed();
            CheckIfMultiUserMigrationNeeded();
            return InternalRegisterWithContextAsync(context, null).AsAsyncAction();
        }

        /// <summary>
        /// Persists the registration in the secure store, protected with the given passcode.
        /// </summary>
        /// <param name="passcode">The passcode for the secure store.</param>
        /// <param name="logonContext">The logon context to persist.</param>
        /// <returns>The operation is asynchronous. It has no specific return.</returns>
        public IAsyncAction PersistRegistrationAsync(string passcode, LogonContextData logonContext)
        {
            // Re-keys the vault with passcode before storing logonContext, so the stored context
            // is protected by the new passcode.
            CheckIfDisposed();
            return InitializeSecureStoreAsync(logonContext, passcode).AsAsyncAction();
        }

        /// <summary>
        /// Removes the registration of the current user.
        /// </summary>
        /// <returns>The operation is asynchronous. It has no specific return.</returns>
        public IAsyncAction UnregisterAsync()
        {
            CheckIfDisposed();
            // In multi-user mode the current DeviceUser's id is forwarded to the overload; without
            // a current user the call fails at once.
            if (MultiUserMode)
            {
                if (DeviceUser != null)
                {
                    return UnregisterAsync(DeviceUser.UserId);
                }
                throw new LogonCoreException(LogonErrorCode.InvalidDeviceUserId, "There is no current user in multi user mode. Call method UnregisterAsync with deviceUserId.");
            }
            // Single-user mode unregisters with the logonContext field, so after LockSecureStore
            // has cleared it this path throws ArgumentNullException.
            return InternalDestroyRegistrationAsync(logonContext).AsAsyncAction();
        }

        private Task InternalRegisterWithContextAsync(LogonContextData context, string domain = null)
        {
            // Validation runs before any task starts, so a bad context throws synchronously out of
            // RegisterWithContextAsync.
            ValidateLogonContext(context);
            SetSettingsProvider(context);
            // tokenSource gets disposed in InternalRegister on success
            tokenSource = new CancellationTokenSource(30000);
            // handle starting to connect in task, so it always can be cancelled
            return Task.Run(async () => await RunRegistrationAsync(context, domain), tokenSource.Token);
        }

        /// <summary>
        /// Checks the context, its RegistrationContext and the host, in that order, each with its
        /// own error.
        /// </summary>
        private static void ValidateLogonContext(LogonContextData context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context", "Context cannot be null.");
            }

            if (context.RegistrationContext == null)
            {
                throw new LogonCoreException(LogonErrorCode.NoContext, "RegistrationContext cannot be empty.");
            }

            if (string.IsNullOrEmpty(context.RegistrationContext.ServerHost) 
                || !Uri.IsWellFormedUriString("http://" + context.RegistrationContext.ServerHost, UriKind.Absolute))
            {
                throw new LogonCoreException(LogonErrorCode.InvalidHost, "Host is not valid.");
            }
        }

        #region last user defaults
        /// <summary>
        /// Prefixing the key with a hash of ApplicationId keeps the settings of different
        /// application ids apart in the shared LocalSettings container.
        /// </summary>
        private void SaveToLocalSettings(string key, string value)
        {
            string hash = Utilities.GetHash(this.ApplicationId);

            ApplicationData.Current.LocalSettings.Values[hash + key] = value;
        }

        /// <summary>
        /// Reads with the same hashed prefix as SaveToLocalSettings; DeleteCookies wraps the call
        /// in try/catch and logs any failure.
        /// </summary>
        private string ReadFromLocalSettings(string key)
        {
            string hash = Utilities.GetHash(this.ApplicationId);

            return (string)ApplicationData.Current.LocalSettings.Values[hash + key];
        }

        /// <summary>
        /// A null deviceUserId appends nothing, so in single-user mode the removed key is exactly
        /// the one SaveToLocalSettings wrote; for example "u1" removes hash +
        /// "keyApplicationUriLogon" + "u1".
        /// </summary>
        private void DeleteLocalSettings(string deviceUserId = null)
        {
            string hash = Utilities.GetHash(this.ApplicationId);

            ApplicationData.Current.LocalSettings.Values.Remove(hash + keyApplicationUri + deviceUserId);
        }
        #endregion

        private void AddCredentials(RegistrationContext2 registrationContext, HttpBaseProtocolFilter handler, SAP.Net.Http.HttpClient client)
        {
            // Blank or whitespace user names leave both client and handler without credentials.
            if (!string.IsNullOrWhiteSpace(registrationContext.BackendUserName))
            {
                client.PasswordCredential = new SAP.Net.Http.PasswordCredential(registrationContext.BackendUserName, registrationContext.BackendPassword);
                // The platform credential is added only when UI prompts are allowed, a password
                // exists and CreateHandlerAsync did not already set a server credential, so a
                // provider credential is never overwritten.
                if (handler.AllowUI 
                    && !string.IsNullOrWhiteSpace(registrationContext.BackendPassword)
                    && handler.ServerCredential == null)
                    // client.PasswordCredential has no BASIC informations even if it is always used for password -> an additional encrypted header is created even if not required
                {
                    handler.ServerCredential = new Windows.Security.Credentials.PasswordCredential("BASIC", registrationContext.BackendUserName, registrationContext.BackendPassword);
                }
            }
        }

        /// <summary>
        /// Checks cancellation, sends with the token, and converts any non-success status into
        /// ErrorDuringRegistration carrying an AuthenticationError. On success the response is
        /// returned undisposed and the caller owns it; only the request is disposed here.
        /// </summary>
        private static async Task<HttpResponseMessage> SendRequestAsync(CancellationTokenSource tokenSource,
            Func<HttpRequestMessage> registrationRequestGenerator, HttpClient client)
        {
            HttpResponseMessage response;
            tokenSource.Token.ThrowIfCancellationRequested();
            using (HttpRequestMessage request = registrationRequestGenerator())
            {
                logger.LogDebug("Request URL: " + request.RequestUri);
                response = await client.SendRequestAsync(request).AsTask(tokenSource.Token);
                logger.LogDebug("Response URL: " + response.RequestMessage.RequestUri);
                try
                {
                    // Throws for any non-success status; the catch below decides whether the
                    // status is read from the proxy or from the response.
                    response.EnsureSuccessStatusCode();
                }
            catch (Exception serviceError)
            {
                try
                {
                    // With a current proxy the AuthenticationError is built from the proxy's
                    // status code and the message says "proxy"; otherwise the response status code
                    // is used.
                    RequestMessageProxy proxy = client.CurrentProxy;
                    if (proxy == null)
                    {
                        AuthenticationError ae = new AuthenticationError(response.StatusCode);
                        throw new LogonCoreException(LogonErrorCode.ErrorDuringRegistration,
                                string.Format("Remote service says '{0}' for '{1}'", serviceError.Message, response.RequestMessage.RequestUri), serviceError, ae);
                    }
                    else
                    {
                        AuthenticationError ae = new AuthenticationError((HttpStatusCode)proxy.StatusCode);
                        throw new LogonCoreException(LogonErrorCode.ErrorDuringRegistration,
                                string.Format("Remote proxy says '{0}' for '{1}'", serviceError.Message, response.RequestMessage.RequestUri), serviceError, ae);
                    }
                }
                catch (Exception proxyError) when (!(proxyError is LogonCoreException))
                {
                    throw new LogonCoreException(LogonErrorCode.ErrorDuringRegistration,
                        string.Format("Remote service says '{0}' for '{1}'", serviceError.Message, response.RequestMessage.RequestUri), serviceError);
                }
            }
            }

            return response;
        }

        /// <summary>
        /// Only a 200 response matters, and only when ShouldHandleSamlRequests is false; such a
        /// response carrying the client's SAML identifying header is rejected as Unauthorized.
        /// </summary>
        private void CheckSamlChallange(HttpClient client, HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.Ok && !ShouldHandleSamlRequests)
            {
                if (response.Headers.Any(h =>
                    h.Key == client.SamlAuthenticationProperties.SamlIdentifyingHeader))
                {
                    throw new LogonCoreException(LogonErrorCode.Unauthorized, "SAML request not handled.");
                }
            }
        }

        private async Task ParseApplicationSettingsAsync(HttpResponseMessage response, string domain, ApiVersion usedRegistrationServiceVersion)
        {
            // When ShouldHandleApplicationSettings is false, the previous applicationSettings stay
            // in place.
            if (ShouldHandleApplicationSettings)
            {
                await UpdateApplicationSettingsFromResponseAsync(response, usedRegistrationServiceVersion);
            }
        }

        private async Task TryToConnectGatewayServerAsync(LogonContextData logonContext, string domain)
        {
            // Skipped entirely when ShouldHandleGatewayServer is false; registration still counts
            // as successful.
            if (ShouldHandleGatewayServer)
            {
                await CompleteRegistrationAsync(logonContext);
            }
        }

        #endregion


        /// <summary>
        /// Creates a new instance of the LogonCore2 class, optionally in multi-user mode.
        /// </summary>
        /// <param name="applicationId">The application identifier. <seealso cref="LogonCore2.ApplicationId"/></param>
        /// <param name="multiUserMode">If true, set the application in multi-user mode.</param>
        /// <returns>The newly created <c>LogonCore2</c> object.</returns>
        public static IAsyncOperation<LogonCore2> InitWithApplicationIdAsync([In] string applicationId, [In] bool multiUserMode)
        {
            return InternalInitWithApplicationIdAsync(applicationId, multiUserMode).AsAsyncOperation();
        }

        /// <summary>
        /// Both branches return a client that the caller disposes.
        /// </summary>
        internal static HttpClient CreateHttpClient(IHttpFilter handler)
        {
            if (isMockUsed)
            {
                MockFilter mockHandler = null;
                // The mock filter wraps the real handler and gets a weak reference to the client,
                // so it can reach the client without keeping it alive.
                mockHandler = new MockFilter(handler); // Create a closure
                HttpClient result = new HttpClient(mockHandler);
                if (mockHandler != null) { mockHandler.httpClient = new WeakReference<HttpClient>(result); }
                return result;
            }
            else
            {
                return new HttpClient(handler);
            }
        }

        #region check relay server

        /// <summary>
        /// Returns a default relay path only when the URL answers 404 and the Server header names a
        /// recognised product; for example a 404 with Server "Microsoft-IIS" returns the IIS path.
        /// Any other status, or an unrecognised or missing header, returns null.
        /// </summary>
        internal async Task<string> CheckIfRelayAsync(CancellationTokenSource tokenSource, RegistrationContext2 registrationContext, 
            string urlSuffix, Uri url, HttpClient client)
        {
            try
            {
                tokenSource.Token.ThrowIfCancellationRequested();
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);

                // ConfigureAwait(false) lets the continuation run on any thread; nothing after it
                // needs the caller's context.
                using (var response = await client.SendRequestAsync(request).AsTask(tokenSource.Token).ConfigureAwait(false))
                {
                    if (response.StatusCode != HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                    else
                    {
                        string productNameRaw = string.Empty;
                        if (response.Headers.ContainsKey(HTTP_HEADER_SERVER))
                        {
                            productNameRaw = response.Headers[HTTP_HEADER_SERVER]; 
                        }

                        // The IIS search string is tested first, so a header containing both
                        // strings yields the IIS path.
                        if (!string.IsNullOrEmpty(productNameRaw))
                        {
                            if (productNameRaw.Contains(keyIisSearchString)) // IIS Relay Server?
                            {
                                return valueRelayServerDefaultPathIis;
                            }

                            if (productNameRaw.Contains(keyApacheSearchString)) // Apache Relay Server?
                            {
                                return valueRelayServerDefaultPathApache;
                            }
                        }
                    }
                }
                return null;
            }
            catch (TaskCanceledException)
            {
                // A cancelled send, whether from CancelRegistration or the 30 second timeout, is
                // reported as a user cancellation.
                throw new LogonCoreException(LogonErrorCode.ErrorDuringRegistration, "Registration cancelled by user");
            }
        }
        #endregion

        #region secured storage / register for multi user / set and get values

        private async Task InternalPersistRegistrationAsync(string passcode, LogonContextData context)
        {
            // The vault must have a store id before its passcode is changed.
            string applicationIdentifier = dataVault.StoreId;

            if (applicationIdentifier == null)
            {
                throw new ArgumentNullException("dataVault", "Error during Registration");
            } 

            // Uses the one-argument passcode change, so no old passcode is needed; the in-memory
            // LogonContext property is not set here.
            await ChangeSecureStorePasscodeAsync(passcode);

            await dataVault.SetValueAsync(keyLogonContext, context);
        }

        /// <summary>
        /// Checks the context down to ApplicationConfigurationId before touching anything, then
        /// removes the registration step by step. DeleteCookies runs before DeleteLocalSettings
        /// because it reads the application URL from the setting that DeleteLocalSettings removes.
        /// </summary>
        private async Task DeleteRegisteredUserWithLogonContextAsync(LogonContextData context, string domain = null, string deviceUserId = null)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context", "This logon core instance have not been registered.");
            }

            if (context.RegistrationContext == null)
            {
                throw new ArgumentException("RegistrationContext cannot be null.");
            }

            if (context.RegistrationContext.RegistrationParameters == null)
            {
                throw new ArgumentException("RegistrationParameters cannot be null.");
            }

            if (context.RegistrationContext.ApplicationConfigurationId == null)
            {
                throw new ArgumentException("ApplicationConfigurationId cannot be null.");
            }

            DataVault dataVault;

            // A null deviceUserId means single-user mode and selects dataVault; any id selects
            // multiUserDataVault.
            if (deviceUserId == null)
            {
                dataVault = this.dataVault;
            }
            else
            {
                dataVault = this.multiUserDataVault;
            }

            if (dataVault == null)
            {
                throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "DataVault not available!");
            }
            string appID = dataVault.StoreId;

            if(appID == null)
            {
                throw new NullReferenceException("dataVault.ApplicationId is null");
            }

            // ask for password implicitly, before deleting anything, to keep old state intact in error case
            await dataVault.DeleteContainerElementsListAsync(this.PasswordPolicy.MessageForUserUponPasswordRequest);

            // Raised while the vault still holds the user, so handlers receive the registered user
            // before the state is cleaned up.
            await RaiseRegistrationDestroyEventAsync(deviceUserId);
            DeleteCookies(deviceUserId);

            // Resets the timeout and, for the current user, clears the in-memory state and locks
            // the vault.
            await CleanUpStateAsync(deviceUserId);

            await CreateCertificateProviderHelper().DeleteCertificateAsync();

            // mlc specific
            DeleteLocalSettings(deviceUserId);
            // Runs last and removes stored credentials after all user-specific data is gone.
            await ClearAuthenticationCacheAsync();
        }

        private void DeleteCookies(string deviceUserId = null)
        {
            string uriString = null;
            // A failed read is logged as a warning and leaves uriString null, which skips the
            // cookie deletion.
            try
            {
                uriString = ReadFromLocalSettings(keyApplicationUri + deviceUserId ?? "");
            }
            catch (Exception e)
            {
                Utilities.Log(ClientLogLevel.WARNING, "Could not get application url for local settings " + e.Message);
            }
            if (uriString != null)
            {
                // Shared cookies are deleted for the stored application URL; any failure is
                // ignored so unregistering goes on.
                try
                {
                    SAP.Net.Http.Utilities.DeleteSharedCookies(new Uri(uriString), null);
                }
                catch (Exception)
                {
                    //do nothing, it is not a Windows SDK related error
                }
            }
        }

        /// <summary>
        /// Unlock the SecureStore.
        /// </summary>
        /// <param name="passcode">The passcode to unlock the SecureStore. It should not be null.</param>
        public IAsyncAction UnlockSecureStoreAsync(string passcode)
        {
            CheckIfDisposed();
            // In multi-user mode a current device user is required; this overload then unlocks the
            // single-user vault.
            if (MultiUserMode && DeviceUser == null)
            {
                throw new LogonCoreException(LogonErrorCode.InvalidDeviceUserId, "Device user has to be defined in multi user mode. Call UnlockSecureStoreAsync(string passcode, string deviceUserId)");
            }
            return InitializeWithDeviceUserIdAsync(null, passcode).AsAsyncAction();
        }
        /// <summary>
        /// A null deviceUserId selects dataVault, otherwise multiUserDataVault. WrongPassword and
        /// GeneralError become exceptions; any other result returns normally.
        /// </summary>
        private async Task InternalUnlockSecureStoreAsync(string passcode, string deviceUserId = null)
        {
            var dataVault = deviceUserId == null ? this.dataVault : multiUserDataVault;

            if (dataVault == null)
            {
                throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "DataVault does not exist!");
            }

            DataVaultError result = await dataVault.UnlockAsync(passcode);

            if (result == DataVaultError.WrongPassword)
            {
                throw new LogonCoreException(LogonErrorCode.WrongPassword, "Wrong password.");
            }

            if (result == DataVaultError.GeneralError)
            {
                throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "DataVault does not exist!");
            }
        }

        /// <summary>
        /// Marks the vault as multi-user, stores the application endpoint under keyApplicationUri
        /// plus the user id (for example "keyApplicationUriLogonu1"), records the current user,
        /// then disposes the vault and clears the field. ApplicationSettings must already be set.
        /// </summary>
        private async Task SetMultiUserAsync(string deviceUserId)
        {
            if (dataVault != null)
            {
                using (DataVault d = dataVault)
                {
                    await d.SetValueAsync(keyMultiUser, true);

                    await d.SetValueAsync(keyApplicationUri + deviceUserId, ApplicationSettings.ApplicationEndpointUrl);

                    await d.SetCurrentRegisteredDeviceUserAsync(deviceUserId);

                    dataVault = null;
                }
            }
        }


        #endregion

        /// <summary>
        /// Get <c>SAP.SecureStore.DataVaultPasswordPolicy</c> for LogonCore2 instance.
        /// </summary>
        /// <returns><c>SAP.SecureStore.DataVaultPasswordPolicy</c> object.</returns>
        public DataVaultPasswordPolicy PasswordPolicy
        {
            // Server settings take precedence over the vault's own policy; the result is null when
            // neither exists.
            get
            {
                if (this.ApplicationSettings != null)
                {
                    return this.ApplicationSettings.PasswordPolicy;
                }
                else if (this.dataVault != null)
                {
                    return this.dataVault.PasswordPolicy;
                }

                return null;
            }
        }


        #region Lock / Interface methods
        /// <summary>
        /// Lock the <c>SAP.SecureStore.DataVault</c>.
        /// </summary>
        public void LockSecureStore()
        {
            // Locking also clears LogonContext and raises PropertyChanged, so a later single-user
            // UnregisterAsync needs the context set again.
            CheckIfDisposed();
            if (dataVault == null)
            {
                Utilities.Log(ClientLogLevel.WARNING, "DataVault does not exist! AppID: " + ApplicationId);
                throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "DataVault does not exist!");
            }

            dataVault.Lock();
            this.LogonContext = null;
        }

        /// <summary>
        /// Will retrieve an object previously stored in the secure store.
        /// </summary>
        /// <param name="key">The key associated with the value.</param>
        /// <returns>Object corresponding to the key.</returns>
        public IAsyncOperation<object> GetObjectFromSecureStoreAsync(string key)
        {
            CheckIfDisposed();
            return InternalGetObjectFromSecureStoreAsync(key).AsAsyncOperation();
        }

        /// <summary>
        /// A locked store is reported as DataVaultNotAvailable instead of reaching GetValueAsync.
        /// </summary>
        private async Task<object> InternalGetObjectFromSecureStoreAsync(string key)
        {
            if (!dataVault.IsInUnlockedStateForApplicationUse)
            {
                throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "Securestore not unlocked");
            }

            return await dataVault.GetValueAsync(key);
        }

        /// <summary>
        /// Will persist an object in the secure store.
        /// </summary>
        /// <param name="objectValue">The object to add to the secure store.</param>
        /// <param name="key">Associated to the value, can be any string of your choice.</param>
        /// <returns>The operation is asynchronous. It has no specific return.</returns>
        public IAsyncAction SetObjectInSecureStoreAsync(object objectValue, string key)
        {
            CheckIfDisposed();
            // The unlock check runs inside the task, so its exception reaches the caller through
            // the returned action.
            return Task.Run(async () =>
            {
                if (!dataVault.IsInUnlockedStateForApplicationUse)
                {
                    throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "Securestore not unlocked");
                }

                await dataVault.SetValueAsync(key, objectValue);
            }).AsAsyncAction();
        }

        /// <summary>
        /// Sets new passcode for all secure stores stored on the device.
        /// </summary>
        /// <param name="oldPasscode">The current passcode.</param>
        /// <param name="newPassode">The new passcode.</param>
        /// <returns>The operation is asynchronous. It has no specific return.</returns>
        public IAsyncAction ChangeSecureStorePasscodeAsync(string oldPasscode, string newPassode)
        {
            CheckIfDisposed();
            return InternalChangeSecureStorePasscodeAsync(oldPasscode, newPassode).AsAsyncAction();
        }

        /// <summary>
        /// Needs the current passcode; any result other than Success is reported as WrongPassword.
        /// </summary>
        private async Task InternalChangeSecureStorePasscodeAsync(string oldPasscode, string newPassode)
        {
            if (dataVault == null)
            {
                Utilities.Log(ClientLogLevel.WARNING, "ChangePasswordAsync: DataVault does not exist! AppID: " + ApplicationId);
                throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "DataVault does not exist!");
            }

            string applicationIdentifier = dataVault.StoreId;

            DataVaultError ret = await dataVault.ChangePasswordAsync(oldPasscode, newPassode);
            if (ret != DataVaultError.Success)
            {
                Utilities.Log(ClientLogLevel.WARNING, "ChangePasswordAsync: Change passcode failed. AppID: " + ApplicationId);
                throw new LogonCoreException(LogonErrorCode.WrongPassword, "Failed to change passcode!");
            }
        }

        /// <summary>
        /// Sets new passcode for all secure stores stored on the device.
        /// </summary>
        /// <param name="newPassode">The new passcode.</param>
        /// <returns>The operation is asynchronous. It has no specific return.</returns>
        public IAsyncAction ChangeSecureStorePasscodeAsync(string newPassode)
        {
            CheckIfDisposed();
            return InternalChangeSecureStorePasscodeAsync(newPassode).AsAsyncAction();
        }

        /// <summary>
        /// Changes the passcode without the old one, as persisting a registration does; any failure
        /// is reported as WrongPassword.
        /// </summary>
        private async Task InternalChangeSecureStorePasscodeAsync(string newPassode)
        {
            if (dataVault == null)
            {
                Utilities.Log(ClientLogLevel.WARNING, "ChangePasswordAsync: DataVault does not exist! AppID: " + ApplicationId);
                throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "DataVault does not exist!");
            }

            string applicationIdentifier = dataVault.StoreId;

            DataVaultError ret = await dataVault.ChangePasswordAsync(newPassode);
            if (ret != DataVaultError.Success)
            {
                Utilities.Log(ClientLogLevel.WARNING, "ChangePasswordAsync: Change passcode failed. AppID: " + ApplicationId);
                throw new LogonCoreException(LogonErrorCode.WrongPassword, "Failed to change passcode!");
            }
        }

        /// <summary>
        /// Sets new timeout for all secure stores stored on the device.
        /// </summary>
        /// <param name="timeoutInSeconds">The new timeout.</param>
        /// <returns>The operation is asynchronous. It has no specific return.</returns>
        public IAsyncAction ChangeSecureStoreTimeOutAsync(uint timeoutInSeconds)
        {
            // The null check runs synchronously; the returned action is the vault's own, and the
            // timeout is in seconds.
            CheckIfDisposed();
            if (dataVault == null)
            {
                throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "DataVault does not exist!");
            }
            return dataVault.SetLockTimeoutAsync(timeoutInSeconds);
        }


        /// <summary>
        /// Changes password for current user on the server.
        /// </summary>
        /// <param name="newPassword">The new password.</param>
        /// <returns>The operation is asynchronous. It has no specific return.</returns>
        public IAsyncAction ChangeBackendPasswordAsync(string newPassword)
        {
            CheckIfDisposed();
            // This overload always validates the new password.
            return InternalChangeBackendPasswordAsync(newPassword, true).AsAsyncAction();
        }

        /// <summary>
        /// Changes password for current user on the server.
        /// </summary>
        /// <param name="newPassword">The new password.</param>
        /// <param name="shouldValidate">Whether the new password should be validated.</param>
        /// <returns>The operation is asynchronous. It has no specific return.</returns>
        public IAsyncAction ChangeBackendPasswordAsync(string newPassword, bool shouldValidate)
        {
            CheckIfDisposed();
            return InternalChangeBackendPasswordAsync(newPassword, shouldValidate).AsAsyncAction();
        }

        /// <summary>
        /// Checks whether the passcode policy has changed.
        /// </summary>
        /// <returns>The passcode policy together with its state.</returns>
        public IAsyncOperation<PasscodePolicyWithState> CheckPasscodePolicyChangedAsync()
        {
            CheckIfDisposed();
            return CheckPasscodePolicyChanged().AsAsyncOperation();
        }

        /// <summary>
        /// Opens a raw socket to the URI's host and port, with SSL for "https" (compared
        /// case-insensitively) and a plain socket otherwise, then returns the HTTP status code from
        /// SendRequest.
        /// </summary>
        private async Task<int> CheckUserPasswordWithSocket(string appCId, string b64Str, Uri uri)
        {
            var socket = new Windows.Networking.Sockets.StreamSocket();

            SocketProtectionLevel protectionLevel = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                ? SocketProtectionLevel.Ssl
                : SocketProtectionLevel.PlainSocket;

            await socket.ConnectAsync(new HostName(uri.Host), uri.Port.ToString(), protectionLevel);

            return await SendRequest(socket, uri, socket.Information.ProtectionLevel, appCId, b64Str);
        }

        /// <summary>
        /// Writes a hand-built HTTP/1.0 GET and reads the reply in chunks of up to 1024 bytes until
        /// a chunk contains the blank line that ends the headers. It returns 0 when the connection
        /// closes before that.
        /// </summary>
        private async Task<int> SendRequest(StreamSocket socket, Uri uri, SocketProtectionLevel protLevel, string appCid, string b64UserPass)
        {
            int ret = 0;
            using (var stream = socket.OutputStream.AsStreamForWrite())
            {
                // b64UserPass is placed after "Basic ", so it must already be the Base64 form of
                // user:password.
                byte[] request = Encoding.UTF8.GetBytes(String.Format(
                    "GET {0} HTTP/1.0 \r\n" +
                    "{1}:{2} \r\n" +
                    "{3}: Basic {4}\r\n" +
                    "\r\n",
                    uri.AbsolutePath,
                    "X-SMP-APPCID".ToUpper(), appCid,
                    "Authorization", b64UserPass
                    ));

                await stream.WriteAsync(request, 0, request.Length);
                await stream.FlushAsync();

                using (var dataReader = new DataReader(socket.InputStream))
                {
                    while (true)
                    {
                        uint loaded = await dataReader.LoadAsync(1024);
                        if (loaded == 0)
                        {
                            break;
                        }
                        string output = dataReader.ReadString(loaded);

                        // if we reached the end of header
                        if (new[] { "\r\n\r\n", "\u000d\u000a\u000d\u000a" }.Any(s => output.Contains(s)))
                        {
                            // Group 2 is the numeric status; for "HTTP/1.1 401 Unauthorized" it is
                            // "401", which is returned as 401.
                            var matches = new Regex("(HTTP/[^ ]*) ([0-9]*) (\\S.*)").Matches(output)[0].Groups;

                            ret = Convert.ToInt32(matches[2].Value);
                            break;
                        }
                    }
                }
            }
            return ret;
        }

        #endregion

        /// <summary>
        /// Logs the current user out.
        /// </summary>
        /// <returns>The operation is asynchronous. It has no specific return.</returns>
        public IAsyncAction LogoutAsync()
        {
            // Unlike most entry points, this one does not check for disposal first.
            return InternalLogoutAsync().AsAsyncAction();
        }

        #region dispose
        /// <summary>
        /// Sets the flag to represent that the app is in Foreground again -> TouchID or Password requests may be shown again.
        /// </summary>
        public void ApplicationWentIntoForeground()
        {
            // Without a vault the call does nothing.
            CheckIfDisposed();
            if (dataVault != null)
            {
                dataVault.ApplicationWentIntoForeground();
            }
        }

        /// <summary>
        /// Sets the flag to represent that the app is actually in Background -> no TouchID or Password requests shall be shown.
        /// In this state all authentication against the server will be realized over the authentication protocoll. So TouchID or Password are asked for when changing to Foreground but not when using the SDK before app was touched.
        /// </summary>
        public void ApplicationWentIntoBackground()
        {
            // Without a vault the call does nothing.
            CheckIfDisposed();
            if (dataVault != null)
            {
                dataVault.ApplicationWentIntoBackground();
            }
        }

        /// <summary>
        /// Cancels a running registration.
        /// </summary>
        public void CancelRegistration()
        {
            // Does nothing when no registration is running, since the field is cleared after each
            // registration. With true, the first exception thrown by a registered callback
            // propagates at once.
            CheckIfDisposed();
            if (tokenSource != null)
            {
                tokenSource.Cancel(true);
            }
        }

        /// <summary>
        /// Called at the start of most public operations, so they throw ObjectDisposedException
        /// after Dispose.
        /// </summary>
        private void CheckIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("LogonCore");
            }
        }

        private bool disposed = false;

        /// <summary>
        /// Releases all the resources used by the LogonCore2.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls return at once; disposing releases the registration token source and the
        /// single-user vault and clears both fields.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                if (tokenSource != null)
                {
                    tokenSource.Dispose();
                    tokenSource = null;
                }
                if (dataVault != null)
                {
                    dataVault.Dispose();
                    dataVault = null;
                }
            }
            disposed = true;
        }
        #endregion

        /// <summary>
        /// Combines the configured CertificateProvider with X509CertificateProvider in one helper,
        /// which the caller disposes.
        /// </summary>
        internal CertificateProviderHelper CreateCertificateProviderHelper()
        {
            return new CertificateProviderHelper(this.CertificateProvider, X509CertificateProvider);
        }

        /// <summary>
        /// Handed to the registration context by SetSettingsProvider, so each call returns the
        /// settings current at that moment.
        /// </summary>
        private ApplicationSettings2 ApplicationSettingsProvider()
        {
            return this.ApplicationSettings;
        }

        internal static CommonLogger Logger
        {
            get
            {
                return logger;
            }
        }

        /// <summary>
        /// CallerMemberName fills in the caller's name when no name is given; the callers in this
        /// file always pass one explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
