/*
 * Adds an IsNumber extension on object that reports whether a boxed value is one of the eleven
 * built-in numeric types.
 */
namespace SAP.Logon.Core.Settings
{
    /// <summary>
    /// Property value extension methods.
    /// </summary>
    internal static class ExtensionsToObject
    {
        /// <summary>
        /// Indicates whether this objects is have number value.
        /// </summary>
        /// <param name="value">Valid objects</param>
        /// <returns>True if is number; otherwise, false.</returns>
        public static bool IsNumber(this object value)
        {
            // Matches exact runtime types only. Null, char, bool and numeric text such as "5" give
            // false. A nullable int holding 5 boxes as int and gives true.
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }
    }
}
