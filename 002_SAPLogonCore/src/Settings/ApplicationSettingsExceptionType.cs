namespace SAP.Logon.Core.Settings
{
    /// <summary>
    /// The ApplicationSettingsExceptionType describes the type of exceptions known in application settings.
    /// </summary>
    public enum ApplicationSettingsExceptionType
    {
        /// <summary>
        /// Xml parser error.
        /// </summary>
        XmlParserError,
        /// <summary>
        /// Json parser error.
        /// </summary>
        JsonParserError,
        /// <summary>
        /// Entity payload is invalid.
        /// </summary>
        InvalidEntityPayload,
        /// <summary>
        /// Entitiy set payload is invalid.
        /// </summary>
        InvalidEntitySetPayload,
        /// <summary>
        /// Property does not exist in the metadata.
        /// </summary>
        PropertyNotExistInMetadata,
        /// <summary>
        /// Metadata document is invalid.
        /// </summary>
        InvalidMetadataDocument,
        /// <summary>
        /// Property value does not match the type described in the metadata or not matching the type mentioned in the Xml.
        /// </summary>
        InvalidProperty,
        /// <summary>
        /// Xml is invalid as it does not match the metadata.
        /// </summary>
        InvalidXml,
        /// <summary>
        /// Applicaiton setting migration has failed.
        /// </summary>
        MigrationFailed,
        /// <summary>
        /// Property is read-only.
        /// </summary>
        ReadOnlyProperty,
        /// <summary>
        /// Resource is not modified.
        /// </summary>
        NotModified,
        /// <summary>
        /// Failed to parse the settings locally.
        /// </summary>
        ParseApplicationSettings,
        /// <summary>
        /// Represents defult exception type if no other type matches.
        /// </summary>
        Unknown
    }
}
