// Stand-in for the Windows Runtime's Windows.Networking, .Sockets and .Connectivity: a TCP socket
// over global::System.Net.Sockets (TLS over SslStream when a protection level asks for it) and the
// internet connection profile read from global::System.Net.NetworkInformation.
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    /// <summary>
    /// ConnectAsync opens a TcpClient and wraps its stream in SslStream for any protection level
    /// but PlainSocket. One NetStream then serves as both InputStream and OutputStream, and both
    /// are null until the connect has finished.
    /// </summary>
    public sealed class HostName
    {
        public HostName(string hostName) { CanonicalName = hostName; }

        public string CanonicalName { get; }
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel { PlainSocket = 0, Ssl = 1, SslAllowNullEncryption = 2, BluetoothEncryptionAllowNullAuthentication = 3, BluetoothEncryptionWithAuthentication = 4, Ssl3AllowWeakEncryption = 5, Tls10 = 6, Tls11 = 7, Tls12 = 8, Unspecified = 9 }

    public sealed class StreamSocketInformation
    {
        public SocketProtectionLevel ProtectionLevel { get; internal set; }
    }

    public sealed class StreamSocket : IDisposable
    {
        private readonly TcpClient client = new TcpClient();
        private NetStream stream;

        public StreamSocketInformation Information { get; } = new StreamSocketInformation();
        public IInputStream InputStream => stream;
        public IOutputStream OutputStream => stream;

        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName) => ConnectAsync(remoteHostName, remoteServiceName, SocketProtectionLevel.PlainSocket);

        /// <summary>
        /// The service name must be a port number here, since int.Parse throws on anything else;
        /// the Windows Runtime also accepts service names.
        /// </summary>
        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel) =>
            ConnectCoreAsync(remoteHostName.CanonicalName, int.Parse(remoteServiceName), protectionLevel).AsAsyncAction();

        private async Task ConnectCoreAsync(string host, int port, SocketProtectionLevel protectionLevel)
        {
            await client.ConnectAsync(host, port);
            Stream network = client.GetStream();
            if (protectionLevel != SocketProtectionLevel.PlainSocket)
            {
                var ssl = new SslStream(network);
                await ssl.AuthenticateAsClientAsync(host);
                network = ssl;
            }
            stream = new NetStream(network);
            Information.ProtectionLevel = protectionLevel;
        }

        public void Dispose() => client.Dispose();
    }
}

namespace Windows.Networking.Connectivity
{
    public sealed class NetworkAdapter
    {
        public uint IanaInterfaceType { get; internal set; }
    }

    public sealed class ConnectionProfile
    {
        public NetworkAdapter NetworkAdapter { get; internal set; }
    }

    public static class NetworkInformation
    {
        // The first interface that is up and not the loopback stands for the internet connection;
        // its type carries the IANA interface type number.
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            var up = global::System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return up == null ? null : new ConnectionProfile { NetworkAdapter = new NetworkAdapter { IanaInterfaceType = (uint)up.NetworkInterfaceType } };
        }
    }
}
