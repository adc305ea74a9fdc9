/*
 * Builds a device description for usage reports. The model is read from the device's system SKU,
 * and platform and system version come from a user-agent fragment read through a WebView on the UI
 * thread. The factory resolves platform before system version, and both steps share one static
 * cached fragment. If the user agent cannot be read or parsed, a fixed Windows 10 fragment chosen
 * by device family is used instead. Equality compares app id, app version, model, platform and
 * system version.
 */
using System;
using Windows.Foundation;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.System.Profile;
using Windows.UI.Xaml.Controls;
using System.Runtime.Serialization;
using System.Threading;
using SAP.Supportability;
using System.Threading.Tasks;

namespace SAP.Usage
{
	[DataContract]
    [Windows.Foundation.Metadata.MarshalingBehavior(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.Threading(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.Version(51249152u)]
    internal sealed partial class DeviceInfo2 : IDeviceInfoClass
    {
        internal static string Unknown = "Unknown";
		public string Model
        {
            get
            {
                // Reads the system SKU again on every get and overwrites the stored value, so a
                // value set through the setter is replaced on the next read.
                model = new EasClientDeviceInformation().SystemSku;
                return model;
            }
            private set { model = value; }
        }
        /// <summary>
        /// Shared by all instances: the parsed fragment, such as "Windows NT 6.3", reused by
        /// platform detection and overwritten by each system version lookup.
        /// </summary>
        private static string systemInfo = null;

        private DeviceInfo2()
        {
        }

        private string model = Unknown;

        [DataMember(Name = "Platform", Order = 1)]
        public string Platform { get; private set; }

        [DataMember(Name = "Version", Order = 2)]
        public string SystemVersion { get; private set; }

        [DataMember(Name = "Application", Order = 3)]
        public string Application { get; private set; }

        [DataMember(Name = "AppVersion", Order = 4)]
        public string AppVersion { get; private set; }

        internal static IAsyncOperation<DeviceInfo2> CreateDeviceInfoAsync(string appId, string appVersion)
        {
            // Wraps the task so Windows Runtime callers receive an IAsyncOperation.
            return InternalCreateDeviceInfoAsync(appId, appVersion).AsAsyncOperation();
        }

        private static async Task<DeviceInfo2> InternalCreateDeviceInfoAsync(string appId, string appVersion)
        {
            DeviceInfo2 deviceInfo = new DeviceInfo2();
            // The platform step may fill the shared cache, but the system version step that
            // follows fetches the user agent again anyway.
            deviceInfo.Platform = await GetPlatformAsync();
            deviceInfo.SystemVersion = await GetSystemVersionAsync();
            deviceInfo.Application = appId;
            deviceInfo.AppVersion = appVersion;
            return deviceInfo;
        }

        private static async Task<string> GetPlatformAsync()
        {
            if (string.IsNullOrEmpty(systemInfo))
            {
                systemInfo = await GetSystemVersionInfoFromWebViewAsync();
            }

            // Any fragment containing "Windows NT" counts as desktop and any containing "Windows
            // Phone" or "8.1" counts as phone; others are returned unchanged.
            if (string.IsNullOrEmpty(systemInfo))
            {
                return Unknown;
            }
            else if (systemInfo.Contains("Windows NT"))
            {
                return "Microsoft Windows NT";
            }
            else if (systemInfo.Contains("Windows Phone") || systemInfo.Contains(new Version(8, 1).ToString()))
            {
                return "Microsoft Windows Phone";
            }

            return systemInfo;
        }

        private static async Task<string> GetSystemVersionAsync()
        {
            // Get system version inforamtion (web engine will provide some of such info)
            systemInfo = await GetSystemVersionInfoFromWebViewAsync();

            if (string.IsNullOrEmpty(systemInfo))
            {
                return Unknown;
            }
            else
            {
                // Known fragments become display names, e.g. "Windows NT 6.3" becomes "Windows
                // 8.1"; unrecognized ones pass through unchanged.
                switch (systemInfo)
                {
                    case "Windows NT 6.3":
                        return "Windows 8.1";
                    case "Windows NT 6.2":
                        return "Windows 8";
                    case "Windows Phone 8.1":
                        return "WP81";
                    case "Windows Phone 8.0":
                        return "WP80";
                    case "Windows NT 10.0":
                        return "Windows 10";
                    case "Windows Phone 10":
                        return "WP10";
                    default:
                        return systemInfo;
                }
                
            }
        }

        // "Hack" to get Windows engine version
        private static async Task<string> GetSystemVersionInfoFromWebViewAsync()
        {
            // If the script yields an empty string, IndexOf(';') below is -1, so Substring throws
            // and the catch supplies the fallback.
            string dataFromWebView = "";

            try
            {

                // Getting the data from a web view has to run on the UI thread, so the web view
                // is created through the main view's dispatcher.
                using (AutoResetEvent resetEvent = new AutoResetEvent(false))
                {
                    // RunAsync completes once the WebView is created, not when navigation
                    // finishes, which is why the event wait below is needed.
                    await Windows.ApplicationModel.Core
                                        .CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                                                Windows.UI.Core.CoreDispatcherPriority.Normal,
                                                () =>
                {
                    WebView wv = new WebView();
                    wv.NavigateToString("<html></html>");
                    wv.NavigationCompleted += async (sender, args) =>
                    {
                        dataFromWebView = await wv.InvokeScriptAsync("eval", new string[] { "navigator.userAgent" });
                        resetEvent.Set();
                    };
                });
                    // Waits on a thread-pool thread so the UI thread stays free to finish
                    // navigation and run the handler.
                    await Task.Run(() => resetEvent.WaitOne());
                }

                // For Win 8.1, the string we get would be "Mozilla/5.0 (Windows NT 6.3; Trident/7.0; Touch; rv:11.0) like Gecko".
                // We only care about "Windows NT 6.3"
                int leftParenthesisIndex = dataFromWebView.IndexOf('(') + 1;
                // Keeps only the first token of the parenthesized list; a missing '(' or ';' makes
                // the length invalid and throws into the catch.
                string result = dataFromWebView.Substring(leftParenthesisIndex, dataFromWebView.IndexOf(';') - leftParenthesisIndex);
                // When the first token is "Mobile", the second is used: for "(Mobile; Windows
                // Phone 8.1; ...)" the start skips "; " and the result is "Windows Phone 8.1".
                if (result.StartsWith("Mobile"))
                {
                    leftParenthesisIndex = dataFromWebView.IndexOf(';') + 2;
                    // Searching from one before the new start, which is the space after the first
                    // ';', finds the next ';' that ends the second token.
                    result = dataFromWebView.Substring(leftParenthesisIndex, dataFromWebView.IndexOf(';', leftParenthesisIndex - 1) - leftParenthesisIndex);
                }
                return result;
            }
            catch (Exception e)
            {
                // In case any errors found during web engine retrieval, just return win phone for phone.
                if (IsWindowsPhone())
                {
                    return "Windows Phone 10";
                }
                else
                {
                    return "Windows NT 10.0";
                }
            }
        }

        private static bool IsWindowsPhone()
        {
            return AnalyticsInfo.VersionInfo.DeviceFamily == "Windows.Mobile";
        }

        private static string Trim(string str, int maxLength)
        {
            if (str.Length > maxLength)
            {
                return str.Substring(0, maxLength);
            }

            return str;
        }

        public sealed override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            // Non-DeviceInfo2 objects are unequal; otherwise all five fields must match, with
            // Model read from the device on both sides.
            DeviceInfo2 other = obj as DeviceInfo2;
            if (other == null)
            {
                return false;
            }
            //No need to take in to account the localization settings as the will not change during the session length.
            return this.Application.Equals(other.Application) && this.AppVersion.Equals(other.AppVersion) && this.Model.Equals(other.Model) && this.Platform.Equals(other.Platform) && this.SystemVersion.Equals(other.SystemVersion);
        }

        public sealed override int GetHashCode()
        {
            return HashCode.Combine(this.Application, this.AppVersion, this.Model, this.Platform, this.SystemVersion);
        }


    }
}
