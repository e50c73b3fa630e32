using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Views.ViewXY;
using System.Windows.Media;

namespace LightPlot
{
    /// <summary>
    /// The two vertical cursors of a chart: LineSeriesCursors[0] is red and [1] is blue. Both start
    /// hidden; the cursor modes of CursorSelect show them.
    /// </summary>
    public static class PlotCursor
    {
        public static void Init(LightningChart Chart)
        {
            foreach (Color c in new[] { Colors.Red, Colors.Blue })
            {
                LineSeriesCursor cursor = new LineSeriesCursor { Visible = false };
                cursor.LineStyle.Color = c;
                Chart.ViewXY.LineSeriesCursors.Add(cursor);
            }
        }
    }
}
