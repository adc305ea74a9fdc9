/*
 * Handles several users on one device: it lists registered users, switches to a user's own vault,
 * renames a user and turns a single-user store into a multi-user one. Every public method returns
 * early, with null or nothing, when MultiUserMode is off. The shared multiUserDataVault holds a
 * serialized UserInfo string per user id plus marker entries under keyMultiUser and
 * keyLastDeviceUser. Each user's data lives in a separate vault whose id comes from
 * DeriveDataVaultId(storeId, userId). UseAsync logs out any current DeviceUser first and, while
 * ShouldMigrateToMultiUserMode is set, runs the migration instead of opening an existing vault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Foundation;
using System.Threading.Tasks;
using SAP.SecureStore;

namespace SAP.Logon.Core
{
    public sealed partial class LogonCore2 : System.ComponentModel.INotifyPropertyChanged, System.IDisposable, SAP.Logon.Core.ILogonCoreClass
    {
        /// <summary>
        /// Retrieves the Devices´ Users network or local settings
        /// </summary>
        /// <returns>Collection of settings</returns>
        public async Task<IReadOnlyList<UserInfo>> GetDevicesUsersAsync()
        {
            // Returns null rather than an empty list, so callers must check for null.
            if (!this.MultiUserMode)
            {
                return null;
            }

            // Every data name except the two marker keys counts as one user, and all are resolved
            // concurrently. Task.WhenAll keeps the order of DataNames. With no multi-user vault,
            // WhenAll over an empty list yields an empty array, not null.
            UserInfo[] dvai = await Task.WhenAll((this.multiUserDataVault == null ? new List<Task<UserInfo>>() : (from dn in this.multiUserDataVault.DataNames where dn.Name != LogonCore2.keyMultiUser && dn.Name != LogonCore2.keyLastDeviceUser select this.GetUserFromDataNameAsync(dn)).ToList()));
            return dvai;
        }

        /// <summary>
        /// Registers a new network or local user.
        /// </summary>
        /// <param name="deviceUserId">The unique identifier for the network or local user. If specified as null and the
        /// component is using the multi user mode then a unique identifier will be created and used; then migration of
        /// any single user data vaults will be performed.</param>
        /// <param name="passcode">The passcode (PIN).</param>
        /// <returns>An asynchronous action returning deviceUserId (the new value if one was not specified and needs to be created). This is because
        /// for migration cases we will be creating one.</returns>
        public async Task<string> UseAsync(string deviceUserId, string passcode)
        {
            if (!this.MultiUserMode)
            {
                return null;
            }

            // While a migration is pending, a blank id is allowed because a new one is generated
            // below. Otherwise it is rejected here.
            if (!this.ShouldMigrateToMultiUserMode && string.IsNullOrWhiteSpace(deviceUserId))
            {
                throw new ArgumentException("The deviceUserId cannot be null, empty or contain only white spaces.", nameof(deviceUserId));
            }

            // Ends the current user's session before dataVault is replaced by another user's
            // vault.
            if (this.DeviceUser != null)
            {
                await this.LogoutAsync();
            }

            // When moving from single user mode to multi user mode, create the vault using the unique id and migrate the single user data into it
            if (this.ShouldMigrateToMultiUserMode)
            {
                // Any id the caller passed is overwritten here. The caller must keep the returned
                // id to reach the migrated user later.
                deviceUserId = this.CreateUserId(); // Create a new value for deviceUserId to be used later by the Use function
                string vid = this.DeriveDataVaultId(this.storeId, deviceUserId);
                await this.MigrateSingleRegistrationAsync(deviceUserId, passcode, vid);
            }
            else
            {
                string vid = this.DeriveDataVaultId(this.storeId, deviceUserId);
                this.dataVault = await DataVault.GetVaultAsync(vid);
            }

            return deviceUserId;
        }

        /// <summary>
        /// Changes the user's display name that was specified in enroll.
        /// </summary>
        /// <param name="deviceUserId">The deviceUserId to be updated.</param>
        /// <param name="displayName">The new displayName.</param>
        /// <exception cref="ArgumentException">
        /// deviceUserId cannot be null, empty or contain only white spaces.
        /// </exception>
        public async Task ChangeDeviceUserDisplayNameAsync(string deviceUserId, string displayName)
        {
            if (!this.MultiUserMode)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(deviceUserId))
            {
                throw new ArgumentException("The deviceUserId cannot be null, empty or contain only white spaces.", nameof(deviceUserId));
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new ArgumentException("The userName cannot be null, empty or contain only white spaces.", nameof(displayName));
            }

            // The registration check comes before the vault read, so an unknown id is reported as
            // LogonCoreException with InvalidDeviceUserId.
            if (!this.IsUserRegistered(deviceUserId))
            {
                throw new LogonCoreException(LogonErrorCode.InvalidDeviceUserId, string.Format("The user '{0}' is not registered", deviceUserId));
            }

            // Read, modify, write: only DisplayName changes, and the other fields of the stored
            // record are written back as they were.
            UserInfo dvai = UserInfo.Deserialize(await this.multiUserDataVault.GetStringAsync(deviceUserId));
            dvai.DisplayName = displayName;
            await this.multiUserDataVault.SetStringAsync(deviceUserId, dvai.Serialize());
        }

        /// <summary>
        /// Moves the data of the single user data vault into a new vault of the given user and
        /// recreates the store as the multi user data vault holding that user.
        /// </summary>
        /// <param name="deviceUserId">The user the existing registration is moved to.</param>
        /// <param name="passcode">The passcode (PIN).</param>
        /// <param name="storeId">Identifier for the data vault of the user.</param>
        private async System.Threading.Tasks.Task MigrateSingleRegistrationAsync(string deviceUserId, string passcode, string storeId)
        {
            // The old single-user store is unlocked with the passcode so its values can be read
            // and copied.
            await this.multiUserDataVault.UnlockAsync(passcode);

            // The new user vault gets the same passcode and the copied password policy, so the
            // user keeps the existing PIN rules.
            this.dataVault = await DataVault.CreateVaultAsync(storeId, passcode);
            await this.dataVault.SetPasswordPolicyAsync(this.multiUserDataVault.PasswordPolicy);
            // Buffer and string entries are copied to the user vault. Entries of any other type
            // are not copied but are still deleted from the source below.
            foreach (var dn in this.multiUserDataVault.DataNames)
            {
                switch (dn.Type)
                {
                    case DataType.Buffer:
                        {
                            var dvai = this.dataVault;
                            string name = dn.Name;
                            await dvai.SetValueAsync(name, (await this.multiUserDataVault.GetValueAsync(dn.Name)).ToArray());
                        }
                        break;
                    case DataType.String:
                        {
                            var dvai = this.dataVault;
                            string name = dn.Name;
                            string obj = await this.multiUserDataVault.GetStringAsync(dn.Name);
                            await dvai.SetStringAsync(name, obj);
                        }
                        break;
                    default:
                        break;
                }
                // Each source entry is removed right after its copy, leaving the old store empty
                // before it is deleted.
                await this.multiUserDataVault.DeleteValueAsync(dn.Name);
            }

            // The old vault is disposed on the UI dispatcher when a main view exists. The dispatch
            // is awaited before the vault is deleted.
            if (Windows.ApplicationModel.Core.CoreApplication.MainView != null)
            {
                await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, new Windows.UI.Core.DispatchedHandler(this.DisposeMultiUserDataVault));
            }
            // The old store is deleted and recreated under the same storeId with a null passcode.
            // The keyMultiUser marker entry turns it into the shared multi-user directory.
            await SAP.SecureStore.DataVault.DeleteVaultAsync(this.storeId);

            this.multiUserDataVault = await DataVault.CreateVaultAsync(this.storeId, null);
            await this.multiUserDataVault.SetStringAsync(LogonCore2.keyMultiUser, "value");

            UserInfo deviceUser = new UserInfo();
            deviceUser.UserId = deviceUserId;
            // New users start with a localized default name, which
            // ChangeDeviceUserDisplayNameAsync can change later.
            deviceUser.DisplayName = Utilities.Localize("User");
            // Records whether the migration ran without a passcode.
            deviceUser.UsingDefaultPasscode = passcode == null;

            await this.SaveDeviceUserAsync(deviceUser);
            // Copies the application URI into a per-user key. For user id "abc", the key is
            // keyApplicationUri followed by "abc".
            string value = this.ReadFromLocalSettings(LogonCore2.keyApplicationUri);
            this.SaveToLocalSettings(LogonCore2.keyApplicationUri + deviceUserId, value);
            // Clears the flag so the next UseAsync takes the normal branch and requires a
            // non-blank id.
            this.ShouldMigrateToMultiUserMode = false;
        }
    }
}
