/*
 * Multi-user side of LogonCore2: each public method checks migration state where needed and wraps
 * a private Task in a Windows Runtime async type. Device users live as serialized UserInfo entries
 * in a separate index vault named storeId plus ".LogonCore2.0", keyed by device user id, while
 * each user's own vault id is derived from storeId and that id. The fields MultiUserMode,
 * multiUserDataVault, dataVault and storeId are shared by every step, so opening the index vault
 * has to come before listing, renaming or unregistering. Unlocking with a device user id that
 * differs from the registry's current user either migrates a single-user registration, rejects the
 * id or switches to it. A nested helper gets a client certificate from one of two providers,
 * importing PFX data into the certificate store when the older provider is used, and sets it on
 * HTTP filters.
 */
using SAP.CertificateProvider;
using SAP.Net.Http;
using SAP.SecureStore;
using SAP.Supportability.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Certificates;
using Windows.Web.Http;
using Windows.Web.Http.Filters;

namespace SAP.Logon.Core
{
    public sealed partial class LogonCore2 : INotifyPropertyChanged, IDisposable, ILogonCoreClass
    {
        /// <summary>
        /// For internal use. Returns a list of users registered in the service. 
        /// </summary>
        public IAsyncOperation<IReadOnlyList<UserInfo>> GetDeviceUsersAsync()
        {
            // Throws a LogonCoreException before listing when MultiUserMode is on and
            // ShouldMigrateToMultiUserMode still holds, so the caller must first unlock with a
            // device user id.
            CheckIfMultiUserMigrationNeeded();
            var task = GetDevicesUsersAsync();
            return task.AsAsyncOperation();
        }

        /// <summary>
        /// Unlocks the secure store.
        /// </summary>
        /// <param name="passcode">Possible values size: Min=4   Max=126</param>
        /// <param name="deviceUserId">User id of the caller (optional - only used in multi user mode)</param>
        /// <returns>IAsyncAction</returns>
        public IAsyncAction UnlockSecureStoreAsync(string passcode, string deviceUserId)
        {
            // Makes no migration check, because the migration error message sends callers to this
            // method to perform the migration.
            return InitializeWithDeviceUserIdAsync(deviceUserId, passcode).AsAsyncAction();
        }

        /// <summary>
        /// Sets a friendly name for a registered user
        /// </summary>
        /// <param name="deviceUserId">user id</param>
        /// <param name="displayName">new friendly name to be set</param>
        /// <returns>IAsyncAction</returns>
        public IAsyncAction SetUserNameAsync(string deviceUserId, string displayName)
        {
            CheckIfMultiUserMigrationNeeded();

            // Renaming an id that has no entry finishes without error and changes nothing.
            return InternalSetUserDisplayNameAsync(deviceUserId, displayName).AsAsyncAction();
        }

        /// <summary>
        /// Unregisters the user by removing its datavault
        /// </summary>
        /// <param name="deviceUserId">the user to be unregistered</param>
        /// <returns>IAsyncAction</returns>
        public IAsyncAction UnregisterAsync(string deviceUserId)
        {
            return InternalUnregisterAsync(deviceUserId).AsAsyncAction();
        }

        /// <summary>
        /// Restore Cookies and Cache from the Disk.
        /// </summary>
        public IAsyncAction RestoreCookiesAsync()
        {
            return InternalRestoreCookiesAsync().AsAsyncAction();
        }

