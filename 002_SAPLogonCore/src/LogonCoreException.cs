/*
 * The exception of the logon core: a logon error code, its message, the cause and, for a failed
 * server call, the authentication error that the response gave.
 */
using System;

namespace SAP.Logon.Core
{
    internal sealed class LogonCoreException : Exception, ILogonCoreException
    {
        public LogonCoreException(LogonErrorCode code, string message = null, Exception innerException = null, AuthenticationError authenticationError = null)
            : base(message ?? code.ToString(), innerException)
        {
            this.Code = code;
            this.AuthenticationError = authenticationError;
        }

        public LogonErrorCode Code { get; }

        public AuthenticationError AuthenticationError { get; }

        public LogonCoreExceptionType Type => (LogonCoreExceptionType)this.Code;

        global::Windows.Foundation.HResult ILogonCoreException.InnerException => new global::Windows.Foundation.HResult { Value = this.InnerException?.HResult ?? 0 };
    }

    /// <summary>
    /// The status code with which a server or proxy refused a request.
    /// </summary>
    internal sealed class AuthenticationError
    {
        public AuthenticationError(global::Windows.Web.Http.HttpStatusCode statusCode)
        {
            this.StatusCode = statusCode;
        }

        public global::Windows.Web.Http.HttpStatusCode StatusCode { get; }
    }
}
