/*
 * A single time strip chart control with a zoom chart beneath it, both fed by the pens of the
 * shown plot tab. Assigning Pens moves each pen's own Y axis and line series onto both charts and
 * picks the pen whose axis is drawn. The mouse handlers share LastPt, isZooming and DragCursor. A
 * press records the point and either moves a cursor or starts the zoom rectangle, a move updates
 * whichever was started, and the release zooms, unzooms or ends the drag. Cursor moves refresh
 * each pen's RedValue and BlueValue, and ColorSet changes recolour both charts.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Views.ViewXY;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WPFTools.Controls;
using Mode = LightPlot.CursorSelect.enumCursorMode;

namespace LightPlot
{
    /// <summary>
    /// The time strip chart: one line per pen of the shown plot tab, each on its own Y axis, the
    /// selected pen's axis drawn at the left. CursorSelect sets what a left drag does: zoom
    /// horizontally, vertically or both (a drag to the left or upward undoes the zoom), or move the
    /// red or blue cursor, whose values the pens take. While zoomed the zoom chart below shows the
    /// full range.
    /// </summary>
    public sealed partial class ChartControl : UserControl
    {
        public static ChartControl chartControl { get; } = new ChartControl();

        public AxisX XAxis { get { return Chart.ViewXY.XAxes[0]; } }
        /// <summary>
        /// The scale drawn on grdPlot; the chart's own X and Y axes are hidden in the constructor,
        /// and each pen's axis is created hidden.
        /// </summary>
        public XAxis XAxisPlot;
        private YAxis YAxisPlot;
        /// <summary>
        /// Index 0 is red and 1 is blue, in the order PlotCursor.Init adds them; these getters are
        /// valid only after that call.
        /// </summary>
        private LineSeriesCursor RedCursor { get { return Chart.ViewXY.LineSeriesCursors[0]; } }
        private LineSeriesCursor BlueCursor { get { return Chart.ViewXY.LineSeriesCursors[1]; } }

        /// <summary>
        /// Press position in chart coordinates: the fixed corner of the zoom rectangle and the
        /// start point the release compares against to recognise an undo drag.
        /// </summary>
        private Point LastPt;
        private bool isZooming;
        /// <summary>
        /// Set only from a press in a cursor mode until the release; while it is set, mouse moves
        /// drag this cursor instead of resizing the zoom rectangle.
        /// </summary>
        private LineSeriesCursor DragCursor;

        private ChartControl()
        {
            InitializeComponent();
            foreach (LightningChart c in new[] { Chart, ZoomChart })
            {
                c.ViewXY.AxisLayout.AutoAdjustMargins = false;
                c.ViewXY.Margins = new Thickness(0);
                c.ViewXY.LegendBoxes.Clear();
                c.ViewXY.XAxes[0].Visible = false;
                c.ViewXY.YAxes[0].Visible = false;
                c.ChartBackground.GradientFill = GradientFill.Solid;
                c.ViewXY.GraphBackground.GradientFill = GradientFill.Solid;
                c.Title.Text = "";
            }
            PlotCursor.Init(Chart);
            // The revert maximum is where isZoomed = false sends the X axis back to; together with
            // SetRange, the first view is 0 to 20.
            XAxis.RangeRevertMaximum = 20;
            XAxis.SetRange(0, 20);
            XAxisPlot = new XAxis(grdPlot, XAxis);
            YAxisPlot = new YAxis(grdPlot);

            // The tunnelling preview event reaches this handler before any bubbling MouseDown
            // handler.
            Chart.PreviewMouseDown += Chart_MouseDown;
            Chart.MouseUp += Chart_MouseUp;
            grdPlot.MouseMove += Chart_MouseMove;
            CursorSelect.PropertyChanged += CursorSelect_PropertyChanged;
            CursorSelect.ResetEvent += (s, e) => isZoomed = false;
            ColorSet.colorSet.PropertyChanged += ColorSet_PropertyChanged;
            foreach (string name in new[] { "BackColor", "PlotColor", "ForeColor" })
                ColorSet_PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        private ObservableCollection<PlotPenSetup> _Pens;
        /// <summary>The pens of the shown plot tab; their axes and lines are put on both charts.</summary>
        public ObservableCollection<PlotPenSetup> Pens
        {
            get { return _Pens; }
            set
            {
                // The old tab's axes and series leave both charts before the new ones are added,
                // so no line of the old tab remains.
                if (_Pens != null)
                    foreach (PlotPenSetup ps in _Pens)
                        RemovePen(ps);
                _Pens = value;
                dgPenPlot.ItemsSource = value;
                if (value == null) return;
                foreach (PlotPenSetup ps in value)
                {
                    Chart.ViewXY.YAxes.Add(ps.Pen.AxisY);
                    Chart.ViewXY.PointLineSeries.Add(ps.Pen.PointLineSeries);
                    ZoomChart.ViewXY.YAxes.Add(ps.Pen.ZoomAxisY);
                    ZoomChart.ViewXY.PointLineSeries.Add(ps.Pen.ZoomPointLineSeries);
                }
                // A pen already marked selected wins, else the first visible one: with pens
                // [hidden, visible, visible] and none marked, the second is selected; with none
                // visible, no pen is selected here.
                PlotPenSetup selected = value.FirstOrDefault(t => t.isSelected);
                if (selected == null) selected = value.FirstOrDefault(t => t.isVisible);
                if (selected != null) SelectPen(selected);
                // New pens get their values at the red cursor at once rather than after the next
                // cursor move.
                if (RedCursor.Visible) UpdateCursorValues();
            }
        }

        public void RemovePen(PlotPenSetup Pen)
        {
            Chart.ViewXY.YAxes.Remove(Pen.Pen.AxisY);
            Chart.ViewXY.PointLineSeries.Remove(Pen.Pen.PointLineSeries);
            ZoomChart.ViewXY.YAxes.Remove(Pen.Pen.ZoomAxisY);
            ZoomChart.ViewXY.PointLineSeries.Remove(Pen.Pen.ZoomPointLineSeries);
            if (YAxisPlot.Pen == Pen.Pen) YAxisPlot.Pen = null;
        }

        /// <summary>The selected pen's axis is the one drawn.</summary>
        public void SelectPen(PlotPenSetup Pen)
        {
            YAxisPlot.Pen = Pen.Pen;
            dgPenPlot.Select(Pen);
        }

        public void Clear()
        {
            Pens = null;
            CursorSelect.Reset();
        }

        public void BeginUpdate()
        {
            Chart.BeginUpdate();
            ZoomChart.BeginUpdate();
        }

        public void EndUpdate()
        {
            Chart.EndUpdate();
            ZoomChart.EndUpdate();
        }

        private bool _isZoomed;
        /// <summary>
        /// Setting it shows the zoom chart with a copy of every line; clearing it restores the full
        /// ranges of X and of every pen's axis.
        /// </summary>
        public bool isZoomed
        {
            get { return _isZoomed; }
            set
            {
                _isZoomed = value;
                BeginUpdate();
                // Each line is copied to the zoom chart from a clone of its points array, so the
                // zoom chart shows the points present when zooming began; setting true again
                // recopies them.
                if (value && Pens != null)
                {
                    foreach (PlotPenSetup ps in Pens)
                        ps.Pen.ZoomPointLineSeries.Points = (SeriesPoint[])ps.Pen.PointLineSeries.Points.Clone();
                    ZoomChart.ViewXY.XAxes[0].SetRange(XSpan.Min, XSpan.Max);
                }
                else if (!value)
                {
                    // Unzooming drops the zoom history and returns X and every Y axis, the pens'
                    // included, to their revert ranges, which PlotPen keeps equal to each pen's
                    // Min and Max.
                    Chart.ViewXY.ClearZoomStack();
                    XAxis.SetRange(XAxis.RangeRevertMinimum, XAxis.RangeRevertMaximum);
                    foreach (AxisY axisY in Chart.ViewXY.YAxes)
                        axisY.SetRange(axisY.RangeRevertMinimum, axisY.RangeRevertMaximum);
                }
                ZoomChart.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                EndUpdate();
            }
        }

        public bool ShowGroup { set { dgPenPlot.ShowGroup = value; } }

        public bool ShowSample { set { spSample.Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }

        private bool _ShowValue;
        /// <summary>Shows each pen's value (the last one read while sampling).</summary>
        public bool ShowValue { get { return _ShowValue; } set { _ShowValue = value; SetValueColumns(); } }

        private FontObject _FontObject = new FontObject(new TextBlock());
        public FontObject FontObject
        {
            get { return _FontObject; }
            set
            {
                _FontObject = value;
                value.SetFont(YAxisPlot);
                value.SetFont(XAxisPlot);
                value.SetFont(dgPenPlot);
            }
        }

        private void SetValueColumns()
        {
            dgPenPlot.ShowValues(ShowValue || RedCursor.Visible, BlueCursor.Visible);
        }

        private void CursorSelect_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var mode = CursorSelect.CursorMode;
            // Point shows only red and Cursors shows both; any other mode hides both, and a press
            // in it zooms.
            RedCursor.Visible = mode == Mode.Point || mode == Mode.Cursors;
            BlueCursor.Visible = mode == Mode.Cursors;
            // A cursor outside the shown range comes back at a third (red) or two thirds (blue) of it.
            double span = XAxis.Maximum - XAxis.Minimum;
            if (RedCursor.ValueAtXAxis < XAxis.Minimum || RedCursor.ValueAtXAxis > XAxis.Maximum)
                RedCursor.ValueAtXAxis = XAxis.Minimum + span / 3;
            if (BlueCursor.ValueAtXAxis < XAxis.Minimum || BlueCursor.ValueAtXAxis > XAxis.Maximum)
                BlueCursor.ValueAtXAxis = XAxis.Minimum + span * 2 / 3;
            // The value columns show for ShowValue or a visible red cursor; the blue column shows
            // only with the blue cursor.
            SetValueColumns();
            if (RedCursor.Visible) UpdateCursorValues();
        }

        /// <summary>RedValue and BlueValue of each pen are its values at the red and blue cursors.</summary>
        private void UpdateCursorValues()
        {
            if (Pens == null) return;
            foreach (PlotPenSetup ps in Pens)
            {
                double? v = ps.Pen.ValueAt(RedCursor.ValueAtXAxis);
                // Before a pen's first point ValueAt gives null, and the pen keeps its previous
                // value.
                if (v != null) ps.Pen.RedValue = v.Value;
                v = ps.Pen.ValueAt(BlueCursor.ValueAtXAxis);
                if (BlueCursor.Visible && v != null) ps.Pen.BlueValue = v.Value;
            }
            // When this control sits in the pattern plot's group box, the pattern plot is redrawn
            // with the new values.
            if (Parent == PatternPlot.patternPlot.gbChartControl) PatternPlot.patternPlot.Plot();
        }

        private void Chart_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            LastPt = e.GetPosition(Chart);
            var mode = CursorSelect.CursorMode;
            if (mode == Mode.Point || mode == Mode.Cursors)
            {
                // The nearer cursor follows the mouse; in Point mode only the red one is shown.
                XAxis.CoordToValue((int)LastPt.X, out double x, false, true);
                // Ties go to red: with red at 5, blue at 15 and a press at 10, the distances are
                // both 5, so red moves.
                DragCursor = mode == Mode.Point || Math.Abs(RedCursor.ValueAtXAxis - x) <= Math.Abs(BlueCursor.ValueAtXAxis - x) ? RedCursor : BlueCursor;
                DragCursor.ValueAtXAxis = x;
                UpdateCursorValues();
            }
            else
            {
                // Any other mode starts a zoom rectangle of zero size at the press.
                isZooming = true;
                SetZoomRect(LastPt);
                rZoom.Visibility = Visibility.Visible;
            }
            // Capture keeps the moves and the release coming while the mouse is outside the chart,
            // so the drag can still end in Chart_MouseUp.
            Chart.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>The rectangle from the press to pt; a horizontal zoom takes the full height, a vertical one the full width.</summary>
        private void SetZoomRect(Point pt)
        {
            var mode = CursorSelect.CursorMode;
            // For a horizontal zoom pressed at x 100 and dragged to 60, the rectangle starts at x
            // 60, is 40 wide, and runs from the top for the chart's full height.
            double x = mode == Mode.Vertical ? 0 : Math.Min(pt.X, LastPt.X);
            double y = mode == Mode.Horizontal ? 0 : Math.Min(pt.Y, LastPt.Y);
            rZoom.Width = mode == Mode.Vertical ? Chart.ActualWidth : Math.Abs(pt.X - LastPt.X);
            rZoom.Height = mode == Mode.Horizontal ? Chart.ActualHeight : Math.Abs(pt.Y - LastPt.Y);
            rZoom.Margin = new Thickness(x, y, 0, 0);
        }

        private void Chart_MouseMove(object sender, MouseEventArgs e)
        {
            Point pt = e.GetPosition(Chart);
            if (DragCursor != null)
            {
                XAxis.CoordToValue((int)pt.X, out double x, false, true);
                DragCursor.ValueAtXAxis = x;
                UpdateCursorValues();
            }
            else if (isZooming)
            {
                SetZoomRect(pt);
            }
        }

        private void Chart_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isZooming)
            {
                isZooming = false;
                rZoom.Visibility = Visibility.Hidden;
                var mode = CursorSelect.CursorMode;
                Point pt = e.GetPosition(Chart);
                // A vertical zoom is undone by an upward drag and the others by a leftward one,
                // whatever the rectangle's size.
                if (mode == Mode.Vertical ? pt.Y < LastPt.Y : pt.X < LastPt.X)
                    isZoomed = false;
                else if (rZoom.Width > 5 && rZoom.Height > 5)
                    Zoom(mode);
            }
            DragCursor = null;
            Chart.ReleaseMouseCapture();
        }

        /// <summary>Zooms X and/or every pen's Y axis to the rectangle.</summary>
        private void Zoom(Mode mode)
        {
            double left = rZoom.Margin.Left, top = rZoom.Margin.Top;
            BeginUpdate();
            if (mode != Mode.Vertical)
            {
                XAxis.CoordToValue((int)left, out double l, false, true);
                XAxis.CoordToValue((int)(left + rZoom.Width), out double r, false, true);
                XAxis.SetRange(l, r);
            }
            if (mode != Mode.Horizontal && Pens != null)
            {
                foreach (PlotPenSetup ps in Pens)
                {
                    // Each pen's own axis converts the rectangle, so each pen keeps its own scale;
                    // the value at the rectangle's bottom pixel is passed first as the range
                    // minimum.
                    ps.Pen.AxisY.CoordToValue((float)(top + rZoom.Height), out double b, false);
                    ps.Pen.AxisY.CoordToValue((float)top, out double t, false);
                    ps.Pen.AxisY.SetRange(b, t);
                }
            }
            EndUpdate();
            // Only the first zoom shows the zoom chart; later zooms nest without recopying its
            // lines.
            if (!isZoomed) isZoomed = true;
        }

        private void ColorSet_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "BackColor")
            {
                grdPlot.Background = new SolidColorBrush(ColorSet.colorSet.BackColor);
                Chart.ChartBackground.Color = ZoomChart.ChartBackground.Color = ColorSet.colorSet.BackColor;
            }
            else if (e.PropertyName == "PlotColor")
            {
                Chart.ViewXY.GraphBackground.Color = ZoomChart.ViewXY.GraphBackground.Color = ColorSet.colorSet.PlotColor;
            }
            else if (e.PropertyName == "ForeColor")
            {
                grdPlot.SetValue(TextElement.ForegroundProperty, new SolidColorBrush(ColorSet.colorSet.ForeColor));
            }
        }
    }
}
