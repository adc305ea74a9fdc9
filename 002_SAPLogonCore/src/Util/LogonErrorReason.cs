/*
 * Why a registration was destroyed: deleted on request, or after too many wrong passcodes. These
 * are the destroy types of RegistrationDestroyedEventArgs and DestroyTypes.
 */
namespace SAP.Logon.Core.Util
{
    internal static class LogonErrorReason
    {
        internal const string Delete = "Delete";
        internal const string TooManyRetries = "TooManyRetries";
    }
}
