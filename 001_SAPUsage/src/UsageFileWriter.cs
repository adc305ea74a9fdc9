/*
 * Keeps usage analytics as Report objects, each serialized with DataContractSerializer into one
 * entry of an encrypted DataVault keyed by its report key, plus one entry holding the key of the
 * report in use. InitFileWriterAsync must run before the other members, because they use the
 * static vault it opens or creates. It then resumes the report named by the stored id or starts a
 * new one. WriteRecordAsync stamps each record, adds it to CurrentReport in memory and rewrites
 * that whole report to the vault. ReadOrDeleteReportsAsync walks every report entry to return
 * records, prune them by age or delete them.
 */
#region usings

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using SAP.SecureStore;
using Windows.ApplicationModel.Core;
using Windows.Storage.Streams;
using Windows.UI.Core;

#endregion

namespace SAP.Usage
{
    /// <summary>
    ///     Class implementing the Usage report file writer.
    /// </summary>
    internal sealed class UsageFileWriter
    {
        /// <summary>
        /// The data name of the data vault.
        /// </summary>
        private const string VaultName = "UsageVault";

        /// <summary>
        /// The current report id
        /// </summary>
        private const string CurrentReportIdName = "CurrentReportId";

        /// <summary>
        /// The report prefix
        /// </summary>
        internal const string ReportPrefix = "report_";

        /// <summary>
        /// The data vault object.
        /// </summary>
        private static DataVault dataVault;

        /// <summary>
        /// The number days for 3G upload.
        /// </summary>
        private static uint NumberOfDaysFor3GUpload = 7;

        /// <summary>
        /// The culture information object
        /// </summary>
        private static CultureInfo cultureInfo = new CultureInfo("en-US");

        /// <summary>
        /// The report that new records are added to; it is null until InitFileWriterAsync or
        /// CreateNewReportAsync sets it, and WriteRecordAsync relies on it being set.
        /// </summary>
        internal static Report CurrentReport { get; set; }

        /// <summary>
        ///     Prevents a default instance of the <see cref="UsageFileWriter" /> class from being created.
        /// </summary>
        private UsageFileWriter()
        {
            //Not allowed
        }

        /// <summary>
        /// Gets the storeed device info from the report.
        /// </summary>
        /// <returns></returns>
        internal static DeviceInfo2 GetStoredDeviceInfo()
        {
            // Stays null when no current report has been loaded yet.
            DeviceInfo2 result = null;
            if (CurrentReport != null)
                result = CurrentReport.DeviceInformation;
            return result;
        }

        /// <summary>
        /// Creates the new report asynchronous.
        /// </summary>
        /// <returns></returns>
        internal static async Task CreateNewReportAsync()
        {
            // The prefix lets GetReportNamesFromVault tell report entries apart from the
            // current-id entry; the key reads as the prefix followed by a new GUID.
            string currentReportKey = ReportPrefix + Guid.NewGuid();
            // The new report exists only in memory until the first WriteReportAsync stores it
            // under this key.
            CurrentReport = new Report(currentReportKey);
			//setting the CurrentReportId will mark the creation of the new report. if anything goes wrong, during the init phase from above,
			//the new session will be initialized
            await dataVault.SetStringAsync(CurrentReportIdName, currentReportKey);
        }

        /// <summary>
        /// Sets the time for 3g upload.
        /// </summary>
        /// <param name="uploadTime">The upload time.</param>
        internal static void SetTimeFor3GUpload(uint uploadTime)
        {
            // Age threshold in days used by ReadOrDeleteReportsAsync: a record counts as old when
            // it is more than this many days old; the default is 7.
            NumberOfDaysFor3GUpload = uploadTime;
        }

