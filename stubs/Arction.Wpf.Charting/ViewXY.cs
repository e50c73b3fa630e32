// Stand-in for LightningChart's XY view (Arction.Wpf.Charting): the lists of axes, series,
// cursors and legend boxes a chart holds, with its background, margins and zoom options.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;

namespace Arction.Wpf.Charting.Views
{
	public class AxisLayout
	{
		public bool AutoAdjustMargins { get; set; } = true;
	}

	public class ZoomPanOptions
	{
		public RightToLeftZoomActionXY RightToLeftZoomAction { get; set; }
		public bool MultiTouchPanEnabled { get; set; } = true;
		public bool MultiTouchZoomEnabled { get; set; } = true;
	}
}

namespace Arction.Wpf.Charting.Views.ViewXY
{
	public class LegendBoxXY { }

	public class LineSeriesCursor
	{
		public double ValueAtXAxis { get; set; }
		public bool Visible { get; set; } = true;
		public LineStyle LineStyle { get; } = new LineStyle();
	}

	public class ViewXY
	{
		public ViewXY(LightningChart owner)
		{
			OwnerChart = owner;
			XAxes.Add(new AxisX(this));
			YAxes.Add(new AxisY(this));
			LegendBoxes.Add(new LegendBoxXY());
		}

		public LightningChart OwnerChart { get; }
		public List<AxisX> XAxes { get; } = new List<AxisX>();
		public List<AxisY> YAxes { get; } = new List<AxisY>();
		public List<PointLineSeries> PointLineSeries { get; } = new List<PointLineSeries>();
		public List<FreeformPointLineSeries> FreeformPointLineSeries { get; } = new List<FreeformPointLineSeries>();
		public List<LineSeriesCursor> LineSeriesCursors { get; } = new List<LineSeriesCursor>();
		public List<LegendBoxXY> LegendBoxes { get; } = new List<LegendBoxXY>();
		public Fill GraphBackground { get; } = new Fill();
		public Thickness Margins { get; set; }
		public AxisLayout AxisLayout { get; } = new AxisLayout();
		public ZoomPanOptions ZoomPanOptions { get; } = new ZoomPanOptions();

		/// <summary>The stand-in never zooms on its own, so it keeps no zoom stack to clear.</summary>
		public void ClearZoomStack() { }

		internal IEnumerable<PointLineSeriesBase> AllSeries()
		{
			return PointLineSeries.Cast<PointLineSeriesBase>().Concat(FreeformPointLineSeries);
		}
	}
}
