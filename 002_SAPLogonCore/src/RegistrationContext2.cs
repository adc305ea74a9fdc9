/*
 * Holds the connection settings that the address builders in Utilities read: scheme, host, port,
 * resource path, farm id, application id, gateway client and ping path. It also holds backend
 * credentials and the registration service version. Each public setter stores the value and then
 * raises PropertyChanged with the property's name, so observers see every change. Members marked
 * DataMember are serialized under camel-case names. ConnectionData is computed on each read from
 * the SettingsProvider delegate rather than stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Windows.Foundation.Metadata;
using SAP.Logon.Core.Settings;

namespace SAP.Logon.Core
{
    /// <summary>
    /// DataContract limits serialization to members marked DataMember, and these include the
    /// internal ConnectionDataObsolete.
    /// </summary>
    [Threading(ThreadingModel.Both)]
    [Version(0x030E0000)]
    [Activatable(0x030E0000)]
    [DataContract]
    [MarshalingBehavior(MarshalingType.Agile)]
    [Static(typeof(IRegistrationContextStatic), 0x030E0000)]
    public sealed class RegistrationContext2 : INotifyPropertyChanged, IRegistrationContextClass
    {
        private RegistrationUser deviceUser;

        /// <summary>
        /// The user information. Will be populated after a successful call to
        /// <see cref="RegistrationService.openAsync()"/>
        /// or null otherwise.
        /// </summary>
        [IgnoreDataMember]
        public RegistrationUser DeviceUser
        {
            get
            {
                return deviceUser;
            }
            set
            {
                deviceUser = value;
                NotifyPropertyChanged(nameof(DeviceUser));
            }
        }

        internal const string ApplicationConnectionIDKey = "ApplicationConnectionId";

        /// <summary>
        /// The path is relative, with no leading slash, so BuildGatewayRegistrationUrl can append
        /// it after a resource path ending in a slash, for example gw/sap/bc/ping.
        /// </summary>
        internal const string DefaultPingPath = "sap/bc/ping";

        private string applicationId;

        private string serverHost;

        private string domain;

        /// <summary>
        /// Internal, so code in the assembly can write it directly, and such writes skip
        /// PropertyChanged.
        /// </summary>
        internal string resourcePath;

        /// <summary>
        /// Zero means no port was set, and InternalServerPort turns it into -1.
        /// </summary>
        private ushort serverPort;

        private bool isHttps;

        private string backendUserName;

        private string backendPassword;

        private string farmId;

        private string communicatorId;

        private string securityConfig;

        /// <summary>
        /// Internal like resourcePath, so direct writes bypass the notification that
        /// RegistrationServiceVersion raises.
        /// </summary>
        internal ApiVersion registrationServiceVersion;

        private string gatewayClient;

        /// <summary>
        /// A new instance starts with DefaultPingPath. DataContractSerializer builds instances
        /// without running field initializers, so a payload without gatewayPingPath leaves this
        /// null instead.
        /// </summary>
        private string gatewayPingPath = DefaultPingPath;

        public event PropertyChangedEventHandler PropertyChanged;

        public static string CommunicatorIdRest { get { return @"REST"; } }

        public static string CommunicatorIdGatewayOnly { get { return @"GatewayOnly"; } }

        /// <summary>
        /// MemberwiseClone copies every field as is, so the copy shares DeviceUser,
        /// SettingsProvider and even the PropertyChanged subscribers. Handlers attached to the
        /// original also fire for changes made on the copy.
        /// </summary>
        public RegistrationContext2 ShallowCopy()
        {
            return (RegistrationContext2)this.MemberwiseClone();
        }

        /// <summary>
        /// Every caller passes an explicit name, so CallerMemberName is not relied on. The
        /// null-conditional call skips the event when nobody is subscribed.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        internal delegate ApplicationSettings2 SettingsProviderDelegate();

        /// <summary>
        /// Application ID for OData endpoints of the Settings service. Usually a reverse domain name, e.g:
        /// com.acme.myapplication.
        /// </summary>
        [DataMember(Name = "applicationId")]
        public string ApplicationId
        {
            get
            {
                return applicationId;
            }
            set
            {
                applicationId = value;
                NotifyPropertyChanged(nameof(ApplicationId));
            }
        }

        /// <summary>
        /// The hostname of the SAP Mobile Server.
        /// </summary>
        [DataMember(Name = "serverHost")]
        public string ServerHost
        {
            get
            {
                return serverHost;
            }
            set
            {
                serverHost = value;
                NotifyPropertyChanged(nameof(ServerHost));
            }
        }

        /// <summary>
        /// The domain of the SAP Mobile Server.
        /// </summary>
        [DataMember(Name = "domain")]
        public string Domain
        {
            get
            {
                return domain;
            }
            set
            {
                domain = value;
                NotifyPropertyChanged(nameof(Domain));
            }
        }

        /// <summary>
        /// Optional resource path prefix for logon endpoints.
        /// </summary>
        [DataMember(Name = "resourcePath")]
        public string ResourcePath
        {
            get
            {
                return resourcePath;
            }
            set
            {
                resourcePath = value;
                NotifyPropertyChanged(@"ResourcePath");
            }
        }

        /// <summary>
        /// The port of the SAP Mobile Server.
        /// </summary>
        [DataMember(Name = "serverPort")]
        public UInt16 ServerPort
        {
            get
            {
                return serverPort;
            }
            set
            {
                serverPort = value;
                NotifyPropertyChanged(nameof(ServerPort));
            }
        }

        /// <summary>
        /// Maps the unset port 0 to -1, which UriBuilder takes as the scheme's default port.
        /// Example: ServerPort 0 with IsHttps true yields port 443, while ServerPort 8080 passes
        /// through as 8080.
        /// </summary>
        internal int InternalServerPort
        {
            get
            {
                return this.ServerPort == 0 ? -1 : this.ServerPort;
            }
        }

        /// <summary>
        /// Controls the usage of secure connections (https).
        /// </summary>
        [DataMember(Name = "isHttps")]
        public bool IsHttps
        {
            get
            {
                return isHttps;
            }
            set
            {
                isHttps = value;
                NotifyPropertyChanged(nameof(IsHttps));
            }
        }

        /// <summary>
        /// Username of the backend user used for registration.
        /// </summary>
        [DataMember(Name = "backendUserName")]
        public string BackendUserName
        {
            get
            {
                return backendUserName;
            }
            set
            {
                backendUserName = value;
                NotifyPropertyChanged(nameof(BackendUserName));
            }
        }

        /// <summary>
        /// Password of the backend user used for registration.
        /// </summary>
        [DataMember(Name = "backendPassword")]
        public string BackendPassword
        {
            get
            {
                return backendPassword;
            }
            set
            {
                backendPassword = value;
                NotifyPropertyChanged(nameof(BackendPassword));
            }
        }

        /// <summary>
        /// Optional schema name used by a web dispatcher to route incoming requests to the correct SAP Mobile
        /// Server cluster.
        /// </summary>
        [DataMember(Name = "farmId")]
        public string FarmId
        {
            get
            {
                return farmId;
            }
            set
            {
                farmId = value;
                NotifyPropertyChanged(nameof(FarmId));
            }
        }

        /// <summary>
        /// Optional custom id for the Communicator service used for back-end communication. The value
        /// is required for custom server side Communicator projects.
        /// </summary>
        [DataMember(Name = "communicatorId")]
        public string CommunicatorId
        {
            get
            {
                return communicatorId;
            }
            set
            {
                communicatorId = value;
                NotifyPropertyChanged(nameof(CommunicatorId));
            }
        }

        /// <summary>
        /// Security configuration used for backend communication.
        /// </summary>
        [DataMember(Name = "securityConfig")]
        public string SecurityConfig
        {
            get
            {
                return securityConfig;
            }
            set
            {
                securityConfig = value;
                NotifyPropertyChanged(nameof(SecurityConfig));
            }
        }

        /// <summary>
        /// Controls the registration service.
        /// </summary>
        [DataMember(Name = "registrationServiceVersion")]
        public ApiVersion RegistrationServiceVersion
        {
            get
            {
                return registrationServiceVersion;
            }
            set
            {
                registrationServiceVersion = value;
                NotifyPropertyChanged(nameof(RegistrationServiceVersion));
            }
        }

        /// <summary>
        /// May be left null, and ConnectionData then returns null rather than an empty dictionary.
        /// </summary>
        internal SettingsProviderDelegate SettingsProvider
        {
            get;
            set;
        }

        /// <summary>
        /// A collection of all current settings applied to the client.
        /// </summary>
        [IgnoreDataMember]
        public IReadOnlyDictionary<string, object> ConnectionData
        {
            get
            {
                // The provider runs on every read and a new dictionary is built each time, so two
                // reads can differ. ToDictionary throws if two settings share a Name.
                var settings = SettingsProvider?.Invoke();

                return settings?.Values.ToDictionary(p => p.Name, p => p.Value);
            }
        }

        /// <summary>
        /// Serialized under connectionData and not required, so payloads without it still load.
        /// ConnectionData does not read this property.
        /// </summary>
        [DataMember(Name = "connectionData", IsRequired = false)]
        internal Dictionary<string, object> ConnectionDataObsolete
        {
            get; set;
        }

        /// <summary>
        /// SAP Backend client or system name.
        /// </summary>
        [DataMember(Name = "gatewayClient")]
        public string GatewayClient
        {
            get
            {
                return gatewayClient;
            }
            set
            {
                gatewayClient = value;
                NotifyPropertyChanged(nameof(GatewayClient));
            }
        }

        /// <summary>
        /// The Gateway's web page that the OData Service connect to for Gateway Session creation.
        /// Initial value: "sap/bc/ping"
        /// </summary>
        [DataMember(Name = "gatewayPingPath")]
        public string GatewayPingPath
        {
            get
            {
                return gatewayPingPath;
            }
            // Any value is accepted, null or empty included. BuildGatewayRegistrationUrl then ends
            // the path at the resource path, or at the root when there is none.
            set
            {
                gatewayPingPath = value;
                NotifyPropertyChanged(nameof(GatewayPingPath));
            }
        }

        [DataMember(Name = "applicationEndpointUrl")]
        public string ApplicationEndpointUrl { get; set; }

        [DataMember(Name = "webServerType")]
        public WebServerType WebServerType { get; set; }

        internal IDictionary<string, string> RegistrationParameters { get; set; }

        internal string ApplicationConfigurationId { get; set; }
    }
}
