#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace SAP.Logon.Core
{
    /// <summary>
    /// Agile marshaling with both threading models lets a CertificateData move between threads and
    /// apartments. Activatable with no factory means it is built through the parameterless
    /// constructor and then filled in.
    /// </summary>
    [global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    [global::Windows.Foundation.Metadata.Activatable(51249152u)]
    public sealed class CertificateData : global::SAP.Logon.Core.ICertificateDataClass, global::Windows.Foundation.IStringable
    {
        /// <summary>Initializes a new instance of the <see cref="CertificateData"/> class.</summary>
        public CertificateData()
        {
        }

        public byte[] CertificateBlob { get; set; }

        public string PfxKey { get; set; }

        /// <summary>
        /// Explicit implementation of IStringable.ToString. Windows Runtime callers reach it
        /// through the interface, while C# code calling ToString on a CertificateData variable gets
        /// the ordinary object method instead.
        /// </summary>
        string global::Windows.Foundation.IStringable.ToString() { return nameof(CertificateData); }
    }

    /// <summary>
    /// The Static attribute links DestroyTypes to IDestroyTypesStatic, where Windows Runtime
    /// callers find Delete and TooManyRetries. There is no Activatable attribute, so the class
    /// offers no Windows Runtime constructor and is used only for these static strings.
    /// </summary>
    [global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    [global::Windows.Foundation.Metadata.Static(typeof(global::SAP.Logon.Core.IDestroyTypesStatic), 51249152u)]
    public sealed class DestroyTypes : global::SAP.Logon.Core.IDestroyTypesClass, global::Windows.Foundation.IStringable
    {
        /// <summary>Gets the Delete static property.</summary>
        /// <returns>The Delete static property.</returns>
        public static string Delete
        {
            // Getter only; compare destroy types against these properties rather than against
            // copied literal text.
            get { return global::SAP.Logon.Core.Util.LogonErrorReason.Delete; }
        }
        /// <summary>
        /// Delete and TooManyRetries are the named values this code offers for the destroyType
        /// string taken by CreateRegistrationDestroyedEventArgs.
        /// </summary>
        public static string TooManyRetries
        {
            get { return global::SAP.Logon.Core.Util.LogonErrorReason.TooManyRetries; }
        }
        string global::Windows.Foundation.IStringable.ToString() { return nameof(DestroyTypes); }
    }

    /// <summary>
    /// Its two getters mirror the static properties on DestroyTypes, and the Static attribute on
    /// that class names this interface.
    /// </summary>
    [global::Windows.Foundation.Metadata.Guid(290647552u, 62937, 24482, 65, 109, 206, 53, 64, 114, 217, 231)]
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::SAP.Logon.Core.DestroyTypes))]
    internal interface IDestroyTypesStatic
    {
        string Delete { get; }
        string TooManyRetries { get; }
    }

    /// <summary>
    /// Public exception contract: a LogonCoreExceptionType, a message, and the inner error as a
    /// Windows.Foundation.HResult. This differs from the settings exception, whose inner error is
    /// an Exception object. All three members are getters only.
    /// </summary>
    internal interface ICertificateDataClass
    {
    }

    internal interface IDestroyTypesClass
    {
    }

    internal interface ILogonContextClass
    {
    }

    internal interface INetworkingParametersClass
    {
    }

    internal interface IRegistrationContextClass
    {
    }

    internal interface IRegistrationUserInfoClass
    {
    }

    internal interface IUserInfoClass
    {
    }

    [global::Windows.Foundation.Metadata.Guid(1930381326u, 47890, 23937, 123, 132, 173, 201, 0, 110, 122, 214)]
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    public interface ILogonCoreException
    {
        global::SAP.Logon.Core.LogonCoreExceptionType Type { get; }
        string Message { get; }
        global::Windows.Foundation.HResult InnerException { get; }
    }

    /// <summary>
    /// Static factory interface for LogonCore. LogonCore declares no constructor and has no
    /// Activatable attribute, so these asynchronous methods are the only creation path declared
    /// here. Each completes with a LogonCore.
    /// </summary>
    [global::Windows.Foundation.Metadata.Guid(3171855116u, 8223, 23802, 74, 57, 225, 170, 66, 139, 141, 53)]
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::SAP.Logon.Core.LogonCore))]
    internal interface ILogonCoreStatic
    {
        /// <summary>
        /// InitWithApplicationIdAsync1 and 2 let both C# overloads exist under distinct Windows
        /// Runtime names. They match the attributes on LogonCore's static methods.
        /// </summary>
        [global::Windows.Foundation.Metadata.OverloadAttribute("InitWithApplicationIdAsync1")]
        global::Windows.Foundation.IAsyncOperation<global::SAP.Logon.Core.LogonCore> InitWithApplicationIdAsync(string applicationId);
        [global::Windows.Foundation.Metadata.OverloadAttribute("InitWithApplicationIdAsync2")]
        global::Windows.Foundation.IAsyncOperation<global::SAP.Logon.Core.LogonCore> InitWithApplicationIdAsync(string applicationId, bool multiUserMode);
    }

    /// <summary>
    /// Exclusive to RegistrationContext. Both members are getters only, so callers cannot change
    /// these strings through this interface.
    /// </summary>
    [global::Windows.Foundation.Metadata.Guid(3153533876u, 22811, 21047, 126, 156, 201, 247, 135, 132, 54, 200)]
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::SAP.Logon.Core.RegistrationContext))]
    internal interface IRegistrationContextStatic
    {
        string CommunicatorIdGatewayOnly { get; }
        string CommunicatorIdRest { get; }
    }

    /// <summary>
    /// Complete and Wait take no arguments and return nothing. Because of ExclusiveTo, they are
    /// reachable only on RegistrationDestroyedEventArgs.
    /// </summary>
    [global::Windows.Foundation.Metadata.Guid(2361868465u, 26831, 23160, 71, 88, 155, 27, 93, 221, 155, 68)]
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::SAP.Logon.Core.RegistrationDestroyedEventArgs))]
    internal interface IRegistrationDestroyedEventArgsClass
    {
        void Complete();
        void Wait();
    }

    /// <summary>
    /// Factory through which RegistrationDestroyedEventArgs is built from a destroyType string.
    /// DestroyTypes.Delete and TooManyRetries are the named values for that string.
    /// </summary>
    [global::Windows.Foundation.Metadata.Guid(858227576u, 7404, 21148, 117, 128, 71, 51, 228, 113, 18, 146)]
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::SAP.Logon.Core.RegistrationDestroyedEventArgs))]
    internal interface IRegistrationDestroyedEventArgsFactory
    {
        global::SAP.Logon.Core.RegistrationDestroyedEventArgs CreateRegistrationDestroyedEventArgs(string destroyType);
    }

    /// <summary>
    /// DataContract opts LogonContext into data-contract serialization, in which only members
    /// marked DataMember are written. Agile marshaling and activation work as on CertificateData.
    /// </summary>
    [global::System.Runtime.Serialization.DataContract]
    [global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    [global::Windows.Foundation.Metadata.Activatable(51249152u)]
    public sealed class LogonContext : global::SAP.Logon.Core.ILogonContextClass, global::Windows.Foundation.IStringable
    {
        /// <summary>Initializes a new instance of the <see cref="LogonContext"/> class.</summary>
        private readonly global::SAP.Logon.Core.LogonContextData data = new global::SAP.Logon.Core.LogonContextData();

        public LogonContext()
        {
        }

        string global::Windows.Foundation.IStringable.ToString() { return this.data.ToString(); }
    }

    /// <summary>
    /// The app-facing entry point. With no constructor, instances come only from the static
    /// InitWithApplicationIdAsync overloads, which the Static attribute links to ILogonCoreStatic;
    /// the overload with multiUserMode set to true allows multiple users. INotifyPropertyChanged
    /// lets XAML bindings observe the object, and IClosable supplies Close as the release step once
    /// the app is done with it. The background and foreground notices are plain void calls the app
    /// makes from its own lifecycle events. UnregisterAsync also logs out, so no separate
    /// LogoutAsync call is needed before it.
    /// </summary>
    [global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    [global::Windows.Foundation.Metadata.Static(typeof(global::SAP.Logon.Core.ILogonCoreStatic), 51249152u)]
    public sealed class LogonCore : global::Windows.UI.Xaml.Data.INotifyPropertyChanged, global::Windows.Foundation.IClosable, global::SAP.Logon.Core.ILogonCoreClass, global::Windows.Foundation.IStringable
    {
        /// <summary>Asynchronously instantiates a new LogonCore object with a specified application id.</summary>
        /// <param name="applicationId">The ApplicationId used to identify the LogonCore object.</param>
        /// <returns>When it completes successfully, returns a task to access the newly instantiated LogonCore object</returns>
        [global::Windows.Foundation.Metadata.OverloadAttribute("InitWithApplicationIdAsync1")]
        public static global::Windows.Foundation.IAsyncOperation<global::SAP.Logon.Core.LogonCore> InitWithApplicationIdAsync(string applicationId) { return InitWithApplicationIdAsync(applicationId, false); }

        /// <summary>Asynchronously instantiates a new LogonCore object with a specified application id and a flag to enable multi user mode.</summary>
        /// <param name="applicationId">The ApplicationId used to identify the LogonCore object.</param>
        /// <param name="multiUserMode"><code>True</code> for multiple users allowed or <code>False</code> otherwise.</param>
        /// <returns>When it completes successfully, returns a task to access the newly instantiated LogonCore object.</returns>
        [global::Windows.Foundation.Metadata.OverloadAttribute("InitWithApplicationIdAsync2")]
        public static global::Windows.Foundation.IAsyncOperation<global::SAP.Logon.Core.LogonCore> InitWithApplicationIdAsync(string applicationId, bool multiUserMode) { return global::System.WindowsRuntimeSystemExtensions.AsAsyncOperation(InitAsync(applicationId, multiUserMode)); }

        private global::SAP.Logon.Core.LogonCore2 core;

        // The fuller twin does the work; its property notices are passed on to this object's
        // listeners.
        private static async global::System.Threading.Tasks.Task<global::SAP.Logon.Core.LogonCore> InitAsync(string applicationId, bool multiUserMode)
        {
            var logonCore = new global::SAP.Logon.Core.LogonCore { core = await global::System.WindowsRuntimeSystemExtensions.AsTask(global::SAP.Logon.Core.LogonCore2.InitWithApplicationIdAsync(applicationId, multiUserMode)) };
            logonCore.core.PropertyChanged += (sender, e) => logonCore.PropertyChanged?.Invoke(logonCore, new global::Windows.UI.Xaml.Data.PropertyChangedEventArgs(e.PropertyName));
            return logonCore;
        }

        /// <summary>Free resources used by the LogonCore object.</summary>
        public void Close() { this.core.Dispose(); }

        /// <summary>Occurs when a property value changes.</summary>
        public event global::Windows.UI.Xaml.Data.PropertyChangedEventHandler PropertyChanged;

        /// <summary>Logon framework should be notified when the application has entered background.</summary>
        public void ApplicationWentIntoBackground() { this.core.ApplicationWentIntoBackground(); }

        /// <summary>Logon framework should be notified when the application has entered foreground.</summary>
        public void ApplicationWentIntoForeground() { this.core.ApplicationWentIntoForeground(); }

        /// <summary>Use this method to abort the current registration.</summary>
        public void CancelRegistration() { this.core.CancelRegistration(); }

        /// <summary>Update the backend password in the secure store.</summary>
        /// <param name="newPassword">The new backend password.</param>
        /// <returns>Schedules an asynchronous task.</returns>
        [global::Windows.Foundation.Metadata.OverloadAttribute("ChangeBackendPasswordAsync1")]
        public global::Windows.Foundation.IAsyncAction ChangeBackendPasswordAsync(string newPassword) { return this.core.ChangeBackendPasswordAsync(newPassword); }

        /// <summary>Updates the backend password with the specified password and optionally validates it against the gateway.</summary>
        /// <param name="newPassword">New password to be updated.</param>
        /// <param name="shouldValidate">Indicates whether the password has to be validated with the gateway.</param>
        /// <returns>Asynchronous task.</returns>
        [global::Windows.Foundation.Metadata.OverloadAttribute("ChangeBackendPasswordAsync2")]
        public global::Windows.Foundation.IAsyncAction ChangeBackendPasswordAsync(string newPassword, bool shouldValidate) { return this.core.ChangeBackendPasswordAsync(newPassword, shouldValidate); }

        /// <summary>Use this method to update the secure store passcode.</summary>
        /// <param name="newPassode">The new secure store passcode.</param>
        /// <returns>Schedules an asynchronous task.</returns>
        [global::Windows.Foundation.Metadata.OverloadAttribute("ChangeSecureStorePasscodeAsync1")]
        public global::Windows.Foundation.IAsyncAction ChangeSecureStorePasscodeAsync(string newPassode) { return this.core.ChangeSecureStorePasscodeAsync(newPassode); }

        /// <summary>Changes the secure store passcode with the specified old and new passcodes.</summary>
        /// <param name="oldPasscode">Old passcode.</param>
        /// <param name="newPassode">New passcode.</param>
        /// <returns>Asynchronous task.</returns>
        [global::Windows.Foundation.Metadata.OverloadAttribute("ChangeSecureStorePasscodeAsync2")]
        public global::Windows.Foundation.IAsyncAction ChangeSecureStorePasscodeAsync(string oldPasscode, string newPassode) { return this.core.ChangeSecureStorePasscodeAsync(oldPasscode, newPassode); }

        /// <summary>Use this method to update the secure store timeout.</summary>
        /// <param name="timeoutInSeconds">The timeout in seconds.</param>
        /// <returns>Asynchronous task.</returns>
        public global::Windows.Foundation.IAsyncAction ChangeSecureStoreTimeOutAsync(uint timeoutInSeconds) { return this.core.ChangeSecureStoreTimeOutAsync(timeoutInSeconds); }

        /// <summary>Retrieves the specified object from the secure store.</summary>
        /// <param name="key">The key used to represent the object in securestore.</param>
        /// <returns>Asynchronous task. The task result contains the retrieved object.</returns>
        public global::Windows.Foundation.IAsyncOperation<object> GetObjectFromSecureStoreAsync(string key) { return this.core.GetObjectFromSecureStoreAsync(key); }

        /// <summary>Locks the SecureStore.</summary>
        public void LockSecureStore() { this.core.LockSecureStore(); }

        /// <summary>Use this method to forcefully log out.</summary>
        /// <returns>Schedules an asynchronous task.</returns>
        public global::Windows.Foundation.IAsyncAction LogoutAsync() { return this.core.LogoutAsync(); }

        /// <summary>Restores the cookies.</summary>
        /// <returns>Asynchronous task.</returns>
        public global::Windows.Foundation.IAsyncAction RestoreCookiesAsync() { return this.core.RestoreCookiesAsync(); }

        /// <summary>Use this method to save an object to the secure store.</summary>
        /// <param name="objectValue">The value of the data object to be stored in the secure store.</param>
        /// <param name="key">Value to be used as the data object's key.</param>
        /// <returns>Schedules an asynchronous task.</returns>
        public global::Windows.Foundation.IAsyncAction SetObjectInSecureStoreAsync(object objectValue, string key) { return this.core.SetObjectInSecureStoreAsync(objectValue, key); }

        /// <summary>Sets the current username to the specified username.</summary>
        /// <param name="deviceUserId">The username.</param>
        /// <param name="displayName">The display name for the specified username.</param>
        /// <returns>Asynchronous task.</returns>
        public global::Windows.Foundation.IAsyncAction SetUserNameAsync(string deviceUserId, string displayName) { return this.core.SetUserNameAsync(deviceUserId, displayName); }

        /// <summary>Use this method to unlock the secure store.</summary>
        /// <param name="passcode">Passcode used to unlock the secure store.</param>
        /// <returns>Schedules an asynchronous task.</returns>
        [global::Windows.Foundation.Metadata.OverloadAttribute("UnlockSecureStoreAsync1")]
        public global::Windows.Foundation.IAsyncAction UnlockSecureStoreAsync(string passcode) { return this.core.UnlockSecureStoreAsync(passcode); }

        /// <summary>Unlock the secure store with the specified passcode and DeviceUserId.</summary>
        /// <param name="passcode">Passcode used to unlock the secure store.</param>
        /// <param name="deviceUserId">The username that is stored in the secure store.</param>
        /// <returns>Asynchronous task.</returns>
        [global::Windows.Foundation.Metadata.OverloadAttribute("UnlockSecureStoreAsync2")]
        public global::Windows.Foundation.IAsyncAction UnlockSecureStoreAsync(string passcode, string deviceUserId) { return this.core.UnlockSecureStoreAsync(passcode, deviceUserId); }

        /// <summary>Unregister from SAMLProvider. It is automatically logged out as well.</summary>
        /// <returns>Schedules an asynchronous task.</returns>
        [global::Windows.Foundation.Metadata.OverloadAttribute("UnregisterAsync1")]
        public global::Windows.Foundation.IAsyncAction UnregisterAsync() { return this.core.UnregisterAsync(); }

        /// <summary>Unregister from SAMLProvider with a specified Username. It is automatically logged out as well.</summary>
        /// <param name="deviceUserId">username for which the registration should be deleted.</param>
        /// <returns>Asynchronous task.</returns>
        [global::Windows.Foundation.Metadata.OverloadAttribute("UnregisterAsync2")]
        public global::Windows.Foundation.IAsyncAction UnregisterAsync(string deviceUserId) { return this.core.UnregisterAsync(deviceUserId); }

        /// <summary>
        /// Explicit IStringable implementation, as on the other classes in this file; it is reached
        /// through the interface only.
        /// </summary>
        string global::Windows.Foundation.IStringable.ToString() { return this.core.ToString(); }
    }
}
namespace SAP.Logon.Core.Settings
{
    internal interface IApplicationSettingsClass
    {
    }

    internal interface IDeviceInfoClass
    {
    }

    internal interface IFeatureVectorPolicyClass
    {
    }

    internal interface IFeatureVectorPolicyFactory
    {
    }

    public interface IUsageSettings
    {
        uint? Usage3GUploadTime { get; }
        bool? ShouldCollectClientUsageReports { get; }
        bool? IsAppSpecificClientUsageKeysEnabled { get; }
    }
}
#pragma warning restore 108
#pragma warning restore 114
