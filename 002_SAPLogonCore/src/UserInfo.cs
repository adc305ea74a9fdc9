/*
 * Converts a UserInfo to and from UTF-8 XML text with DataContractSerializer, and Deserialize
 * reverses Serialize.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Windows.Foundation.Metadata;

namespace SAP.Logon.Core
{
    [Threading(ThreadingModel.Both)]
    [Version(0x030E0000)]
    [Activatable(0x030E0000)]
    [DataContract]
    [MarshalingBehavior(MarshalingType.Agile)]
    public sealed class UserInfo : IUserInfoClass
    {
        [DataMember]
        public string UserId { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public bool UsingDefaultPasscode { get; set; }

        [DataMember]
        public DateTime TimeRegistered { get; set; }

        [DataMember]
        internal string LogonCoreV1Config { get; set; }

        internal string Serialize()
        {
            using (var ms = new MemoryStream())
            {
                var data = new DataContractSerializer(typeof(UserInfo));
                data.WriteObject(ms, this);
                ms.Seek(0, SeekOrigin.Begin);
                // ToArray copies the whole stream, and Length bounds the decode to exactly the
                // written bytes.
                return Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
            }
        }

        internal static UserInfo Deserialize(string xml)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                var data = new DataContractSerializer(typeof(UserInfo));
                // ReadObject throws if the XML is not a UserInfo payload, and a null string makes
                // GetBytes throw ArgumentNullException.
                return (UserInfo)data.ReadObject(ms);
            }
        }
    }
}
