using System.Windows.Media;

namespace WPFTools.Tools
{
    public static class ColorTools
    {
        /// <summary>Pen colours that stand apart on a dark or light plot, in order of use.</summary>
        static readonly string[] FavColors =
        {
            "Red", "Lime", "Yellow", "Cyan", "Magenta", "Orange", "DodgerBlue", "White",
            "HotPink", "Gold", "SpringGreen", "Violet", "Tomato", "LightSkyBlue", "GreenYellow", "Silver"
        };

        /// <summary>The favourite colour at Index, repeating after the last.</summary>
        public static Color FavColorDB(int Index)
        {
            return (Color)ColorConverter.ConvertFromString(FavColors[Index % FavColors.Length]);
        }
    }
}
