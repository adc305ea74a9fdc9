namespace SAP.Logon.Core.Settings
{
    /// <summary>
    /// Various primitive types supported by the settings. This library internally maps primitive types and converts the value.
    /// </summary>
    public enum PropertyType
    {
        /// <summary>
        /// Primitive type - String.
        /// </summary>
        String,
        /// <summary>
        /// Primitive type - Boolean.
        /// </summary>
        Boolean,
        /// <summary>
        /// Primitive type - Byte.
        /// </summary>
        Byte,
        /// <summary>
        /// Primitive type - SByte.
        /// </summary>
        Int8,
        /// <summary>
        /// Primitive type - Int16.
        /// </summary>
        Int16,
        /// <summary>
        /// Primitive type - Int32.
        /// </summary>
        Int32,
        /// <summary>
        /// Primitive type - Int64.
        /// </summary>
        Int64,
        /// <summary>
        /// Primitive type - Double.
        /// </summary>
        Double,
        /// <summary>
        /// Primitive type - Float.
        /// </summary>
        Single,
        /// <summary>
        /// Primitive type - DateTime.
        /// </summary>
        DateTime,
        /// <summary>
        /// Primitive type - Complex: A placeholder for Complex XML data if needed.
        /// </summary>
        Complex
    }
}
