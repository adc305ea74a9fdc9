/*
 * Records usage timers, logged events and user sessions as records through UsageFileWriter, then
 * serializes the stored reports to JSON and posts them to the configured upload URL. InitAsync
 * must run first: it stores the URL and HTTP client, builds the device info, opens the file
 * writer, starts a new report when the stored device info differs, and starts a background upload;
 * most public members call InitCheck and throw until then. The timer dictionary, current user
 * session, HTTP client, upload URL and network status are static and shared by every caller. One
 * semaphore serializes initialization, timer creation and record writes, and a second serializes
 * uploads. After a successful upload, records are deleted according to the network status read at
 * upload time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SAP.Net.Http;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.UI.Xaml;
using HttpRequestMessage = Windows.Web.Http.HttpRequestMessage;
using HttpResponseMessage = Windows.Web.Http.HttpResponseMessage;
using HttpMethod = Windows.Web.Http.HttpMethod;
using HttpStringContent = Windows.Web.Http.HttpStringContent;
using HttpMediaTypeHeaderValue = Windows.Web.Http.Headers.HttpMediaTypeHeaderValue;

namespace SAP.Usage
{
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(51249152u)]
    [Static(typeof(IUsageStatic), 51249152u)]
    public sealed class UsageTracker : IUsageClass
    {
        /// <summary>
        /// Backing field for the lazily created single instance; the constructor is private, so
        /// Instance is the only way this class creates one.
        /// </summary>
        static UsageTracker usageInstance = null;
        public static UsageTracker Instance
        {
            get
            {
                if (usageInstance == null)
                {
                    usageInstance = new UsageTracker();
                }
                return usageInstance;
            }
        }

        internal static UserSession currentUserSession = null;
        internal static UsageFileWriter fileWriter = null;
        internal static IDictionary<string, UsageTimer> timers = null;
        /// <summary>
        /// Custom pattern giving year-month-day, a literal T, 24-hour time with milliseconds, then
        /// the UTC offset; always used with the en-US culture below.
        /// </summary>
        internal static string TimestampFormat = "yyyy-MM-ddTHH:mm:ss.fffzzzz";
        /// <summary>
        /// A fixed culture keeps formatted timestamps independent of the user's regional settings.
        /// </summary>
        internal static CultureInfo cultureInfo = new CultureInfo("en-US");
        private static HttpClient httpClient = null;

        private static string urlForUpload = "";
        private static ReachabilityStatus currentNetStatus = ReachabilityStatus.NotReachable;
        /// <summary>
        /// Guards init, timer creation, timer ends, logging and timer stops so only one of them
        /// touches the shared state at a time.
        /// </summary>
        readonly static SemaphoreSlim semaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Separate from the semaphore above, so an upload can run while records are still being
        /// written.
        /// </summary>
        readonly static SemaphoreSlim semaphoreUpload = new SemaphoreSlim(1);
        private bool isInitialized;
        
        private Guid UId = Guid.Empty;
        private const string RecordPrefix = "record_";
        /// <summary>
        /// Runtime properties of the UsageInfo type, filled by ReportsToJsonString on the first
        /// record with non-null UsageInfo and reused for all later records.
        /// </summary>
        static IEnumerable<PropertyInfo> usageInfoproperties = null;
        private DeviceInfo2 currentDeviceInfo;
        private UsageTracker()
        {
            UId = Guid.NewGuid();
        }

        public bool IsInitialized
        {
            get
            {
                return isInitialized;
            }
            private set
            {
                isInitialized = value;
            }
        }

        public IAsyncOperation<bool> CheckExistenceAsync()
        {
            // Has no InitCheck, so it can be called before InitAsync to test whether usage storage
            // already exists.
            return UsageFileWriter.IsFileWriterExsistsAsync().AsAsyncOperation();
        }

        internal DeviceInfo2 DeviceInformation
        {
            get
            {
                // Throws until initialized, and ReportsToJsonString reads every device field
                // through here, so building JSON also needs initialization.
                InitCheck();
                return this.currentDeviceInfo;
            }
        }

        /// <summary>
        /// The parameter is typed IDisposable, but InternalInitUsageAsync accepts only an
        /// SAP.Net.Http.HttpClient and throws for null or any other type.
        /// </summary>
        public IAsyncAction InitAsync(string uploadUrl, IDisposable httpClient)
        {
            return InternalInitUsageAsync(uploadUrl, httpClient).AsAsyncAction();
        }

        /// <summary>
        /// Runs without InitCheck or the semaphore; it deletes the storage vault, drops the HTTP
        /// client and clears the initialized flag, while the static timers and session stay as they
        /// are.
        /// </summary>
        public IAsyncAction DestroyAsync()
        {
            return InternalDestroyAsync().AsAsyncAction();
        }

        public void TimeStart(String key)
        {
            InitCheck();
            // The timer is stored under the caller's key so TimeEndAsync can find it by that key;
            // a second TimeStart with the same key replaces the earlier timer.
            InternalBuildTimer(key, true);
        }

        public UsageTimer MakeTimer(String key)
        {
            // The timer is stored under its own Guid, so several timers may share a key; it is
            // ended through StopTimerAsync. InternalBuildTimer still performs the initialization
            // check.
            return InternalBuildTimer(key);
        }

        //No need to check initialization here because it is internal to this class
        //and is called at the end of the block after the initialization check
        internal static async Task PersistTimerAsync(UsageTimer timer,  UsageInfoData usageInfo, string type, bool isTimeEndUsed = false)
        {
            // A null timer is ignored.
            if (timer != null)
            {
                // A timer whose Duration is already positive counts as stopped, so it returns
                // without writing another record.
                if (timer.Duration > 0)
                {
                    return;
                }
                // it is zero or negative - stop the timer 
                timer.StopTimer();
                if (usageInfo == null)
                {
                    usageInfo = new UsageInfoData();
                }
                // Start holds DateTime.Now ticks, so the value is rebuilt as local time and
                // formatted with the local UTC offset.
                usageInfo.Start = new DateTime(timer.Start).ToString(TimestampFormat, cultureInfo);
                usageInfo.Duration = timer.Duration.ToString();
                if (string.IsNullOrEmpty(type))
                {
                    type = "timer";
                }
                // The record carries the current user session, which stays null until
                // ApplicationWillEnterForeground has run.
                await UsageFileWriter.WriteRecordAsync(new Record(timer.Key, usageInfo, type) { UserSession = currentUserSession });
                // The removal key must match how the timer was stored: by key when started with
                // TimeStart and ended through TimeEndAsync, by Guid when made with MakeTimer and
                // stopped with StopTimerAsync.
                if (isTimeEndUsed)
                {
                    timers.Remove(timer.Key);
                }
                else
                {
                    // A timer made with its public constructor may come before any stored timer.
                    timers?.Remove(timer.UId.ToString());
                }
            }
        }

        public IAsyncAction TimeEndAsync(string key, UsageInfoData usageInfo, string type)
        {
            // InitCheck runs inside the task, so a missing initialization surfaces as a faulted
            // async action rather than a synchronous throw, and the semaphore is still released.
            return Task.Run(
                    async () =>
                      {
                          await semaphore.WaitAsync();
                          try
                          {
                              InitCheck();
                              await InternalTimeEndAsync(key, usageInfo, type);
                          }
                          finally
                          {
                              semaphore.Release();
                          }
                      }).AsAsyncAction();
        }

        public IAsyncAction LogAsync(String key, UsageInfoData usageInfo, string type)
        {
            // Same pattern as TimeEndAsync: waits on the shared semaphore, checks initialization,
            // then writes one record without any timing.
            return Task.Run(
                    async () =>
                      {
                          await semaphore.WaitAsync();
                          try
                          {
                              InitCheck();
                              await InternalLogAsync(key, usageInfo, type);
                          }
                          finally
                          {
                              semaphore.Release();
                          }
                      }).AsAsyncAction();
        }

        public IAsyncAction StopTimerAsync(UsageTimer timer,  UsageInfoData usageInfo, string type)
        {
            // Passes isTimeEndUsed as false, so PersistTimerAsync removes the entry stored under
            // the timer's Guid, matching how MakeTimer stores it.
            return Task.Run(
                    async () =>
                    {
                        await semaphore.WaitAsync();
                        try
                        {
                            InitCheck();
                            await PersistTimerAsync(timer, usageInfo, type);
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    }).AsAsyncAction();
        }


        /// <summary>
        /// Starts a fresh user session, sets the initialized flag directly and starts a session
        /// timer stored under the session id, which the background handler later looks up.
        /// </summary>
        public void ApplicationWillEnterForeground()
        {
            InternalApplicationWillEnterForeground();
        }

        public IAsyncAction ApplicationWillEnterBackgroundAsync()
        {
            // Unlike the semaphore-guarded methods, this check runs synchronously and throws
            // before any task is created.
            InitCheck();
            return InternalApplicationWillEnterBackgroundAsync().AsAsyncAction();
        }

        public void SetTimeFor3GUpload(uint timeFor3GUploadInDays)
        {
            // Passes the day count straight to UsageFileWriter, which decides how it affects
            // mobile-data uploads.
            UsageFileWriter.SetTimeFor3GUpload(timeFor3GUploadInDays);
        }
     
        public IAsyncOperation<String> GetReportsAsync()
        {
            InitCheck();
            // Reads all reports as JSON without deleting anything.
            return InternalGetReportsAsJsonAsync(true).AsAsyncOperation();
        }

        public IAsyncAction UploadReportAsync()
        {
            InitCheck();
            return InternalUploadAsync().AsAsyncAction();
        }

        /// <summary>
        /// The second argument true makes UsageFileWriter delete rather than read; allRecords
        /// selects between everything and the smaller set used on mobile data.
        /// </summary>
        internal static async Task DeleteRecordsAsync(bool allRecords)
        {
            await UsageFileWriter.ReadOrDeleteReportsAsync(allRecords, true);
        }
        internal static async Task<String> InternalGetReportsAsJsonAsync(bool allReports)
        {
            // Reads without deleting, then fills missing device info with Unknown values;
            // ReportsToJsonString still reads it through DeviceInformation, which requires
            // initialization.
            var reports = await UsageFileWriter.ReadOrDeleteReportsAsync(allReports, false);
            if (Instance.currentDeviceInfo == null)
            {
                Instance.currentDeviceInfo = await DeviceInfo2.CreateDeviceInfoAsync(DeviceInfo2.Unknown, DeviceInfo2.Unknown);
            }
            return ReportsToJsonString(reports);
        }

        internal static async Task InternalWriteReportAsync(Report report)
        {
            // The report is written first and only then becomes the writer's current report.
            await UsageFileWriter.WriteReportAsync(report);
            UsageFileWriter.CurrentReport = report;
        }
        private async Task InternalInitUsageAsync(string uploadUrl, object httpClientInstance)
        {
            // The whole initialization runs under the shared semaphore, released in the finally
            // block even when a step below throws.
            await semaphore.WaitAsync();
            try
            {
                urlForUpload = uploadUrl;

                // Application
                string appName = DeviceInfo2.Unknown;
                string appVersion = DeviceInfo2.Unknown;
                {
                    PackageVersion version = Package.Current.Id.Version;
                    appVersion = string.Join(".", version.Major, version.Minor, version.Build, version.Revision);

                    try
                    {
                        // If the app assembly has no AssemblyProductAttribute, GetCustomAttribute
                        // returns null and reading Product throws, which leads to the manifest
                        // fallback.
                        appName = Windows.UI.Xaml.Application.Current.GetType().GetTypeInfo().Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
                    }
                    catch (Exception)
                    {
                        //In case the above call didn't succeed (that should never happen) we use the information in the manifest file 
                        //to construct the device information
                        try
                        {
                            var file = await Package.Current.InstalledLocation.GetFileAsync("AppxManifest.xml");
                            string fileContent = await FileIO.ReadTextAsync(file);
                            XDocument manifestContent = XDocument.Parse(fileContent);
                            XNamespace ns = "http://schemas.microsoft.com/appx/2010/manifest";
                            // First throws when the manifest has no DisplayName in this namespace,
                            // which drops to the last fallback.
                            appName = (string)manifestContent.Descendants(ns + "DisplayName").First();
                        }
                        catch (Exception)
                        {
                            //In case of an exception we set the following values
                            appName = CoreApplication.Id;

                            // The version is rebuilt here from the package identity, the same way
                            // as above.
                            version = Package.Current.Id.Version;
                            appVersion = string.Join(".", version.Major, version.Minor, version.Build, version.Revision);
                        }
                    }
                }
                // The client is checked only after the app name and version are resolved, so those
                // lookups run even when this throws.
                if (httpClientInstance == null)
                {
                    throw new ArgumentNullException("Http client instance should not be null!");
                }
                // Only SAP.Net.Http.HttpClient is accepted, because uploads call its SendAsync
                // with a request factory.
                if (httpClientInstance is HttpClient)
                {
                    httpClient = httpClientInstance as HttpClient;
                }
                else
                {
                    Utilities.LogError("Invalid type of httpClient");
                    throw new ArgumentException("The type of httpClient should be: SAP.Net.Http.HttpClient");
                }

                currentDeviceInfo = await DeviceInfo2.CreateDeviceInfoAsync(appName, appVersion);

                //Create new folder(if the folder doesn't exist)
                //If the folder exists the last existing report will be the "CurrentReport"
                await UsageFileWriter.InitFileWriterAsync();
                // Device info of the report already in the folder, compared below to decide
                // whether a new report is needed.
                var reportOfTheFolder = UsageFileWriter.GetStoredDeviceInfo();
                //if the application version has been updated - this means the environment has been changed
                //It is necessary to create a new report
                //If there is a new report necessary the device information should to be updated in usage (the previous one is not relevant anymore)
                if (!currentDeviceInfo.Equals(reportOfTheFolder))
                {
                    await UsageFileWriter.CreateNewReportAsync();
                    UsageFileWriter.CurrentReport.DeviceInformation = currentDeviceInfo;
                }
                // Set only after every step succeeded; any exception above leaves the tracker
                // uninitialized. It comes before the upload, which reads the device information.
                this.IsInitialized = true;
                //Start task for background uploading. If there is a new report in the folder from the last run
                //it can be uploaded later
                InternalBackgroundUploadAsync();
                // The upload task above is started without awaiting, so initialization continues
                // while it runs.
                Utilities.LogInfo("Usage has been initialized.");
            }
            finally
            {
                semaphore.Release();
            }
        }

        private async Task InternalDestroyAsync()
        {
            await UsageFileWriter.DeleteVaultAsync();
            // The instance Guid is cleared along with the client and the flag.
            this.UId = Guid.Empty;
            httpClient = null;
            this.IsInitialized = false;
        }

        private static async Task InternalTimeEndAsync(String key, UsageInfoData usageInfo, string type)
        {
            // Does nothing when no timer was ever built, the key is null or empty, or no timer is
            // stored under the key.
            if (timers != null && !string.IsNullOrEmpty(key))
            {
                UsageTimer timer = null;
                timers.TryGetValue(key, out timer);
                if (timer != null)
                {
                    await PersistTimerAsync(timer, usageInfo, type, true);
                }
            }
        }

        private static async Task InternalLogAsync(string key, UsageInfoData usageInfo, string type)
        {
            await UsageFileWriter.WriteRecordAsync(new Record(key, usageInfo, type) { UserSession = currentUserSession });
        }

        /// <summary>
        /// Uses a blocking Wait because it is synchronous; InitCheck throwing or an empty key
        /// returning null both still release the semaphore in the finally block.
        /// </summary>
        private UsageTimer InternalBuildTimer(String key, bool isTimeStartUsed = false)
        {
            UsageTimer timer = null;
            try
            {
                semaphore.Wait();
                InitCheck();
                timer = new UsageTimer();
                // A null or empty key returns null before anything is stored.
                if (string.IsNullOrEmpty(key))
                {
                    return null;
                }
                if (timers == null)
                {
                    timers = new Dictionary<string, UsageTimer>();
                }
                timer.UId = Guid.NewGuid();
                timer.Key = key;
                if (isTimeStartUsed)
                {
                    timers[timer.Key] = timer;
                }
                else
                {
                    timers[timer.UId.ToString()] = timer;
                }
                // Start is set last, after the dictionary entry, and is the value
                // PersistTimerAsync later formats.
                timer.Start = DateTime.Now.Ticks;
            }
            finally
            {
                semaphore.Release();
            }
            return timer;
        }

        private void InternalApplicationWillEnterForeground()
        {
            currentUserSession = new UserSession();
            UsageTracker.Instance.IsInitialized = true;
            UsageTracker.Instance.TimeStart(currentUserSession.UserSessionId.ToString());
        }

        /// <summary>
        /// Expects a timer stored under the session id, as InternalApplicationWillEnterForeground
        /// creates; the dictionary indexer throws KeyNotFoundException otherwise.
        /// </summary>
        private static async Task InternalApplicationWillEnterBackgroundAsync()
        {
            if (currentUserSession != null)
            {
                UsageTimer userSessionTimer = UsageTracker.timers[currentUserSession.UserSessionId.ToString()];
                if (userSessionTimer != null)
                {
                   userSessionTimer.StopTimer();
                    UsageInfoData usageInfo = new UsageInfoData()
                    {
                        Start = new DateTime(userSessionTimer.Start).ToString(UsageTracker.TimestampFormat, UsageTracker.cultureInfo),
                        Duration = userSessionTimer.Duration.ToString()
                    };
                    // The timing goes onto the session itself, and the record below reuses it as
                    // its info; the timer stays in the dictionary.
                    currentUserSession.UsageInfo = usageInfo;
                }
                currentUserSession.Timestamp = DateTime.Now;
                // Written as a record keyed "User Session" with type "timer", with the same
                // session attached.
                await UsageFileWriter.WriteRecordAsync(new Record("User Session", currentUserSession.UsageInfo, "timer") { UserSession = currentUserSession });
            }
        }

        // Upload the reports in the folder
        private static async Task<bool> UploadData(bool allReports)
        {
            // Builds the JSON body once, before the request factory captures it.
            string reportsAsJsonString = await InternalGetReportsAsJsonAsync(allReports);
            // A factory is passed instead of a built request, so the client creates the request
            // message itself.
            Func<HttpRequestMessage> createRequest = () =>
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(urlForUpload));
                request.Content = new HttpStringContent(reportsAsJsonString);
                // The body is plain JSON text but is labelled multipart/form-data.
                request.Content.Headers.ContentType = new HttpMediaTypeHeaderValue("multipart/form-data");
                return request;
            };
            HttpResponseMessage response = null;
            int statusCode;
            Utilities.LogInfo("Upload has been started.");
            try
            {
                response = await httpClient.SendAsync(createRequest);
                statusCode = (int)response.StatusCode;
            }
            catch (Exception ex)
            {
                Utilities.LogError(string.Format("Failed to upload records. Exception message: {0} ; Whole Exception: {1}", ex.Message, ex.ToString()));
                return false;
            }

            if (response.IsSuccessStatusCode)
            {
                Utilities.LogInfo("Upload succeeded.");
            }
            else
            {
                // A 500 response is logged with the full JSON and reported as success, so the
                // caller deletes the records as if they had been uploaded.
                if (statusCode == 500)
                {
                    Utilities.LogError("Failed to upload records, with response code: " + HttpStatusCode.InternalServerError + Environment.NewLine + reportsAsJsonString);
                    return true;
                }
                Utilities.LogInfo("Upload failed with http status code: " + statusCode);
            }
            // Any other non-success status returns false, and the records stay stored for a later
            // attempt.
            return response.IsSuccessStatusCode;
        }



        /// <summary>
        /// Returns an empty string for null input and "[]" for an empty list.
        /// </summary>
        internal static string ReportsToJsonString(IReadOnlyList<Report> reports)
        {
            string result = "";
            if (reports == null)
            {
                return result;
            }
            JsonArray reportsJsonArray = new JsonArray();
            foreach (Report report in reports)
            {
                // Device information part
                JsonObject deviceInfoJsonObj = new JsonObject
                {
                    { "Platform",   JsonValue.CreateStringValue(UsageTracker.Instance.DeviceInformation.Platform) },
                    { "Version",    JsonValue.CreateStringValue(UsageTracker.Instance.DeviceInformation.SystemVersion) },
                    { "Model",      JsonValue.CreateStringValue(UsageTracker.Instance.DeviceInformation.Model) },
                    { "Application", JsonValue.CreateStringValue(UsageTracker.Instance.DeviceInformation.Application) },
                    { "AppVersion", JsonValue.CreateStringValue(UsageTracker.Instance.DeviceInformation.AppVersion) }
                };

                JsonArray recordJArray = new JsonArray();
                foreach (Record record in report.Records)
                {
                    // Cache the properties at the first iteration
                    if (usageInfoproperties == null && record.UsageInfo != null)
                        usageInfoproperties = record.UsageInfo.GetType().GetRuntimeProperties();
                    // Info part
                    JsonObject infoJsonObj = new JsonObject();
                    IDictionary<string, IJsonValue> properties = new Dictionary<string, IJsonValue>();
                    if (record.UsageInfo != null)
                    {
                        foreach (PropertyInfo pInfo in usageInfoproperties)
                        {
                            // Only string values are kept; null or non-string properties are left
                            // out of the info object.
                            string value = pInfo.GetValue(record.UsageInfo) as string;
                            if (value != null)
                            {
                                // Names are lowercased, e.g. Start becomes "start"; two properties
                                // whose names differ only in case would make Add throw.
                                properties.Add(pInfo.Name.ToLower(), JsonValue.CreateStringValue(value));
                            }
                        }
                    }
                    foreach (var keyValuePair in properties)
                    {
                        infoJsonObj.Add(keyValuePair);
                    }

                    // Item part
                    JsonObject recordJsonObj = new JsonObject
                    {
                        { "recordID",       JsonValue.CreateStringValue(record.RecordID) },
                        { "type",           record.Type == null? JsonValue.CreateStringValue("") : JsonValue.CreateStringValue(record.Type)  },
                        { "key",            JsonValue.CreateStringValue(record.Key) },
                        { "userSessionId",  JsonValue.CreateStringValue(record.UserSessionIdAsString) },
                        { "timestamp",      JsonValue.CreateStringValue("" + record.Timestamp) },
                        { "info",           infoJsonObj }
                    };
                    recordJArray.Add(recordJsonObj);
                }

                string reportId = "";
                // A key such as "report_42" gives reportID "42"; a key without the prefix gives an
                // empty reportID.
                if (report.Key.StartsWith(UsageFileWriter.ReportPrefix))
                {
                    reportId = report.Key.Substring(UsageFileWriter.ReportPrefix.Length) ;
                }
                // Overall part
                JsonObject reportJsonObj = new JsonObject
                {
                    { "type",           JsonValue.CreateStringValue("usageReport") },
                    { "info",           deviceInfoJsonObj },
                    { "records",        recordJArray },
                    { "reportID",       JsonValue.CreateStringValue(reportId) }
                };
                reportsJsonArray.Add(reportJsonObj);
            }
            result = reportsJsonArray.Stringify();
            return result;
        }

        internal static async Task InternalMockUploadAsync(ReachabilityStatus? mockNetworkStatus = null, bool? mockUploadSuccess = null)
        {
            // Lets tests force the network status and the upload result without a real network
            // call.
            await InternalUploadAsync(mockNetworkStatus, mockUploadSuccess);
        }

        // Upload in the background
        private static async void InternalBackgroundUploadAsync()
        {
            await InternalUploadAsync();
        }

        private static async Task InternalUploadAsync(ReachabilityStatus? mockNetworkStatus = null, bool? mockUploadSuccess = null)
        {
            if (mockNetworkStatus.HasValue)
            {
                // The status is stored in the static field because GetAndUploadRecordsAsync reads
                // it later to choose what to delete.
                currentNetStatus = mockNetworkStatus.Value;
            }
            else
            {
                currentNetStatus = ReachabilityStatusReader.CurrentReachabilityStatus;
            }

            Utilities.LogInfo("Current net status: " + currentNetStatus);

            switch (currentNetStatus)
            {
                case ReachabilityStatus.ReachableViaWiFi:
                case ReachabilityStatus.ReachableViaCable:
                    // Wi-Fi and cable upload all records; mobile data below uploads the smaller
                    // set.
                    await GetAndUploadRecordsAsync(true, mockUploadSuccess);
                    break;
                case ReachabilityStatus.ReachableVia3G:
                    await GetAndUploadRecordsAsync(false, mockUploadSuccess);
                    break;
                case ReachabilityStatus.NotReachable:
                    // Available internet access not detected, all the three uploading mode will stop.
                    Utilities.LogInfo("No internet access available. It is not possible to upload the records.");
                    break;
            }
        }


        // Upload records according to currentNetworkStatus
        private static async Task<bool> GetAndUploadRecordsAsync(bool allRecords, bool? mockResult = null)
        {
            // Only one upload runs at a time; a second call waits here until the first finishes.
            await semaphoreUpload.WaitAsync();
            bool isSuccessfulUploaded = false;
            try
            {
                // Reports are read here only to check whether any exist; UploadData reads them
                // again to build the JSON body.
                var reports = await UsageFileWriter.ReadOrDeleteReportsAsync(allRecords,  false);
                if (reports.Count > 0)
                {
                    // A mock result skips the network call entirely.
                    if (mockResult.HasValue)
                    {
                        isSuccessfulUploaded = mockResult.Value;
                    }
                    else
                    {
                        isSuccessfulUploaded = await UploadData(allRecords);
                    }
                    if(isSuccessfulUploaded)
                    {
                        // Deletion uses the status stored by InternalUploadAsync, so it matches
                        // the set that was uploaded.
                        await DeleteNecessaryRecordsAsync(currentNetStatus);
                    }
                }
                else
                {
                    Utilities.LogInfo("Report is empty, upload is not necessary.");
                }
            }
            finally
            {
                semaphoreUpload.Release();
            }
            return isSuccessfulUploaded;
        }

        // Delete the necessary records after upload succeed
        static async Task  DeleteNecessaryRecordsAsync(ReachabilityStatus currentNetStatus)
        {
            // Any other status deletes nothing, yet the message below is still logged.
            switch (currentNetStatus)
            {
                case ReachabilityStatus.ReachableVia3G:
                    await DeleteRecordsAsync(false);
                    break;
                case ReachabilityStatus.ReachableViaWiFi:
                case ReachabilityStatus.ReachableViaCable:
                    await DeleteRecordsAsync(true);
                    break;
            }
            Utilities.LogInfo("Records have been deleted.");
        }


        private void InitCheck()
        {
            if (!this.IsInitialized)
            {
                // Thrown by every member that calls this until InitAsync or
                // ApplicationWillEnterForeground has set the flag, and again after DestroyAsync.
                throw new InvalidOperationException("Usage has to be initialized to do this operation!");
            }
        }
    }
}
