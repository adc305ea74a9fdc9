namespace SAP.Logon.Core
{
    /// <summary>
    /// Describes the registration service version on the gateway.
    /// </summary>
    public enum RegistrationServiceVersion
    {
        /// <summary>
        /// Default value. Implicit meaning is to fall back to whatever version we used before,
        /// or if none previously, to use the latest version we support.
        /// </summary>
        Default = 0,

        /// <summary>
        /// Version 1 of the registration service
        /// </summary>
        V1 = 1,

        /// <summary>
        /// Version 2 of the registration service, which includes support for next-generation client usage metrics.
        /// </summary>
        V2 = 2,

        /// <summary>
        /// Version 3 of the registration service.
        /// </summary>
        V3 = 3,

        /// <summary>
        /// Version 4 of the registration service.
        /// </summary>
        V4 = 4,

        /// <summary>
        /// The latest version of the registration service.
        /// </summary>
        Latest = 5
    }
}
