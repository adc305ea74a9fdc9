using System;

namespace SAP.Logon.Core.Settings
{
    /// <summary>
    /// The ApplicationSettingsException defines an interface for the exceptions raised by application settings client library.
    /// </summary>
    public interface IApplicationSettingsException
    {
        /// <summary>
        /// Defines application settings exception type <see cref="Core.Settings.ApplicationSettingsExceptionType"/>.
        /// </summary>
        ApplicationSettingsExceptionType Type { get; }

        /// <summary>
        /// Gets the exception message.
        /// </summary>
        string Message { get; }

        /// <summary>
        /// Gets the inner exception.
        /// </summary>
        Exception InnerException { get; }
    }
}
