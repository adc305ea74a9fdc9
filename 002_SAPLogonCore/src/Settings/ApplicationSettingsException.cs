/*
 * Defines the exception raised while application settings are processed. It carries a
 * SettingsErrorKind next to the usual message and inner exception. The two shorter constructors
 * chain into the three-argument one, so Type is set in a single place. When no message is given,
 * the kind's enum name, such as InvalidMetadataDocument, becomes the message text.
 */
using System;

namespace SAP.Logon.Core.Settings
{
    /// <summary>
    /// Represents an exception thrown during Application Settings processing.
    /// </summary>
    internal class ApplicationSettingsException : Exception, IApplicationSettingsException
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the ApplicationSettingsException class.
        /// </summary>
        /// <param name="type">Type of error raised as exception, constraint, or assert.</param>
        public ApplicationSettingsException(SettingsErrorKind type)
            : this(type, type.ToString(), null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ApplicationSettingsException class.
        /// </summary>
        /// <param name="type">Type of Application Settings Exception error raised as exception, constraint, or assert.</param>
        /// <param name="message">Error message details.</param>
        public ApplicationSettingsException(SettingsErrorKind type, string message)
            : this(type, message, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ApplicationSettingsException class.
        /// </summary>
        /// <param name="type">Type of Application Settings Exception error raised as exception, constraint, or assert.</param>
        /// <param name="message">Error message details.</param>
        /// <param name="innerException">Nested error types (e.g. outofmemory errors).</param>
        public ApplicationSettingsException(SettingsErrorKind type, string message, Exception innerException)
            : base(message, innerException)
        {
            // Every constructor reaches this assignment through this(...) chaining. The setter is
            // internal, so code in this assembly can still change the kind after construction.
            Type = type;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets error type.
        /// </summary>
        public SettingsErrorKind Type { get; internal set; }

        ApplicationSettingsExceptionType IApplicationSettingsException.Type => (ApplicationSettingsExceptionType)this.Type;

        /// <summary>
        /// Inner exception thrown. Any CLR type is acceptable.
        /// </summary>
        Exception IApplicationSettingsException.InnerException
        {
            // Explicit interface member: callers holding IApplicationSettingsException get the
            // exception passed to the base constructor. That is null for the one- and two-argument
            // constructors.
            get { return base.InnerException; }
        }

        #endregion
    }
}
