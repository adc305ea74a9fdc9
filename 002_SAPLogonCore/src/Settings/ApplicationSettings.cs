/*
 * Exposes the known application setting names as static getters, each returning the matching
 * Key member of ApplicationSettings2, so code can look up IReadOnlyProperty entries in this
 * read-only dictionary without spelling out the strings. Classes in a Windows Runtime component
 * cannot have public fields, which is why the names are properties rather than constants.
 * It reads and downloads through the ApplicationSettings2 it wraps, and DownloadSettingsAsync
 * returns the work as an IAsyncAction. A typical sequence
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
        private readonly ApplicationSettings2 settings;

        internal ApplicationSettings(ApplicationSettings2 settings)
        {
            this.settings = settings;
        }

        public IReadOnlyProperty this[string key] => this.settings[key];

        public IEnumerable<string> Keys => this.settings.Keys;

        public IEnumerable<IReadOnlyProperty> Values => this.settings.Values;

        public int Count => this.settings.Count;

        public bool ContainsKey(string key) => this.settings.ContainsKey(key);

        public bool TryGetValue(string key, out IReadOnlyProperty value) => this.settings.TryGetValue(key, out value);

        public IEnumerator<KeyValuePair<string, IReadOnlyProperty>> GetEnumerator() => this.settings.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();

        /// <summary>
        /// Gets application setting key for push enabled on Android GCM (boolean).
        /// </summary>
        public static string KeyAndroidGcmPushEnabled
        {
            // Evaluated on every read rather than cached; use it with the indexer or TryGetValue
            // and cast the property's Value to bool.
            get { return ApplicationSettings2.KeyAndroidGcmPushEnabled; }
        }

        /// <summary>
        /// Gets application setting key for registration id to receive push on Android GCM (string).
        /// </summary>
        public static string KeyAndroidGcmRegistrationId
        {
            // Cast Value to string; check IsNullable on the returned property to learn whether a
            // null Value is allowed.
            get { return ApplicationSettings2.KeyAndroidGcmRegistrationId; }
        }

        /// <summary>
        /// Gets application setting key for unique GCM sender id associated with GCM client Id (string).
        /// </summary>
        public static string KeyAndroidGcmSenderId
        {
            // Like every key here it is only a lookup name; the value itself comes from the
            // settings held by this dictionary.
            get { return ApplicationSettings2.KeyAndroidGcmSenderId; }
        }

        /// <summary>
        /// Gets application setting key for APNS device token (string).
        /// </summary>
        public static string KeyApnsDeviceToken
        {
            // The token arrives as a string Value, so cast it after checking TypeName if in doubt.
            get { return ApplicationSettings2.KeyApnsDeviceToken; }
        }

        /// <summary>
        /// Gets application setting key for push enabled for APNS (boolean).
        /// </summary>
        public static string KeyApnsPushEnable
        {
            // The member is named ApnsPushEnable, not ApnsPushEnabled as the GCM key is; use the
            // name as it stands.
            get { return ApplicationSettings2.KeyApnsPushEnable; }
        }

        /// <summary>
        /// Gets application setting key for provided as a correlation Id to track the registration (string).
        /// </summary>
        public static string KeyApplicationConnectionId
        {
            // Lookup name for the connection id string; this class reads the value and never
            // assigns it.
            get { return ApplicationSettings2.KeyApplicationConnectionId; }
        }

        /// <summary>
        /// Gets application setting key for the version of the application (string).
        /// </summary>
        public static string KeyApplicationVersion
        {
            // Its Value is a string, so versions compare as text unless parsed first.
            get { return ApplicationSettings2.KeyApplicationVersion; }
        }

        /// <summary>
        /// Gets application setting key for the port on which the BES is listening for push requests (string).
        /// </summary>
        public static string KeyBlackberryBESListenerPort
        {
            // The port is stored as a string, not an int, so parse it before using it as a port
            // number.
            get { return ApplicationSettings2.KeyBlackberryBESListenerPort; }
        }

        /// <summary>
        /// Gets application setting key for BlackBerry device PIN number (string).
        /// </summary>
        public static string KeyBlackberryDevicePin
        {
            // The PIN arrives as a string Value.
            get { return ApplicationSettings2.KeyBlackberryDevicePin; }
        }

        /// <summary>
        /// Gets application setting key for direct or indirect listener type: BES or PAP (string).
        /// </summary>
        public static string KeyBlackberryListenerType
        {
            // The Value is a string rather than an enum, so compare it as text.
            get { return ApplicationSettings2.KeyBlackberryListenerType; }
        }

        /// <summary>
        /// Gets application setting key for the PKI application certificate CN component used for device to GW/BES authentication (string).
        /// </summary>
        public static string KeyBlackberryPushAppID
        {
            // Cast the Value to string; this getter applies no conversion of its own.
            get { return ApplicationSettings2.KeyBlackberryPushAppID; }
        }

        /// <summary>
        /// Gets application setting key for the URL of the BES used for a push notification (string).
        /// </summary>
        public static string KeyBlackberryPushBaseURL
        {
            // The base URL arrives as a string; build a Uri from it before making requests.
            get { return ApplicationSettings2.KeyBlackberryPushBaseURL; }
        }

        /// <summary>
        /// Gets application setting key for push enabled on BIS/BES (boolean).
        /// </summary>
        public static string KeyBlackberryPushEnabled
        {
            // One of several push switches, one per push service: GCM, APNS, Blackberry, MPNS and
            // WNS.
            get { return ApplicationSettings2.KeyBlackberryPushEnabled; }
        }

        /// <summary>
        /// Gets application setting key for the port of the PAP used for push messages (string).
        /// </summary>
        public static string KeyBlackberryPushListenerPort
        {
            // Like the BES listener port, this port is a string that needs parsing to an integer.
            get { return ApplicationSettings2.KeyBlackberryPushListenerPort; }
        }

        /// <summary>
        /// Gets application setting key for the name (string).
        /// </summary>
        public static string KeyCapabilityName
        {
            // Pairs with KeyCapabilityValue, which holds the optional value for this capability.
            get { return ApplicationSettings2.KeyCapabilityName; }
        }

        /// <summary>
        /// Gets application setting key for an optional value to customize push request via ping messages (string).
        /// </summary>
        public static string KeyCapabilityValue
        {
            // Because the value is optional, a missing entry or null Value is a normal case when
            // reading it.
            get { return ApplicationSettings2.KeyCapabilityValue; }
        }

        /// <summary>
        /// Gets application setting key for administrative Category Metadata (string).
        /// </summary>
        public static string KeyCategory
        {
            // Read as a string Value.
            get { return ApplicationSettings2.KeyCategory; }
        }

        /// <summary>
        /// Gets application setting key for if client is required to report Usage statistics (boolean).
        /// </summary>
        public static string KeyCollectClientUsageReports
        {
            // Related usage keys are KeyEnableAppSpecificClientUsageKeys and
            // KeyMaxConnectionWaitTimeForClientUsage.
            get { return ApplicationSettings2.KeyCollectClientUsageReports; }
        }

        /// <summary>
        /// Gets application setting key for the connection log level.
        /// </summary>
        public static string KeyConnectionLogLevel
        {
            // No value type is given for this key, so inspect TypeName on the returned property
            // before casting.
            get { return ApplicationSettings2.KeyConnectionLogLevel; }
        }

        /// <summary>
        /// Gets date and time when the resource was created (DateTime).
        /// </summary>
        public static string KeyCreatedAt
        {
            // The only key here documented as DateTime; cast Value to DateTime.
            get { return ApplicationSettings2.KeyCreatedAt; }
        }

        /// <summary>
        /// Gets application setting key for the first custom property (XML).
        /// </summary>
        public static string KeyCustomCustom1
        {
            // Custom slots 1 to 4 hold XML; ToXml on the returned property gives its XML form.
            get { return ApplicationSettings2.KeyCustomCustom1; }
        }

        /// <summary>
        /// Gets application setting key for the second custom property (XML).
        /// </summary>
        public static string KeyCustomCustom2
        {
            // Same handling as KeyCustomCustom1.
            get { return ApplicationSettings2.KeyCustomCustom2; }
        }

        /// <summary>
        /// Gets application setting key for the third custom property (XML).
        /// </summary>
        public static string KeyCustomCustom3
        {
            // Same handling as KeyCustomCustom1.
            get { return ApplicationSettings2.KeyCustomCustom3; }
        }

        /// <summary>
        /// Gets application setting key for the fourth custom property (XML).
        /// </summary>
        public static string KeyCustomCustom4
        {
            // Last of the four custom XML slots; same handling as KeyCustomCustom1.
            get { return ApplicationSettings2.KeyCustomCustom4; }
        }

        /// <summary>
        /// Gets application setting key for customizing the registration by mentioning the business function (string).
        /// </summary>
        public static string KeyCustomizationBundleId
        {
            // String Value; cast it directly.
            get { return ApplicationSettings2.KeyCustomizationBundleId; }
        }

        /// <summary>
        /// Gets application setting key for the device's International Mobile Subscriber Identity (IMSI) (string).
        /// </summary>
        public static string KeyDeviceIMSI
        {
            // String Value, so leading zeros in the identifier are kept.
            get { return ApplicationSettings2.KeyDeviceIMSI; }
        }

        /// <summary>
        /// Gets application setting key for device's make and model (string).
        /// </summary>
        public static string KeyDeviceModel
        {
            // Make and model come together in one string Value.
            get { return ApplicationSettings2.KeyDeviceModel; }
        }

        /// <summary>
        /// Gets application setting key for device's phone number normalized to E.164 format (string).
        /// </summary>
        public static string KeyDevicePhoneNumber
        {
            // E.164 numbers start with a plus sign and a country code and hold at most 15 digits,
            // so keep the Value as a string.
            get { return ApplicationSettings2.KeyDevicePhoneNumber; }
        }

        /// <summary>
        /// Gets application setting key for finer grained platform and form factor detail to manage the set of supported devices (string).
        /// </summary>
        public static string KeyDeviceSubType
        {
            // Refines KeyDeviceType; both hold strings.
            get { return ApplicationSettings2.KeyDeviceSubType; }
        }

        /// <summary>
        /// Gets application setting key for the smartphone or tablet (string).
        /// </summary>
        public static string KeyDeviceType
        {
            // Coarser than KeyDeviceSubType; KeyFormFactor is a separate key.
            get { return ApplicationSettings2.KeyDeviceType; }
        }

        /// <summary>
        /// Gets application setting key for end-to-end trace level.
        /// </summary>
        public static string KeyE2ETraceLevel
        {
            // No type is given for the trace level, so check TypeName before casting Value.
            get { return ApplicationSettings2.KeyE2ETraceLevel; }
        }

        /// <summary>
        /// Gets application setting key for user's E-mail address (string).
        /// </summary>
        public static string KeyEmail
        {
            // String Value; cast it directly.
            get { return ApplicationSettings2.KeyEmail; }
        }

        /// <summary>
        /// Gets application setting key for flag to enable/disable capturing individual keys and JSON key details (boolean).
        /// </summary>
        public static string KeyEnableAppSpecificClientUsageKeys
        {
            // Boolean flag; cast Value to bool.
            get { return ApplicationSettings2.KeyEnableAppSpecificClientUsageKeys; }
        }

        /// <summary>
        /// Gets entity tag which enables caching (string).
        /// </summary>
        public static string KeyETag
        {
            // Store the string as received, since an HTTP entity tag is compared exactly, quotes
            // included.
            get { return ApplicationSettings2.KeyETag; }
        }

        /// <summary>
        /// Gets application setting key for enabling the policy (boolean).
        /// </summary>
        public static string KeyFeatureVectorPolicyAllEnabled
        {
            // Boolean switch for the whole feature vector policy.
            get { return ApplicationSettings2.KeyFeatureVectorPolicyAllEnabled; }
        }

        /// <summary>
        /// Gets application setting key for the form factor.
        /// </summary>
        public static string KeyFormFactor
        {
            // No value type is documented, so check TypeName before reading Value.
            get { return ApplicationSettings2.KeyFormFactor; }
        }

        /// <summary>
        /// Gets application setting key for flag to enable/disable features like data vault, in-app version updates and in-app messaging (boolean).
        /// </summary>
        public static string KeyInAppMessaging
        {
            // One boolean governs several features at once, not messaging alone.
            get { return ApplicationSettings2.KeyInAppMessaging; }
        }

        /// <summary>
        /// Gets application setting key for location update.
        /// </summary>
        public static string KeyLastKnownLocation
        {
            // No documented type; inspect TypeName before reading Value.
            get { return ApplicationSettings2.KeyLastKnownLocation; }
        }

        /// <summary>
        /// Gets application setting key for the time for which client logs are kept on device (int).
        /// </summary>
        public static string KeyLogEntryExpiry
        {
            // Cast Value to int; the unit is not stated by the key.
            get { return ApplicationSettings2.KeyLogEntryExpiry; }
        }

        /// <summary>
        /// Gets application setting key for the maximum connection wait time for client usage (int).
        /// </summary>
        public static string KeyMaxConnectionWaitTimeForClientUsage
        {
            // Cast Value to int.
            get { return ApplicationSettings2.KeyMaxConnectionWaitTimeForClientUsage; }
        }

        /// <summary>
        /// Gets application setting key for Mobile Push Notification Service (MPNS) Channel URI for Microsoft Windows and Windows Phone (string).
        /// </summary>
        public static string KeyMpnsChannelURI
        {
            // The channel URI is a string; build a Uri before use.
            get { return ApplicationSettings2.KeyMpnsChannelURI; }
        }

        /// <summary>
        /// Gets application setting key for push enabled on MPNS (boolean).
        /// </summary>
        public static string KeyMpnsPushEnable
        {
            // Spelled PushEnable, like the APNS and WNS switches.
            get { return ApplicationSettings2.KeyMpnsPushEnable; }
        }

        /// <summary>
        /// Gets application setting key for password policy for the default password (string).
        /// </summary>
        public static string KeyPasswordPolicyDefaultPasswordAllowed
        {
            // Documented as a string, unlike the other password policy keys, which are int or
            // bool.
            get { return ApplicationSettings2.KeyPasswordPolicyDefaultPasswordAllowed; }
        }

        /// <summary>
        /// Gets application setting key for password policy for the numeric digit (int).
        /// </summary>
        public static string KeyPasswordPolicyDigitRequired
        {
            // An int rather than a bool, so read it with a cast to int.
            get { return ApplicationSettings2.KeyPasswordPolicyDigitRequired; }
        }

        /// <summary>
        /// Gets application setting key for boolean flag to enable/disable password policy(bool).
        /// </summary>
        public static string KeyPasswordPolicyEnabled
        {
            // The only bool among the password policy keys.
            get { return ApplicationSettings2.KeyPasswordPolicyEnabled; }
        }

        /// <summary>
        /// Gets application setting key for password policy for password will be expired (int).
        /// </summary>
        public static string KeyPasswordPolicyExpiresInNDays
        {
            // An int day count; cast Value to int before adding it to a date.
            get { return ApplicationSettings2.KeyPasswordPolicyExpiresInNDays; }
        }

        /// <summary>
        /// Gets application setting key for password policy for mobile app lockout (int).
        /// </summary>
        public static string KeyPasswordPolicyLockTimeout
        {
            // The unit is not given by the key, so confirm it before converting the int to a
            // TimeSpan.
            get { return ApplicationSettings2.KeyPasswordPolicyLockTimeout; }
        }

        /// <summary>
        /// Gets application setting key for password policy for lower-case letter requirement (int).
        /// </summary>
        public static string KeyPasswordPolicyLowerRequired
        {
            // An int, like the upper-case, digit and special-character rules.
            get { return ApplicationSettings2.KeyPasswordPolicyLowerRequired; }
        }

        /// <summary>
        /// Gets application setting key for minimum password policy for password length (int).
        /// </summary>
        public static string KeyPasswordPolicyMinLength
        {
            // An int minimum; compare it with the password's Length.
            get { return ApplicationSettings2.KeyPasswordPolicyMinLength; }
        }

        /// <summary>
        /// Gets application setting key for password policy for unique chatracters that one must have (int).
        /// </summary>
        public static string KeyPasswordPolicyMinUniqueChars
        {
            // An int count of distinct characters; a password like aab has two.
            get { return ApplicationSettings2.KeyPasswordPolicyMinUniqueChars; }
        }

        /// <summary>
        /// Gets application setting key for password policy for retry limit (int).
        /// </summary>
        public static string KeyPasswordPolicyRetryLimit
        {
            // Cast Value to int.
            get { return ApplicationSettings2.KeyPasswordPolicyRetryLimit; }
        }

        /// <summary>
        /// Gets application setting key for password policy for special character requirement (int).
        /// </summary>
        public static string KeyPasswordPolicySpecialRequired
        {
            // An int, like KeyPasswordPolicyDigitRequired.
            get { return ApplicationSettings2.KeyPasswordPolicySpecialRequired; }
        }

        /// <summary>
        /// Gets application setting key for password policy for upper-case letter requirement (int).
        /// </summary>
        public static string KeyPasswordPolicyUpperRequired
        {
            // Last of the password policy keys; int Value.
            get { return ApplicationSettings2.KeyPasswordPolicyUpperRequired; }
        }

        /// <summary>
        /// Gets application setting key for the absolute URL of the GCM/BES/APNS server (String).
        /// </summary>
        public static string KeyProxyApplicationEndpoint
        {
            // A distinct key from KeyProxyPushEndpoint even though both are described alike; the
            // two getters return different ApplicationSettingsKeys members.
            get { return ApplicationSettings2.KeyProxyApplicationEndpoint; }
        }

        /// <summary>
        /// Gets application setting key for the absolute URL of the GCM/BES/APNS server (String).
        /// </summary>
        public static string KeyProxyPushEndpoint
        {
            // Counterpart of KeyProxyApplicationEndpoint; the absolute URL comes in a string
            // Value.
            get { return ApplicationSettings2.KeyProxyPushEndpoint; }
        }

        /// <summary>
        /// Gets application setting key for publish the the definition to mobile place (Boolean).
        /// </summary>
        public static string KeyPublishedToMobilePlace
        {
            // Boolean flag; cast Value to bool.
            get { return ApplicationSettings2.KeyPublishedToMobilePlace; }
        }

        /// <summary>
        /// Gets application setting key for the function name (String).
        /// </summary>
        public static string KeyPushGroup
        {
            // The string Value holds a function name.
            get { return ApplicationSettings2.KeyPushGroup; }
        }

        /// <summary>
        /// Gets application setting key for the phone's time zone setting represented as UTC offset (string).
        /// </summary>
        public static string KeyTimeZone
        {
            // The offset is kept as a string; parse it before doing time arithmetic.
            get { return ApplicationSettings2.KeyTimeZone; }
        }

        /// <summary>
        /// Gets application setting key for flag to enable client log uploads (boolean).
        /// </summary>
        public static string KeyUploadLogs
        {
            // Related to KeyLogEntryExpiry, which limits how long logs stay on the device.
            get { return ApplicationSettings2.KeyUploadLogs; }
        }

        /// <summary>
        /// Gets application setting key for the device's language and country represented as two-letter ISO 639-1 language code followed by
        /// the underscore character and two-letter ISO 3166-1 Alpha 2 country code (string).
        /// </summary>
        public static string KeyUserLocale
        {
            // A locale such as en_US uses an underscore, not the hyphen of .NET culture names such
            // as en-US.
            get { return ApplicationSettings2.KeyUserLocale; }
        }

        /// <summary>
        /// Gets application setting key for user's name associated with the device (string).
        /// </summary>
        public static string KeyUserName
        {
            // String Value; cast it directly.
            get { return ApplicationSettings2.KeyUserName; }
        }

        /// <summary>
        /// Gets application setting key for Windows Notification Service (WNS) Channel URI for Microsoft Windows and Windows Phone (string).
        /// </summary>
        public static string KeyWnsChannelURI
        {
            // The channel URI is a string; build a Uri from it before use.
            get { return ApplicationSettings2.KeyWnsChannelURI; }
        }

        /// <summary>
        /// Gets application setting key for push enabled on WNS (boolean).
        /// </summary>
        public static string KeyWnsPushEnable
        {
            // Last of the push-service switches; cast Value to bool.
            get { return ApplicationSettings2.KeyWnsPushEnable; }
        }

        /// <summary>
        /// Downloads latest configuration from SMP. Connection must be created first.
        /// </summary>
        /// <returns>Action that represents the asynchronous operation.</returns>
        public IAsyncAction DownloadSettingsAsync()
        {
            // The download goes through the settings this object reads, and an exception from it
            // shows up when the caller awaits the returned action.
            return this.settings.DownloadSettingsAsync();
        }
    }
}