        /// <summary>
        /// Handlers are kept in a Windows Runtime token table stored in lastDeviceUserTokens, which
        /// GetOrCreateEventRegistrationTokenTable creates on the first add or remove.
        /// </summary>
        public event EventHandler<UserLoggedOutEventArgs> UserLoggedOut
        {
            add
            {
                EventRegistrationTokenTable<EventHandler<UserLoggedOutEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref lastDeviceUserTokens).AddEventHandler(value);
            }
            remove
            {
                EventRegistrationTokenTable<EventHandler<UserLoggedOutEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref lastDeviceUserTokens).RemoveEventHandler(value);
            }
        }

        /// <summary>
        /// Does nothing when no vault exists under storeId. Otherwise it turns on multi-user mode
        /// and then either opens the index vault, or, when GetVaultUids returns nothing, opens the
        /// plain vault and the index vault, writes a "Main User" record to the index vault and
        /// falls back to single-user mode.
        /// </summary>
        private async Task GetMultiUserDataStoreWithApplicationIdAsync(string storeId)
        {
            var hasOldDataVault = DataVault.Exists(storeId);

            if (hasOldDataVault)
            {
                // identified production scenario with multiple users with same application id.
                MultiUserMode = true;

                if (DataVault.GetVaultUids(storeId).Count() == 0)
                {
                    dataVault = await DataVault.Create(storeId);
                    multiUserDataVault = await DataVault.Create(storeId + "." + "LogonCore2.0");
                    // CreateUserId returns a new GUID here, and not null, because MultiUserMode
                    // was set to true just above.
                    await SaveDeviceUserAsync(new UserInfo { UserId = CreateUserId(), DisplayName = "Main User", TimeRegistered = DateTime.Now });

                    try
                    {
                        // The vault is disposed on a thread-pool thread; only when that succeeds
                        // is MultiUserMode reset to false, so a failed dispose leaves the object
                        // in multi-user mode.
                        await Task.Run(() => { dataVault.Dispose(); });
                        MultiUserMode = false;
                        return;

                    }
                    catch (Exception e1)
                    {
                        // Neither kind of exception is rethrown; a missing vault is logged as
                        // information and anything else as an error.
                        if (e1 is DataVaultNotFoundException)
                        {
                            Utilities.Log(ClientLogLevel.Information, "Expected, datavault already deleted or a multi user datavault.");
                        }
                        else
                        {
                            Utilities.Log(ClientLogLevel.Error, "Could not cleanup datavault : " + e1.Message);
                        }
                    }
                }
                else
                    multiUserDataVault = await DataVault.Create(storeId + "." + "LogonCore2.0");
            }
        }

        /// <summary>
        /// No separator is added: storeId "app" with userId "u1" gives "appu1" in multi-user mode,
        /// and plain "app" in single-user mode.
        /// </summary>
        private string DeriveDataVaultId(string storeId, string userId)
        {
            if (!MultiUserMode)
                return storeId;

            return storeId + userId;
        }

        private bool IsUserRegistered(string deviceUserId)
        {
            // Treats every user as unknown while multi-user mode is off, the index vault is not
            // open, or a migration is still pending.
            if (!MultiUserMode || multiUserDataVault == null || ShouldMigrateToMultiUserMode)
                return false;

            // Case-sensitive ordinal match against entry names, which SaveDeviceUserAsync sets to
            // the DeviceUserId.
            return multiUserDataVault.DataNames.Any((DataName dn) =>
             {
                 return string.Compare(dn.Name, deviceUserId, StringComparison.Ordinal) == 0;
             });
        }

        private string CreateUserId()
        {
            // Null in single-user mode, where DeriveDataVaultId ignores the user id; otherwise a
            // fresh GUID in its default 36-character hyphenated form.
            if (!MultiUserMode)
                return null;

            return Guid.NewGuid().ToString();
        }

        private async Task<IReadOnlyList<UserInfo>> InternalGetDeviceUsersAsync()
        {
            // With no index vault open, an empty list is returned rather than an exception.
            if (multiUserDataVault == null)
                return new List<UserInfo>();

            // The entry names are copied to a list before any reads start.
            var dataNames = multiUserDataVault.DataNames.ToList();

            // All entries are read at the same time; Task.WhenAll keeps the order of dataNames,
            // and one failed read faults the whole call.
            var result = await Task.WhenAll(dataNames.Select(dataName =>
            {
                return GetUserFromDataNameAsync(dataName);
            }));

            return new ReadOnlyCollection<UserInfo>(result);
        }

        private Task InternalLogoutAsync()
        {
            // LogoutCoreAsync is started on the thread pool, and the returned task completes when
            // that work completes.
            return Task.Run(LogoutCoreAsync);
        }

        /// <summary>
        /// Ends the current user's session: the secure store is locked, the device user is
        /// forgotten, the authentication cache is cleared and UserLoggedOut is raised.
        /// </summary>
        private async Task LogoutCoreAsync()
        {
            LockSecureStore();
            this.DeviceUser = null;
            await ClearAuthenticationCacheAsync();
            EventRegistrationTokenTable<EventHandler<UserLoggedOutEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref lastDeviceUserTokens).InvocationList?.Invoke(this, new UserLoggedOutEventArgs());
        }

        /// <summary>
        /// Returns the vault id to unlock. When the requested id matches the registry's current
        /// user, the storeId field is returned unchanged. Otherwise a pending migration is carried
        /// out, an unknown id is rejected, or a known id becomes the registry's current user, and
        /// the result is the DataStoreId read from the registry at the start.
        /// </summary>
        private async Task<string> PrepareMultiUserUnlockAsync(string deviceUserId, string passcode)
        {
            var currentRegistrationInfo = await AppRegistryService.GetRegistrationAsync(ApplicationId);

            // multi user unlock was called with a new user id
            if (string.Compare(currentRegistrationInfo.UserId, deviceUserId, StringComparison.Ordinal) != 0)
            {
                if (ShouldMigrateToMultiUserMode)
                {
                    // create multiUser vault if it doesn't exist already
                    await MigrateSingleRegistrationAsync(deviceUserId, passcode, storeId);

                    // update storeId for new registration
                    storeId = storeId + deviceUserId;

                }
                // attempt to unlock a user id that does not exist
                else if (!IsUserRegistered(deviceUserId))
                {
                    // An unknown id is reported as an invalid-passcode error, not as a separate
                    // not-found error.
                    throw new DataVaultInvalidPasscodeException("User not found.");
                }
                else
                {
                    // user exists, but not updated to multi user in the app registry
                    if (!AppRegistryService.ContainsOriginManifest(ApplicationId))
                    {
                        // The registry lacks this app's manifest, so it is recovered from the
                        // user's stored LogonCoreV1Config; any failure while reading is logged and
                        // reported as "User not found."
                        string originManifest = "";
                        // try to retrieve from the datavault
                        try
                        {
                            var dataName = multiUserDataVault.DataNames.FirstOrDefault((DataName dn) =>
                            {
                                return string.Compare(dn.Name, deviceUserId, StringComparison.Ordinal) == 0;
                            });
                            var userInfo = await GetUserFromDataNameAsync(dataName);
                            originManifest = userInfo.LogonCoreV1Config;
                        }
                        catch (Exception e)
                        {
                            Utilities.Log(ClientLogLevel.Error, e.Message);
                            throw new DataVaultInvalidPasscodeException("User not found.");
                        }

                        // The app is registered again with the recovered manifest before its user
                        // id is changed.
                        await AppRegistryService.RegisterAppWithManifestAsync(originManifest, ApplicationId);
                    }

                    // Makes this id the registry's current user, so the next unlock with the same
                    // id takes the matching-id path.
                    await AppRegistryService.SetUserIdAsync(ApplicationId, deviceUserId);
                }

                // update datavault name for current registration
                storeId = currentRegistrationInfo.DataStoreId;
            }

            return storeId;
        }

        private async Task InternalSetUserDisplayNameAsync(string deviceUserId, string displayName)
        {
            // return if not exists
            IReadOnlyList<UserInfo> users = await GetDevicesUsersAsync();
            // Works on deserialized copies of the entries; the change is written back only through
            // SaveDeviceUserAsync.
            UserInfo user = users?.FirstOrDefault((UserInfo info) =>
            {
                return string.Compare(info.UserId, deviceUserId, StringComparison.Ordinal) == 0;
            });

            // An unknown id is ignored without error.
            if (user == null)
                return;

            user.DisplayName = displayName;

            await SaveDeviceUserAsync(user);
        }

        private async Task InternalUnregisterAsync(string deviceUserId)
        {
            // Removes the user's entry, then calls DeleteAsync on the index vault, then deletes
            // the user's vault and finally the app registration; it needs multiUserDataVault to be
            // open.
            await multiUserDataVault.DeleteDataNameAsync(deviceUserId);
            await multiUserDataVault.DeleteAsync();

            // In multi-user mode this is storeId plus the id; in single-user mode it is storeId
            // alone.
            await DataVault.DeleteAsync(DeriveDataVaultId(storeId, deviceUserId));
            await AppRegistryService.UnregisterAppAsync(ApplicationId);
        }

        private void CheckIfMultiUserMigrationNeeded()
        {
            // Throws only when both flags hold; in single-user mode a pending migration does not
            // block the call.
            if (MultiUserMode && ShouldMigrateToMultiUserMode)
            {
                throw new LogonCoreException(LogonErrorCode.MultiUserMigrationNeeded, "Multiuser migration needed. Call UnlockSecureStoreAsync(string passcode, string deviceUserId) with the current passcode and a deviceUserId to migrate to multiUser mode.");
            }
        }

        private async Task InternalRestoreCookiesAsync()
        {
            await Task.Run(() =>
            {
                // The synchronous Load runs on the thread pool so the caller's thread is not
                // blocked.
                CookieManager.Instance.Load();
            });
        }

        private void DisposeDataVault()
        {
            // Has no null check, unlike DisposeDataVaultSafely, so it needs dataVault to be set.
            dataVault.Dispose();
            Utilities.Log(ClientLogLevel.Information, "Vault disposed.");
        }

        private async Task<UserInfo> GetUserFromDataNameAsync(DataName dataName)
        {
            // A null value is treated as an out-of-date view of the vault rather than as a missing
            // user.
            byte[] serializedValue = await multiUserDataVault.GetValueAsync(dataName.Name);

            // logic to handle Uri Scheme interception
            if (serializedValue == null)
            {
                // A locked vault during the refresh is only logged; the second read still runs.
                try
                {
                    await multiUserDataVault.Refresh();
                }
                catch (DataVaultLockedException ex)
                {
                    Utilities.Log(ClientLogLevel.Error, "Datavault Locked: " + ex.Message);
                }

                serializedValue = await multiUserDataVault.GetValueAsync(dataName.Name);

                if (serializedValue == null)
                {
                    Utilities.Log(ClientLogLevel.Error, "Serialized Value is null.");
                    // A second null read ends in a plain Exception, which faults the whole
                    // Task.WhenAll in InternalGetDeviceUsersAsync.
                    throw new Exception("Serialized Value is null.");
                }
            }

            // The record is the UTF-8 text that SaveDeviceUserAsync stored.
            var multiUserInfo = UserInfo.Deserialize(System.Text.Encoding.UTF8.GetString(serializedValue));

            return multiUserInfo;
        }

        private void DisposeDataVaultSafely()
        {
            // Does nothing when no vault was ever opened.
            dataVault?.Dispose();
        }

        private void DisposeMultiUserDataVault()
        {
            // Has no null check, so it needs the index vault to be open.
            multiUserDataVault.Dispose();
        }

        /// <summary>
        /// Holds two optional certificate sources; when both are given, provider is used for reads
        /// and deletes and compatibilityProvider is ignored.
        /// </summary>
        internal sealed class CertificateProviderHelper
        {
            private ICertificateProvider compatibilityProvider;
            private SAP.CertificateProvider.ICertificateProvider provider;
            private bool isInitialized;

            public CertificateProviderHelper(ICertificateProvider compatibilityProvider, SAP.CertificateProvider.ICertificateProvider provider)
            {
                this.compatibilityProvider = compatibilityProvider;
                this.provider = provider;
            }

            public async Task<Certificate> GetCertificateAsync()
            {
                Certificate certificate;

                if (this.provider != null)
                {
                    // The flag is set only after InitializeAsync returns, so if it throws, the
                    // next call tries to initialize again.
                    if (!this.isInitialized)
                    {
                        await this.provider.InitializeAsync();
                        this.isInitialized = true;
                    }

                    certificate = this.provider.GetCertificate();
                }
                else if (this.compatibilityProvider != null)
                {
                    // The compatibility path first imports the provider's PFX data into the
                    // certificate store and then asks the provider again only to learn whether a
                    // blob exists.
                    await HandleCertificateAsync(this.compatibilityProvider);

                    var certificateBlob = await this.compatibilityProvider.GetCertificateAsync();

                    if (certificateBlob != null)
                    {
                        CertificateQuery query = new CertificateQuery();
                        query.FriendlyName = "userCert";

                        var certificateList = await CertificateStores.FindAllAsync(query);
                        // The certificate is looked up by the friendly name used at import; when
                        // none matches, the result is null.
                        certificate = certificateList.FirstOrDefault();
                    }
                    else
                    {
                        certificate = null;
                    }
                }
                else
                {
                    // With neither provider set, the result is null.
                    certificate = null;
                }

                return certificate;
            }

            public bool HasProvider
            {
                get
                {
                    // True when either provider was supplied.
                    return this.compatibilityProvider != null || this.provider != null;
                }
            }

            public async Task AddCertificateToHttpHandlerAsync(IHttpFilter handler)
            {
                // Only an HttpBaseProtocolFilter gets a certificate; for any other filter type
                // nothing is fetched and nothing changes.
                var httpBaseProtocolFilter = handler as HttpBaseProtocolFilter;

                if (httpBaseProtocolFilter != null)
                {
                    // The result is assigned to the filter as returned, null included.
                    var certificate = await this.GetCertificateAsync();

                    //sets the Client Cert on the handler.
                    httpBaseProtocolFilter.ClientCertificate = certificate;
                }
            }

            public async Task DeleteCertificateAsync()
            {
                // Deletes from the same provider that GetCertificateAsync would read from.
                if (this.provider != null)
                {
                    await this.provider.DeleteStoredCertificateAsync();
                }
                else if (this.compatibilityProvider != null)
                {
                    await this.compatibilityProvider.DeleteStoredCertificateAsync();
                }
            }
        }

        /// <summary>
        /// Pairs an HTTP response with the registration service API version that goes with it.
        /// </summary>
        internal struct ResponseWithRegistrationServiceVersion
        {
            public HttpResponseMessage responseMessage;
            public ApiVersion registrationServiceVersion;

            public ResponseWithRegistrationServiceVersion(HttpResponseMessage responseMessage, ApiVersion registrationServiceVersion)
            {
                this.responseMessage = responseMessage;
                this.registrationServiceVersion = registrationServiceVersion;
            }
        }

        /// <summary>
        /// The PFX bytes are base64-encoded for ImportPfxDataAsync and imported with a
        /// non-exportable key, no consent prompt, removal of expired certificates, and the friendly
        /// name "userCert" that the lookup in GetCertificateAsync queries. A null provider or a
        /// null blob imports nothing.
        /// </summary>
        private static async Task HandleCertificateAsync(ICertificateProvider certificateProvider)
        {
            if (certificateProvider != null)
            {
                var certificateBlob = await certificateProvider.GetCertificateAsync();

                if (certificateBlob != null)
                {
                    //Set the FriendlyName to userCert.
                    await CertificateEnrollmentManager.ImportPfxDataAsync(CryptographicBuffer.EncodeToBase64String(certificateBlob.CertificateBlob.AsBuffer()), certificateBlob.PfxKey, ExportOption.NotExportable, KeyProtectionLevel.NoConsent, InstallOptions.DeleteExpired, "userCert");
                }
            }
        }
    }
}
