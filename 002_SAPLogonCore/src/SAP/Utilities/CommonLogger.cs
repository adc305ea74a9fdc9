/*
 * Wraps a client logger obtained from SupportabilityFacade so that each level-specific call
 * records where it came from. LogFatal, LogError, LogWarning, LogDebug and LogInfo receive the
 * calling member, file and line through caller-information attributes and funnel into one private
 * Log. That private Log appends the location to the message, builds a ClientLogEntry with logger
 * id and correlation id, and passes it to the inner logger. The two public Log overloads skip that
 * step and forward unchanged. CreateLogger sets the inner logger that every other member depends
 * on.
 */
using SAP.Supportability;
using SAP.Supportability.Logging;
using System;
using System.Runtime.CompilerServices;

namespace SAP.Utilities
{
    /// <summary>
    /// <para>
    /// Wrapper for other loggers. Adds the option to log the source of the logging
    /// message, aswell as add an additional logging level. Logging levels
    /// follow the ClientLogLevel enum. 
    /// </para>
    /// <para>
    /// You can log a string message using the general function, by 
    /// adding an optional ClientLogLevel parameter. If this parameter is not
    /// specified, the logging level defaults to Information. All the individual 
    /// functions allow you to pass stack frame information to the log call through 
    /// the use of optional parameters. You can use these parameters to specify 
    /// the stack frame of log statements, instead of the default location of the 
    /// underlying logging function.
    /// </para>
    /// </summary>
    internal class CommonLogger
    {
        /// <summary>
        /// Every member dereferences this without a null check, so an instance made without
        /// CreateLogger throws NullReferenceException on first use.
        /// </summary>
        internal IClientLogger innerLogger;
        /// <summary>
        /// Copied into the LoggerId of every entry the private Log builds.
        /// </summary>
        internal String loggerId;

        /// <summary>
        /// Creates a logger instance
        /// </summary>
        /// <param name="loggerId">the id of the logger</param>
        /// <returns>the logger instance</returns>
        public static CommonLogger CreateLogger(String loggerId)
        {
            // Asks the facade singleton for the client logger registered under loggerId and wraps
            // it in a new CommonLogger. Two calls with the same id give two wrappers around
            // whatever the facade returns.
            return new CommonLogger { innerLogger = SupportabilityFacade.Instance.GetClientLogger(loggerId), loggerId = loggerId };
        }
        /// <summary>
        /// Logs a message through the targeted SupportabilityFacade.ClientLogManager. 
        /// </summary>
        /// <param name="level">ClientLogLevel describing the level of the log statement.</param>
        /// <param name="message">The message to log.</param>
        public void Log(ClientLogLevel level, String message)
        {
            // Passes level and message straight through. No caller location is appended and no
            // entry is built here, so the inner logger alone decides the source details.
            innerLogger.Log(level, message);
        }

