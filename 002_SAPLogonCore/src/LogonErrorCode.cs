/*
 * Lists logon failure reasons with fixed numbers 0 to 14.
 */
namespace SAP.Logon.Core
{
    [global::Windows.Foundation.Metadata.Version(51249152u)]
    internal enum LogonErrorCode
    {
        /// <summary>
        /// A default LogonErrorCode is CredentialsInvalid, not Unknown, because this member holds
        /// 0.
        /// </summary>
        CredentialsInvalid = 0,
        EndpointURLNotAvailable = 1,
        DataVaultNotAvailable = 2,
        NotFound = 3,
        NoContext = 4,
        Unauthorized = 5,
        InvalidHost = 6,
        InvalidPort = 7,
        ModificationNotAllowed = 8,
        Unknown = 9,
        InvalidDeviceUserId = 10,
        MultiUserMigrationNeeded = 11,
        WrongPassword = 12,
        RegistrationFailed = 13,
        ErrorDuringRegistration = 14,
    }
}
