// Stand-in for the maker's supportability library (SAP.Supportability and .Logging): a facade with
// one log manager and named loggers that write each entry at or above the set level to the console
// (standard error) and, when the destination includes it, to an in-memory trace.
using System;
using System.Collections.Generic;
using SAP.Supportability.Logging;

namespace SAP.Supportability
{
    public sealed class SupportabilityFacade
    {
        public static SupportabilityFacade Instance { get; } = new SupportabilityFacade();

        public IClientLogManager ClientLogManager { get; } = new ClientLogManager();

        public IClientLogger GetClientLogger(string loggerId) => new ClientLogger(loggerId, (ClientLogManager)ClientLogManager);
    }
}

namespace SAP.Supportability.Logging
{
    // The levels, from the most to the least verbose; the names the callers use share values.
    public enum ClientLogLevel
    {
        ALL = 0, DEBUG = 1, Debug = 1, INFO = 2, Info = 2, Information = 2, Warn = 3, Warning = 3, WARNING = 3, Error = 4, Fatal = 5, NONE = 6,
    }

    [Flags]
    public enum ClientLogDestinations
    {
        NONE = 0, CONSOLE = 1, IN_MEMORY_TRACE = 2, ALL = 3, Default = CONSOLE,
    }

    public interface IClientLogEntry
    {
        ClientLogLevel Level { get; }
        string Message { get; }
        string LoggerId { get; set; }
        string CorrelationId { get; set; }
        string SourceName { get; set; }
    }

    public sealed class ClientLogEntry : IClientLogEntry
    {
        public ClientLogEntry(ClientLogLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        public ClientLogLevel Level { get; }
        public string Message { get; }
        public string LoggerId { get; set; }
        public string CorrelationId { get; set; }
        public string SourceName { get; set; }
        public DateTimeOffset Timestamp { get; } = DateTimeOffset.Now;

        public override string ToString() => Timestamp.ToString("o") + " " + Level + " [" + LoggerId + "] " + Message;
    }

    public interface IClientLogManager
    {
        void SetLogLevel(ClientLogLevel level);
        void SetLogDestination(ClientLogDestinations destination);
    }

    public sealed class ClientLogManager : IClientLogManager
    {
        public ClientLogLevel LogLevel { get; private set; } = ClientLogLevel.Warn;
        public ClientLogDestinations Destinations { get; private set; } = ClientLogDestinations.Default;
        public string SmpCorrelationId { get; set; } = Guid.NewGuid().ToString();
        public List<IClientLogEntry> Trace { get; } = new List<IClientLogEntry>();

        public void SetLogLevel(ClientLogLevel level) => LogLevel = level;

        public void SetLogDestination(ClientLogDestinations destination) => Destinations = destination;

        internal void Write(IClientLogEntry entry)
        {
            if (entry.Level < LogLevel)
            {
                return;
            }
            if ((Destinations & ClientLogDestinations.CONSOLE) != 0)
            {
                Console.Error.WriteLine(entry);
            }
            if ((Destinations & ClientLogDestinations.IN_MEMORY_TRACE) != 0)
            {
                lock (Trace) { Trace.Add(entry); }
            }
        }
    }

    public interface IClientLogger
    {
        ClientLogLevel LogLevel { get; }
        void Log(ClientLogLevel level, string message);
        void Log(IClientLogEntry logEntry);
        void LogInfo(string message);
        void LogWarning(string message);
        void LogError(string message);
        bool IsDestinationEnabled(ClientLogDestinations logDestination);
    }

    internal sealed class ClientLogger : IClientLogger
    {
        private readonly string loggerId;
        private readonly ClientLogManager manager;

        internal ClientLogger(string loggerId, ClientLogManager manager)
        {
            this.loggerId = loggerId;
            this.manager = manager;
        }

        public ClientLogLevel LogLevel => manager.LogLevel;

        public void Log(ClientLogLevel level, string message) => Log(new ClientLogEntry(level, message));

        public void Log(IClientLogEntry logEntry)
        {
            logEntry.LoggerId = logEntry.LoggerId ?? loggerId;
            manager.Write(logEntry);
        }

        public void LogInfo(string message) => Log(ClientLogLevel.Info, message);

        public void LogWarning(string message) => Log(ClientLogLevel.Warning, message);

        public void LogError(string message) => Log(ClientLogLevel.Error, message);

        public bool IsDestinationEnabled(ClientLogDestinations logDestination) => (manager.Destinations & logDestination) != 0;
    }
}
