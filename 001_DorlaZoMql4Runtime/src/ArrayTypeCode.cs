namespace DorlaZo.Mql4Runtime
{
    /// <summary>Element-type codes for serialized arrays: maps an MQL scalar type name to a
    /// byte code and back.</summary>
    public static class ArrayTypeCode
    {
        /// <summary>
        /// These codes are written with saved arrays, so changing a value breaks reading earlier
        /// data.
        /// </summary>
        private const byte Int = 1, Double = 2, String = 3, Bool = 4;

        /// <summary>
        /// Aliases collapse: datetime and color save as int, float as double, so their names come
        /// back as int or double.
        /// </summary>
        public static byte Of(string? type) => type switch
        {
            "int" or "datetime" or "color" => Int,
            "double" or "float" => Double,
            "string" => String,
            "bool" => Bool,
            _ => Double,
        };

        /// <summary>
        /// Unknown codes read back as double instead of failing.
        /// </summary>
        public static string Name(byte code) => code switch
        {
            Int => "int", Double => "double", String => "string", Bool => "bool", _ => "double",
        };
    }
}
