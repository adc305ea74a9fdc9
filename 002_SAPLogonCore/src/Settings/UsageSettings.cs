/*
 * Turns three usage-reporting entries of a settings dictionary into nullable values, once, in the
 * constructor. Null means the key was missing or its value could not be used. The wait time
 * accepts an int or an invariant-culture integer string; the two flags expect booleans.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SAP.Logon.Core.Settings
{
    /// <summary>
    /// Represents the client usage settings.
    /// </summary>
    internal class UsageSettings : IUsageSettings
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the UsageSettings class.
        /// </summary>
        /// <param name="settings">Application settings.</param>
        public UsageSettings(IReadOnlyDictionary<string, IProperty> settings)
        {
            IProperty propUpload;
            // An absent key leaves propUpload null, which the check below treats like a stored
            // null, so uploadTime stays null.
            settings.TryGetValue(ApplicationSettings2.Usage3GUploadTimeKey, out propUpload);
            uint? uploadTime = null;
            if (propUpload != null && propUpload.Value != null)
            {
                object value = propUpload.Value;
                if (value is int && (int)value >= 0)
                {
                    // A boxed int must be unboxed as int first, because unboxing it straight to
                    // uint throws InvalidCastException. A negative int, like "-5" below, and other
                    // types, such as long or double, fall through and leave the time null.
                    uploadTime = (uint)(int)value;
                }
                else if (value is string)
                {
                    // NumberStyles.Integer allows surrounding spaces and a sign, so " 45 " yields
                    // 45. Inputs such as "abc", "4.5" or "-5" fail and leave uploadTime null.
                    uint result = uint.MaxValue;
                    if (uint.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                    {
                        uploadTime = result;
                    }
                }
            }

            IProperty propCollectUsageReports;
            settings.TryGetValue(ApplicationSettings2.CollectClientUsageReports, out propCollectUsageReports);
            // There is no type test before the cast. A boxed bool or a null value works, but a
            // present key holding, say, the string "true" throws InvalidCastException. The same
            // rule applies to the next flag.
            bool? shouldCollectUsageReports = (propCollectUsageReports != null) ? (bool?)propCollectUsageReports.Value : null;

            IProperty propEnableAppSpecificUsageSettings;
            settings.TryGetValue(ApplicationSettings2.EnableAppSpecificClientUsageKeys, out propEnableAppSpecificUsageSettings);
            bool? isAppSpecificClientUsageKeysEnabled = (propEnableAppSpecificUsageSettings != null) ? (bool?)propEnableAppSpecificUsageSettings.Value : null;

            this.Usage3GUploadTime = uploadTime;
            this.ShouldCollectClientUsageReports = shouldCollectUsageReports;
            this.IsAppSpecificClientUsageKeysEnabled = isAppSpecificClientUsageKeysEnabled;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the time (in seconds) to wait before uploading 3G usage reports.
        /// </summary>
        public uint? Usage3GUploadTime { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether usage reporting is enabled.
        /// </summary>
        public bool? ShouldCollectClientUsageReports { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the application client usage keys are flagged for upload.
        /// </summary>
        public bool? IsAppSpecificClientUsageKeysEnabled { get; internal set; }

        #endregion
    }
}
