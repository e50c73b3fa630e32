using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace WPFTools.Controls
{
    /// <summary>
    /// A font (family, weight, style, size) handed from control to control and stored as the
    /// string ToString gives.
    /// </summary>
    public class FontObject
    {
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; }
        public FontStyle FontStyle { get; set; }
        public double FontSize { get; set; }

        public FontObject(FontFamily FontFamily, FontWeight FontWeight, FontStyle FontStyle, double FontSize)
        {
            this.FontFamily = FontFamily;
            this.FontWeight = FontWeight;
            this.FontStyle = FontStyle;
            this.FontSize = FontSize;
        }

        /// <summary>The font of a TextBlock, Control or other element.</summary>
        public FontObject(DependencyObject Element)
            : this((FontFamily)Element.GetValue(TextElement.FontFamilyProperty), (FontWeight)Element.GetValue(TextElement.FontWeightProperty),
                  (FontStyle)Element.GetValue(TextElement.FontStyleProperty), (double)Element.GetValue(TextElement.FontSizeProperty))
        {
        }

        /// <summary>From the string ToString gives, e.g. "Segoe UI|Bold|Normal|12".</summary>
        public FontObject(string Font)
        {
            string[] s = Font.Split('|');
            FontFamily = new FontFamily(s[0]);
            FontWeight = (FontWeight)new FontWeightConverter().ConvertFromInvariantString(s[1]);
            FontStyle = (FontStyle)new FontStyleConverter().ConvertFromInvariantString(s[2]);
            FontSize = double.Parse(s[3], CultureInfo.InvariantCulture);
        }

        /// <summary>Gives the font to a TextBlock, Control or other element.</summary>
        public void SetFont(DependencyObject Element)
        {
            Element.SetValue(TextElement.FontFamilyProperty, FontFamily);
            Element.SetValue(TextElement.FontWeightProperty, FontWeight);
            Element.SetValue(TextElement.FontStyleProperty, FontStyle);
            Element.SetValue(TextElement.FontSizeProperty, FontSize);
        }

        public override string ToString()
        {
            return string.Join("|", FontFamily.Source, FontWeight, FontStyle, FontSize.ToString(CultureInfo.InvariantCulture));
        }
    }
}
