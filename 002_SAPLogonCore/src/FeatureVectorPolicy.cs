#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace SAP.Logon.Core
{
}
#pragma warning restore 108
#pragma warning restore 114
