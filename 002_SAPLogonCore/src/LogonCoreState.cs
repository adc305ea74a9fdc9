/*
 * What a LogonCore2 knows of its registration: whether a secure store and a registration exist,
 * whether the registration went to a gateway directly, and whether an operation is running.
 */
namespace SAP.Logon.Core
{
    public sealed class LogonCoreState
    {
        public enum State
        {
            NOT_REGISTERED,
            REGISTERED,
        }

        internal LogonCoreState(string applicationId, LogonCore2 logonCore)
        {
            this.ApplicationId = applicationId;
        }

        public string ApplicationId { get; }
        public bool HasSecureStore { get; internal set; }
        public bool IsRegistered { get; internal set; }
        public bool IsGatewayConnectionUsed { get; internal set; }
        public bool IsExecutionInProgress { get; internal set; }
        public State Status { get; internal set; }
    }
}
