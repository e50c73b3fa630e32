// Stand-in for LightningChart's axes (Arction.Wpf.Charting.Axes): the range, the revert range,
// RangeChanged and the conversion between a pixel of the graph area and an axis value.
using System;
using Arction.Wpf.Charting.Views.ViewXY;

namespace Arction.Wpf.Charting.Axes
{
	public class RangeChangedEventArgs : EventArgs
	{
	}

	public abstract class AxisBase : IDisposable
	{
		protected AxisBase(ViewXY owner) { OwnerView = owner; }
		public ViewXY OwnerView { get; }
		public double Minimum { get; private set; }
		public double Maximum { get; private set; } = 10;
		public double RangeRevertMinimum { get; set; }
		public double RangeRevertMaximum { get; set; } = 10;
		public bool Visible { get; set; } = true;
		public bool ZoomingEnabled { get; set; } = true;
		public bool PanningEnabled { get; set; } = true;
		public event EventHandler<RangeChangedEventArgs> RangeChanged;

		public void SetRange(double minimum, double maximum)
		{
			if (minimum == Minimum && maximum == Maximum) return;
			Minimum = minimum;
			Maximum = maximum;
			RangeChanged?.Invoke(this, new RangeChangedEventArgs());
		}

		/// <summary>Lets go of the listeners; the stand-in holds nothing else.</summary>
		public void Dispose() { RangeChanged = null; }

		/// <summary>Length of the graph area along the axis, in pixels (margins are those the view holds).</summary>
		internal abstract double Length { get; }

		/// <summary>Fraction 0..1 of the way from Minimum to Maximum.</summary>
		internal double Fraction(double value)
		{
			return Maximum == Minimum ? 0 : (value - Minimum) / (Maximum - Minimum);
		}

		internal double FromFraction(double f, bool clamp)
		{
			if (clamp) f = Math.Max(0, Math.Min(1, f));
			return Minimum + f * (Maximum - Minimum);
		}
	}

	public class AxisX : AxisBase
	{
		public AxisX(ViewXY owner) : base(owner) { }
		internal override double Length => OwnerView.OwnerChart.ActualWidth - OwnerView.Margins.Left - OwnerView.Margins.Right;
		internal double ValueToCoord(double value) => OwnerView.Margins.Left + Fraction(value) * Length;

		/// <summary>Value at pixel x of the chart; clamp keeps it within the shown range.</summary>
		public bool CoordToValue(int coord, out double value, bool useDIP, bool clamp)
		{
			value = FromFraction(Length > 0 ? (coord - OwnerView.Margins.Left) / Length : 0, clamp);
			return Length > 0;
		}
	}

	public class AxisY : AxisBase
	{
		public AxisY(ViewXY owner) : base(owner) { }
		internal override double Length => OwnerView.OwnerChart.ActualHeight - OwnerView.Margins.Top - OwnerView.Margins.Bottom;
		internal double ValueToCoord(double value) => OwnerView.Margins.Top + (1 - Fraction(value)) * Length;

		/// <summary>Value at pixel y of the chart (y grows downward, values upward).</summary>
		public bool CoordToValue(float coord, out double value, bool useDIP)
		{
			value = FromFraction(Length > 0 ? 1 - (coord - OwnerView.Margins.Top) / Length : 0, false);
			return Length > 0;
		}
	}
}
