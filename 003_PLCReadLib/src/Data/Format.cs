namespace PLCReadLib.Data
{
    public enum enumFormat
    {
        Null = 0,
        Int = 1,
        Dint = 2,
        Real = 3,
        Bool = 4,
        Timer = 5,
        BoolArray = 6
    }

    public class Format
    {
        /// <summary>
        /// Codes not listed fall back to Real, never to Null, so Subscribe never rejects a result
        /// from this method.
        /// </summary>
        public static enumFormat GetFormat(ushort Format)
        {
            if (Format == 0xC1) return enumFormat.Bool;
            if (Format == 0xC3) return enumFormat.Int;
            if (Format == 0xC4) return enumFormat.Dint;
            if (Format == 0xCA) return enumFormat.Real;
            if (Format == 0x75) return enumFormat.Timer;
            if (Format == 0x20D3) return enumFormat.BoolArray;

            return enumFormat.Real;
        }

    }
}
