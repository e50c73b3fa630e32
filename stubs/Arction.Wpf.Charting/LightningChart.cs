// Stand-in for LightningChart (Arction.Wpf.Charting), the chart renderer LightPlot draws on.
// It holds what the code puts in (views, axes, series, cursors, titles, colours) and does the
// arithmetic the code relies on; it draws nothing. It is a WPF Control so that it sits in a
// Grid and takes mouse events.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Titles;

namespace Arction.Wpf.Charting
{
	public enum GradientFill { Solid }
	public enum GradientFillPoint { Solid }
	public enum RightToLeftZoomActionXY { RevertAxisRanges }
	public enum Highlight { Off }
	public enum PointColoringTarget { Points }
	public enum Shape { Ellipse }

	public struct SeriesPoint
	{
		public double X;
		public double Y;
		public Color PointColor;
		public SeriesPoint(double x, double y) { X = x; Y = y; PointColor = default(Color); }
	}

	public class WpfFont
	{
		public string Family; public double Size; public bool Bold; public bool Italic;
		public WpfFont(string family, double size, bool bold, bool italic) { Family = family; Size = size; Bold = bold; Italic = italic; }
	}

	public class Fill
	{
		public GradientFill GradientFill { get; set; }
		public Color Color { get; set; }
	}

	public class LineStyle
	{
		public Color Color { get; set; } = Colors.Yellow;
		public double Width { get; set; } = 1;
	}

	public class PointShapeStyle
	{
		public GradientFillPoint GradientFill { get; set; }
		public double Width { get; set; } = 5;
		public double Height { get; set; } = 5;
		public Shape Shape { get; set; }
	}

	public class LightningChart : Control
	{
		/// <summary>Only takes the key: the stand-in has no licence of its own.</summary>
		public static void SetDeploymentKey(string key) { }

		public Views.ViewXY.ViewXY ViewXY { get; }
		public ChartTitle Title { get; } = new ChartTitle();
		public Fill ChartBackground { get; } = new Fill();
		int updates;

		public LightningChart()
		{
			ViewXY = new Views.ViewXY.ViewXY(this);
			// A series takes the click even when a preview handler has marked the press handled.
			AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(Chart_MouseLeftButtonDown), true);
		}

		public void BeginUpdate() { updates++; }
		public void EndUpdate() { if (updates > 0) updates--; }

		void Chart_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Point p = e.GetPosition(this);
			foreach (PointLineSeriesBase s in ViewXY.AllSeries())
			{
				if (s.Visible && s.Distance(p) <= PointLineSeriesBase.HitTolerance)
				{
					s.OnMouseClick(e);
					return;
				}
			}
		}

		// Transparent area only, so that the control is hit by the mouse.
		protected override void OnRender(DrawingContext dc)
		{
			dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
		}
	}
}

namespace Arction.Wpf.Charting.Titles
{
	public class ChartTitle
	{
		public string Text { get; set; } = "";
		public bool Visible { get; set; } = true;
		public Highlight Highlight { get; set; }
		public WpfFont Font { get; set; }
		public Color Color { get; set; }
	}

	public class SeriesTitle
	{
		public string Text { get; set; } = "";
	}
}
