using System;
using System.Globalization;
using System.Windows.Data;

namespace LightPlot
{
    /// <summary>
    /// Number formats for axis labels and values, also usable as a binding converter for values.
    /// </summary>
    public class NumFormatConverter : IValueConverter
    {
        /// <summary>
        /// Format for labels that split span into ten steps, with one decimal more than a step
        /// needs: a span of 50 gives "N0", 5 gives "N1" and 0.5 gives "N2".
        /// </summary>
        public static string Format(double span)
        {
            if (!(span > 0) || double.IsInfinity(span)) return "N0";
            return "N" + Math.Min(6, Math.Max(0, 1 - (int)Math.Floor(Math.Log10(span))));
        }

        /// <summary>A value with four significant digits: 12345.6 gives "12,346", 1.23456 gives "1.235".</summary>
        public static string NumFormat(double value)
        {
            if (value == 0 || double.IsNaN(value) || double.IsInfinity(value)) return value.ToString();
            return value.ToString("N" + Math.Min(6, Math.Max(0, 3 - (int)Math.Floor(Math.Log10(Math.Abs(value))))));
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is double d ? NumFormat(d) : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
