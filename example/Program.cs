// Runs each job of the two libraries against the registration server stand-in, started here on a
// free port, and prints what each step returns.
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using SAP.Logon.Core;
using SAP.Usage;
using Stubs.Server;
using Windows.Web.Http.Filters;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// Each step prints as "name: value". The value is joined by string concatenation, so a
        /// null result prints as nothing after the colon.
        /// </summary>
        private static void Show(string step, object result) => Console.WriteLine(step + ": " + result);

        /// <summary>
        /// Secure store reads come back as object. This cast needs a Windows IBuffer and throws
        /// InvalidCastException on anything else; the bytes are then decoded as UTF-8.
        /// </summary>
        private static string Text(object buffer) => Encoding.UTF8.GetString(((Windows.Storage.Streams.IBuffer)buffer).ToArray());

        private static async Task Main()
        {
            using (var server = new RegistrationServer())
            {
                Show("server stand-in", server.Url);
                await UsageJobsAsync(server);
                await LogonJobsAsync(server);
            }
        }

        private static async Task UsageJobsAsync(RegistrationServer server)
        {
            Usage usage = Usage.Instance;
            UsageTracker tracker = UsageTracker.Instance;
            // Existence is checked before and after InitAsync, so these two lines show whether
            // init creates the usage store.
            Show("usage store exists before init", await usage.CheckExistenceAsync());
            await tracker.InitAsync(server.Url + "clientusage", new SAP.Net.Http.HttpClient(new HttpBaseProtocolFilter()));
            Show("usage store exists after init", await usage.CheckExistenceAsync());

            usage.TimeStart("startup");
            // TimeEndAsync closes the timed event that TimeStart opened under the same name,
            // "startup".
            await tracker.TimeEndAsync("startup", new UsageInfoData(), "timer");
            Show("timed event", "startup");
            // The timer's start is set two seconds in the past, so the stopped timer covers about
            // two seconds without the example having to wait.
            var timer = new UsageTimer("download", DateTimeOffset.Now.AddSeconds(-2));
            await tracker.StopTimerAsync(timer, new UsageInfoData(), "timer");
            Show("timer object", "download");
            await tracker.LogAsync("button", null, "event");
            Show("logged event", "button");
            // Entering the foreground and then the background is the pair of calls that the next
            // line reports as a recorded user session.
            usage.ApplicationWillEnterForeground();
            await usage.ApplicationWillEnterBackgroundAsync();
            Show("user session", "recorded");

            // Reports are listed before and after UploadReportAsync. The server's record count
            // printed between them shows what the upload delivered.
            Show("reports", await usage.GetReportsAsync());
            usage.SetTimeFor3GUpload(7);
            await usage.UploadReportAsync();
            Show("upload, records received by the server", server.UploadedRecords);
            Show("reports after upload", await usage.GetReportsAsync());
            Show("reachability", UsageReachability.CurrentReachabilityStatus);
            Show("device info", ((Windows.Foundation.IStringable)new DeviceInfo()).ToString());
            Show("device info equal", new DeviceInfo().Equals(new DeviceInfo()));
            // Checking existence after DestroyAsync mirrors the first check, so the output shows
            // the store's whole life cycle.
            await usage.DestroyAsync();
            Show("usage store exists after destroy", await usage.CheckExistenceAsync());
        }

        private static async Task LogonJobsAsync(RegistrationServer server)
        {
            LogonCore2 core = await LogonCore2.InitWithApplicationIdAsync("com.example.logon");
            Show("logon init, registered", core.State.IsRegistered);
            LogonContextData context = core.LogonContext;
            RegistrationContext2 registration = context.RegistrationContext;
            registration.ServerHost = "127.0.0.1";
            registration.ServerPort = (ushort)server.Port;
            registration.BackendUserName = "user";
            registration.BackendPassword = "secret";
            registration.CommunicatorId = RegistrationContext2.CommunicatorIdRest;
            await core.RegisterWithContextAsync(context);
            Show("register, connection id", core.ApplicationSettings.ApplicationConnectionId);
            // Persisting with "Passcode1" is what creates the secure store, and the next line
            // reports that as HasSecureStore.
            await core.PersistRegistrationAsync("Passcode1", context);
            Show("persist, has secure store", core.State.HasSecureStore);
            await core.SetObjectInSecureStoreAsync(Encoding.UTF8.GetBytes("a secret value"), "note");
            // After locking, the read is expected to throw. Only the exception's type name is
            // printed, and if the read succeeds nothing is printed for this step.
            core.LockSecureStore();
            try { await core.GetObjectFromSecureStoreAsync("note"); }
            catch (Exception e) { Show("lock, read while locked fails", e.GetType().Name); }
            await core.UnlockSecureStoreAsync("Passcode1");
            Show("unlock, secure store get", Text(await core.GetObjectFromSecureStoreAsync("note")));
            // The change is proven by locking again and unlocking with "Passcode2": the value
            // written under the old passcode must still read back.
            await core.ChangeSecureStorePasscodeAsync("Passcode1", "Passcode2");
            core.LockSecureStore();
            await core.UnlockSecureStoreAsync("Passcode2");
            Show("passcode change, unlocked with the new one", Text(await core.GetObjectFromSecureStoreAsync("note")));
            Show("settings read, user name", core.ApplicationSettings.UserName);
            // The count printed after unregistering is the number of connection ids the server
            // still holds.
            await core.UnregisterAsync();
            Show("unregister, connections left on the server", server.ConnectionIds.Count);
            core.Dispose();
        }
    }
}
