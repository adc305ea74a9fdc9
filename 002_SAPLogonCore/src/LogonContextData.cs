/*
 * The context of a logon: the registration context and whether it is registered, with the
 * passcode policy that the user defined. It is kept in the secure store as UTF-8 XML written by
 * DataContractSerializer, as UserInfo is, and Deserialize reverses Serialize.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using SAP.SecureStore;

namespace SAP.Logon.Core
{
    [DataContract]
    public sealed class LogonContextData : ILogonContextClass
    {
        [DataMember(Name = "registrationContext")]
        public RegistrationContext2 RegistrationContext { get; set; }

        [DataMember(Name = "isRegistered")]
        internal bool isRegistered;

        public bool IsRegistered => this.isRegistered;

        [IgnoreDataMember]
        public DataVaultPasswordPolicy PasswordPolicy { get; set; }

        internal string Serialize()
        {
            using (var ms = new MemoryStream())
            {
                new DataContractSerializer(typeof(LogonContextData)).WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        internal static LogonContextData Deserialize(string xml)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                return (LogonContextData)new DataContractSerializer(typeof(LogonContextData)).ReadObject(ms);
            }
        }
    }
}
