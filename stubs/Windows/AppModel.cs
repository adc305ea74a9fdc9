// Stand-in for the Windows Runtime's app model: Windows.ApplicationModel (the package of the
// running program), Windows.UI.Core and Windows.ApplicationModel.Core (the main view's dispatcher,
// which runs each handler at once on the caller's thread), Windows.UI.Xaml (no XAML application
// hosts this program, so Application.Current is null; a WebView renders nothing and reports the
// user agent of this runtime), and Windows.System.Profile.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        public PackageVersion Version
        {
            get
            {
                Version version = (Assembly.GetEntryAssembly() ?? typeof(PackageId).Assembly).GetName().Version ?? new Version(0, 0);
                return new PackageVersion { Major = (ushort)version.Major, Minor = (ushort)version.Minor, Build = (ushort)Math.Max(version.Build, 0), Revision = (ushort)Math.Max(version.Revision, 0) };
            }
        }
    }

    public sealed class Package
    {
        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId();

        public StorageFolder InstalledLocation { get; } = new StorageFolder(AppContext.BaseDirectory);
    }
}

namespace Windows.ApplicationModel.Core
{
    public static class CoreApplication
    {
        public static string Id => (Assembly.GetEntryAssembly() ?? typeof(CoreApplication).Assembly).GetName().Name;

        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }

    public sealed class CoreApplicationView
    {
        public Windows.UI.Core.CoreWindow CoreWindow { get; } = new Windows.UI.Core.CoreWindow();
    }
}

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority { Idle = -2, Low = -1, Normal = 0, High = 1 }

    public delegate void DispatchedHandler();

    public sealed class CoreWindow
    {
        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
    }

    public sealed class CoreDispatcher
    {
        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            try
            {
                agileCallback();
                return Task.CompletedTask.AsAsyncAction();
            }
            catch (Exception e)
            {
                return Task.FromException(e).AsAsyncAction();
            }
        }
    }
}

namespace Windows.UI.Xaml
{
    public class Application
    {
        public static Application Current => null;
    }
}

namespace Windows.UI.Xaml.Data
{
    public delegate void PropertyChangedEventHandler(object sender, PropertyChangedEventArgs e);

    public class PropertyChangedEventArgs
    {
        public PropertyChangedEventArgs(string name) { PropertyName = name; }

        public string PropertyName { get; }
    }

    public interface INotifyPropertyChanged
    {
        event PropertyChangedEventHandler PropertyChanged;
    }
}

namespace Windows.UI.Xaml.Controls
{
    public sealed class WebViewNavigationCompletedEventArgs
    {
    }

    public sealed class WebView
    {
        public event TypedEventHandler<WebView, WebViewNavigationCompletedEventArgs> NavigationCompleted;

        // Nothing is rendered; navigation completes on the thread pool, after the caller has had
        // the chance to subscribe.
        public void NavigateToString(string text) => Task.Run(async () =>
        {
            await Task.Delay(10);
            NavigationCompleted?.Invoke(this, new WebViewNavigationCompletedEventArgs());
        });

        // Only "navigator.userAgent" is known: the user agent names this runtime's system.
        public IAsyncOperation<string> InvokeScriptAsync(string scriptName, global::System.Collections.Generic.IEnumerable<string> arguments) =>
            Task.FromResult("Mozilla/5.0 (" + RuntimeInformation.OSDescription + "; " + RuntimeInformation.ProcessArchitecture + ")").AsAsyncOperation();
    }
}

namespace Windows.System.Profile
{
    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }

    public sealed class AnalyticsVersionInfo
    {
        public string DeviceFamily => "Windows.Desktop";
    }
}

namespace Windows.ApplicationModel.Resources
{
    // Strings of a resource map, read from "<map>.resw" beside the program (the data elements of
    // the resource file format: name and value).
    public sealed class ResourceLoader
    {
        private readonly global::System.Xml.Linq.XDocument document;

        private ResourceLoader(string name)
        {
            document = global::System.Xml.Linq.XDocument.Load(global::System.IO.Path.Combine(AppContext.BaseDirectory, name + ".resw"));
        }

        public static ResourceLoader GetForViewIndependentUse(string name) => new ResourceLoader(name);

        public string GetString(string resource)
        {
            foreach (var data in document.Root.Elements("data"))
            {
                if ((string)data.Attribute("name") == resource)
                {
                    return (string)data.Element("value");
                }
            }
            return string.Empty;
        }
    }
}
