namespace CloudSql
{
    /// <summary>
    /// Parameter types. CloudSqlParameter.Type maps the integer types and DateTime by value, and
    /// the rest by name, so Binary and VarBinary give byte[] and VarChar gives string. Bit and
    /// SmallInt share the values of Byte and Int16, and so their types.
    /// </summary>
    public enum CloudSqlDbType
    {
        UByte,
        Byte,
        UInt16,
        Int16,
        UInt32,
        Int32,
        UInt64,
        Int64,
        DateTime,
        Binary,
        VarBinary,
        VarChar,
        Bit = Byte,
        SmallInt = Int16,
    }
}
