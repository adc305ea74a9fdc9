/*
 * Internal error kinds in the same order as ApplicationSettingsExceptionType, so each has the same
 * name and numeric value as its public counterpart.
 */
namespace SAP.Logon.Core.Settings
{
    internal enum SettingsErrorKind
    {
        XmlParserError,
        JsonParserError,
        InvalidEntityPayload,
        InvalidEntitySetPayload,
        PropertyNotExistInMetadata,
        InvalidMetadataDocument,
        InvalidProperty,
        InvalidXml,
        MigrationFailed,
        ReadOnlyProperty,
        NotModified,
        ParseApplicationSettings,
        Unknown
    }
}