        /// <summary>
        ///     Inits a file writer.
        /// </summary>
        internal static async Task InitFileWriterAsync()
        {
            // The vault is opened only once per process, and later calls reuse the static instance
            // but still run the session resumption below.
            if (dataVault == null)
            {
                bool vaultExists = await DataVault.VaultExistsAsync(VaultName);

                if (!vaultExists)
                {
                    // Only a vault that already exists is unlocked here; a newly created one is
                    // used as returned.
                    dataVault = await DataVault.CreateVaultAsync(VaultName);
                }
                else
                {
                    dataVault = await DataVault.GetVaultAsync(VaultName);
                    await dataVault.UnlockAsync();
                }
            }

            // Sets the lock timeout to the largest value a uint can hold, so the vault's timed
            // lock is put off as far as the policy allows.
            dataVault.PasswordPolicy.LockTimeout = uint.MaxValue;

            // An empty vault holds no report that could be resumed.
            if (dataVault.DataNames.Count > 0)
            {
				// no current report id means that the last upload action finished successfully
                if (dataVault.DataNames.SingleOrDefault(f => f.Name == CurrentReportIdName) == null)
                    await CreateNewReportAsync();
                else
                {
                    // Loads every stored report with all its records, because allRecords is true
                    // and delete is false, so the stored id can be matched to a full report.
                    IReadOnlyList<Report> result = await ReadOrDeleteReportsAsync(true, false);
                    string currentReportKey = await dataVault.GetStringAsync(CurrentReportIdName);
                    // There is no match when the id was stored but no record was written for that
                    // report before the app stopped, since the report only reaches the vault on a
                    // write; a new report is then started.
                    CurrentReport = result.SingleOrDefault(f => f.Key == currentReportKey);
                    if (CurrentReport == null)
                        await CreateNewReportAsync();
                }
            }
            else
            {
                await CreateNewReportAsync();
            }

            // Unlocks again after the session is set up, whichever branch ran.
            await dataVault.UnlockAsync();
            Utilities.LogInfo("FileWriter has been initialized.");
        }

        /// <summary>
        ///     Writes a Usage Analytics record.
        /// </summary>
        /// <param name="record">A Record object to be written.</param>
        internal static async Task WriteRecordAsync(Record record)
        {
            // The stamp uses local time and en-US formatting, and ReadOrDeleteReportsAsync parses
            // it back with the same format and culture.
            record.Timestamp = DateTime.Now.ToString(UsageTracker.TimestampFormat, cultureInfo);
            // The record is added in memory first, so if storing fails the error is only logged
            // and the record goes to the vault with the next successful write.
            CurrentReport.Records.Add(record);
            try
            {
                // If the vault has been deleted, for example by DeleteVaultAsync, a new one is
                // created and the whole current report is written into it.
                bool vaultExists = await DataVault.VaultExistsAsync(VaultName);

                if (vaultExists)
                {
                    if (dataVault.IsLocked)
                    {
                        await dataVault.UnlockAsync();
                    }
                }
                else
                {
                    dataVault = await DataVault.CreateVaultAsync(VaultName);
                }

                await WriteReportAsync(CurrentReport);
            }
            catch (Exception ex)
            {
                Utilities.LogError(string.Format("Failed to store the usage report in the secure store! Exception message: {0} ; Whole Exception: {1}", ex.Message, ex.ToString()));
            }
        }

