/*
 * Unlocks the passcode-protected data vault, restores the logon context and application settings
 * from it, and handles the vault's failure cases. InitializeWithDeviceUserIdAsync first resolves
 * the device user in multi-user mode, then unlocks and binds that user. It rethrows any failure,
 * but first wipes state after a lockout or attaches the passcode policy when the passcode length
 * is rejected. The other methods read user records and stored values, compare passcode policies,
 * change the passcode on whichever vault is active, and clear session cookies on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Storage.Streams;
using Windows.UI.Core;

using SAP.Logon.Core.Util;
using SAP.Logon.Core.Settings;
using SAP.SecureStore;

namespace SAP.Logon.Core
{
    public sealed partial class LogonCore2 : ILogonCoreClass, INotifyPropertyChanged, IDisposable
    {
        private async Task ClearAuthenticationCacheAsync()
        {
            var clearAuthCacheHelper = new ClearAuthCacheHelper();
            // The cookie clearing must run on the main view's UI thread, so the helper is
            // dispatched there.
            CoreDispatcher dispatcher = CoreApplication.MainView.CoreWindow.Dispatcher;
            // The completion source is created before dispatching so that Run can complete or
            // fault it.
            clearAuthCacheHelper.completionSource = new TaskCompletionSource<bool>();

            await dispatcher.RunAsync(CoreDispatcherPriority.Normal, clearAuthCacheHelper.Run);

            try
            {
                // Awaiting RunAsync only covers the dispatch, so the helper's own task is awaited
                // too; a fault is logged and not rethrown.
                await clearAuthCacheHelper.completionSource.Task;
            }
            catch (Exception e)
            {
                Logger.LogError("Could not delete session cookies " + e.Message, "ClearAuthenticationCacheAsync");
            }
        }

        public async Task InitializeWithDeviceUserIdAsync(string deviceUserId, string passcode)
        {
            if (MultiUserMode)
            {
                // A different user is prepared when none is bound or a different non-null id is
                // requested. For example, with DeviceUser "A" and deviceUserId "B" it prepares,
                // but with deviceUserId null and a user bound it keeps the current user.
                if(DeviceUser == null || (DeviceUser != null && deviceUserId != null && DeviceUser.UserId != deviceUserId))
                {
                    // The resolved id replaces the caller's value for the unlock and cleanup
                    // below.
                    var userId = await this.PrepareMultiUserUnlockAsync(deviceUserId, passcode);
                    deviceUserId = userId;
                }
            }

            // The exception is captured so the handling below can await, and then rethrow it with
            // its original stack trace.
            ExceptionDispatchInfo edi = null;
            if (this.dataVault == null)
            {
                Utilities.LogError("DataVault does not exist! AppID: " + this.ApplicationId);
                throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "DataVault does not exist!");
            }

            try
            {
                await this.dataVault.UnlockAsync(passcode);
                await this.UpdateUserAsync(deviceUserId);

                // In multi-user mode a successful unlock alone establishes that a registered
                // secure store exists.
                if (this.MultiUserMode)
                {
                    this.State.HasSecureStore = true;
                    this.State.IsRegistered = true;
                }

            }
            catch (Exception e)
            {
                edi = ExceptionDispatchInfo.Capture(e);
            }

            if (edi != null)
            {
                IDataVaultException dve = edi.SourceException as IDataVaultException;  
                if(dve != null)
                {
                    if (dve.Type == DataVaultExceptionType.ExceedLock)
                    {
                        // After a lockout the vault is dropped before anyone is notified, so
                        // nothing uses it again.
                        this.dataVault = null;

                        // The event is raised only when at least one handler is registered.
                        if (EventRegistrationTokenTable<EventHandler<RegistrationDestroyedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.registrationDestroyedTokens).InvocationList != null)
                        {
                            RegistrationDestroyedEventArgs eventArgs = new RegistrationDestroyedEventArgs(LogonErrorReason.TooManyRetries);

                            EventRegistrationTokenTable<EventHandler<RegistrationDestroyedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.registrationDestroyedTokens).InvocationList(this, eventArgs);

                            // We need to wait until we get a response to the above.....
                            await Task.Run(() =>
                            {
                                // The handler's reply is awaited by blocking a thread-pool thread
                                // rather than the caller's thread; a null reset event means there
                                // is no wait.
                                eventArgs.InternalResetEvent?.WaitOne();
                            });
                        }

                        if (this.MultiUserMode)
                        {
                            // The user's record is deleted, keyed by the resolved id or else the
                            // bound user's id, before that user's state is cleaned up.
                            await this.multiUserDataVault.DeleteValueAsync(deviceUserId ?? this.DeviceUser?.UserId);
                            await this.CleanUpStateAsync(deviceUserId ?? this.DeviceUser?.UserId);
                        }
                        else
                        {
                            await this.CleanUpStateAsync(null);
                        }
                    }
                    else if (dve.Type == DataVaultExceptionType.PasscodeTooLong || dve.Type == DataVaultExceptionType.PasscodeTooShort)
                    {
                        // The user is bound again so that the vault's policy can be read for the
                        // error.
                        await this.UpdateUserAsync(deviceUserId);
                
                        DataVaultPasswordPolicy passcodePolicy = this.dataVault.PasswordPolicy;
                        // The policy is copied into the exception's Data under
                        // "exceptionPasscodePolicy" so that callers can report the passcode
                        // requirements.
                        edi.SourceException.Data.Add("exceptionPasscodePolicy", new Dictionary<string, object>() {
                            { "expirationDays", passcodePolicy.ExpirationDays },
                            { "hasDigits", passcodePolicy.HasDigits },
                            { "hasLowerCaseLetters", passcodePolicy.HasLowercaseLetters },
                            { "hasSpecialLetters", passcodePolicy.HasSpecialLetters },
                            { "hasUpperCaseLetters", passcodePolicy.HasUppercaseLetter },
                            { "defaultAllowed", passcodePolicy.IsDefaultPasswordAllowed },
                            { "lockTimeout", passcodePolicy.LockTimeout },
                            { "minLength", passcodePolicy.MinLength },
                            { "minUniqueChars", passcodePolicy.MinUniqueChars },
                            { "retryLimit", passcodePolicy.RetryLimit }
                        });
                    }
                }

                // Every failure is rethrown, including the ones handled above, so the method never
                // continues past a failed unlock.
                edi.Throw();
            }

            // The stored logon context is read only once the vault is known to be unlocked.
            string logonContextData = await this.dataVault.GetStringAsync(keyLogonContext);
            this.LogonContext = LogonContextData.Deserialize(logonContextData);

            if (this.logonContext != null)
            {
                // The registered flag computed above overrides the flag that was deserialized.
                this.logonContext.isRegistered = this.State.IsRegistered;
            }
            
            this.SetSettingsProvider(this.LogonContext);

            ApiVersion registrationServiceVersion = this.logonContext.RegistrationContext.RegistrationServiceVersion;

            // A registration service version of None is restored as V3.
            this.applicationSettings = await Settings.ApplicationSettings2.RestoreApplicationSettingsAsync(
                this.dataVault,
                this.logonContext.RegistrationContext,
                this.NetworkingParameters,
                this.ShouldHandleSamlRequests,
                this,
                CreateCertificateProviderHelper(),
                registrationServiceVersion == ApiVersion.Default ? ApiVersion.V3 : registrationServiceVersion);
        }

        private async Task UpdateUserAsync(string deviceUserId)
        {
            // This only takes effect in multi-user mode with a non-null id; otherwise DeviceUser
            // is left as it is.
            if(MultiUserMode && deviceUserId != null)
            {
                string userRecord = await this.multiUserDataVault.GetStringAsync(deviceUserId);
                DeviceUser = UserInfo.Deserialize(userRecord);

                this.LastDeviceUser = this.DeviceUser;

                // The last user is stored only when the record deserialized to a user.
                if (this.LastDeviceUser != null)
                {
                    await this.multiUserDataVault.SetStringAsync(LogonCore2.keyLastDeviceUser, this.LastDeviceUser.Serialize());
                }
            }
        }

        private async Task<object> GetGenericDataAsync(string key)
        {
            if (this.dataVault != null)
            {
                // The value is read as a string first; when there is no string, it is read as a
                // raw buffer. With no vault the result is null.
                object data = await this.dataVault.GetStringAsync(key);
                if (data == null)
                {
                    IBuffer buffer = await this.dataVault.GetValueAsync(key);
                    data = buffer;
                }
                return data;
            }
            return null;
        }

        async Task<PasscodePolicyWithState> CheckPasscodePolicyChanged()
        {
            if (ApplicationSettings == null)
            {
                // Without application settings there is nothing to compare against, so the status
                // is Unknown and the policy is null.
                return new PasscodePolicyWithState(UpdateStatus.Unknown, null);
            }

            PasscodePolicyWithState changed = await ApplicationSettings.CheckPasscodePolicyChangedAsync();

            return changed;
        }



        async Task ChangePasscodeAsync(string oldPasscode, string newPassode)
        {
            // During migration the multi-user vault is the one re-keyed, and no re-unlock follows.
            if (ShouldMigrateToMultiUserMode)
            {   // During the migration period, we need to be aware of the DataVault being changed.
                if (this.multiUserDataVault == null)
                {
                    throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "DataVault does not exist!");
                }
                await multiUserDataVault.ChangePasswordAsync(oldPasscode, newPassode);
            }
            else
            {
                if (this.dataVault == null)
                {
                    throw new LogonCoreException(LogonErrorCode.DataVaultNotAvailable, "DataVault does not exist!");
                }
                await this.dataVault.ChangePasswordAsync(oldPasscode, newPassode);

                // The per-user vault is unlocked again with the new passcode after its password
                // changes.
                await this.UnlockSecureStoreAsync(newPassode);
            }

            if (MultiUserMode && this.DeviceUser != null)
            {
                // A null new passcode marks the user as using the default passcode, and the change
                // is persisted.
                this.DeviceUser.UsingDefaultPasscode = newPassode == null ? true : false;
                await this.SaveDeviceUserAsync(this.DeviceUser);
            }
        }
    }
}
