namespace SAP.Logon.Core
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Runtime.InteropServices.WindowsRuntime;
    using global::System.Text;
    using global::System.Threading.Tasks;
    using global::Windows.Networking;
    using global::Windows.Networking.Sockets;
    using global::Windows.Storage.Streams;

    using global::SAP.SecureStore;

    public sealed partial class LogonCore2 : global::System.ComponentModel.INotifyPropertyChanged, IDisposable, ILogonCoreClass
    {
        #region Methods
        /// <summary>
        /// Change the passcode
        /// </summary>
        /// <param name="newPassode">new passcode</param>
        /// <returns>An asynchronous task to change passcode. Use 'await' to get the operation status</returns>
        public async Task ChangePaswordAsync(string newPassode)
        {
            this.CheckIfDisposed();
            if (this.ShouldMigrateToMultiUserMode)
            {
                if (this.multiUserDataVault == null)
                {
                    throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "DataVault does not exist!");
                }
                await this.multiUserDataVault.ChangePasswordAsync(newPassode);
            }
            else
            {
                if (this.dataVault == null)
                {
                    throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "DataVault does not exist!");
                }
                await this.dataVault.ChangePasswordAsync(newPassode);
            }

            if (this.MultiUserMode && this.DeviceUser != null)
            {
                this.DeviceUser.UsingDefaultPasscode = newPassode == null;
                await this.SaveDeviceUserAsync(this.DeviceUser);
            }
        }

        /// <summary>
        /// Change the backend password. This method sets the new back-end password to persisted LogonContext.
        /// If required to validate password, this method will send a request to the backend to check if
        /// the password is valid or not before doing the actual change.
        /// </summary>
        /// <param name="newPassword">new password</param>
        /// <param name="shouldValidate">whether need to send request to check the password validity.</param>
        /// <returns>An asynchronous task to change passcode. Use 'await' to get the operation status.</returns>
        private async Task InternalChangeBackendPasswordAsync(string newPassword, bool shouldValidate)
        {
            if (this.dataVault == null)
            {
                throw new LogonCoreException(LogonErrorCode.Unknown, "DataVault does not exist!");
            }

            if (shouldValidate)
            {
                var appUrl = this.ApplicationSettings.ApplicationEndpointUrl;
                var appCid = this.ApplicationSettings.ApplicationConnectionId;
                var userUserPass = this.LogonContext.RegistrationContext.BackendUserName + ":" + newPassword;
                var b64BuserPass = Convert.ToBase64String(Encoding.UTF8.GetBytes(userUserPass));
                var status = 0;
                if (appUrl != null)
                {
                    Uri appPingUri;
                    if (this.ApplicationSettings.ApplicationUrl == null)
                    {
                        appPingUri = new Uri(this.ApplicationSettings.ApplicationEndpointUrl.AbsoluteUri + RegistrationContext2.DefaultPingPath);
                    }
                    else
                    {
                        appPingUri = this.ApplicationSettings.ApplicationUrl;
                    }
                    status = await this.CheckUserPasswordWithSocket(appCid, b64BuserPass, appPingUri);
                }
                else
                {
                    throw new LogonCoreException(LogonErrorCode.EndpointURLNotAvailable);
                }

                if (status == 200)
                {
                    this.LogonContext.RegistrationContext.BackendPassword = newPassword;
                }
                else if (status == 401)
                {
                    throw new LogonCoreException(LogonErrorCode.CredentialsInvalid);
                }
                else
                {
                    throw new LogonCoreException(LogonErrorCode.Unknown, "Backend password change failed, status code: " + Convert.ToString(status));
                }
            }
            else
            {
                this.LogonContext.RegistrationContext.BackendPassword = newPassword;
            }

            await this.dataVault.SetStringAsync(keyLogonContext, this.LogonContext.Serialize());
        }

        /// <summary>
        /// Sends a GET request over socket connection to the ping provider, based on the user credential.
        /// </summary>
        /// <param name="uri">Uri to send GET request too.</param>
        /// <param name="appCId">Application connection id.</param>
        /// <param name="b64Str">User password encoded according to the specified encoding standards as indicated by the scheme component of the HTTP header.</param>
        /// <returns>0 if operation fails to complete otherwise HTTP status code which should never reach this point,as either a 200 or 401 is expected, for which the corresponding status code are returned.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "If exception is thrown, this method would not return a value and had not left the object live forever.")]
        private async Task<int> RetrySendRequest(Uri uri, string appCId, string b64Str)
        {
            var status = 0;

            using (var socket = new StreamSocket())
            {
                try
                {
                    status = await this.SendRequest(socket, uri, SocketProtectionLevel.Tls12, appCId, b64Str);
                }
                catch (Exception)
                {
                    try
                    {
                        status = await this.SendRequest(socket, uri, SocketProtectionLevel.Tls11, appCId, b64Str);
                    }
                    catch (Exception)
                    {
                        try
                        {
                            status = await this.SendRequest(socket, uri, SocketProtectionLevel.Tls10, appCId, b64Str);
                        }
                        catch (Exception ex)
                        {
                            throw new LogonCoreException(LogonErrorCode.Unknown, "Backend password change failed, could not create socket connection: " + ex.ToString());
                        }
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Get the secure store vault before any handling of the LogonContext
        /// The vault will be retrieved by name, which is equal to storeId
        /// </summary>
        /// <param name="storeId">The secure store vault id.</param>
        /// <returns>An asynchronous task to go through all the checking. Use 'await' to get the operation status.</returns>
        private async Task GetVaultAsync(string storeId)
        {
            // get the multi user data vault first for pre-existing mobile applications
            this.multiUserDataVault = await DataVault.GetVaultAsync(storeId);

            try
            {
                await this.multiUserDataVault.UnlockAsync(null);

                // check for the presence of the multi-user state flag and lastDeviceUser key
                this.ShouldMigrateToMultiUserMode = !this.multiUserDataVault.DataNames.Any((dn) => { return dn.Name == keyMultiUser; });

                if (!ShouldMigrateToMultiUserMode && this.multiUserDataVault.DataNames.Any((dn) => { return dn.Name == keyLastDeviceUser; }))
                {
                    var multiUserInfoJson = await this.multiUserDataVault.GetStringAsync(keyLastDeviceUser);
                    var mui = UserInfo.Deserialize(multiUserInfoJson);
                    this.LastDeviceUser = mui;
                }
            }
            catch (Exception ex)
            {
                // the call to unlock the vault will fail and throw if there is a difference between the vault's persisted password and the one passed
                // this is okay and expected for apps that currently support the secure store and do not require a passcode, so the store will be 
                // transitioned to a multi user vault
                var dvEx = ex as SAP.SecureStore.IDataVaultException;
                if (dvEx != null && (dvEx.Type == DataVaultExceptionType.EnsureMultiUserAccessFailed ||
                                     dvEx.Type == DataVaultExceptionType.EnsureMultiUserFalse ||
                                     dvEx.Type == DataVaultExceptionType.EnsureMultiUserTrue))
                {
                    // mark the store for migration to a multi user vault
                    this.ShouldMigrateToMultiUserMode = true;
                }
                else
                {
                    throw;
                }
            }

            // always initialize the logon context with an empty, new instance
            this.logonContext = new LogonContextData { RegistrationContext = new RegistrationContext2 { ApplicationId = this.ApplicationId } };

            this.SetSettingsProvider(this.LogonContext);
        }

        /// <summary>
        /// Write the multiUserInfo to secure store vault.
        /// If not in multi user mode, this method does nothing.
        /// </summary>
        /// <param name="multiUserInfo">The multiUserInfo object to be saved.</param>
        /// <returns>An asynchronous task to save the multiUserInfo in vault. Use 'await' to get the operation status.</returns>
        private async Task SaveDeviceUserAsync(UserInfo multiUserInfo)
        {
            if (this.MultiUserMode)
            {
                if (multiUserInfo == null)
                {
                    throw new ArgumentNullException("multiUserInfo", "Input parameter multiUserInfo cannot be null.");
                }

                await this.multiUserDataVault.SetStringAsync(multiUserInfo.UserId, multiUserInfo.Serialize());
            }
        }

        #endregion
    }
}
