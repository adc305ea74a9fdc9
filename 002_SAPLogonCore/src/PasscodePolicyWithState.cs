/*
 * A passcode policy read from the server together with whether it changed.
 */
using SAP.SecureStore;

namespace SAP.Logon.Core
{
    public sealed class PasscodePolicyWithState
    {
        internal PasscodePolicyWithState(UpdateStatus status, DataVaultPasswordPolicy passcodePolicy)
        {
            this.Status = status;
            this.PasscodePolicy = passcodePolicy;
        }

        internal UpdateStatus Status { get; }
        public DataVaultPasswordPolicy PasscodePolicy { get; }
    }
}