        public void Log(IClientLogEntry logEntry)
        {
            // Forwards a prebuilt entry as is; its LoggerId, CorrelationId and SourceName are
            // whatever the caller put there.
            innerLogger.Log(logEntry);
        }
        /// <summary>
        /// Logs a message with ClientLogLevel.Fatal through the targeted 
        /// SupportabilityFacade.ClientLogManager. This function should be
        /// used in cases where only a very limited number of error messages
        /// should be written to the debug log, for example exceptions that 
        /// cause the application to shut down. You can use the optional
        /// parameters to change the stack frame information sent with the 
        /// log statement.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="memberName">DO NOT SPECIFY; Used to handle logging source.</param>
        /// <param name="sourceFilePath">DO NOT SPECIFY; Used to handle logging source.</param>
        /// <param name="sourceLineNumber">DO NOT SPECIFY; Used to handle logging source.</param>
        public void LogFatal(String message, [CallerMemberName] String memberName = "", [CallerFilePath] String sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            // The caller details are passed on explicitly. If they were left off, the private
            // Log's own caller attributes would record LogFatal inside this class instead of the
            // real caller.
            this.Log(message, ClientLogLevel.Fatal, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Logs a message with ClientLogLevel.Error through the targeted 
        /// SupportabilityFacade.ClientLogManager. This function should be 
        /// used in cases where only a certain amount of error messages should
        /// be written to the log. You can use the optional
        /// parameters to change the stack frame information sent with the 
        /// log statement.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="memberName">DO NOT SPECIFY; Used to handle logging source.</param>
        /// <param name="sourceFilePath">DO NOT SPECIFY; Used to handle logging source.</param>
        /// <param name="sourceLineNumber">DO NOT SPECIFY; Used to handle logging source.</param>
        public void LogError(String message, [CallerMemberName] String memberName = "", [CallerFilePath] String sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Error level; the caller's member, file and line reach the private Log unchanged, as
            // in LogFatal.
            this.Log(message, ClientLogLevel.Error, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Logs a message with ClientLogLevel.Warning through the targeted 
        /// SupportabilityFacade.ClientLogManager. This function should be 
        /// used in cases where only a limited number of warning messages should
        /// be written to the debug log, for example in repeated log statements 
        /// inside loops etc. You can use the optional parameters to change the 
        /// stack frame information sent with the log statement.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="memberName">DO NOT SPECIFY; Used to handle logging source.</param>
        /// <param name="sourceFilePath">DO NOT SPECIFY; Used to handle logging source.</param>
        /// <param name="sourceLineNumber">DO NOT SPECIFY; Used to handle logging source.</param>
        public void LogWarning(String message, [CallerMemberName] String memberName = "", [CallerFilePath] String sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            // The method is named Warning, but the level sent is ClientLogLevel.Warn.
            this.Log(message, ClientLogLevel.Warn, memberName, sourceFilePath, sourceLineNumber);
        }


        /// <summary>
        /// Logs a message with ClientLogLevel.Debug through the targeted 
        /// SupportabilityFacade.ClientLogManager. You can use the optional
        /// parameters to change the stack frame information sent with the 
        /// log statement.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="memberName">DO NOT SPECIFY; Used to handle logging source.</param>
        /// <param name="sourceFilePath">DO NOT SPECIFY; Used to handle logging source.</param>
        /// <param name="sourceLineNumber">DO NOT SPECIFY; Used to handle logging source.</param>
        public void LogDebug(String message, [CallerMemberName] String memberName = "", [CallerFilePath] String sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Debug level, same routing through the private Log.
            this.Log(message, ClientLogLevel.Debug, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Logs a message with ClientLogLevel.Info through the targeted 
        /// SupportabilityFacade.ClientLogManager. You can use the optional
        /// parameters to change the stack frame information sent with the 
        /// log statement.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="memberName">DO NOT SPECIFY; Used to handle logging source.</param>
        /// <param name="sourceFilePath">DO NOT SPECIFY; Used to handle logging source.</param>
        /// <param name="sourceLineNumber">DO NOT SPECIFY; Used to handle logging source.</param>
        public void LogInfo(String message, [CallerMemberName] String memberName = "", [CallerFilePath] String sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Info level, same routing through the private Log.
            this.Log(message, ClientLogLevel.Info, memberName, sourceFilePath, sourceLineNumber);
        }

        private void Log(String message, ClientLogLevel logLevel, [CallerMemberName] String memberName = "", [CallerFilePath] String sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            //the below if else statment is used because if the logLineNumber is not present, the logging function will default it to the line number in the CommonLogger class 
            message = message + " | " + "Function: " + memberName + " " + "Line: " + (sourceLineNumber == 0 ? "n/a" : sourceLineNumber.ToString()) + "File: " + sourceFilePath;

            // SourceName repeats the same location text without the message, prefixed by one
            // space. The correlation id comes from casting the facade's ClientLogManager through
            // object to the concrete ClientLogManager class. If the manager is some other
            // implementation, that cast throws InvalidCastException before anything is logged.
            ClientLogEntry logEntry = new ClientLogEntry(logLevel, message)
            {
                LoggerId = this.loggerId,
                // Logon Core has no allocated CorrelationId Group
                CorrelationId = ((ClientLogManager)SupportabilityFacade.Instance.ClientLogManager).SmpCorrelationId,
                SourceName = " " + "Function: " + memberName + " " + "Line: " + (sourceLineNumber == 0 ? "n/a" : sourceLineNumber.ToString()) + "File: " + sourceFilePath
            };
            // Unlike the public Log overloads, this path always sends a full entry, so location
            // and correlation id travel with every level-specific call.
            innerLogger.Log(logEntry);
        }

        /// <summary>
        /// Verifies if the destination is enabled for logging. 
        /// </summary>
        /// <param name="logDestination">The destination of the logger.</param> 
        /// <returns>Flag that informs whether the current destination's destinations are enabled for logging.</returns>
        /// <see cref="SAP.Supportability.Logging.ClientLogDestinations"/> 
        public bool IsDestinationEnabled(ClientLogDestinations logDestination)
        {
            // Pure delegation; no state in this wrapper affects the answer.
            return innerLogger.IsDestinationEnabled(logDestination);
        }

        /// <summary>
        /// Obtains the Logging Level.
        /// </summary>
        /// <value>Returns the current configuration for the logger log level.</value>
        /// <see cref="SAP.Supportability.Logging.ClientLogLevel"/>
        public ClientLogLevel LogLevel
        {
            // Read from the inner logger on every access, so later changes there show up here.
            // This wrapper never filters messages by level itself.
            get { return innerLogger.LogLevel; }
        }
    }
}
