// Jobs 11 to 21 (SAP.Logon.Core) against the server stand-in, and the rules they rest on.
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using SAP.Logon.Core;
using SAP.Logon.Core.Settings;
using SAP.SecureStore;
using Stubs.Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own RegistrationServer
    /// and its own application id, and Dispose runs after each one.
    /// </summary>
    public sealed class LogonTests : IDisposable
    {
        private readonly RegistrationServer server = new RegistrationServer();
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so vault names built from the id,
        /// such as "LogonCore_" + appId, differ from test to test.
        /// </summary>
        private readonly string appId = "app" + Guid.NewGuid().ToString("N");

        public void Dispose() => server.Dispose();

        /// <summary>
        /// This only initializes the core. Nothing is registered, so State.IsRegistered stays false
        /// until a registration or an unlock.
        /// </summary>
        private async Task<LogonCore2> InitAsync(bool multiUser = false) =>
            await LogonCore2.InitWithApplicationIdAsync(appId, multiUser);

        /// <summary>
        /// This fills the registration context and registers against `at` when one is given,
        /// otherwise against this test's server. The credentials "user"/"secret" must match what
        /// the server accepts; tests make registration fail by changing the server password with
        /// SetPassword before calling this.
        /// </summary>
        private async Task<LogonCore2> RegisterAsync(bool multiUser = false, string communicator = null, RegistrationServer at = null,
            ApiVersion version = ApiVersion.Latest, string farmId = null)
        {
            LogonCore2 core = await InitAsync(multiUser);
            RegistrationContext2 registration = core.LogonContext.RegistrationContext;
            registration.FarmId = farmId;
            registration.ServerHost = "127.0.0.1";
            // When `at` is null the class server is used. Its port is cast to ushort to fit
            // ServerPort.
            registration.ServerPort = (ushort)(at ?? server).Port;
            registration.BackendUserName = "user";
            registration.BackendPassword = "secret";
            // A null communicator falls back to the REST one. Gateway tests pass
            // CommunicatorIdGatewayOnly instead.
            registration.CommunicatorId = communicator ?? RegistrationContext2.CommunicatorIdRest;
            registration.RegistrationServiceVersion = version;
            // The core's own LogonContext is passed back in, so the values set above are the ones
            // registered. The same core is returned, so callers can inspect its State and
            // ApplicationSettings.
            await core.RegisterWithContextAsync(core.LogonContext);
            return core;
        }

        /// <summary>
        /// Secure store reads come back as object. This casts the value to a Windows Runtime
        /// IBuffer, copies it with ToArray and decodes it as UTF-8; a value that is not an IBuffer
        /// throws InvalidCastException.
        /// </summary>
        private static string Text(object buffer) => Encoding.UTF8.GetString(((Windows.Storage.Streams.IBuffer)buffer).ToArray());

        [Fact]
        public async Task InitOpensANewStore()
        {
            LogonCore2 core = await InitAsync();
            Assert.Equal(appId, core.State.ApplicationId);
            Assert.False(core.State.IsRegistered);
            Assert.False(core.State.HasSecureStore);
            // An id of only whitespace is rejected with ArgumentException before any store is
            // opened.
            await Assert.ThrowsAsync<ArgumentException>(async () => await LogonCore2.InitWithApplicationIdAsync(" "));
        }

        [Fact]
        public async Task RegisterCreatesAConnectionAndReadsTheSettings()
        {
            LogonCore2 core = await RegisterAsync();
            Assert.True(core.State.IsRegistered);
            Assert.Equal(server.ConnectionIds.Single(), core.ApplicationSettings.ApplicationConnectionId);
            Assert.Equal("user", core.ApplicationSettings.UserName);
            Assert.Contains("Logon", core.ApplicationSettings.FeatureVectorPolicies.Keys);
        }

        [Fact]
        public async Task RegistrationRejectsABadHostAndWrongCredentials()
        {
            LogonCore2 core = await InitAsync();
            core.LogonContext.RegistrationContext.ServerHost = "bad host";
            // Assert.Throws is synchronous, so the invalid host must raise LogonCoreException with
            // code InvalidHost from the call itself, before any task is returned.
            Assert.Equal(LogonErrorCode.InvalidHost, Assert.Throws<LogonCoreException>(() => core.RegisterWithContextAsync(core.LogonContext)).Code);
            // After this the "secret" used by RegisterAsync no longer matches, so that
            // registration must fail.
            server.SetPassword("user", "other");
            await Assert.ThrowsAsync<LogonCoreException>(async () => await RegisterAsync());
            // Neither the bad host nor the wrong password may leave a connection on the server.
            Assert.Empty(server.ConnectionIds);
        }

        [Fact]
        public async Task GatewayRegistrationPingsTheGateway()
        {
            LogonCore2 core = await RegisterAsync(communicator: RegistrationContext2.CommunicatorIdGatewayOnly);
            Assert.True(core.State.IsRegistered);
            // Gateway-only registration creates no server connection; it only checks the
            // credentials against the ping endpoint.
            Assert.Empty(server.ConnectionIds);
            Assert.EndsWith("sap/bc/ping", core.LogonContext.RegistrationContext.ApplicationEndpointUrl);
            server.SetPassword("user", "other");
            // A wrong password fails here too, so the gateway check is made with the backend
            // credentials.
            await Assert.ThrowsAsync<LogonCoreException>(async () => await RegisterAsync(communicator: RegistrationContext2.CommunicatorIdGatewayOnly));
        }

        [Fact]
        public async Task PersistedRegistrationIsFoundByALaterInit()
        {
            LogonCore2 core = await RegisterAsync();
            // Persisting writes the registration into a store locked by "Passcode1". The later
            // init finds it because it uses the same appId.
            await core.PersistRegistrationAsync("Passcode1", core.LogonContext);
            core.Dispose();
            LogonCore2 later = await InitAsync();
            // The store is found, but the registration stays unreadable until the unlock.
            Assert.True(later.State.HasSecureStore);
            await later.UnlockSecureStoreAsync("Passcode1");
            Assert.True(later.State.IsRegistered);
            Assert.Equal(server.ConnectionIds.Single(), later.ApplicationSettings.ApplicationConnectionId);
            // After the unlock, the settings come back from the store with both feature vector
            // policies. Under the default server, Latest resolved to v4, so the URL contains
            // "/v4/".
            Assert.Equal(new[] { "Logon", "Usage" }, later.ApplicationSettings.FeatureVectorPolicies.Keys.OrderBy(k => k));
            Assert.Contains("/v4/", later.ApplicationSettings.ApplicationUrl.AbsoluteUri);
        }

        [Fact]
        public async Task LockAndUnlockGuardTheSecureStore()
        {
            LogonCore2 core = await RegisterAsync();
            await core.PersistRegistrationAsync("Passcode1", core.LogonContext);
            await core.SetObjectInSecureStoreAsync(Encoding.UTF8.GetBytes("kept"), "note");
            core.LockSecureStore();
            // While locked, reads throw LogonCoreException. A wrong passcode only needs to throw
            // some exception.
            await Assert.ThrowsAsync<LogonCoreException>(async () => await core.GetObjectFromSecureStoreAsync("note"));
            await Assert.ThrowsAnyAsync<Exception>(async () => await core.UnlockSecureStoreAsync("Wrong1234"));
            await core.UnlockSecureStoreAsync("Passcode1");
            Assert.Equal("kept", Text(await core.GetObjectFromSecureStoreAsync("note")));
            // With the timeout set to 60, the background and foreground round trip below must not
            // lock the store, so the read that follows still succeeds.
            await core.ChangeSecureStoreTimeOutAsync(60);
            core.ApplicationWentIntoBackground();
            core.ApplicationWentIntoForeground();
            Assert.Equal("kept", Text(await core.GetObjectFromSecureStoreAsync("note")));
        }

        [Fact]
        public async Task SecureStoreKeepsObjects()
        {
            LogonCore2 core = await RegisterAsync();
            await core.PersistRegistrationAsync("Passcode1", core.LogonContext);
            await core.SetObjectInSecureStoreAsync(new byte[] { 1, 2, 3 }, "bytes");
            Assert.Equal(new byte[] { 1, 2, 3 }, ((Windows.Storage.Streams.IBuffer)await core.GetObjectFromSecureStoreAsync("bytes")).ToArray());
        }

        [Fact]
        public async Task PasscodeChangeRekeysTheStore()
        {
            LogonCore2 core = await RegisterAsync();
            await core.PersistRegistrationAsync("Passcode1", core.LogonContext);
            // The two-argument overload changes the passcode from a known old one. The
            // one-argument call then changes it again on the unlocked store without the old one,
            // leaving "Passcode3" as the only passcode that unlocks.
            await core.ChangeSecureStorePasscodeAsync("Passcode1", "Passcode2");
            await core.ChangeSecureStorePasscodeAsync("Passcode3");
            core.LockSecureStore();
            await Assert.ThrowsAnyAsync<Exception>(async () => await core.UnlockSecureStoreAsync("Passcode2"));
            await core.UnlockSecureStoreAsync("Passcode3");
            // This is called only after a successful unlock, and the result must be non-null.
            PasscodePolicyWithState policy = await core.CheckPasscodePolicyChangedAsync();
            Assert.NotNull(policy);
        }

        [Fact]
        public async Task BackendPasswordChangeIsValidatedByTheServer()
        {
            LogonCore2 core = await RegisterAsync();
            await core.PersistRegistrationAsync("Passcode1", core.LogonContext);
            // The server changes first, so the call below that checks "changed" against the server
            // succeeds and stores it in the context.
            server.SetPassword("user", "changed");
            await core.ChangeBackendPasswordAsync("changed");
            Assert.Equal("changed", core.LogonContext.RegistrationContext.BackendPassword);
            // With true, "wrong" is checked against the server and rejected. With false,
            // "unchecked" is stored without a server check.
            await Assert.ThrowsAsync<LogonCoreException>(async () => await core.ChangeBackendPasswordAsync("wrong", true));
            await core.ChangeBackendPasswordAsync("unchecked", false);
            Assert.Equal("unchecked", core.LogonContext.RegistrationContext.BackendPassword);
        }

        [Fact]
        public async Task SettingsAreReadAndUpdated()
        {
            LogonCore2 core = await RegisterAsync();
            await core.PersistRegistrationAsync("Passcode1", core.LogonContext);
            var settings = core.ApplicationSettings;
            Assert.True(settings.UsageSettings.ShouldCollectClientUsageReports);
            // Only the writable settings can be sent back. Here DeviceType is changed, uploaded,
            // then downloaded again so the read below comes from the server and not from the local
            // copy.
            var writable = settings.GetWritableSettings();
            Assert.Contains("DeviceType", writable.Keys);
            writable["DeviceType"].Value = "Tablet";
            await settings.UpdateSettingsAsync(writable);
            await settings.DownloadSettingsAsync();
            Assert.Equal("Tablet", (string)settings["DeviceType"].Value);
        }

        [Fact]
        public async Task MultiUserKeepsOneStorePerUser()
        {
            LogonCore2 core = await RegisterAsync(multiUser: true);
            await core.PersistRegistrationAsync("Passcode1", core.LogonContext);
            // After one multi-user registration there is exactly one device user. Renaming it
            // changes the DisplayName that is listed.
            UserInfo user = (await core.GetDeviceUsersAsync()).Single();
            await core.SetUserNameAsync(user.UserId, "Anna");
            Assert.Equal("Anna", (await core.GetDeviceUsersAsync()).Single().DisplayName);
            core.LockSecureStore();
            await core.UnlockSecureStoreAsync("Passcode1", user.UserId);
            // In multi-user mode the vault name ends with the user id, so "LogonCore_" + appId +
            // userId exists after the unlock. Unregistering that user deletes it.
            Assert.True(await DataVault.VaultExistsAsync("LogonCore_" + appId + user.UserId));
            await core.UnregisterAsync(user.UserId);
            Assert.False(await DataVault.VaultExistsAsync("LogonCore_" + appId + user.UserId));
        }

        [Fact]
        public async Task LogoutRestoreCookiesAndCancel()
        {
            LogonCore2 core = await RegisterAsync();
            await core.PersistRegistrationAsync("Passcode1", core.LogonContext);
            await core.RestoreCookiesAsync();
            bool loggedOut = false;
            // The handler runs by the time LogoutAsync completes, or the assert below fails.
            // CancelRegistration with no registration in progress must not throw.
            core.UserLoggedOut += (sender, e) => loggedOut = true;
            await core.LogoutAsync();
            Assert.True(loggedOut);
            core.CancelRegistration();
        }

        [Fact]
        public async Task UnregisterDeletesConnectionAndStore()
        {
            LogonCore2 core = await RegisterAsync();
            await core.PersistRegistrationAsync("Passcode1", core.LogonContext);
            bool destroyed = false;
            core.RegistrationDestroyed += (sender, e) => destroyed = true;
            // Unregistering must raise RegistrationDestroyed, delete the server connection and
            // delete the vault "LogonCore_" + appId.
            await core.UnregisterAsync();
            Assert.True(destroyed);
            Assert.Empty(server.ConnectionIds);
            Assert.False(await DataVault.VaultExistsAsync("LogonCore_" + appId));
            core.Dispose();
            // After Dispose, even a synchronous call throws ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => core.LockSecureStore());
        }

        [Fact]
        public async Task RegistrationFindsTheRelayServer()
        {
            using (var relay = new RegistrationServer(relay: true))
            {
                // The relay reports onboarding version 3, so Latest resolves to v3. The URL
                // carries RelayPrefix + "farm1/" and "/v3/".
                relay.OnboardingVersion = "3";
                LogonCore2 core = await RegisterAsync(at: relay, farmId: "farm1");
                Assert.Equal(relay.ConnectionIds.Single(), core.ApplicationSettings.ApplicationConnectionId);
                Assert.Contains(RegistrationServer.RelayPrefix + "farm1/", core.ApplicationSettings.ApplicationUrl.AbsolutePath);
                Assert.Contains("/v3/", core.ApplicationSettings.ApplicationUrl.AbsolutePath);
            }
            // Without a relay, the farm id becomes the first path segment, "/farm1/".
            Assert.StartsWith("/farm1/", (await RegisterAsync(farmId: "farm1")).ApplicationSettings.ApplicationUrl.AbsolutePath);
        }

        [Fact]
        public async Task LatestRegistrationServiceVersionComesFromTheProbe()
        {
            // A version that is not a number falls back to V4. "3" gives V3 and a "/v3/" URL.
            server.OnboardingVersion = "not a number";
            Assert.Equal(ApiVersion.V4, (await RegisterAsync()).LogonContext.RegistrationContext.RegistrationServiceVersion);
            server.OnboardingVersion = "3";
            LogonCore2 core = await RegisterAsync();
            Assert.Equal(ApiVersion.V3, core.LogonContext.RegistrationContext.RegistrationServiceVersion);
            Assert.Contains("/v3/", core.ApplicationSettings.ApplicationUrl.AbsolutePath);
            // Once the server drops "v4", asking for V4 explicitly fails instead of falling back.
            server.Versions.Remove("v4");
            await Assert.ThrowsAsync<LogonCoreException>(async () => await RegisterAsync(version: ApiVersion.V4));
        }

        [Fact]
        public async Task SettingsAreParsedFromXmlAndJson()
        {
            LogonCore2 core = await RegisterAsync();
            RegistrationContext2 context = core.LogonContext.RegistrationContext;
            Uri url = core.ApplicationSettings.ApplicationUrl;
            using (var http = new System.Net.Http.HttpClient())
            {
                // Basic authentication uses the same "user:secret" pair that RegisterAsync sends,
                // base64-encoded.
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret")));
                string xml = await http.GetStringAsync(url);
                // The same settings URL returns JSON when the query is $format=json, and XML
                // otherwise.
                string json = await http.GetStringAsync(url + "?$format=json");
                foreach (var (raw, format) in new[] { (xml, RawSettingsFormat.Xml), (json, RawSettingsFormat.Json) })
                {
                    ApplicationSettings2 settings = await ApplicationSettings2.ParseApplicationSettingsAsync(
                        new ApplicationSettingsCreationSettings(raw, context) { Format = format });
                    Assert.Equal(core.ApplicationSettings.ApplicationConnectionId, settings.ApplicationConnectionId);
                    Assert.Equal("user", settings.UserName);
                    Assert.Equal(new[] { "Logon", "Usage" }, settings.FeatureVectorPolicies.Keys.OrderBy(k => k));
                    Assert.False(settings.PasswordPolicy.IsEnabled);
                }
                // No Format is set here, so the default applies. An empty Atom feed has no
                // settings entry and throws ApplicationSettingsException.
                await Assert.ThrowsAsync<ApplicationSettingsException>(async () => await ApplicationSettings2.ParseApplicationSettingsAsync(
                    new ApplicationSettingsCreationSettings("<feed xmlns=\"http://www.w3.org/2005/Atom\"/>", context)));
            }
        }

        [Fact]
        public void UrlBuildersPlaceResourcePathFarmAndVersion()
        {
            var context = new RegistrationContext2 { ServerHost = "host", ServerPort = 8080, ApplicationId = "app", FarmId = "f1" };
            // With an empty second argument and the defaults, the URL is scheme, host:port, farm
            // "f1", odata/applications/v2/app, then Connections.
            Assert.Equal("http://host:8080/f1/odata/applications/v2/app/Connections", Utilities.BuildSmpRegistrationUrl(context, "").AbsoluteUri);
            // With true and V4, the version becomes v4 and the URL ends at the app id, without
            // Connections.
            Assert.Equal("http://host:8080/f1/odata/applications/v4/app", Utilities.BuildSmpRegistrationUrl(context, "", true, ApiVersion.V4).AbsoluteUri);
            context.ResourcePath = "/MyApp/";
            // The resource path "/MyApp/" is followed by the farm, giving "/MyApp/f1/".
            Assert.Equal("/MyApp/f1/", Utilities.GetResourcePath(context, ""));
            // A leading slash is dropped and a trailing slash added: "/f1" becomes "f1/".
            Assert.Equal("f1/", Utilities.GetFormattedPathComponent("/f1"));
            Assert.EndsWith("/Connections('abc')", Utilities.CreateApplicationUri(context, "abc", ApiVersion.V3).AbsoluteUri);
            context.ResourcePath = "gw";
            context.GatewayClient = "100";
            context.IsHttps = true;
            // IsHttps switches the scheme to https, "gw" becomes the first segment, and
            // GatewayClient "100" becomes sap-client=100.
            Assert.Equal("https://host:8080/gw/sap/bc/ping?sap-client=100", Utilities.BuildGatewayRegistrationUrl(context).AbsoluteUri);
        }
    }
}
