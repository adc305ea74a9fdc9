/*
 * Sets up, tears down and reports the registration state that LogonCore2 keeps on the device,
 * sharing the dataVault, applicationSettings, logonContext and State fields among its methods.
 * InitializeSecureStoreAsync creates the per-user vault, and in multi-user mode a shared vault
 * first, or changes the passcode of the existing vault. It then stores the device user, the
 * serialized logon context and the settings. InternalDestroyRegistrationAsync disposes and deletes
 * the vault and tries to delete the server registration and client certificate. It then runs
 * CleanUpStateAsync in either branch and last raises the registration-destroyed event.
 * ClearAuthCacheHelper reports the result of clearing the authentication cache through a
 * TaskCompletionSource.
 */
#pragma warning disable 1591
namespace SAP.Logon.Core
{
    using System;

    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Runtime.InteropServices.WindowsRuntime;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography;
    using System.Threading.Tasks;

    using SAP.Net.Http;
    using SAP.SecureStore;
    using SAP.Logon.Core.Util;
    using SAP.Supportability;
    using SAP.Supportability.Logging;
    using Windows.ApplicationModel.Core;
    using Windows.UI.Core;
    using Windows.UI.Xaml.Controls;

    public sealed partial class LogonCore2 : INotifyPropertyChanged, IDisposable, ILogonCoreClass
    {
        #region Methods

        private async Task InitializeSecureStoreAsync(LogonContextData context, string passcode = null)
        {
            var userId = this.CreateUserId();
            // The vault id combines the store id with the device user id, so each device user gets
            // a separate vault.
            var vaultId = this.DeriveDataVaultId(this.storeId, userId);

            // We only want to create the vault if it is the first time.
            if (this.dataVault == null)
            {
                // Multi mode dataVault should always be created.
                if (this.MultiUserMode && this.multiUserDataVault == null)
                {
                    // The shared vault is created with no passcode, a policy that allows the
                    // default password, and uint.MaxValue for both lock timeout and expiration
                    // days.
                    this.multiUserDataVault = await DataVault.CreateVaultAsync(this.storeId, null, new DataVaultPasswordPolicy { LockTimeout = uint.MaxValue, ExpirationDays = uint.MaxValue, IsDefaultPasswordAllowed = true, IsEnabled = true });

                    // Only used to create the vault
                    await this.multiUserDataVault.SetStringAsync(keyMultiUser, "value");
                }

                // A null passcode here means the vault uses its default passcode, which is why
                // UsingDefaultPasscode below is set from passcode == null.
                this.dataVault = await DataVault.CreateVaultAsync(vaultId, passcode, this.ApplicationSettings.PasswordPolicy);
            }
            else
            {
                // An existing vault keeps its id and only gets the new passcode; the vaultId
                // derived above is used only when a vault is created.
                await this.dataVault.ChangePasswordAsync(passcode);
            }

            // Setting udentifier per device user id is necessary for the multi user case.
            var deviceUser = new UserInfo
            {
                UserId = userId,
                DisplayName = !string.IsNullOrWhiteSpace(context?.RegistrationContext?.DeviceUser?.DisplayName) ? context.RegistrationContext.DeviceUser.DisplayName : Utilities.Localize("User"),
                UsingDefaultPasscode = passcode == null
            };

            await this.SaveDeviceUserAsync(deviceUser);

            this.State.HasSecureStore = true;
            this.ApplicationSettings.CookieString = this.CookieString;
            this.ApplicationSettings.CookieUrl =
                new UriBuilder(
                        context.RegistrationContext.IsHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                        context.RegistrationContext.ServerHost)
                    .Uri;

            // The logon context is written to the vault in serialized form under keyLogonContext.
            await this.dataVault.SetStringAsync(keyLogonContext, context.Serialize());

#pragma warning disable 0618
            // The vault is assigned before StoreAsync is called; warning 0618 is suppressed only
            // around this assignment.
            this.applicationSettings.Vault = this.dataVault;
#pragma warning restore 0618
            await this.ApplicationSettings.StoreAsync();

            if (this.MultiUserMode)
            {
                try
                {
                    // The application URL is kept per user under keyApplicationUri plus the user
                    // id. A failure in this step or in UpdateUserAsync is only logged, so the
                    // method still completes.
                    this.SaveToLocalSettings(keyApplicationUri + userId, this.ApplicationSettings.ApplicationUrl.AbsoluteUri);
                    await this.UpdateUserAsync(userId);
                }
                catch (Exception e)
                {
                    // Swallow any errror when storing the application uri.
                    // It will be used in getting the secure store.
                    Utilities.Log(ClientLogLevel.Warning, "Could not save application url to the local settings " + e.Message);
                }
            }
        }

