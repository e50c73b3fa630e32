using System;

namespace WPFTools.Tools
{
    public static class NumberTools
    {
        /// <summary>How tightly AutoScale fits: Low loosest, High tightest.</summary>
        public enum ZoomEnum { Low, Medium, High }

        /// <summary>
        /// Widens min and max outward to whole steps. The step is a power of ten from the range
        /// max - min: Low the power at or above the range, Medium the one at or below it, and High a
        /// tenth of that. Data 3.2 to 47 gives 0 to 100 (Low), 0 to 50 (Medium) and 3 to 47 (High).
        /// A flat range takes its size from the value (1 for zero) and is always one step wide.
        /// </summary>
        public static void AutoScale(ref double min, ref double max, ZoomEnum zoom)
        {
            double range = max - min;
            if (range <= 0)
                range = max != 0 ? Math.Abs(max) : 1;
            double log = Math.Log10(range);
            // The step is 10^e; min and max become whole numbers of steps, lo and hi.
            int e = (int)(zoom == ZoomEnum.Low ? Math.Ceiling(log) : Math.Floor(log)) - (zoom == ZoomEnum.High ? 1 : 0);
            double p = Math.Pow(10, Math.Abs(e));
            double lo = Math.Floor(Math.Round(e < 0 ? min * p : min / p, 9));
            double hi = Math.Max(Math.Ceiling(Math.Round(e < 0 ? max * p : max / p, 9)), lo + 1);
            min = e < 0 ? lo / p : lo * p;
            max = e < 0 ? hi / p : hi * p;
        }

        /// <summary>The index in the last brackets of a tag: "Flags[70]" gives 70.</summary>
        public static int GetArrIndex(string Tag)
        {
            int start = Tag.LastIndexOf('[') + 1;
            return int.Parse(Tag.Substring(start, Tag.IndexOf(']', start) - start));
        }

        /// <summary>Bit Bit of Value as 0 or 1.</summary>
        public static int GetBitValue(int Value, int Bit)
        {
            return (Value >> Bit) & 1;
        }
    }
}
