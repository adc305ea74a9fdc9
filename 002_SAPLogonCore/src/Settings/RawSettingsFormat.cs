/*
 * Marks whether raw settings text is XML or JSON; Xml is zero, the default value.
 */
namespace SAP.Logon.Core.Settings
{
    internal enum RawSettingsFormat
    {
        Xml,
        Json
    }
}
