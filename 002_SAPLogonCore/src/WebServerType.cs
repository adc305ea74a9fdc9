namespace SAP.Logon.Core
{
    /// <summary>
    /// Describes the type of web server that returns credentials to a MAF application.
    /// </summary>
    public enum WebServerType
    {
        /// <summary>
        /// No web server detected/parameter set.
        /// </summary>
        None = 0x0,
        /// <summary>
        /// IIS Web Server, used with both gateway and not-gateway scenarios.
        /// </summary>
        Iis = 0x01,
        /// <summary>
        /// Apache Web Server, only used with non-gateway scenarios.
        /// </summary>
        Apache = 0x02
    }
}
