// Stand-in for LightningChart's XY series (Arction.Wpf.Charting.SeriesXY): they hold their points
// and styles, add and delete points, and find the point or line nearest a pixel (for clicks,
// highlight and SolveNearestDataPointByCoord). Nothing is drawn.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Titles;
using Arction.Wpf.Charting.Views.ViewXY;

namespace Arction.Wpf.Charting.SeriesXY
{
	public abstract class PointLineSeriesBase : IDisposable
	{
		internal const double HitTolerance = 6;
		readonly AxisX axisX;
		readonly AxisY axisY;

		protected PointLineSeriesBase(ViewXY owner, AxisX axisX, AxisY axisY)
		{
			OwnerView = owner; this.axisX = axisX; this.axisY = axisY;
		}

		public ViewXY OwnerView { get; private set; }
		public SeriesPoint[] Points { get; set; } = new SeriesPoint[0];
		public int PointCount => Points.Length;
		public bool Visible { get; set; } = true;
		public LineStyle LineStyle { get; } = new LineStyle();
		public SeriesTitle Title { get; } = new SeriesTitle();
		public bool PointsVisible { get; set; }
		public PointShapeStyle PointStyle { get; } = new PointShapeStyle();
		public PointColoringTarget IndividualPointColoring { get; set; }
		public event MouseEventHandler MouseClick;

		public void AddPoints(SeriesPoint[] points, bool invalidateChart)
		{
			SeriesPoint[] all = new SeriesPoint[Points.Length + points.Length];
			Points.CopyTo(all, 0);
			points.CopyTo(all, Points.Length);
			Points = all;
		}

		/// <summary>Points are in X order, so those before x are the leading ones.</summary>
		public void DeletePointsBeforeX(double x)
		{
			int n = 0;
			while (n < Points.Length && Points[n].X < x) n++;
			Points = Points.Skip(n).ToArray();
		}

		public void Clear() { Points = new SeriesPoint[0]; }

		/// <summary>Asks for a redraw; the stand-in draws nothing.</summary>
		public void InvalidateData() { }

		public void Dispose() { Clear(); OwnerView = null; }

		/// <summary>True while the mouse is over the line.</summary>
		public bool IsHighlighted()
		{
			return OwnerView != null && Visible && Distance(Mouse.GetPosition(OwnerView.OwnerChart)) <= HitTolerance;
		}

		public bool SolveNearestDataPointByCoord(int x, int y, out double nearestX, out double nearestY, out int index)
		{
			index = -1;
			double best = double.MaxValue;
			for (int i = 0; i < Points.Length; i++)
			{
				double d = (Coord(Points[i]) - new Point(x, y)).Length;
				if (d < best) { best = d; index = i; }
			}
			nearestX = index < 0 ? 0 : Points[index].X;
			nearestY = index < 0 ? 0 : Points[index].Y;
			return index >= 0;
		}

		Point Coord(SeriesPoint p) => new Point(axisX.ValueToCoord(p.X), axisY.ValueToCoord(p.Y));

		/// <summary>Pixel distance from p to the nearest segment of the line.</summary>
		internal double Distance(Point p)
		{
			double best = double.MaxValue;
			for (int i = 0; i < Points.Length; i++)
			{
				Point b = Coord(Points[i]);
				Point a = i > 0 ? Coord(Points[i - 1]) : b;
				Vector ab = b - a;
				double t = ab.LengthSquared > 0 ? Math.Max(0, Math.Min(1, Vector.Multiply(p - a, ab) / ab.LengthSquared)) : 0;
				best = Math.Min(best, (p - (a + t * ab)).Length);
			}
			return best;
		}

		internal void OnMouseClick(MouseEventArgs e) { MouseClick?.Invoke(this, e); }
	}

	public class PointLineSeries : PointLineSeriesBase
	{
		public PointLineSeries(ViewXY owner, AxisX axisX, AxisY axisY) : base(owner, axisX, axisY) { }
	}

	public class FreeformPointLineSeries : PointLineSeriesBase
	{
		public FreeformPointLineSeries(ViewXY owner, AxisX axisX, AxisY axisY) : base(owner, axisX, axisY) { }
	}
}
