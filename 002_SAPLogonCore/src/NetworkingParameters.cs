/*
 * Holds networking options for building an HttpClientHandler; it declares no members, and its
 * internal constructor keeps outside callers from creating instances.
 */
namespace SAP.Logon.Core
{
    /// <summary>
    /// Caller at their discretion can implement and pass in an instance of the class to be used by
    /// framework to create a <c>HttpClientHandler</c> instance automatically. This class is helpful
    /// when established connections with SMP need to be configured to support client certificate
    /// or certificate pinning in enterprises that employs client certificate and/or pinning based
    /// access restriction policy.
    /// </summary>
    public sealed class NetworkingParameters
    {
        /// <summary>
        /// Only code in this assembly can construct it.
        /// </summary>
        internal NetworkingParameters()
        {
        }
    }
}
