namespace SAP.Logon.Core
{
    /// <summary>
    /// Describes the exception types that may be raised as a <see cref="LogonCoreException"/>.
    /// </summary>
    public enum LogonCoreExceptionType
    {
        /// <summary>
        /// The credentials used for the attempted operation are invalid.
        /// </summary>
        CredentialsInvalid,
        /// <summary>
        /// The endpoint URL is not available. This most likely indicates that the host is not reachable.
        /// </summary>
        EndpointURLNotAvailable,
        /// <summary>
        /// The data vault is not available or not accessible.
        /// </summary>
        DataVaultNotAvailable,
        /// <summary>
        /// The specified resource could not be found.
        /// </summary>
        NotFound,
        /// <summary>
        /// A request was made without context.
        /// </summary>
        NoContext,
        /// <summary>
        /// The operation failed as the requestor does not have authorization to successfully proceed.
        /// </summary>
        Unauthorized,
        /// <summary>
        /// The specified host is not valid.
        /// </summary>
        InvalidHost,
        /// <summary>
        /// The specified port number is not valid.
        /// </summary>
        InvalidPort,
        /// <summary>
        /// The operation failed due to SAP Logon Core configuration. Enabling network tracing is recommended in this case.
        /// This error is likely the product of an oData request to activation redirect endpoint that is not supported 
        /// by the back-end system.
        /// </summary>
        ModificationNotAllowed,
        /// <summary>
        /// The operation failed with no known cause.
        /// </summary>
        Unknown,
        /// <summary>
        /// The specified device+user ID is not valid.
        /// </summary>
        InvalidDeviceUserId,
        /// <summary>
        /// A migration needs to be performed on SAP Logon Core before it can be used.
        /// </summary>
        MultiUserMigrationNeeded,
        WrongPassword,
        RegistrationFailed,
        ErrorDuringRegistration,
    }
}