        /// <summary>
        /// In addition to deleting all of the state, this method also destroys all authentication caches.  This
        /// deletes in-memory authentication session cookies created by logon from Windows internet authentication
        /// caches.
        /// </summary>
        /// <param name="deviceUserId">Device user unique identifier.</param>
        /// <returns>Task to await.</returns>
        private async Task CleanUpStateAsync(string deviceUserId)
        {
            // InternalDestroyRegistrationAsync passes null here, so cookies and local settings are
            // removed for a null device user id.
            this.DeleteCookies(deviceUserId);
            await ClearAuthenticationCacheAsync();
            try
            {
                this.DeleteLocalSettings(deviceUserId);
            }
            catch (Exception e)
            {
                // Swallow any errror when deleting the local settings.
                Utilities.Log(ClientLogLevel.Warning, "Could not delete local settings " + e.Message);
            }

            // Resets the flag that the destroy path sets before contacting the server.
            this.State.IsExecutionInProgress = false;

            if (this.logonContext != null)
            {
                this.logonContext.RegistrationContext = null;
                this.logonContext.isRegistered = false;
            }

            // Dropping the settings object means later reads of ApplicationSettings depend on that
            // property's getter to rebuild or return null.
            this.applicationSettings = null;
            this.State.IsRegistered = false;
        }

        private async Task RaiseRegistrationDestroyEventAsync(string deviceUserId)
        {
            // GetOrCreate makes the token table exist. InvocationList is null when no handler is
            // attached, and then no event is raised and nothing is awaited.
            if (EventRegistrationTokenTable<EventHandler<RegistrationDestroyedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.registrationDestroyedTokens).InvocationList != null)
            {
                var eventArgs = new RegistrationDestroyedEventArgs(LogonErrorReason.Delete) { DeviceUserId = deviceUserId };
                var invocationList = EventRegistrationTokenTable<EventHandler<RegistrationDestroyedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.registrationDestroyedTokens).InvocationList.GetInvocationList();
                // Handlers are called one at a time so that an exception in one is logged and the
                // remaining handlers still run.
                foreach (EventHandler<RegistrationDestroyedEventArgs> targetOneTime in invocationList)
                {
                    try
                    {
                        targetOneTime(this, eventArgs);
                    }
                    catch (Exception exception)
                    {
                        Logger.LogWarning(
                            "Registration destroyed eventhandler failed with exception " + exception.Message,
                            "RaiseRegistrationDestroyEventAsync",
                            @"D:\Builds\13\SMP_SDK_OData\3.0_SP14_REL\src\LogonCore\Common\LogonCoreInternal.cs",
                            806);
                    }
                }

