// Jobs 1 to 10 (SAP.Usage) against the server stand-in, and the rules they rest on.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using SAP.Usage;
using Stubs.Server;
using Windows.Web.Http.Filters;
using Xunit;

namespace Tests
{
    public sealed class UsageTests : IDisposable
    {
        private readonly RegistrationServer server = new RegistrationServer();

        public void Dispose() => server.Dispose();

        // A fresh store; uploads go to a path the server refuses unless a test asks for the upload path.
        private async Task<UsageTracker> InitAsync(string path = "none")
        {
            // UsageTracker.Instance is a singleton shared by all tests, so it is destroyed first.
            // Each test then starts with no records, whatever ran before it.
            await UsageTracker.Instance.DestroyAsync();
            // The upload URL is server.Url followed by the path. Only "clientusage" is used by the
            // tests that expect an upload to succeed.
            await UsageTracker.Instance.InitAsync(server.Url + path, new SAP.Net.Http.HttpClient(new HttpBaseProtocolFilter()));
            return UsageTracker.Instance;
        }

        private static async Task<JsonElement[]> RecordsAsync()
        {
            string json = await Usage.Instance.GetReportsAsync();
            // GetReportsAsync returns a JSON array of reports, each holding a "records" array.
            // This flattens all of them, so two reports with one record each give two elements.
            return JsonDocument.Parse(json).RootElement.EnumerateArray().SelectMany(r => r.GetProperty("records").EnumerateArray()).ToArray();
        }

        [Fact]
        public async Task InitCreatesTheStore()
        {
            await UsageTracker.Instance.DestroyAsync();
            Assert.False(await Usage.Instance.CheckExistenceAsync());
            await InitAsync();
            Assert.True(await Usage.Instance.CheckExistenceAsync());
        }

        [Fact]
        public async Task CallsBeforeInitFail()
        {
            await UsageTracker.Instance.DestroyAsync();
            // After a destroy, both an async log and the synchronous TimeStart must throw.
            await Assert.ThrowsAnyAsync<Exception>(async () => await UsageTracker.Instance.LogAsync("k", null, "t"));
            Assert.ThrowsAny<Exception>(() => Usage.Instance.TimeStart("k"));
        }

        [Fact]
        public async Task TimedEventWritesRecordWithStartAndDuration()
        {
            var tracker = await InitAsync();
            Usage.Instance.TimeStart("screen");
            // The 20 ms wait makes the duration that TimeEndAsync stores for "screen" greater than
            // zero.
            await Task.Delay(20);
            await tracker.TimeEndAsync("screen", new UsageInfoData(), "view");
            var info = (await RecordsAsync()).Single(r => r.GetProperty("key").GetString() == "screen").GetProperty("info");
            // Duration is stored as a string and parsed with the invariant culture, so a decimal
            // point parses the same under any locale.
            Assert.True(double.Parse(info.GetProperty("duration").GetString(), System.Globalization.CultureInfo.InvariantCulture) > 0);
            Assert.False(string.IsNullOrEmpty(info.GetProperty("start").GetString()));
        }

        [Fact]
        public async Task TimerObjectWritesRecord()
        {
            var tracker = await InitAsync();
            var timer = new UsageTimer("download", DateTimeOffset.Now.AddSeconds(-1));
            await tracker.StopTimerAsync(timer, new UsageInfoData(), "timer");
            var record = (await RecordsAsync()).Single(r => r.GetProperty("key").GetString() == "download");
            Assert.Equal("timer", record.GetProperty("type").GetString());
            // A start given in another offset is the same instant: about a second, not hours.
            await tracker.StopTimerAsync(new UsageTimer("upload", DateTimeOffset.Now.AddSeconds(-1).ToOffset(TimeSpan.FromHours(5))), new UsageInfoData(), "timer");
            var info = (await RecordsAsync()).Single(r => r.GetProperty("key").GetString() == "upload").GetProperty("info");
            // A start one second ago gives about 1000, inside 900 to 60000. Treating the +5 hour
            // offset as a different instant would add 5 × 3,600,000 = 18,000,000 and fail the
            // range.
            Assert.InRange(double.Parse(info.GetProperty("duration").GetString(), System.Globalization.CultureInfo.InvariantCulture), 900, 60000);
        }

