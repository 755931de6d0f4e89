/*
 * Converts data system types to and from their lowercase string codes, returning null for any
 * unrecognised input in either direction.
 */
namespace DradeNia
{
    public static class DataSystemExtension
    {
        /// <summary>
        /// Matching is exact and case-sensitive, so "Cube" yields null.
        /// </summary>
        public static DataSystemType? FromString(string dataSystemString)
           => dataSystemString switch
           {
               "cube" => DataSystemType.HeineCube,
               "microderm" => DataSystemType.Microderm,
               _ => null
           };

        public static string ToCode(this DataSystemType dataSystemType) => dataSystemType switch
        {
            DataSystemType.HeineCube => "cube",
            DataSystemType.Microderm => "microderm",
            _ => null
        };
    }
}