        /// <summary>
        ///     Reads usage report records from the datavault.
        /// </summary>
        /// <returns>A IReadOnlyList of Report objects.</returns>
        /// <param name="allRecords">
        ///     When true, then all the datanames are tested for reports. If false, then only the records which
        ///     matches the key will be searched inside the datavault.
        /// </param>
        internal static async Task<IReadOnlyList<Report>> ReadOrDeleteReportsAsync(bool allRecords, bool delete)
        {
            // The flag pairs act as follows: (true,false) returns every record; (false,false)
            // returns only records older than the threshold; (false,true) removes old records from
            // each stored report and rewrites it; (true,true) deletes every report entry.
            List<Report> result = new List<Report>();

            if (dataVault != null)
            {
                IReadOnlyList<string> dataNames = GetReportNamesFromVault();
                IBuffer buffer = null;
                DataContractSerializer deserializer =
                    new DataContractSerializer(typeof(Report), new DataContractSerializerSettings());

                foreach (string key in dataNames)
                {
                    // Deletes every report entry and returns an empty list, clearing
                    // CurrentReport's records in memory.
                    if (delete && allRecords)
                    {
                        await dataVault.DeleteValueAsync(key);
                        CurrentReport.Records = new List<Record>();
                        Utilities.LogInfo("All records have been deleted.");
                        continue;
                    }

                    buffer = await dataVault.GetValueAsync(key);
                    Report storedReport = (Report)deserializer.ReadObject(buffer.AsStream());
                    // The returned copy keeps the key, type and device information, but its
                    // records are filled only by the filter below.
                    Report resultReport = new Report(storedReport.Key);
                    resultReport.Records = new List<Record>();
                    resultReport.type = storedReport.type;
                    resultReport.DeviceInformation = storedReport.DeviceInformation;
                    IList<Record> recordsToBeDeleted = new List<Record>();
                    foreach (Record record in storedReport.Records)
                    {
                        DateTime recordTimeStamp = DateTime.ParseExact(record.Timestamp, UsageTracker.TimestampFormat, cultureInfo);
                        // Age is the tick difference between DateTime.Now and the parsed stamp, both
                        // local time; for example, a record stamped ten days back gives about 10,
                        // which exceeds the default 7.
                        double totalDays = new TimeSpan(DateTime.Now.Ticks - recordTimeStamp.Ticks).TotalDays;

                        if (!delete)
                        {
                            if (allRecords || (!allRecords && totalDays > NumberOfDaysFor3GUpload))
                                resultReport.Records.Add(record);
                        }

                        if (delete && !allRecords && totalDays > NumberOfDaysFor3GUpload)
                            recordsToBeDeleted.Add(record);

                    }

                    // The pruned report is saved back under its own key. The matching result entry
                    // gets no records in this mode but is still added.
                    if (delete)
                    {
                        foreach (Record record in recordsToBeDeleted)
                        {
                            storedReport.Records.Remove(record);
                        }
                        await WriteReportAsync(storedReport);

                        Utilities.LogInfo("Old records have been deleted.");
                    }

                    result.Add(resultReport);
                }
            }
            return result;
        }

        /// <summary>
        ///     Writes a Report object.
        /// </summary>
        /// <param name="report">A Report object.</param>
        internal static async Task WriteReportAsync(Report report)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractSerializer serializer =
                    new DataContractSerializer(typeof(Report), new DataContractSerializerSettings());
                serializer.WriteObject(stream, report);
                stream.Seek(0, SeekOrigin.Begin);
                // SetValueAsync stores the bytes under the report key and replaces any earlier
                // value stored under that key.
                await dataVault.SetValueAsync(report.Key, stream.ToArray());
            }
        }

        /// <summary>
        /// Gets the names of the available reports from the vault.
        /// </summary>
        /// <returns></returns>
        private static IReadOnlyList<string> GetReportNamesFromVault()
        {
            // Only names with the report prefix are returned, which leaves out the current-id
            // entry.
            IReadOnlyList<string> result = dataVault.DataNames
                .Where(r => r.Name.StartsWith(ReportPrefix))
                .Select(r => r.Name)
                .ToList();
            return result;
        }
        /// <summary>
        /// Changes the password of the data vault.
        /// </summary>
        /// <param name="oldPass">The old password.</param>
        /// <param name="newPass">The new password.</param>
        /// <returns></returns>
        internal static async Task ChangeDataVaultPassword(string oldPass, string newPass)
        {
            // Needs the vault opened by InitFileWriterAsync, because it uses the static instance.
            await dataVault.ChangePasswordAsync(oldPass, newPass);
        }

        /// <summary>
        /// Determines whether the vault exsists.
        /// </summary>
        /// <returns></returns>
        internal static async Task<bool> IsFileWriterExsistsAsync()
        {
            return await DataVault.VaultExistsAsync(VaultName);
        }

        /// <summary>
        /// Deletes the current vault. Used for maintance purposes.
        /// </summary>
        /// <returns></returns>
        internal static async Task DeleteVaultAsync()
        {
            //First, we dispose the datavault obkect to release the file reference to the secure storage.
            if (dataVault != null)
            {
                // Dispose is queued on the main view's dispatcher when a main view exists; without
                // one the vault is not disposed before it is deleted.
                if(CoreApplication.MainView!=null)
                    await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        dataVault.Dispose();
                    });
                //Then we delete the datavault
                await DataVault.DeleteVaultAsync(VaultName);
                // Clearing the field makes the next InitFileWriterAsync check for, open or create
                // the vault again; CurrentReport is left as it is.
                dataVault = null;
            }
        }
    }
}
