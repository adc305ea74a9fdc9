/*
 * Serializable usage report that bundles device information and a list of records under a report
 * id, with the type always "usageReport".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SAP.Usage
{
    [DataContract]
    internal sealed class Report
    {
        public Report(string key)
        {
            Key = key;
            // Starts with an empty list so records can be added right away.
            Records = new List<Record>();
        }
        /// <summary>
        /// Report type.
        /// </summary>
        [DataMember(Name = "type", Order = 1)]
        internal string type
        {
            get { return "usageReport"; }
            // Ignores incoming values so the serialized type stays fixed; the setter exists only
            // for serialization.
            set { }
        }
        /// <summary>
        /// Device Information
        /// </summary>
        [DataMember(Name = "info", Order = 2)]
        internal DeviceInfo2 DeviceInformation { get; set; }
        /// <summary>
        /// Report records.
        /// </summary>
        [DataMember(Name = "records", Order = 3)]
        internal List<Record> Records { get; set; }

        /// <summary>
        /// Report key
        /// </summary>
        [DataMember(Name = "reportID", Order = 4)]
        public string Key { get; internal set; }
    }
}
