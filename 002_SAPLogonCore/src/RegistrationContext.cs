/*
 * Bindable registration context that exposes the two communicator id strings as static getters,
 * each forwarding to RegistrationContext2; PropertyChanged lets data binding observe
 * it.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace SAP.Logon.Core
{
    /// <summary>
    /// Represents the registration context.
    /// </summary>
    [DataContract]
    public sealed class RegistrationContext : INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Constant that represents Communicator Id constant for Gateway.
        /// </summary>
        public static string CommunicatorIdGatewayOnly
        {
            // Reads RegistrationContext2.CommunicatorIdGatewayOnly on each call, so both names give
            // the same string.
            get { return SAP.Logon.Core.RegistrationContext2.CommunicatorIdGatewayOnly; }
        }

        /// <summary>
        /// Constant that represents Communicator Id constant for Rest.
        /// </summary>
        public static string CommunicatorIdRest
        {
            // Forwards in the same way, to CommunicatorIdRest.
            get { return SAP.Logon.Core.RegistrationContext2.CommunicatorIdRest; }
        }
    }
}
