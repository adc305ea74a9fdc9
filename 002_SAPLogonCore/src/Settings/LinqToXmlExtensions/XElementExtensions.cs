/*
 * Reads attributes from settings-metadata XML elements at two levels of strictness.
 * MandatoryAttribute treats a missing attribute and a blank one alike by returning null.
 * GetAttributeValue builds on it and turns that null into an ApplicationSettingsException of kind
 * InvalidMetadataDocument. OptionalBoolAttributeValue returns null for missing or blank attributes
 * and otherwise parses a boolean.
 */
using System;
using System.Xml.Linq;

namespace SAP.Logon.Core.Settings.LinqToXmlExtensions
{
    /// <summary>
    /// XML LINQ extensions.
    /// </summary>
    internal static class XElementExtensions
    {
        #region Mandatory Attributes

        /// <summary>
        /// Gets mandatory attribute.
        /// </summary>
        /// <param name="element">The element object.</param>
        /// <param name="name">The XML name.</param>
        /// <returns>The XML attribute.</returns>
        public static XAttribute MandatoryAttribute(this XElement element, XName name)
        {
            XAttribute attribute = element.Attribute(name);

            if (null == attribute)
            {
                return null;
            }

            // Whitespace-only values count as absent; for example, Name="  " returns null.
            if (!string.IsNullOrWhiteSpace(attribute.Value))
            {
                return attribute;
            }

            return null;
        }

        /// <summary>
        /// Gets attribute value.
        /// </summary>
        /// <param name="element">The element object.</param>
        /// <param name="attributeName">The attribute name.</param>
        /// <returns>The attribute value.</returns>
        public static string GetAttributeValue(this XElement element, string attributeName)
        {
            // The string converts implicitly to an XName with no namespace.
            var attribute = element.MandatoryAttribute(attributeName);
            if (null == attribute)
            {
                // The message names both the element and the attribute. For example: Invalid
                // 'Property' element; the 'Name' attribute is invalid. element.Name prints with
                // its namespace in braces when it has one.
                throw new ApplicationSettingsException(SettingsErrorKind.InvalidMetadataDocument, "Invalid '" + element.Name + "' element; the '" + attributeName + "' attribute is invalid.");
            }

            return attribute.Value;
        }

        #endregion

        #region Optional Attributes

        /// <summary>
        /// Gets Nullable boolean attribute value.
        /// </summary>
        /// <param name="element">The element object.</param>
        /// <param name="name">The attribute name</param>
        /// <returns>THe attribute value.</returns>
        public static bool? OptionalBoolAttributeValue(this XElement element, XName name)
        {
            XAttribute attribute = element.Attribute(name);
            if (null == attribute)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(attribute.Value))
            {
                return null;
            }

            // Any text other than true or false in some casing, such as yes or 1, makes bool.Parse
            // throw FormatException instead of returning null.
            return bool.Parse(attribute.Value.ToLower());
        }
        #endregion
    }
}
