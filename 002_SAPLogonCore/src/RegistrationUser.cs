/*
 * Sealed type implementing IRegistrationUserInfoClass that declares no members of its own.
 */
using Windows.Foundation.Metadata;
namespace SAP.Logon.Core
{
    [Threading(ThreadingModel.Both)]
    [Version(0x030E0000)]
    [Activatable(0x030E0000)]
    [MarshalingBehavior(MarshalingType.Agile)]
    public sealed class RegistrationUser : IRegistrationUserInfoClass
    {
        public string DisplayName { get; set; }
    }
}