        [Fact]
        public async Task LoggedEventAndSessionAreRecorded()
        {
            var tracker = await InitAsync();
            await tracker.LogAsync("click", null, "event");
            // A foreground then background pair closes a session, recorded under the key "User
            // Session".
            Usage.Instance.ApplicationWillEnterForeground();
            await Usage.Instance.ApplicationWillEnterBackgroundAsync();
            var keys = (await RecordsAsync()).Select(r => r.GetProperty("key").GetString()).ToList();
            Assert.Contains("click", keys);
            Assert.Contains("User Session", keys);
        }

        [Fact]
        public async Task ReportsCarryDeviceInfo()
        {
            await InitAsync();
            await UsageTracker.Instance.LogAsync("k", null, "t");
            var report = JsonDocument.Parse(await Usage.Instance.GetReportsAsync()).RootElement[0];
            // The first report has type "usageReport" and a non-empty Platform in its info.
            Assert.Equal("usageReport", report.GetProperty("type").GetString());
            Assert.False(string.IsNullOrEmpty(report.GetProperty("info").GetProperty("Platform").GetString()));
        }

        [Fact]
        public async Task UploadPostsRecordsAndDeletesThem()
        {
            var tracker = await InitAsync("clientusage");
            await tracker.LogAsync("sent", null, "event");
            // A second stored report, as init starts when the app's version changes.
            await UsageFileWriter.CreateNewReportAsync();
            await tracker.LogAsync("sent later", null, "event");
            await Usage.Instance.UploadReportAsync();
            Assert.True(server.UploadedRecords >= 2);
            Assert.Empty(await RecordsAsync());
        }

        [Fact]
        public async Task FailedUploadKeepsRecords()
        {
            var tracker = await InitAsync();
            await tracker.LogAsync("kept", null, "event");
            // The default path "none" is refused, so the upload fails and the one record stays.
            await Usage.Instance.UploadReportAsync();
            Assert.Single(await RecordsAsync());
        }

        [Fact]
        public async Task UploadOver3GDeletesOnlyRecordsOlderThanThreshold()
        {
            var tracker = await InitAsync("clientusage");
            await tracker.LogAsync("recent", null, "event");
            // With the threshold set to 1, the record just logged is not old enough to be deleted
            // over 3G. Being unreachable deletes nothing either.
            Usage.Instance.SetTimeFor3GUpload(1);
            await UsageTracker.InternalMockUploadAsync(ReachabilityStatus.ReachableVia3G);
            Assert.Single(await RecordsAsync());
            await UsageTracker.InternalMockUploadAsync(ReachabilityStatus.NotReachable);
            Assert.Single(await RecordsAsync());
        }

        [Fact]
        public async Task DestroyRemovesTheStore()
        {
            await InitAsync();
            await Usage.Instance.DestroyAsync();
            Assert.False(await Usage.Instance.CheckExistenceAsync());
        }

        [Fact]
        public void ReachabilityFollowsTheNetwork()
        {
            var status = UsageReachability.CurrentReachabilityStatus;
            // NotReachable must match exactly the case where no network interface is available.
            Assert.Equal(!NetworkInterface.GetIsNetworkAvailable(), status == NetworkStatus.NotReachable);
        }

        [Fact]
        public async Task DeviceInfoEqualityHashAndText()
        {
            await InitAsync();
            var first = new DeviceInfo();
            var second = new DeviceInfo();
            // Two DeviceInfo objects built in the same process must be equal, hash alike, and give
            // non-empty text through IStringable.
            Assert.Equal(first, second);
            Assert.Equal(first.GetHashCode(), second.GetHashCode());
            Assert.False(string.IsNullOrEmpty(((Windows.Foundation.IStringable)first).ToString()));
        }
    }
}
