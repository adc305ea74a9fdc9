/*
 * Declares the instance interface that, through ExclusiveTo, only LogonCore implements. It covers
 * app lifecycle notices, cancelling registration, backend password and passcode changes, the
 * secure-store timeout, locking, unlocking, storing and reading objects, logout, cookie restore,
 * naming the user, and unregistration. C# overloads share a name, so each one carries an
 * OverloadAttribute that gives it a distinct Windows Runtime name.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace SAP.Logon.Core
{
    [global::Windows.Foundation.Metadata.Guid(3194655497u, 48071, 21928, 127, 21, 145, 98, 20, 83, 207, 176)]
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::SAP.Logon.Core.LogonCore))]
    internal interface ILogonCoreClass
    {
        void ApplicationWentIntoBackground();
        void ApplicationWentIntoForeground();
        void CancelRegistration();
        /// <summary>
        /// The names ending in 1 and 2 must stay distinct from each other and match the attributes
        /// on LogonCore's own methods.
        /// </summary>
        [global::Windows.Foundation.Metadata.OverloadAttribute("ChangeBackendPasswordAsync1")]
        global::Windows.Foundation.IAsyncAction ChangeBackendPasswordAsync(string newPassword);
        [global::Windows.Foundation.Metadata.OverloadAttribute("ChangeBackendPasswordAsync2")]
        global::Windows.Foundation.IAsyncAction ChangeBackendPasswordAsync(string newPassword, bool shouldValidate);
        [global::Windows.Foundation.Metadata.OverloadAttribute("ChangeSecureStorePasscodeAsync1")]
        global::Windows.Foundation.IAsyncAction ChangeSecureStorePasscodeAsync(string newPassode);
        [global::Windows.Foundation.Metadata.OverloadAttribute("ChangeSecureStorePasscodeAsync2")]
        global::Windows.Foundation.IAsyncAction ChangeSecureStorePasscodeAsync(string oldPasscode, string newPassode);
        /// <summary>
        /// The timeout is a whole number of seconds held in a uint, so negative values cannot be
        /// expressed.
        /// </summary>
        global::Windows.Foundation.IAsyncAction ChangeSecureStoreTimeOutAsync(uint timeoutInSeconds);
        global::Windows.Foundation.IAsyncOperation<object> GetObjectFromSecureStoreAsync(string key);
        void LockSecureStore();
        global::Windows.Foundation.IAsyncAction LogoutAsync();
        global::Windows.Foundation.IAsyncAction RestoreCookiesAsync();
        /// <summary>
        /// The argument order is value first, then key, while GetObjectFromSecureStoreAsync takes
        /// the key alone and returns the value as object.
        /// </summary>
        global::Windows.Foundation.IAsyncAction SetObjectInSecureStoreAsync(object objectValue, string key);
        global::Windows.Foundation.IAsyncAction SetUserNameAsync(string deviceUserId, string displayName);
        [global::Windows.Foundation.Metadata.OverloadAttribute("UnlockSecureStoreAsync1")]
        global::Windows.Foundation.IAsyncAction UnlockSecureStoreAsync(string passcode);
        [global::Windows.Foundation.Metadata.OverloadAttribute("UnlockSecureStoreAsync2")]
        global::Windows.Foundation.IAsyncAction UnlockSecureStoreAsync(string passcode, string deviceUserId);
        [global::Windows.Foundation.Metadata.OverloadAttribute("UnregisterAsync1")]
        global::Windows.Foundation.IAsyncAction UnregisterAsync();
        [global::Windows.Foundation.Metadata.OverloadAttribute("UnregisterAsync2")]
        global::Windows.Foundation.IAsyncAction UnregisterAsync(string deviceUserId);
    }
}
#pragma warning restore 108
#pragma warning restore 114
