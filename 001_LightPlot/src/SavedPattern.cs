using Arction.Wpf.Charting;
using Arction.Wpf.Charting.SeriesXY;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace LightPlot
{
    /// <summary>
    /// A snapshot of the red or blue cursor values of the pattern pens, drawn as an extra line on
    /// the pattern plot. Its Pen holds the label, colour and width of that line.
    /// </summary>
    public class SavedPattern : INotifyPropertyChanged
    {
        public FreeformPointLineSeries line;
        public PlotPen Pen { get; } = new PlotPen();
        /// <summary>One value per pattern pen, in the order of the pens when it was taken.</summary>
        public float[] DataVals;
        public BackgroundWorker bwHighlight;

        public event PropertyChangedEventHandler PropertyChanged;

        public SavedPattern(List<PlotPenSetup> Pens, FreeformPointLineSeries line, bool isBlue)
        {
            DataVals = Pens.Select(t => (float)(isBlue ? t.Pen.BlueValue : t.Pen.RedValue)).ToArray();
            Pen.Label = (isBlue ? "Blue " : "Red ") + DateTime.Now.ToString("HH:mm:ss");
            Pen.Color = isBlue ? Colors.LightSkyBlue : Colors.Orange;
            Pen.PropertyChanged += (s, e) => SetStyle();
            bwHighlight = Pen.Blinker(w => this.line.LineStyle.Width = w);
            Init(line);
        }

        public string Label
        {
            get { return Pen.Label; }
            set { Pen.Label = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Label")); }
        }

        private bool _isVisible = true;
        public bool isVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                line.Visible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("isVisible"));
            }
        }

        /// <summary>The values as text for editing; a list of another length is refused.</summary>
        public string Values
        {
            get { return string.Join("; ", DataVals.Select(t => t.ToString(CultureInfo.CurrentCulture))); }
            set
            {
                float[] vals = value.Split(';').Select(t => float.Parse(t, CultureInfo.CurrentCulture)).ToArray();
                if (vals.Length != DataVals.Length) return;
                DataVals = vals;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Values"));
                PatternPlot.patternPlot.Plot();
            }
        }

        /// <summary>Takes the series that draws the pattern: one point per value and one to close it.</summary>
        public void Init(FreeformPointLineSeries line)
        {
            this.line = line;
            line.Points = new SeriesPoint[DataVals.Length + 1];
            line.Visible = isVisible;
            SetStyle();
        }

        void SetStyle()
        {
            line.LineStyle.Color = Pen.Color;
            line.LineStyle.Width = Pen.Width;
            line.Title.Text = Pen.Label;
        }
    }
}
