/*
 * Exposes the known application setting names as static getters, each returning the matching
 * member of ApplicationSettingsKeys, so code can look up IReadOnlyProperty entries in this
 * read-only dictionary without spelling out the strings. Classes in a Windows Runtime component
 * cannot have public fields, which is why the names are properties rather than constants.
 * DownloadSettingsAsync refreshes the settings through the shared
 * ApplicationSettingsProvider.Instance and returns the work as an IAsyncAction. A typical sequence
 * is to download, then read a setting by key and cast its Value to the type noted for that key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;

namespace SAP.Logon.Core.Settings
{
    /// <summary>
    /// Represents a readonly hydrated map of Application Settings. It is a collection of key-value pairs where
    /// Key is the name of the setting and Value is <seealso cref="IReadOnlyProperty"/>.
    /// </summary>
    public sealed partial class ApplicationSettings : IReadOnlyDictionary<string, IReadOnlyProperty>
    {
        /// <summary>
        /// Gets application setting key for push enabled on Android GCM (boolean).
        /// </summary>
        public static string KeyAndroidGcmPushEnabled
        {
            // Evaluated on every read rather than cached; use it with the indexer or TryGetValue
            // and cast the property's Value to bool.
            get { return ApplicationSettingsKeys.AndroidGcmPushEnabled; }
        }

        /// <summary>
        /// Gets application setting key for registration id to receive push on Android GCM (string).
        /// </summary>
        public static string KeyAndroidGcmRegistrationId
        {
            // Cast Value to string; check IsNullable on the returned property to learn whether a
            // null Value is allowed.
            get { return ApplicationSettingsKeys.AndroidGcmRegistrationId; }
        }

        /// <summary>
        /// Gets application setting key for unique GCM sender id associated with GCM client Id (string).
        /// </summary>
        public static string KeyAndroidGcmSenderId
        {
            // Like every key here it is only a lookup name; the value itself comes from the
            // settings held by this dictionary.
            get { return ApplicationSettingsKeys.AndroidGcmSenderId; }
        }

        /// <summary>
        /// Gets application setting key for APNS device token (string).
        /// </summary>
        public static string KeyApnsDeviceToken
        {
            // The token arrives as a string Value, so cast it after checking TypeName if in doubt.
            get { return ApplicationSettingsKeys.ApnsDeviceToken; }
        }

        /// <summary>
        /// Gets application setting key for push enabled for APNS (boolean).
        /// </summary>
        public static string KeyApnsPushEnable
        {
            // The member is named ApnsPushEnable, not ApnsPushEnabled as the GCM key is; use the
            // name as it stands.
            get { return ApplicationSettingsKeys.ApnsPushEnable; }
        }

        /// <summary>
        /// Gets application setting key for provided as a correlation Id to track the registration (string).
        /// </summary>
        public static string KeyApplicationConnectionId
        {
            // Lookup name for the connection id string; this class reads the value and never
            // assigns it.
            get { return ApplicationSettingsKeys.ApplicationConnectionId; }
        }

        /// <summary>
        /// Gets application setting key for the version of the application (string).
        /// </summary>
        public static string KeyApplicationVersion
        {
            // Its Value is a string, so versions compare as text unless parsed first.
            get { return ApplicationSettingsKeys.ApplicationVersion; }
        }

        /// <summary>
        /// Gets application setting key for the port on which the BES is listening for push requests (string).
        /// </summary>
        public static string KeyBlackberryBESListenerPort
        {
            // The port is stored as a string, not an int, so parse it before using it as a port
            // number.
            get { return ApplicationSettingsKeys.BlackberryBESListenerPort; }
        }

        /// <summary>
        /// Gets application setting key for BlackBerry device PIN number (string).
        /// </summary>
        public static string KeyBlackberryDevicePin
        {
            // The PIN arrives as a string Value.
            get { return ApplicationSettingsKeys.BlackberryDevicePin; }
        }

        /// <summary>
        /// Gets application setting key for direct or indirect listener type: BES or PAP (string).
        /// </summary>
        public static string KeyBlackberryListenerType
        {
            // The Value is a string rather than an enum, so compare it as text.
            get { return ApplicationSettingsKeys.BlackberryListenerType; }
        }

        /// <summary>
        /// Gets application setting key for the PKI application certificate CN component used for device to GW/BES authentication (string).
        /// </summary>
        public static string KeyBlackberryPushAppID
        {
            // Cast the Value to string; this getter applies no conversion of its own.
            get { return ApplicationSettingsKeys.BlackberryPushAppID; }
        }

        /// <summary>
        /// Gets application setting key for the URL of the BES used for a push notification (string).
        /// </summary>
        public static string KeyBlackberryPushBaseURL
        {
            // The base URL arrives as a string; build a Uri from it before making requests.
            get { return ApplicationSettingsKeys.BlackberryPushBaseURL; }
        }

        /// <summary>
        /// Gets application setting key for push enabled on BIS/BES (boolean).
        /// </summary>
        public static string KeyBlackberryPushEnabled
        {
            // One of several push switches, one per push service: GCM, APNS, Blackberry, MPNS and
            // WNS.
            get { return ApplicationSettingsKeys.BlackberryPushEnabled; }
        }

        /// <summary>
        /// Gets application setting key for the port of the PAP used for push messages (string).
        /// </summary>
        public static string KeyBlackberryPushListenerPort
        {
            // Like the BES listener port, this port is a string that needs parsing to an integer.
            get { return ApplicationSettingsKeys.BlackberryPushListenerPort; }
        }

        /// <summary>
        /// Gets application setting key for the name (string).
        /// </summary>
        public static string KeyCapabilityName
        {
            // Pairs with KeyCapabilityValue, which holds the optional value for this capability.
            get { return ApplicationSettingsKeys.CapabilityName; }
        }

        /// <summary>
        /// Gets application setting key for an optional value to customize push request via ping messages (string).
        /// </summary>
        public static string KeyCapabilityValue
        {
            // Because the value is optional, a missing entry or null Value is a normal case when
            // reading it.
            get { return ApplicationSettingsKeys.CapabilityValue; }
        }

        /// <summary>
        /// Gets application setting key for administrative Category Metadata (string).
        /// </summary>
        public static string KeyCategory
        {
            // Read as a string Value.
            get { return ApplicationSettingsKeys.Category; }
        }

        /// <summary>
        /// Gets application setting key for if client is required to report Usage statistics (boolean).
        /// </summary>
        public static string KeyCollectClientUsageReports
        {
            // Related usage keys are KeyEnableAppSpecificClientUsageKeys and
            // KeyMaxConnectionWaitTimeForClientUsage.
            get { return ApplicationSettingsKeys.CollectClientUsageReports; }
        }

        /// <summary>
        /// Gets application setting key for the connection log level.
        /// </summary>
        public static string KeyConnectionLogLevel
        {
            // No value type is given for this key, so inspect TypeName on the returned property
            // before casting.
            get { return ApplicationSettingsKeys.ConnectionLogLevel; }
        }

        /// <summary>
        /// Gets date and time when the resource was created (DateTime).
        /// </summary>
        public static string KeyCreatedAt
        {
            // The only key here documented as DateTime; cast Value to DateTime.
            get { return ApplicationSettingsKeys.CreatedAt; }
        }

        /// <summary>
        /// Gets application setting key for the first custom property (XML).
        /// </summary>
        public static string KeyCustomCustom1
        {
            // Custom slots 1 to 4 hold XML; ToXml on the returned property gives its XML form.
            get { return ApplicationSettingsKeys.CustomCustom1; }
        }

        /// <summary>
        /// Gets application setting key for the second custom property (XML).
        /// </summary>
        public static string KeyCustomCustom2
        {
            // Same handling as KeyCustomCustom1.
            get { return ApplicationSettingsKeys.CustomCustom2; }
        }

        /// <summary>
        /// Gets application setting key for the third custom property (XML).
        /// </summary>
        public static string KeyCustomCustom3
        {
            // Same handling as KeyCustomCustom1.
            get { return ApplicationSettingsKeys.CustomCustom3; }
        }

        /// <summary>
        /// Gets application setting key for the fourth custom property (XML).
        /// </summary>
        public static string KeyCustomCustom4
        {
            // Last of the four custom XML slots; same handling as KeyCustomCustom1.
            get { return ApplicationSettingsKeys.CustomCustom4; }
        }

        /// <summary>
        /// Gets application setting key for customizing the registration by mentioning the business function (string).
        /// </summary>
        public static string KeyCustomizationBundleId
        {
            // String Value; cast it directly.
            get { return ApplicationSettingsKeys.CustomizationBundleId; }
        }

        /// <summary>
        /// Gets application setting key for the device's International Mobile Subscriber Identity (IMSI) (string).
        /// </summary>
        public static string KeyDeviceIMSI
        {
            // String Value, so leading zeros in the identifier are kept.
            get { return ApplicationSettingsKeys.DeviceIMSI; }
        }

        /// <summary>
        /// Gets application setting key for device's make and model (string).
        /// </summary>
        public static string KeyDeviceModel
        {
            // Make and model come together in one string Value.
            get { return ApplicationSettingsKeys.DeviceModel; }
        }

        /// <summary>
        /// Gets application setting key for device's phone number normalized to E.164 format (string).
        /// </summary>
        public static string KeyDevicePhoneNumber
        {
            // E.164 numbers start with a plus sign and a country code and hold at most 15 digits,
            // so keep the Value as a string.
            get { return ApplicationSettingsKeys.DevicePhoneNumber; }
        }

        /// <summary>
        /// Gets application setting key for finer grained platform and form factor detail to manage the set of supported devices (string).
        /// </summary>
        public static string KeyDeviceSubType
        {
            // Refines KeyDeviceType; both hold strings.
            get { return ApplicationSettingsKeys.DeviceSubType; }
        }

        /// <summary>
        /// Gets application setting key for the smartphone or tablet (string).
        /// </summary>
        public static string KeyDeviceType
        {
            // Coarser than KeyDeviceSubType; KeyFormFactor is a separate key.
            get { return ApplicationSettingsKeys.DeviceType; }
        }

        /// <summary>
        /// Gets application setting key for end-to-end trace level.
        /// </summary>
        public static string KeyE2ETraceLevel
        {
            // No type is given for the trace level, so check TypeName before casting Value.
            get { return ApplicationSettingsKeys.E2ETraceLevel; }
        }

        /// <summary>
        /// Gets application setting key for user's E-mail address (string).
        /// </summary>
        public static string KeyEmail
        {
            // String Value; cast it directly.
            get { return ApplicationSettingsKeys.Email; }
        }

        /// <summary>
        /// Gets application setting key for flag to enable/disable capturing individual keys and JSON key details (boolean).
        /// </summary>
        public static string KeyEnableAppSpecificClientUsageKeys
        {
            // Boolean flag; cast Value to bool.
            get { return ApplicationSettingsKeys.EnableAppSpecificClientUsageKeys; }
        }

        /// <summary>
        /// Gets entity tag which enables caching (string).
        /// </summary>
        public static string KeyETag
        {
            // Store the string as received, since an HTTP entity tag is compared exactly, quotes
            // included.
            get { return ApplicationSettingsKeys.ETag; }
        }

        /// <summary>
        /// Gets application setting key for enabling the policy (boolean).
        /// </summary>
        public static string KeyFeatureVectorPolicyAllEnabled
        {
            // Boolean switch for the whole feature vector policy.
            get { return ApplicationSettingsKeys.FeatureVectorPolicyAllEnabled; }
        }

        /// <summary>
        /// Gets application setting key for the form factor.
        /// </summary>
        public static string KeyFormFactor
        {
            // No value type is documented, so check TypeName before reading Value.
            get { return ApplicationSettingsKeys.FormFactor; }
        }

        /// <summary>
        /// Gets application setting key for flag to enable/disable features like data vault, in-app version updates and in-app messaging (boolean).
        /// </summary>
        public static string KeyInAppMessaging
        {
            // One boolean governs several features at once, not messaging alone.
            get { return ApplicationSettingsKeys.InAppMessaging; }
        }

        /// <summary>
        /// Gets application setting key for location update.
        /// </summary>
        public static string KeyLastKnownLocation
        {
            // No documented type; inspect TypeName before reading Value.
            get { return ApplicationSettingsKeys.LastKnownLocation; }
        }

        /// <summary>
        /// Gets application setting key for the time for which client logs are kept on device (int).
        /// </summary>
        public static string KeyLogEntryExpiry
        {
            // Cast Value to int; the unit is not stated by the key.
            get { return ApplicationSettingsKeys.LogEntryExpiry; }
        }

        /// <summary>
        /// Gets application setting key for the maximum connection wait time for client usage (int).
        /// </summary>
        public static string KeyMaxConnectionWaitTimeForClientUsage
        {
            // Cast Value to int.
            get { return ApplicationSettingsKeys.MaxConnectionWaitTimeForClientUsage; }
        }

        /// <summary>
        /// Gets application setting key for Mobile Push Notification Service (MPNS) Channel URI for Microsoft Windows and Windows Phone (string).
        /// </summary>
        public static string KeyMpnsChannelURI
        {
            // The channel URI is a string; build a Uri before use.
            get { return ApplicationSettingsKeys.MpnsChannelURI; }
        }

        /// <summary>
        /// Gets application setting key for push enabled on MPNS (boolean).
        /// </summary>
        public static string KeyMpnsPushEnable
        {
            // Spelled PushEnable, like the APNS and WNS switches.
            get { return ApplicationSettingsKeys.MpnsPushEnable; }
        }

        /// <summary>
        /// Gets application setting key for password policy for the default password (string).
        /// </summary>
        public static string KeyPasswordPolicyDefaultPasswordAllowed
        {
            // Documented as a string, unlike the other password policy keys, which are int or
            // bool.
            get { return ApplicationSettingsKeys.PasswordPolicyDefaultPasswordAllowed; }
        }

        /// <summary>
        /// Gets application setting key for password policy for the numeric digit (int).
        /// </summary>
        public static string KeyPasswordPolicyDigitRequired
        {
            // An int rather than a bool, so read it with a cast to int.
            get { return ApplicationSettingsKeys.PasswordPolicyDigitRequired; }
        }

        /// <summary>
        /// Gets application setting key for boolean flag to enable/disable password policy(bool).
        /// </summary>
        public static string KeyPasswordPolicyEnabled
        {
            // The only bool among the password policy keys.
            get { return ApplicationSettingsKeys.PasswordPolicyEnabled; }
        }

        /// <summary>
        /// Gets application setting key for password policy for password will be expired (int).
        /// </summary>
        public static string KeyPasswordPolicyExpiresInNDays
        {
            // An int day count; cast Value to int before adding it to a date.
            get { return ApplicationSettingsKeys.PasswordPolicyExpiresInNDays; }
        }

        /// <summary>
        /// Gets application setting key for password policy for mobile app lockout (int).
        /// </summary>
        public static string KeyPasswordPolicyLockTimeout
        {
            // The unit is not given by the key, so confirm it before converting the int to a
            // TimeSpan.
            get { return ApplicationSettingsKeys.PasswordPolicyLockTimeout; }
        }

        /// <summary>
        /// Gets application setting key for password policy for lower-case letter requirement (int).
        /// </summary>
        public static string KeyPasswordPolicyLowerRequired
        {
            // An int, like the upper-case, digit and special-character rules.
            get { return ApplicationSettingsKeys.PasswordPolicyLowerRequired; }
        }

        /// <summary>
        /// Gets application setting key for minimum password policy for password length (int).
        /// </summary>
        public static string KeyPasswordPolicyMinLength
        {
            // An int minimum; compare it with the password's Length.
            get { return ApplicationSettingsKeys.PasswordPolicyMinLength; }
        }

        /// <summary>
        /// Gets application setting key for password policy for unique chatracters that one must have (int).
        /// </summary>
        public static string KeyPasswordPolicyMinUniqueChars
        {
            // An int count of distinct characters; a password like aab has two.
            get { return ApplicationSettingsKeys.PasswordPolicyMinUniqueChars; }
        }

        /// <summary>
        /// Gets application setting key for password policy for retry limit (int).
        /// </summary>
        public static string KeyPasswordPolicyRetryLimit
        {
            // Cast Value to int.
            get { return ApplicationSettingsKeys.PasswordPolicyRetryLimit; }
        }

        /// <summary>
        /// Gets application setting key for password policy for special character requirement (int).
        /// </summary>
        public static string KeyPasswordPolicySpecialRequired
        {
            // An int, like KeyPasswordPolicyDigitRequired.
            get { return ApplicationSettingsKeys.PasswordPolicySpecialRequired; }
        }

        /// <summary>
        /// Gets application setting key for password policy for upper-case letter requirement (int).
        /// </summary>
        public static string KeyPasswordPolicyUpperRequired
        {
            // Last of the password policy keys; int Value.
            get { return ApplicationSettingsKeys.PasswordPolicyUpperRequired; }
        }

        /// <summary>
        /// Gets application setting key for the absolute URL of the GCM/BES/APNS server (String).
        /// </summary>
        public static string KeyProxyApplicationEndpoint
        {
            // A distinct key from KeyProxyPushEndpoint even though both are described alike; the
            // two getters return different ApplicationSettingsKeys members.
            get { return ApplicationSettingsKeys.ProxyApplicationEndpoint; }
        }

        /// <summary>
        /// Gets application setting key for the absolute URL of the GCM/BES/APNS server (String).
        /// </summary>
        public static string KeyProxyPushEndpoint
        {
            // Counterpart of KeyProxyApplicationEndpoint; the absolute URL comes in a string
            // Value.
            get { return ApplicationSettingsKeys.ProxyPushEndpoint; }
        }

        /// <summary>
        /// Gets application setting key for publish the the definition to mobile place (Boolean).
        /// </summary>
        public static string KeyPublishedToMobilePlace
        {
            // Boolean flag; cast Value to bool.
            get { return ApplicationSettingsKeys.PublishedToMobilePlace; }
        }

        /// <summary>
        /// Gets application setting key for the function name (String).
        /// </summary>
        public static string KeyPushGroup
        {
            // The string Value holds a function name.
            get { return ApplicationSettingsKeys.PushGroup; }
        }

        /// <summary>
        /// Gets application setting key for the phone's time zone setting represented as UTC offset (string).
        /// </summary>
        public static string KeyTimeZone
        {
            // The offset is kept as a string; parse it before doing time arithmetic.
            get { return ApplicationSettingsKeys.TimeZone; }
        }

        /// <summary>
        /// Gets application setting key for flag to enable client log uploads (boolean).
        /// </summary>
        public static string KeyUploadLogs
        {
            // Related to KeyLogEntryExpiry, which limits how long logs stay on the device.
            get { return ApplicationSettingsKeys.UploadLogs; }
        }

        /// <summary>
        /// Gets application setting key for the device's language and country represented as two-letter ISO 639-1 language code followed by
        /// the underscore character and two-letter ISO 3166-1 Alpha 2 country code (string).
        /// </summary>
        public static string KeyUserLocale
        {
            // A locale such as en_US uses an underscore, not the hyphen of .NET culture names such
            // as en-US.
            get { return ApplicationSettingsKeys.UserLocale; }
        }

        /// <summary>
        /// Gets application setting key for user's name associated with the device (string).
        /// </summary>
        public static string KeyUserName
        {
            // String Value; cast it directly.
            get { return ApplicationSettingsKeys.UserName; }
        }

        /// <summary>
        /// Gets application setting key for Windows Notification Service (WNS) Channel URI for Microsoft Windows and Windows Phone (string).
        /// </summary>
        public static string KeyWnsChannelURI
        {
            // The channel URI is a string; build a Uri from it before use.
            get { return ApplicationSettingsKeys.WnsChannelURI; }
        }

        /// <summary>
        /// Gets application setting key for push enabled on WNS (boolean).
        /// </summary>
        public static string KeyWnsPushEnable
        {
            // Last of the push-service switches; cast Value to bool.
            get { return ApplicationSettingsKeys.WnsPushEnable; }
        }

        /// <summary>
        /// Downloads latest configuration from SMP. Connection must be created first.
        /// </summary>
        /// <returns>Action that represents the asynchronous operation.</returns>
        public IAsyncAction DownloadSettingsAsync()
        {
            // AsyncInfo.Run turns the Task-returning provider call into an IAsyncAction, the form
            // a Windows Runtime component must use for public async methods. The work goes through
            // the shared ApplicationSettingsProvider.Instance, not through this object's entries,
            // and an exception from the provider shows up when the caller awaits the returned
            // action.
            return AsyncInfo.Run(async cancellationToken => await ApplicationSettingsProvider.Instance.DownloadSettingsAsync());
        }
    }
}
