/*
 * Lists the field type codes that CloudSqlCommand reads from each response field's type attribute
 * using Enum.Parse, which accepts either a member name or its number.
 */
namespace CloudSql
{
    /// <summary>
    /// These are obfuscated versions of the MYSQLI Type
    /// http://php.net/manual/en/mysqli-result.fetch-field-direct.php
    /// </summary>
    internal enum MysqliTypeEnum
    {
        /// <summary>
        /// Codes run from 0 to 26 with no gaps; a numeric string outside that range still parses,
        /// but to an unnamed value.
        /// </summary>
        Decimal = 0,
        NewDecimal = 1,
        Bit = 2,
        Byte = 3,
        Int16 = 4,
        Int32 = 5,
        Float = 6,
        Double = 7,
        Null = 8,
        TimeStamp = 9,
        Int64 = 10,
        Int24 = 11,
        Date = 12,
        Time = 13,
        DateTime = 14,
        Year = 15,
        NewDate = 16,
        Interval = 17,
        Enum = 18,
        Set = 19,
        TinyBlob = 20,
        MediumBlob = 21,
        LongBlob = 22,
        Blob = 23,
        VarChar = 24,
        StringOrBinary = 25,
        Geometry = 26,
    }
}
