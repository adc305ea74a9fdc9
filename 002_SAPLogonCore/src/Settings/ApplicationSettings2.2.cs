namespace SAP.Logon.Core.Settings
{
    partial class ApplicationSettings2
    {
    }
}
