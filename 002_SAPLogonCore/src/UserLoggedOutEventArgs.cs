/*
 * Event data of LogonCore2.UserLoggedOut.
 */
using System;

namespace SAP.Logon.Core
{
    public sealed class UserLoggedOutEventArgs : EventArgs
    {
    }
}
