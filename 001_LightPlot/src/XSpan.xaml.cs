using Arction.Wpf.Charting.Axes;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LightPlot
{
    /// <summary>
    /// The X range of the time strip chart in seconds since StartTime. Min and Max are the full
    /// range (the axis' revert range); while zoomed the chart shows part of it and the zoom chart
    /// all of it. Span is the width of the window that follows the newest data while sampling.
    /// </summary>
    public partial class XSpan : UserControl, INotifyPropertyChanged
    {
        /// <summary>Time of X = 0.</summary>
        public static DateTime StartTime = DateTime.Now;

        public event PropertyChangedEventHandler PropertyChanged;

        AxisX AxisX => ChartControl.chartControl.Chart.ViewXY.XAxes[0];

        public XSpan()
        {
            InitializeComponent();
            // Bound once shown: the chart that holds the axis is still being made here.
            Loaded += (s, e) => spMain.DataContext = this;
        }

        public double Min
        {
            get { return AxisX.RangeRevertMinimum; }
            set
            {
                if (value == AxisX.RangeRevertMinimum) return;
                AxisX.RangeRevertMinimum = value;
                SetRange(value > AxisX.Minimum);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Min"));
            }
        }

        public double Max
        {
            get { return AxisX.RangeRevertMaximum; }
            set
            {
                if (value == AxisX.RangeRevertMaximum) return;
                AxisX.RangeRevertMaximum = value;
                SetRange(value < AxisX.Maximum);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Max"));
            }
        }

        /// <summary>
        /// While zoomed the chart moves only when the new range cuts into what it shows; the zoom
        /// chart always shows the full range.
        /// </summary>
        void SetRange(bool isNarrower)
        {
            ChartControl cc = ChartControl.chartControl;
            cc.BeginUpdate();
            if (!cc.isZoomed)
                AxisX.SetRange(Min, Max);
            else if (isNarrower)
                AxisX.SetRange(Math.Max(Min, AxisX.Minimum), Math.Min(Max, AxisX.Maximum));
            cc.ZoomChart.ViewXY.XAxes[0].SetRange(Min, Max);
            cc.EndUpdate();
        }

        private double _Span = 60;
        public double Span
        {
            get { return _Span; }
            set
            {
                if (value <= 0 || value == _Span) return;
                _Span = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Span"));
            }
        }

        private bool _isOrdinal;
        /// <summary>Times are shown as date and time instead of seconds.</summary>
        public bool isOrdinal
        {
            get { return _isOrdinal; }
            set
            {
                _isOrdinal = value;
                ChartControl.chartControl.XAxisPlot.isOrdinal = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("isOrdinal"));
            }
        }

        private bool _isSingleTime;
        /// <summary>Tables and CSV files have one time column for all pens instead of one per pen.</summary>
        public bool isSingleTime
        {
            get { return _isSingleTime; }
            set
            {
                _isSingleTime = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("isSingleTime"));
            }
        }

        /// <summary>Fits the range to the data of the shown pens in whole seconds; with no data 0 to Span.</summary>
        public void AutoScale()
        {
            var series = (ChartControl.chartControl.Pens != null ? ChartControl.chartControl.Pens : Enumerable.Empty<PlotPenSetup>())
                .Select(t => t.Pen.PointLineSeries).Where(t => t.PointCount > 0).ToList();
            double min = series.Count > 0 ? Math.Floor(series.Min(t => t.Points[0].X)) : 0;
            double max = series.Count > 0 ? Math.Ceiling(series.Max(t => t.Points[t.PointCount - 1].X)) : Span;
            ChartControl.chartControl.isZoomed = false;
            SetMinMax(min, Math.Max(max, min + 1));
        }

        /// <summary>Sets both ends in the order that keeps Min below Max on the way.</summary>
        void SetMinMax(double min, double max)
        {
            if (max > Min)
            {
                Max = max;
                Min = min;
            }
            else
            {
                Min = min;
                Max = max;
            }
        }

        /// <summary>While sampling, moves the window to end at the newest time, xmax.</summary>
        public void LiveUpdate(double xmax)
        {
            if (xmax <= Max) return;
            SetMinMax(xmax - Span, xmax);
        }

        private void btnAuto_Click(object sender, RoutedEventArgs e)
        {
            AutoScale();
        }
    }
}
