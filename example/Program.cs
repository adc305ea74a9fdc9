// Runs each job of the two libraries against the registration server stand-in, started here on a
// free port, and prints what each step returns.
using System;
using System.Threading.Tasks;
using SAP.Usage;
using Stubs.Server;
using Windows.Web.Http.Filters;

namespace Example
{
    internal static class Program
    {
        private static void Show(string step, object result) => Console.WriteLine(step + ": " + result);

        private static async Task Main()
        {
            using (var server = new RegistrationServer())
            {
                Show("server stand-in", server.Url);
                await UsageJobsAsync(server);
            }
        }

        private static async Task UsageJobsAsync(RegistrationServer server)
        {
            Usage usage = Usage.Instance;
            UsageTracker tracker = UsageTracker.Instance;
            Show("usage store exists before init", await usage.CheckExistenceAsync());
            await tracker.InitAsync(server.Url + "clientusage", new SAP.Net.Http.HttpClient(new HttpBaseProtocolFilter()));
            Show("usage store exists after init", await usage.CheckExistenceAsync());

            usage.TimeStart("startup");
            await tracker.TimeEndAsync("startup", new UsageInfoData(), "timer");
            Show("timed event", "startup");
            var timer = new UsageTimer("download", DateTimeOffset.Now.AddSeconds(-2));
            await tracker.StopTimerAsync(timer, new UsageInfoData(), "timer");
            Show("timer object", "download");
            await tracker.LogAsync("button", null, "event");
            Show("logged event", "button");
            usage.ApplicationWillEnterForeground();
            await usage.ApplicationWillEnterBackgroundAsync();
            Show("user session", "recorded");

            Show("reports", await usage.GetReportsAsync());
            usage.SetTimeFor3GUpload(7);
            await usage.UploadReportAsync();
            Show("upload, records received by the server", server.UploadedRecords);
            Show("reports after upload", await usage.GetReportsAsync());
            Show("reachability", UsageReachability.CurrentReachabilityStatus);
            Show("device info", ((Windows.Foundation.IStringable)new DeviceInfo()).ToString());
            Show("device info equal", new DeviceInfo().Equals(new DeviceInfo()));
            await usage.DestroyAsync();
            Show("usage store exists after destroy", await usage.CheckExistenceAsync());
        }
    }
}
