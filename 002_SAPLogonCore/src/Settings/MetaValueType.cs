/*
 * Internal mirror of PropertyType: the same eleven members in the same order, hence the same
 * numeric values.
 */
namespace SAP.Logon.Core.Settings
{
    internal enum MetaValueType
    {
        String,
        Boolean,
        Byte,
        Int8,
        Int16,
        Int32,
        Int64,
        Double,
        Single,
        DateTime,
        Complex
    }
}