                // After all handlers return, the wait runs on a pool thread: if a handler supplied
                // InternalResetEvent, this method does not finish until that event is signaled.
                await Task.Run(
                    () =>
                    {
                        if (eventArgs.InternalResetEvent != null)
                        {
                            eventArgs.InternalResetEvent.WaitOne();
                        }
                    });
            }
        }

        #endregion

        private async Task InternalDestroyRegistrationAsync(LogonContextData context, string deviceUserId = null)
        {
            // Destroying an unregistered state does nothing, and no event is raised.
            if (!this.State.IsRegistered)
            {
                return;
            }

            Utilities.Log(ClientLogLevel.Information, "Deleting registration.");

            if (context == null)
            {
                // With no context passed in, the stored logon context is used; if that is also
                // null, only local cleanup runs below.
                context = this.logonContext;
            }

            if (this.dataVault != null)
            {
                Utilities.Log(ClientLogLevel.Information, "Disposing vault.");

                var mainView = CoreApplication.MainView;
                if (mainView != null)
                {
                    // Disposal runs on the main view's dispatcher; without a main view it is
                    // skipped, but the vault is still deleted.
                    await mainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, this.DisposeDataVault);
                }

                Utilities.Log(ClientLogLevel.Information, "Deleting vault.");
                // The vault id is derived from the deviceUserId argument, which defaults to null.
                await DataVault.DeleteVaultAsync(this.DeriveDataVaultId(this.storeId, deviceUserId));
                this.dataVault = null;
            }

            this.State.HasSecureStore = false;

            if (context != null && this.ApplicationSettings != null)
            {
                // The URL is read now, while the settings still exist; CleanUpStateAsync clears
                // them later.
                Uri applicationUrl = this.ApplicationSettings.ApplicationUrl;
                var helper = this.CreateCertificateProviderHelper();
                try
                {
                    try
                    {
                        // With a gateway connection no server delete is sent, but the certificate
                        // is still deleted below.
                        if (!this.State.IsGatewayConnectionUsed)
                        {
                            this.State.IsExecutionInProgress = true;
                            var httpBaseProtocolFilter = await this.CreateHandlerAsync(helper);
                            // UI is turned off so that no credential prompt can appear during the
                            // delete request.
                            httpBaseProtocolFilter.AllowUI = false;

                            using (var httpClient = CreateHttpClient(httpBaseProtocolFilter))
                            {
                                httpClient.ShouldHandleSamlRequests = false;
                                this.AddCredentials(context.RegistrationContext, httpBaseProtocolFilter, httpClient);

                                var applicationConnectionId = this.ApplicationSettings == null ? null : this.ApplicationSettings.ApplicationConnectionId;
                                if (applicationConnectionId != null)
                                {
                                    // The connection id is sent under both header names.
                                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-SMP-APPCID", applicationConnectionId);
                                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-SUP-APPCID", applicationConnectionId);
                                }

                                await httpClient.DeleteAsync(applicationUrl);
                            }
                        }

                        // Any failure from the request or from certificate removal is swallowed,
                        // so unregistering still finishes locally.
                        await helper.DeleteCertificateAsync();
                    }
                    catch (Exception)
                    {
                        // Swallow any error while deleting the registration and its certificate.
                    }
                }
                finally
                {
                    // The finally block makes local cleanup run even if an exception escapes the
                    // inner block.
                    await this.CleanUpStateAsync(null);
                }
            }
            else
            {
                await this.CleanUpStateAsync(null);
            }

            // Listeners are told only after local state has been cleared.
            await this.RaiseRegistrationDestroyEventAsync(deviceUserId);
        }

        private sealed class ClearAuthCacheHelper
        {
            /// <summary>
            /// This must be set before Run is called, because Run completes it with either a result
            /// or an exception.
            /// </summary>
            public TaskCompletionSource<bool> completionSource;

            /// <summary>
            /// Run is async void, so callers can only see its outcome through completionSource.
            /// </summary>
            internal async void Run()
            {
                try
                {
                    await new WebView().InvokeScriptAsync("eval", new string[] { "document.execCommand('ClearAuthenticationCache');" });
                    this.completionSource.SetResult(true);
                }
                catch (Exception exception)
                {
                    this.completionSource.SetException(exception);
                }
            }
        }
    }
}
#pragma warning restore 1591
