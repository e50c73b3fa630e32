namespace PLCReadLib.Data
{
    using libplctag;
    using System;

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

    public static class Format
    {
        /// <summary>
        /// Maps a libplctag type code to enumFormat. Any other code returns Null, and BoolArray is
        /// never returned here.
        /// </summary>
        public static enumFormat GetFormat(UInt16 type)
        {
            switch(type)
            {
                case (ushort)DataType.Int16:
                    return enumFormat.Int;
                case (ushort)DataType.Int32:
                    return enumFormat.Dint;
                case (ushort)DataType.Float32:
                    return enumFormat.Real;
                case (ushort)DataType.Bool:
                    return enumFormat.Bool;
                // Timer is matched by the Int32 code combined with the UDT flag, not by a separate
                // type code.
                case ((ushort)(DataType.Int32 | DataType.UDT)):
                    return enumFormat.Timer;
                default:
                    return enumFormat.Null;
            }
        }
    }
}
