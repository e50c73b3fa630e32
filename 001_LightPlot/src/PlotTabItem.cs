using Arction.Wpf.Charting;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LightPlot
{
    /// <summary>
    /// A plot tab: its pens with their per-plot settings and the format it shows them in. Plot puts
    /// the time strip chart, the XY chart, the pattern plot (with the time strip chart beside it) or
    /// a table in the tab. The tab's menu raises PropertyChanged "PlotFormat", "Left", "Right" and
    /// "Delete" for the window that holds the tabs.
    /// </summary>
    public class PlotTabItem : TabItem, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<PlotPenSetup> PlotPens { get; } = new ObservableCollection<PlotPenSetup>();

        /// <summary>Makes the table of the pens' data; the argument is true for a CSV export (all pens) and false for the table (shown pens).</summary>
        public BackgroundWorker bwTable = new BackgroundWorker { WorkerReportsProgress = true };

        /// <summary>True while the tab is the one displayed.</summary>
        public bool isShown { get; set; }

        private DataTableDisplay dtDisplay;

        public PlotTabItem()
        {
            Header = PlotFormat.ToString();
            ContextMenu = new ContextMenu();
            foreach (enumPlotFormat format in Enum.GetValues(typeof(enumPlotFormat)))
                AddMenuItem(format.ToString(), () => PlotFormat = format);
            ContextMenu.Items.Add(new Separator());
            AddMenuItem("Move Left", () => NotifyPropertyChanged("Left"));
            AddMenuItem("Move Right", () => NotifyPropertyChanged("Right"));
            AddMenuItem("Delete", () => NotifyPropertyChanged("Delete"));
            PlotPens.CollectionChanged += (s, e) => NotifyPropertyChanged("Groups");
            bwTable.DoWork += BwTable_DoWork;
        }

        private void AddMenuItem(string Header, Action Click)
        {
            MenuItem mi = new MenuItem { Header = Header };
            mi.Click += (s, e) => Click();
            ContextMenu.Items.Add(mi);
        }

        private void NotifyPropertyChanged(string PropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        private enumPlotFormat _PlotFormat;
        public enumPlotFormat PlotFormat
        {
            get { return _PlotFormat; }
            set
            {
                if (_PlotFormat == value) return;
                _PlotFormat = value;
                Header = value.ToString();
                NotifyPropertyChanged("PlotFormat");
            }
        }

        private bool _isShowAll;
        /// <summary>Lists hidden pens too in the chart's pen list.</summary>
        public bool isShowAll
        {
            get { return _isShowAll; }
            set
            {
                _isShowAll = value;
                foreach (PlotPenSetup ps in PlotPens)
                    ps.NotifyPropertyChanged("isShowRow");
                NotifyPropertyChanged("isShowAll");
            }
        }

        private bool _isShowAllPattern;
        public bool isShowAllPattern
        {
            get { return _isShowAllPattern; }
            set
            {
                _isShowAllPattern = value;
                foreach (PlotPenSetup ps in PlotPens)
                    ps.NotifyPropertyChanged("isShowRowPattern");
                NotifyPropertyChanged("isShowAllPattern");
            }
        }

        /// <summary>"Select" (each pen as set), "All", "None", then the pens' group names.</summary>
        public List<string> Groups
        {
            get { return new[] { "Select", "All", "None" }.Concat(PlotPens.Select(t => t.Pen.Group).Where(t => t.Length > 0).Distinct()).ToList(); }
        }

        private string _Group = "Select";
        /// <summary>Shows all pens, none, or the pens of one group on the chart.</summary>
        public string Group
        {
            get { return _Group; }
            set
            {
                _Group = value;
                ShowGroup(value, (ps, v) => ps.isVisible = v);
                NotifyPropertyChanged("Group");
            }
        }

        private void ShowGroup(string Group, Action<PlotPenSetup, bool> Show)
        {
            if (Group == null || Group == "Select") return;
            foreach (PlotPenSetup ps in PlotPens)
                Show(ps, Group == "All" || (Group != "None" && ps.Pen.Group == Group));
        }

        private PlotPenSetup _XPen;
        /// <summary>The pen whose values are X in the XY format.</summary>
        public PlotPenSetup XPen
        {
            get { return _XPen; }
            set
            {
                // The pen list drops its choice while the pens are rebuilt; the X pen stays.
                if (value == null) return;
                _XPen = value;
                foreach (PlotPenSetup ps in PlotPens)
                    ps.isXPen = ps == value;
                if (isShown) PlotXY();
                NotifyPropertyChanged("XPen");
            }
        }

        public void Plot()
        {
            isShown = true;
            // A plot with no pen shown shows them all and selects the first, whose Y axis is then drawn.
            if (!PlotPens.Any(t => t.isVisible))
            {
                foreach (PlotPenSetup ps in PlotPens)
                    ps.isVisible = true;
                if (PlotPens.Count > 0) PlotPens[0].isSelected = true;
            }
            // The pens' lines and axes are shared by every tab: this tab's settings are put on them.
            foreach (PlotPenSetup ps in PlotPens)
                ps.SetVals();
            switch (PlotFormat)
            {
                case enumPlotFormat.TimeStrip:
                    Show(ChartControl.chartControl);
                    break;
                case enumPlotFormat.XY:
                    Show(XYChartControl.chartControl);
                    XPen = XPen != null && PlotPens.Contains(XPen) ? XPen : PlotPens.FirstOrDefault();
                    XYChartControl.chartControl.XSpan.Xpen = XPen;
                    if (XPen != null) XYChartControl.chartControl.XAxisPlot.Title = XPen.Pen.Label;
                    PlotXY();
                    break;
                case enumPlotFormat.Pattern:
                    Show(PatternPlot.patternPlot);
                    Detach(ChartControl.chartControl);
                    ChartControl.chartControl.DataContext = this;
                    PatternPlot.patternPlot.gbChartControl.Content = ChartControl.chartControl;
                    PatternPlot.patternPlot.SetCount();
                    PatternPlot.patternPlot.Plot();
                    break;
                case enumPlotFormat.Table:
                    if (dtDisplay == null) dtDisplay = new DataTableDisplay(this);
                    Content = dtDisplay;
                    dtDisplay.GetData();
                    break;
            }
        }

        /// <summary>The charts are single controls: each is taken from the tab or box that last held it.</summary>
        private void Show(FrameworkElement Element)
        {
            Detach(Element);
            Element.DataContext = this;
            Content = Element;
        }

        private static void Detach(FrameworkElement Element)
        {
            if (Element.Parent is ContentControl parent) parent.Content = null;
        }

        /// <summary>Each shown pen's XY line pairs its values with the X pen's value at the same time.</summary>
        public void PlotXY()
        {
            if (XPen == null) return;
            foreach (PlotPenSetup ps in PlotPens.Where(t => !t.isXPen))
            {
                SeriesPoint[] points = ps.Pen.PointLineSeries.Points
                    .Select(p => new { X = XPen.Pen.ValueAt(p.X), p.Y })
                    .Where(p => p.X != null).Select(p => new SeriesPoint(p.X.Value, p.Y)).ToArray();
                ps.Pen.XYPointLineSeries.Points = points;
                ps.Pen.XYZoomPointLineSeries.Points = (SeriesPoint[])points.Clone();
            }
        }

        public void Clear()
        {
            // A chart that holds this tab's pens lets go of them first: emptied, they could not be taken off.
            if (ChartControl.chartControl.Pens == PlotPens) ChartControl.chartControl.Pens = null;
            if (XYChartControl.chartControl.Pens == PlotPens) XYChartControl.chartControl.Pens = null;
            foreach (PlotPenSetup ps in PlotPens)
                ps.Clear();
            PlotPens.Clear();
            isShown = false;
            Content = null;
        }

        /// <summary>
        /// The table: with XSpan.isSingleTime a "Time" column (times of the pen with the most
        /// points) and one value column per pen, each the pen's value at or before that time;
        /// otherwise a time and a value column per pen ("label Time", "label"). Times are seconds
        /// since StartTime, or with XSpan.isOrdinal the date and time as yyyy/MM/dd HH:mm:ss.fff.
        /// Column names are T0, V0, ...; captions are the headers.
        /// </summary>
        private void BwTable_DoWork(object sender, DoWorkEventArgs e)
        {
            bool isExport = (bool)e.Argument;
            List<PlotPen> pens = PlotPens.Where(t => isExport || t.isVisible).Select(t => t.Pen).ToList();
            XSpan xSpan = ChartControl.chartControl.XSpan;
            bool isOrdinal = xSpan.isOrdinal;
            Func<double, object> time = x => isOrdinal ? (object)XSpan.StartTime.AddSeconds(x).ToString("yyyy/MM/dd HH:mm:ss.fff") : x;
            Type timeType = isOrdinal ? typeof(string) : typeof(double);
            DataTable table = new DataTable();
            if (xSpan.isSingleTime)
            {
                table.Columns.Add("T0", timeType).Caption = "Time";
                for (int i = 0; i < pens.Count; i++)
                    table.Columns.Add("V" + i, typeof(double)).Caption = pens[i].Label;
                SeriesPoint[] times = pens.Count > 0 ? pens.OrderByDescending(t => t.PointLineSeries.PointCount).First().PointLineSeries.Points : new SeriesPoint[0];
                for (int r = 0; r < times.Length; r++)
                {
                    DataRow row = table.NewRow();
                    row[0] = time(times[r].X);
                    for (int i = 0; i < pens.Count; i++)
                    {
                        double? v = pens[i].ValueAt(times[r].X);
                        if (v != null) row[i + 1] = v.Value;
                    }
                    table.Rows.Add(row);
                    if (r % 1000 == 0) bwTable.ReportProgress(100 * r / times.Length);
                }
            }
            else
            {
                for (int i = 0; i < pens.Count; i++)
                {
                    table.Columns.Add("T" + i, timeType).Caption = pens[i].Label + " Time";
                    table.Columns.Add("V" + i, typeof(double)).Caption = pens[i].Label;
                }
                int count = pens.Count > 0 ? pens.Max(t => t.PointLineSeries.PointCount) : 0;
                for (int r = 0; r < count; r++)
                {
                    DataRow row = table.NewRow();
                    for (int i = 0; i < pens.Count; i++)
                    {
                        SeriesPoint[] points = pens[i].PointLineSeries.Points;
                        if (r >= points.Length) continue;
                        row[2 * i] = time(points[r].X);
                        row[2 * i + 1] = points[r].Y;
                    }
                    table.Rows.Add(row);
                    if (r % 1000 == 0) bwTable.ReportProgress(100 * r / count);
                }
            }
            e.Result = table;
        }
    }
}
