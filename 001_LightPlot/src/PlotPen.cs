using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Media;

namespace LightPlot
{
    /// <summary>
    /// A line on the plots: label, group, colour, width and scale, the values at the red and blue
    /// cursors, the read state, and a series on each chart (time strip and its zoom chart, XY and
    /// its zoom chart). Each time-strip series has its own Y axis, which holds the pen's scale.
    /// </summary>
    public class PlotPen : INotifyPropertyChanged
    {
        public enum enumReadState { Off, Offline, Normal, Data, Fail }

        public event PropertyChangedEventHandler PropertyChanged;

        public AxisY AxisY;
        public AxisY ZoomAxisY;
        public PointLineSeries PointLineSeries;
        public PointLineSeries ZoomPointLineSeries;
        public FreeformPointLineSeries XYPointLineSeries;
        public FreeformPointLineSeries XYZoomPointLineSeries;
        /// <summary>Blink the line of a pen that has just been selected.</summary>
        public BackgroundWorker bwHighlight;
        public BackgroundWorker XYbwHighlight;

        public PlotPen()
        {
            var view = ChartControl.chartControl.Chart.ViewXY;
            AxisY = new AxisY(view) { Visible = false };
            PointLineSeries = new PointLineSeries(view, view.XAxes[0], AxisY);
            view = ChartControl.chartControl.ZoomChart.ViewXY;
            ZoomAxisY = new AxisY(view) { Visible = false };
            ZoomPointLineSeries = new PointLineSeries(view, view.XAxes[0], ZoomAxisY);
            // The XY series share the XY chart's Y axis, which takes the scale of the selected pen.
            view = XYChartControl.chartControl.Chart.ViewXY;
            XYPointLineSeries = new FreeformPointLineSeries(view, view.XAxes[0], view.YAxes[0]);
            view = XYChartControl.chartControl.ZoomChart.ViewXY;
            XYZoomPointLineSeries = new FreeformPointLineSeries(view, view.XAxes[0], view.YAxes[0]);
            bwHighlight = Blinker(w => PointLineSeries.LineStyle.Width = w);
            XYbwHighlight = Blinker(w => XYPointLineSeries.LineStyle.Width = w);
            Color = Colors.Red;
            SetAxes();
        }

        public void NotifyPropertyChanged(string PropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        private string _Label = "";
        public string Label
        {
            get { return _Label; }
            set
            {
                _Label = value;
                XYPointLineSeries.Title.Text = value;
                PointLineSeries.Title.Text = value;
                NotifyPropertyChanged("Label");
            }
        }

        private string _Group = "";
        public string Group { get { return _Group; } set { _Group = value; NotifyPropertyChanged("Group"); } }

        private Color _Color;
        public Color Color
        {
            get { return _Color; }
            set
            {
                _Color = value;
                foreach (PointLineSeriesBase s in AllSeries)
                    s.LineStyle.Color = value;
                NotifyPropertyChanged("Color");
                NotifyPropertyChanged("Stroke");
            }
        }

        public Brush Stroke { get { return new SolidColorBrush(Color); } }

        private PointLineSeriesBase[] AllSeries { get { return new PointLineSeriesBase[] { PointLineSeries, ZoomPointLineSeries, XYPointLineSeries, XYZoomPointLineSeries }; } }

        private double _Width = 1;
        /// <summary>Line width of every series of the pen.</summary>
        public double Width
        {
            get { return _Width; }
            set
            {
                _Width = value;
                foreach (PointLineSeriesBase s in AllSeries)
                    s.LineStyle.Width = value;
                NotifyPropertyChanged("Width");
            }
        }

        private double _Max = 100;
        public double Max { get { return _Max; } set { _Max = value; SetAxes(); NotifyPropertyChanged("Max"); } }

        private double _Min;
        public double Min { get { return _Min; } set { _Min = value; SetAxes(); NotifyPropertyChanged("Min"); } }

        /// <summary>The scale is the revert range of the pen's axes, and setting it undoes a vertical zoom.</summary>
        void SetAxes()
        {
            foreach (AxisY axis in new[] { AxisY, ZoomAxisY })
            {
                axis.RangeRevertMinimum = Min;
                axis.RangeRevertMaximum = Max;
                axis.SetRange(Min, Max);
            }
        }

        private double _RedValue;
        /// <summary>Value at the red cursor, or the last value read while sampling.</summary>
        public double RedValue { get { return _RedValue; } set { _RedValue = value; NotifyPropertyChanged("RedValue"); NotifyPropertyChanged("Value"); } }

        private double _BlueValue;
        public double BlueValue { get { return _BlueValue; } set { _BlueValue = value; NotifyPropertyChanged("BlueValue"); } }

        private enumReadState _ReadState;
        public enumReadState ReadState
        {
            get { return _ReadState; }
            set
            {
                if (_ReadState == value) return;
                _ReadState = value;
                NotifyPropertyChanged("ReadState");
                NotifyPropertyChanged("Value");
            }
        }

        /// <summary>The pen's value as the pen lists show it: the number once data has come, else the read state.</summary>
        public string Value
        {
            get
            {
                if (ReadState == enumReadState.Data) return NumFormatConverter.NumFormat(RedValue);
                return ReadState == enumReadState.Off ? "" : ReadState.ToString();
            }
        }

        /// <summary>The time-strip value at or before time x; null before the first point.</summary>
        internal double? ValueAt(double x)
        {
            SeriesPoint[] p = PointLineSeries.Points;
            if (p.Length == 0 || p[0].X > x) return null;
            int lo = 0, hi = p.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (p[mid].X <= x) lo = mid; else hi = mid - 1;
            }
            return p[lo].Y;
        }

        /// <summary>A worker that blinks a line three times by widening it.</summary>
        internal BackgroundWorker Blinker(Action<double> SetWidth)
        {
            BackgroundWorker bw = new BackgroundWorker { WorkerReportsProgress = true };
            bw.DoWork += (s, e) =>
            {
                for (int i = 1; i <= 6; i++)
                {
                    bw.ReportProgress(i);
                    Thread.Sleep(150);
                }
            };
            bw.ProgressChanged += (s, e) => SetWidth(e.ProgressPercentage % 2 == 1 ? Width + 3 : Width);
            return bw;
        }

        /// <summary>
        /// The 60-byte image of what the pen keeps beyond StripPen's own fields: colour A, R, G, B at
        /// 0, line width (double) at 4 and the blue cursor value (double) at 12; the rest is reserved.
        /// </summary>
        public byte[] CopyToArr()
        {
            byte[] arr = new byte[60];
            arr[0] = Color.A; arr[1] = Color.R; arr[2] = Color.G; arr[3] = Color.B;
            BitConverter.GetBytes(Width).CopyTo(arr, 4);
            BitConverter.GetBytes(BlueValue).CopyTo(arr, 12);
            return arr;
        }

        public void MakeFromArr(byte[] Arr)
        {
            Color = Color.FromArgb(Arr[0], Arr[1], Arr[2], Arr[3]);
            Width = BitConverter.ToDouble(Arr, 4);
            BlueValue = BitConverter.ToDouble(Arr, 12);
        }

        /// <summary>Reads the 60-byte image from the stream's current position.</summary>
        public void Open(FileStream fstream)
        {
            byte[] arr = new byte[60];
            fstream.Read(arr, 0, 60);
            MakeFromArr(arr);
        }

        public void Save(FileStream fstream)
        {
            fstream.Write(CopyToArr(), 0, 60);
        }
    }
}
