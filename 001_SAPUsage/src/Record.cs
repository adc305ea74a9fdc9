/*
 * Represents one usage record for serialization. Each new record gets a fresh GUID id, its key,
 * type and usage data, plus an empty app session and no user session. Sessions are left out of the
 * serialized form, and only the user session id is written, as a string. The constructor leaves
 * the timestamp null.
 */
using System;
using System.Runtime.Serialization;

namespace SAP.Usage
{
    [DataContract]
    internal sealed class Record
    {
        public Record(string key, UsageInfoData usageInfo, string type)
        {
            RecordID = Guid.NewGuid().ToString();
            Key = key;
            UsageInfo = usageInfo;
            Type = type;
            AppSession = new AppSession();
            UserSession = null;
        }
        /// <summary>
        /// Unique identifier of the record
        /// </summary>
        [DataMember(Name = "recordID", Order = 1)]
        public string RecordID { get; internal set; }
        [DataMember(Name = "type", Order = 2)]
        public string Type { get; internal set; }
        [DataMember(Name = "key", Order = 3)]
        public string Key { get; internal set; }
        /// <summary>
        /// AppSession to be added for each record
        /// </summary>
        [IgnoreDataMember]
        public AppSession AppSession { get; internal set; }
        /// <summary>
        /// UserSession to be added for each record
        /// </summary>
        [IgnoreDataMember]
        public UserSession UserSession { get; internal set; }

        //this also is temporarily kept as string
        private string userSessionIdAsString = "";
        /// <summary>
        /// UserSession Id
        /// </summary>
        [DataMember(Name = "userSessionId", Order = 4)]
        public string UserSessionIdAsString
        {
            get
            {
                
                // Once set, the cached id is always returned, so later changes to UserSession are
                // not reflected.
                if (!string.IsNullOrEmpty(userSessionIdAsString))
                    return userSessionIdAsString;
                // Caches the session id's string form the first time one is available; with no
                // session, "" is returned and nothing is cached.
                if (null != UserSession && null != UserSession.UserSessionId)
                {
                    userSessionIdAsString = UserSession.UserSessionId.ToString();
                    return userSessionIdAsString;
                }
                return "";
            }
            private set { userSessionIdAsString = value; }
        }

        [DataMember(Name = "timestamp", Order = 6)]
        public string Timestamp { get; set; }
        /// <summary>
        /// Usage Information
        /// </summary>
        [DataMember(Name = "info", Order = 7)]
        public UsageInfoData UsageInfo { get; internal set; }

    }
}
