/*
 * Draws a polar pattern plot. Each pen flagged isVisiblePattern gets a spoke at its Angle, and its
 * value becomes a vertex whose distance from the centre scales Min..Max onto 0..100 chart units.
 * The constructor creates two fixed freeform series: index 0 holds the red cursor values and index
 * 1 the blue ones. Each saved pattern adds its own series after those two. SetCount sizes the two
 * fixed series to visible-pen count plus one and sets the range. The Min and Max setters then
 * refresh the ring labels and call Plot, which sends every series through PlotData. One shared
 * instance is built by the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WPFTools.Tools;

namespace LightPlot
{
    /// <summary>
    /// Interaction logic for PatternPlot.xaml
    /// </summary>
    /// 

    public sealed partial class PatternPlot : UserControl, INotifyPropertyChanged
        //interface for a PatternPlot control to display radial data
        //so basically the control plots spokes from the center of the display
    {
        /// <summary>
        /// Backing list of saved patterns. Each pattern owns a freeform series that sits in Chart
        /// after the two fixed cursor series.
        /// </summary>
        private ObservableCollection<SavedPattern> _SavedPatterns = new ObservableCollection<SavedPattern>();

        public ObservableCollection<SavedPattern> SavedPatterns
        {
            get { return _SavedPatterns; }
            // Swapping the list first removes and disposes the series of every old pattern, so
            // their polygons leave the chart. Each incoming pattern then gets a fresh series
            // through Init, and Plot fills its points later through pat.line.
            set
            {
                if (_SavedPatterns != null)
                {
                    foreach (SavedPattern pat in _SavedPatterns)
                    {
                        if (Chart.ViewXY.FreeformPointLineSeries.Contains(pat.line))
                        {
                            Chart.ViewXY.FreeformPointLineSeries.Remove(pat.line);
                        }
                        pat.line.Dispose();
                    }
                }
                _SavedPatterns = value;
                dgPatterns.ItemsSource = _SavedPatterns;
                // The getter returns the value just stored, so this tests the new list.
                if (SavedPatterns != null)
                {
                    foreach (SavedPattern pat in _SavedPatterns)
                    {
                        Arction.Wpf.Charting.SeriesXY.FreeformPointLineSeries line = new Arction.Wpf.Charting.SeriesXY.FreeformPointLineSeries(Chart.ViewXY, XAxis, YAxis);
                        Chart.ViewXY.FreeformPointLineSeries.Add(line);
                        pat.Init(line);
                    }
                }
            }
        }

        /// <summary>
        /// There is no backing field, because the pen grid's ItemsSource is the store. Pens is null
        /// after Clear, or when that source is not an ObservableCollection&lt;PlotPenSetup&gt;, and
        /// Min, Max and Plot skip their work then.
        /// </summary>
        public ObservableCollection<PlotPenSetup> Pens
        {
            get { return dgPenPlot.ItemsSource as ObservableCollection<PlotPenSetup>; }
            set
            {
                // Old pens are unhooked before new ones are hooked, so a pen in both lists ends up
                // with exactly one Pen_PropertyChanged subscription.
                if (Pens != null)
                {
                    foreach (PlotPenSetup Pen in Pens)
                    {
                        Pen.Pen.PropertyChanged -= Pen_PropertyChanged;
                    }
                }
                dgPenPlot.ItemsSource = value;
                if (value != null)
                {
                    foreach (PlotPenSetup Pen in value)
                    {
                        Pen.Pen.PropertyChanged += Pen_PropertyChanged;
                    }
                }
            }
        }

        private double _Min;
        private double _Max;
        /// <summary>
        /// Stores the lower bound and pushes it to visible pattern pens only. It then rewrites the
        /// five ring labels and replots.
        /// </summary>
        public double Min
        {
            get { return _Min; }
            set
            {
                _Min = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Min"));
                
                // visible Pens only
                if (Pens != null)
                {
                    foreach (PlotPenSetup Pen in Pens.Where(t=>t.isVisiblePattern))
                    {
                        Pen.Min = _Min;
                    }
                    // Labels sit at Min, quarter, half, three-quarter and full span. For Min 0 and
                    // Max 200, tb0..tb4 read 0, 50, 100, 150 and 200. The format is picked from
                    // the span, not from each value.
                    double diff = Max - Min;
                    tb4.Text = Max.ToString(NumFormatConverter.Format(diff));
                    tb3.Text = (diff * 3 / 4 + Min).ToString(NumFormatConverter.Format(diff));
                    tb2.Text = (diff / 2 + Min).ToString(NumFormatConverter.Format(diff));
                    tb1.Text = (diff / 4 + Min).ToString(NumFormatConverter.Format(diff));
                    tb0.Text = Min.ToString(NumFormatConverter.Format(diff));
                    Plot();
                }
            }
        }

        /// <summary>
        /// Same as Min, but it pushes both bounds to the visible pens. Callers that change both
        /// bounds set _Min directly and then assign Max, so labels and Plot run once.
        /// </summary>
        public double Max
        {
            get { return _Max; }
            set
            {
                _Max = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Max"));
                
                // visible Pens only
                if (Pens != null)
                {
                    foreach (PlotPenSetup Pen in Pens.Where(t => t.isVisiblePattern))
                    {
                        Pen.Min = _Min;
                        Pen.Max = _Max;
                    }
                    double diff = Max - Min;
                    tb4.Text = Max.ToString(NumFormatConverter.Format(diff));
                    tb3.Text = (diff * 3 / 4 + Min).ToString(NumFormatConverter.Format(diff));
                    tb2.Text = (diff / 2 + Min).ToString(NumFormatConverter.Format(diff));
                    tb1.Text = (diff / 4 + Min).ToString(NumFormatConverter.Format(diff));
                    tb0.Text = Min.ToString(NumFormatConverter.Format(diff));
                    Plot();
                }
            }
        }

        /// <summary>
        /// Created in code and placed into grdPatternPlot by the constructor.
        /// </summary>
        public Arction.Wpf.Charting.LightningChart Chart = new Arction.Wpf.Charting.LightningChart();
        public Arction.Wpf.Charting.Axes.AxisX XAxis
        {
            get
            {
                // First X axis of the chart view, ranged -100..100 by the constructor.
                return Chart.ViewXY.XAxes[0];
            }
        }

        public Arction.Wpf.Charting.Axes.AxisY YAxis
        {
            get
            {
                // The constructor replaces YAxes[0] before it creates any freeform series, so
                // every series built from this property binds to the hidden fixed axis.
                return Chart.ViewXY.YAxes[0];
            }
        }

        /// <summary>
        /// The instance constructor is private, so patternPlot is the only way to reach the
        /// control.
        /// </summary>
        static readonly PatternPlot instance;
        static PatternPlot()
        {
            instance = new PatternPlot();
        }

        public static PatternPlot patternPlot
        {
            get { return instance; }
        }

        /// <summary>
        /// Time of the last auto-scale. btnAuto_Click measures the gap since this moment to choose
        /// the zoom level.
        /// </summary>
        public DateTime LastClick = DateTime.Now;

        /// <summary>
        /// Hover box that shows pen label, angle and value near the cursor.
        /// </summary>
        ValueBox vbValue = new ValueBox();
        private WPFTools.Controls.FontObject _FontObject = new WPFTools.Controls.FontObject(new TextBlock());

        public WPFTools.Controls.FontObject FontObject
        {
            get { return _FontObject; }
            // Applies one font to both grids and to the five ring labels. The hover box takes only
            // the size.
            set
            {
                _FontObject = value;
                dgPenPlot.FontFamily = value.FontFamily;
                dgPenPlot.FontStyle = value.FontStyle;
                dgPenPlot.FontWeight = value.FontWeight;
                dgPenPlot.FontSize = value.FontSize;
                dgPatterns.FontFamily = value.FontFamily;
                dgPatterns.FontStyle = value.FontStyle;
                dgPatterns.FontWeight = value.FontWeight;
                dgPatterns.FontSize = value.FontSize;

                value.SetFont(tb0);
                value.SetFont(tb1);
                value.SetFont(tb2);
                value.SetFont(tb3);
                value.SetFont(tb4);

                vbValue.FontSize = value.FontSize;
            }
        }

        /// <summary>
        /// Label substring that btnAutoSet_Click uses to pick pens.
        /// </summary>
        private string _Pattern = "TC";
        public string Pattern
        {
            get { return _Pattern; }
            set
            {
                _Pattern = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Pattern"));
            }
        }

        public string _PatternVisibility = "Select";
        public string PatternVisibility
        {
            get { return _PatternVisibility; }
            // Only "All" and "None" act: they set isVisible on every saved pattern. "Select"
            // leaves each pattern as it is.
            set
            {
                _PatternVisibility = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PatternVisibility"));
                if (value == "All")
                {
                    foreach (SavedPattern pat in SavedPatterns)
                    {
                        pat.isVisible = true;
                    }
                }
                else if (value == "None")
                {
                    foreach (SavedPattern pat in SavedPatterns)
                    {
                        pat.isVisible = false;
                    }
                }
            }
        }

        /// <summary>
        /// Choices offered to the user. They must match the strings compared in the
        /// PatternVisibility setter.
        /// </summary>
        private ObservableCollection<string> _PatternVisibilities = new ObservableCollection<string>() { "Select", "All", "None" };
        public ObservableCollection<string> PatternVisibilities
        {
            get { return _PatternVisibilities; }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Builds the square polar area. The chart, with hidden axes, is layered under the ring
        /// shapes and labels. The two fixed cursor series are added, and the current colors are
        /// applied.
        /// </summary>
        private PatternPlot()
        {
            InitializeComponent();

            tbPattern.DataContext = this;
            lbPatternShow.DataContext = this;
            dgPatterns.ItemsSource = SavedPatterns;

            ColorSet.colorSet.PropertyChanged += ColorSet_PropertyChanged;

            // BeginUpdate and EndUpdate batch all the setup below into one chart refresh.
            Chart.BeginUpdate();
            Chart.ViewXY.GraphBackground.GradientFill = Arction.Wpf.Charting.GradientFill.Solid;
            Chart.ViewXY.Margins = new Thickness(0);
            Chart.ViewXY.AxisLayout.AutoAdjustMargins = false;
            // A right-to-left drag restores the axis ranges instead of zooming.
            Chart.ViewXY.ZoomPanOptions.RightToLeftZoomAction = Arction.Wpf.Charting.RightToLeftZoomActionXY.RevertAxisRanges;

            // assign the chart to a grid space so I can place more controls with it
            Grid.SetColumnSpan(Chart, 2);
            Grid.SetRowSpan(Chart, 2);

            // set up the circle display
            Panel.SetZIndex(vbValue, 999);
            Grid.SetColumnSpan(vbValue, 2);
            Grid.SetRowSpan(vbValue, 2);
            vbValue.Visibility = Visibility.Collapsed;
            grdPatternPlot.Children.Add(vbValue);

            Chart.ContextMenu = new ContextMenu();
            MenuItem MenuItemCopy = new MenuItem();
            MenuItemCopy.Header = "Copy";
            MenuItemCopy.Click += MenuItemCopy_Click;
            Chart.ContextMenu.Items.Add(MenuItemCopy);
            grdPatternPlot.ContextMenu = new ContextMenu();
            MenuItemCopy = new MenuItem();
            MenuItemCopy.Header = "Copy";
            MenuItemCopy.Click += MenuItemCopy_Click;
            grdPatternPlot.ContextMenu.Items.Add(MenuItemCopy);
            //hide the axes and extra space
            Chart.ViewXY.YAxes[0] = new Arction.Wpf.Charting.Axes.AxisY(Chart.ViewXY)
            {
                ZoomingEnabled = false,
                PanningEnabled = false,
                Visible = false,
            };
            // Both axes span -100..100 and cannot zoom or pan. A radius of 100 from the origin
            // therefore always lands on the outer ring sized in grdPatternPlot_SizeChanged.
            YAxis.SetRange(-100, 100);
            Chart.ViewXY.LegendBoxes.Clear();
            Chart.Title.Visible = false;
            XAxis.Visible = false;
            XAxis.ZoomingEnabled = false;
            XAxis.PanningEnabled = false;
            XAxis.SetRange(-100, 100);

            tbMax.DataContext = this;
            tbMin.DataContext = this;

            // add a mouse move bit to click Pens
            Chart.MouseLeave += Chart_MouseLeave;
            // Moves are caught on the whole grid. The handler converts them to chart coordinates
            // and ignores points outside the chart.
            grdPatternPlot.MouseMove += Chart_MouseMove;
            grdPatternPlot.Children.Add(Chart);
            // A z-index of -1 keeps the chart behind the ring and label shapes in the same grid.
            Panel.SetZIndex(Chart, -1);


            //add a listener to the cursor aspect of the code
            ChartControl.chartControl.CursorSelect.PropertyChanged += CursorSelect_PropertyChanged;
            //set up the line that shows the actual cusor values
            Arction.Wpf.Charting.SeriesXY.FreeformPointLineSeries NewLine = new Arction.Wpf.Charting.SeriesXY.FreeformPointLineSeries(Chart.ViewXY, XAxis, YAxis);
            // Series 0 holds the red cursor values. Per-point coloring lets SetCount give each
            // vertex its pen's color.
            NewLine.Visible = true;
            NewLine.IndividualPointColoring = Arction.Wpf.Charting.PointColoringTarget.Points;
            NewLine.LineStyle.Color = System.Windows.Media.Colors.Red;
            NewLine.PointsVisible = true;
            NewLine.PointStyle.GradientFill = Arction.Wpf.Charting.GradientFillPoint.Solid;
            NewLine.PointStyle.Height = 10;
            NewLine.PointStyle.Width = 10;
            NewLine.PointStyle.Shape = Arction.Wpf.Charting.Shape.Ellipse;
            Chart.ViewXY.FreeformPointLineSeries.Add(NewLine);
            // Series 1 holds the blue cursor values. CursorSelect_PropertyChanged shows it only in
            // Cursors mode.
            NewLine = new Arction.Wpf.Charting.SeriesXY.FreeformPointLineSeries(Chart.ViewXY, XAxis, YAxis);
            NewLine.Visible = true;
            NewLine.IndividualPointColoring = Arction.Wpf.Charting.PointColoringTarget.Points;
            NewLine.LineStyle.Color = System.Windows.Media.Colors.Blue;
            NewLine.PointsVisible = true;
            NewLine.PointStyle.GradientFill = Arction.Wpf.Charting.GradientFillPoint.Solid;
            NewLine.PointStyle.Height = 10;
            NewLine.PointStyle.Width = 10;
            NewLine.PointStyle.Shape = Arction.Wpf.Charting.Shape.Ellipse;
            Chart.ViewXY.FreeformPointLineSeries.Add(NewLine);
            Chart.EndUpdate();

            //update the colors
            ColorSet_PropertyChanged(this, new PropertyChangedEventArgs("PlotColor"));
            ColorSet_PropertyChanged(this, new PropertyChangedEventArgs("ForeColor"));
        }

        /// <summary>
        /// Removes the pen's own Y axis and time series from this chart, each only if present.
        /// </summary>
        public void RemovePen(PlotPenSetup Pen)
        {
            if (Chart.ViewXY.YAxes.Contains(Pen.Pen.AxisY))
            {
                Chart.ViewXY.YAxes.Remove(Pen.Pen.AxisY);
            }
            if (Chart.ViewXY.PointLineSeries.Contains(Pen.Pen.PointLineSeries))
            {
                Chart.ViewXY.PointLineSeries.Remove(Pen.Pen.PointLineSeries);
            }
        }

        /// <summary>
        /// Adds the pen's axis and series only when absent, so repeated calls do not duplicate
        /// them.
        /// </summary>
        public void AddPen(PlotPenSetup Pen)
        {
            if (!Chart.ViewXY.YAxes.Contains(Pen.Pen.AxisY))
            {
                Chart.ViewXY.YAxes.Add(Pen.Pen.AxisY);
            }
            if (!Chart.ViewXY.PointLineSeries.Contains(Pen.Pen.PointLineSeries))
            {
                Chart.ViewXY.PointLineSeries.Add(Pen.Pen.PointLineSeries);
            }
        }

        private void Chart_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            vbValue.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// isBusy blocks re-entry into the mouse-move handler. isPlotting blocks re-entry into Plot
        /// and is cleared at the end of PlotData.
        /// </summary>
        private bool isBusy;
        private bool isPlotting;
        /// <summary>
        /// Reads the vertex under the cursor back into a value. It is skipped during a left-button
        /// drag and while no freeform series exists.
        /// </summary>
        private void Chart_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (isBusy || e.LeftButton == System.Windows.Input.MouseButtonState.Pressed || Chart.ViewXY.FreeformPointLineSeries.Count < 1)
            {
                return;
            }
            try
            {
                System.Windows.Point p = e.GetPosition(Chart);
                if (p.X < 0 || p.X > Chart.ActualWidth)
                {
                    return;
                }
                if (p.Y < 0 || p.Y > Chart.ActualHeight)
                {
                    return;
                }
                isBusy = true;
                // Only the series the chart reports as highlighted is searched. With none, the box
                // hides.
                Arction.Wpf.Charting.SeriesXY.FreeformPointLineSeries line = Chart.ViewXY.FreeformPointLineSeries.FirstOrDefault(w => w.IsHighlighted());
                if (line == null)
                {
                    vbValue.Visibility = Visibility.Collapsed;
                    isBusy = false;
                    return;
                }
                double x, y;
                int pointNo;
                bool Solved = line.SolveNearestDataPointByCoord((int)p.X, (int)p.Y, out x, out y, out pointNo);
                if (Solved)
                {
                    vbValue.Visibility = Visibility.Visible;
                    // Vertex i was drawn from visible pen i. The closing vertex has index equal to
                    // the pen count, so ElementAtOrDefault returns null and the box keeps its old
                    // text.
                    PlotPenSetup Pen = Pens.Where(t => t.isVisiblePattern).ElementAtOrDefault(pointNo);
                    if (Pen != null)
                    {
                        // Distance from the centre undoes the PlotData scaling: radius / 100 *
                        // (Max - Min) + Min. With Min 0 and Max 200, the point (30,40) has radius
                        // 50 and reads 100. Values clamped to the centre read back as Min.
                        double Amp = Math.Pow(Math.Pow(line.Points[pointNo].X, 2) + Math.Pow(line.Points[pointNo].Y, 2), .5) / 100 * (Max - Min) + Min;
                        vbValue.Init(Pen.Pen.Label, Pen.Pen.Color, Pen.Angle.ToString("N1"), NumFormatConverter.NumFormat(Amp));
                        p = e.GetPosition(grdPatternPlot);
                        // Places the box up and to the left of the cursor, with its left and top
                        // clamped at zero.
                        vbValue.Margin = new Thickness(Math.Max(0, p.X - vbValue.ActualWidth), Math.Max(0, p.Y - vbValue.ActualHeight), 0, 0);
                    }
                }
                else
                {
                    vbValue.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
            }
            // Reached after the empty catch as well, so any exception still releases the busy
            // flag.
            isBusy = false;
        }

        /// <summary>
        /// Keeps the plot square. The side is the smaller of the height and the width left after
        /// tb4 plus 20 units. For a 600 by 400 grid with a 40-wide tb4, the side is 400.
        /// </summary>
        private void grdPatternPlot_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double side = Math.Min(e.NewSize.Height, e.NewSize.Width - tb4.ActualWidth - 20);
            Chart.Width = side;
            Chart.Height = side;

            // L1 and L2 run the full side. The ellipse widths are 1, 3/4, 1/2 and 1/4 of the side,
            // matching the label fractions set by Min and Max.
            L1.Y2 = side;
            L2.X2 = side;
            E4.Width = side;
            E4.Height = side - 2;
            E3.Width = 3 * side / 4;
            E3.Height = 3 * side / 4 - 1.5;
            E2.Width = side / 2;
            E2.Height = side / 2 - 1;
            E1.Width = side / 4;
            E1.Height = side / 4 - 0.5;

            // Each left offset is that ring's radius plus 3. For side 400, tb4..tb0 sit at 203,
            // 153, 103, 53 and 3.
            tb4.Margin = new Thickness(side / 2 + 3, 0, 0, 3);
            tb3.Margin = new Thickness(3 * side / 8 + 3, 0, 0, 3);
            tb2.Margin = new Thickness(side / 4 + 3, 0, 0, 3);
            tb1.Margin = new Thickness(side / 8 + 3, 0, 0, 3);
            tb0.Margin = new Thickness(3, 0, 0, 3);
        }

        /// <summary>
        /// ForeColor repaints labels, axis lines and rings with one shared brush. PlotColor sets
        /// the chart background. The constructor calls this directly to apply the starting colors.
        /// </summary>
        private void ColorSet_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ForeColor")
            {
                System.Windows.Media.SolidColorBrush ForeBrush = new System.Windows.Media.SolidColorBrush(ColorSet.colorSet.ForeColor);
                tb0.Foreground = ForeBrush;
                tb1.Foreground = ForeBrush;
                tb2.Foreground = ForeBrush;
                tb3.Foreground = ForeBrush;
                tb4.Foreground = ForeBrush;

                L1.Stroke = ForeBrush;
                L2.Stroke = ForeBrush;
                E1.Stroke = ForeBrush;
                E2.Stroke = ForeBrush;
                E3.Stroke = ForeBrush;
                E4.Stroke = ForeBrush;
            }
            else if (e.PropertyName == "PlotColor")
            {
                Chart.ViewXY.GraphBackground.Color = ColorSet.colorSet.PlotColor;
            }
        }

        /// <summary>
        /// Detaching the pen grid makes Pens null, so later Plot and Min/Max calls do nothing until
        /// Pens is set again. Every saved series is removed and disposed before the list is
        /// emptied.
        /// </summary>
        public void Clear()
        {
            dgPenPlot.ItemsSource = null;
            dgPatterns.ItemsSource = null;
            isBusy = false;
            Chart.BeginUpdate();
            foreach (SavedPattern pat in SavedPatterns)
            {
                if (Chart.ViewXY.FreeformPointLineSeries.Contains(pat.line))
                {
                    Chart.ViewXY.FreeformPointLineSeries.Remove(pat.line);
                }
                pat.line.Dispose();
            }
            SavedPatterns.Clear();
            Chart.EndUpdate();
        }

        /// <summary>
        /// Picks the pens whose label contains Pattern, ignoring case, and needs at least two of
        /// them. It sorts them by the number after Pattern and spaces them evenly around the
        /// circle. It then sizes the series, auto-scales and replots.
        /// </summary>
        private void btnAutoSet_Click(object sender, RoutedEventArgs e)
        {
            // set the angles in each pen
            List<PlotPenSetup> Pens0 = new List<PlotPenSetup>();
            foreach (PlotPenSetup Pen in Pens)
            {
                if (Pen.Pen.Label.ToLower().Contains(Pattern.ToLower()))
                {
                    Pens0.Add(Pen);
                }
            }
            if (Pens0.Count < 2)
            {
                return;
            }
            int minVal = 9999;
            int maxVal = -9999;
            foreach (PlotPenSetup Pen in Pens0)
            {
                // The split is case-sensitive and drops empty pieces. Vals[1] exists only when
                // text comes before the first match: "Zone TC12" gives "12", while "TC12" gives
                // only one piece and keeps its previous angle.
                string[] Vals = Pen.Pen.Label.Split(new string[] { Pattern }, StringSplitOptions.RemoveEmptyEntries);
                if (Vals.Length > 1)
                {
                    string Num = Vals[1].Replace(" ", "");
                    // Parses ever longer prefixes and keeps the last one that succeeds. For "12A",
                    // the prefix 1 is tried, then 12, then "12A" fails, so _Angle becomes 12.
                    for (int i = 1; i <= Num.Length; i++)
                    {
                        int a;
                        if (!int.TryParse(Num.Substring(0, i), out a))
                        {
                            break;
                        }
                        if (a < minVal)
                        {
                            minVal = a;
                        }
                        if (a > maxVal)
                        {
                            maxVal = a;
                        }
                        Pen._Angle = a;
                    }
                }
            }
            // The parsed numbers only set the order. For 4 pens, diff is 90 and the angles become
            // 45, 135, 225 and 315.
            float diff = 360f / Pens0.Count;
            float offset = diff / 2;

            foreach (PlotPenSetup Pen in Pens0.OrderBy(t => t.Angle))
            {
                // Backing fields are written and change notices raised by hand, so the Angle and
                // isVisiblePattern setters do not run here.
                Pen._Angle = offset;
                Pen.NotifyPropertyChanged("Angle");
                offset += diff;
                Pen._isVisiblePattern = true;
                Pen.NotifyPropertyChanged("isVisiblePattern");
            }
            SetCount();
            btnAuto_Click(this, new RoutedEventArgs());
            Plot();
        }

        /// <summary>
        /// In Cursors mode, shows the blue series, the blue value column and the blue-pattern
        /// button. Otherwise it hides them and labels the red column plain "Value".
        /// </summary>
        private void CursorSelect_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CursorMode")
            {
                //show the extra lines
                if (ChartControl.chartControl.CursorSelect.CursorMode == CursorSelect.enumCursorMode.Cursors)
                {
                    Chart.ViewXY.FreeformPointLineSeries[1].Visible = true;
                    colBlueValue.Visibility = Visibility.Visible;
                    colRedValue.Header = "Red Value";
                    btnAddBluePattern.IsEnabled = true;
                }
                else
                {
                    Chart.ViewXY.FreeformPointLineSeries[1].Visible = false;
                    colBlueValue.Visibility = Visibility.Collapsed;
                    colRedValue.Header = "Value";
                    btnAddBluePattern.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Finds the Y extremes over every point of the visible pens' time series. With no points,
        /// minval stays above maxval.
        /// </summary>
        private void btnAuto_Click(object sender, RoutedEventArgs e)
        {
            double maxval = -1e38;
            double minval = 1e38;
            foreach (PlotPenSetup Pen in Pens.Where(t => t.isVisiblePattern))
            {
                for (int i = 0; i < Pen.Pen.PointLineSeries.PointCount; i++)
                {
                    maxval = Math.Max(maxval, Pen.Pen.PointLineSeries.Points[i].Y);
                    minval = Math.Min(minval, Pen.Pen.PointLineSeries.Points[i].Y);
                }
            }
            // The gap since the previous auto-scale picks the zoom: under 1.5 s gives High, under
            // 3 s gives Medium, otherwise Low.
            if ((DateTime.Now - LastClick).TotalSeconds < 1.5)
            {//do best fit
                NumberTools.AutoScale(ref minval, ref maxval, NumberTools.ZoomEnum.High);
            }
            else if ((DateTime.Now - LastClick).TotalSeconds < 3)
            {
                NumberTools.AutoScale(ref minval, ref maxval, NumberTools.ZoomEnum.Medium);
            }
            else
            {
                NumberTools.AutoScale(ref minval, ref maxval, NumberTools.ZoomEnum.Low);
            }
            LastClick = DateTime.Now;
            // _Min is set quietly, and the Max setter then pushes both bounds, updates the labels
            // and replots once.
            _Min = minval;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Min"));
            Max = maxval;
        }

        private void cbShow_Click(object sender, RoutedEventArgs e)
        {
            // The pen comes from the clicked row's DataContext. A hidden pen calls SelectNextPen,
            // while a shown one is marked selected.
            PlotPenSetup Pen = (sender as FrameworkElement).DataContext as PlotPenSetup;
            if (Pen == null)
            {
                return;
            }
            if (!Pen.isVisible)
            {
                Pen.SelectNextPen();
            }
            else
            {
                Pen.isSelected = true;
            }
        }

        /// <summary>
        /// Opens the shared color picker for the clicked pen, centred horizontally on the click and
        /// 40 units above it. The screen point is divided by Misc.Wfct and Misc.Hfct before use as
        /// window coordinates.
        /// </summary>
        private void GridLinePoint_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PlotPenSetup Pen = (sender as Ellipse).DataContext as PlotPenSetup;
            if (Pen == null)
            {
                return;
            }
            ColorPicker.colorPicker.Init(Pen.Pen);
            Point p = this.PointToScreen(e.GetPosition(this));
            ColorPicker.colorPicker.Left = (p.X - ColorPicker.colorPicker.Width / 2) / (Misc.Wfct);
            ColorPicker.colorPicker.Top = (p.Y - 40) / (Misc.Hfct); // 40 = about height of control from the middle is half height about
            ColorPicker.colorPicker.Show();
        }

        /// <summary>
        /// Same placement as the color picker, but opens the shared line picker for a saved
        /// pattern.
        /// </summary>
        private void GridLinePattern_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SavedPattern Pen = (sender as Grid).DataContext as SavedPattern;
            if (Pen == null)
            {
                return;
            }
            LinePicker.linePicker.Init(Pen.Pen);
            Point p = this.PointToScreen(e.GetPosition(this));
            LinePicker.linePicker.Left = (p.X - LinePicker.linePicker.Width / 2) / (Misc.Wfct);
            LinePicker.linePicker.Top = (p.Y - 40) / (Misc.Hfct);
            LinePicker.linePicker.Show();
        }

        /// <summary>
        /// Saves the current blue values of at least two visible pens as a new pattern with its own
        /// series and draws it at once.
        /// </summary>
        private void btnAddBluePattern_Click(object sender, RoutedEventArgs e)
        {
            List<PlotPenSetup> Pens0 = Pens.Where(t => t.isVisiblePattern).ToList();
            if (Pens0.Count < 2)
            {
                return;
            }
            Chart.BeginUpdate();
            Arction.Wpf.Charting.SeriesXY.FreeformPointLineSeries line = new Arction.Wpf.Charting.SeriesXY.FreeformPointLineSeries(Chart.ViewXY, XAxis, YAxis);
            Chart.ViewXY.FreeformPointLineSeries.Add(line);
            SavedPattern NewPattern = new SavedPattern(Pens0, line, true); // true = bluevalues
            SavedPatterns.Add(NewPattern);
            PlotData(line, NewPattern.DataVals.ToList(), Pens.Where(t => t.isVisiblePattern).ToList());
            Chart.EndUpdate();
        }

        /// <summary>
        /// Same as the blue button, built from the red values.
        /// </summary>
        private void btnAddRedPattern_Click(object sender, RoutedEventArgs e)
        {
            List<PlotPenSetup> Pens0 = Pens.Where(t => t.isVisiblePattern).ToList();
            if (Pens0.Count < 2)
            {
                return;
            }
            Chart.BeginUpdate();
            Arction.Wpf.Charting.SeriesXY.FreeformPointLineSeries line = new Arction.Wpf.Charting.SeriesXY.FreeformPointLineSeries(Chart.ViewXY, XAxis, YAxis);
            Chart.ViewXY.FreeformPointLineSeries.Add(line);
            SavedPattern NewPattern = new SavedPattern(Pens0, line, false); // false = redvalues
            SavedPatterns.Add(NewPattern);
            PlotData(line, NewPattern.DataVals.ToList(), Pens.Where(t => t.isVisiblePattern).ToList());
            Chart.EndUpdate();
        }

        /// <summary>
        /// Opens the shared editor on the saved list. Show runs before positioning so ActualWidth
        /// reflects the laid-out window when Left is computed.
        /// </summary>
        private void btnEditPattern_Click(object sender, RoutedEventArgs e)
        {
            if (SavedPatterns.Count < 1)
            {
                MessageBox.Show("No patterns have been saved");
                return;
            }
            Controls.Pattern.DataEdit.dataEdit.Init(SavedPatterns);
            Point p = this.PointToScreen(new Point(this.ActualWidth / 2, 150));
            Controls.Pattern.DataEdit.dataEdit.Show();
            Controls.Pattern.DataEdit.dataEdit.Left = (p.X - Controls.Pattern.DataEdit.dataEdit.ActualWidth / 2) / (Misc.Wfct);
            Controls.Pattern.DataEdit.dataEdit.Top = (p.Y) / (Misc.Hfct);
        }

        /// <summary>
        /// Takes the pattern's series off the chart and disposes it before dropping the pattern
        /// from the list.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            SavedPattern pat = (sender as Button).DataContext as SavedPattern;
            if (pat != null)
            {
                if (Chart.ViewXY.FreeformPointLineSeries.Contains(pat.line))
                {
                    Chart.ViewXY.FreeformPointLineSeries.Remove(pat.line);
                }
                pat.line.Dispose();
                SavedPatterns.Remove(pat);
            }
        }

        /// <summary>
        /// Selecting a visible pattern starts its bwHighlight worker. Hidden patterns are ignored.
        /// </summary>
        private void dgPatterns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SavedPattern pat = dgPatterns.SelectedItem as SavedPattern;
            if (pat != null)
            {
                if (pat.isVisible)
                {
                    pat.bwHighlight.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Allocates n+1 points in both fixed series for n visible pens, so PlotData can close each
        /// polygon. With 3 pens there are 4 points, the last colored like pen 0 because it returns
        /// to the first spoke. The first visible pen's Min and Max then become the plot range.
        /// </summary>
        public void SetCount()
        {
            List<PlotPenSetup> Pens0 = Pens.Where(t => t.isVisiblePattern).ToList();
            if (Pens0.Count < 2)
            {
                return;
            }
            Chart.ViewXY.FreeformPointLineSeries[0].Points = new Arction.Wpf.Charting.SeriesPoint[Pens0.Count + 1];
            Chart.ViewXY.FreeformPointLineSeries[1].Points = new Arction.Wpf.Charting.SeriesPoint[Pens0.Count + 1];
            Chart.ViewXY.FreeformPointLineSeries[0].Points[Pens0.Count].PointColor = Pens0[0].Pen.Color;
            Chart.ViewXY.FreeformPointLineSeries[1].Points[Pens0.Count].PointColor = Pens0[0].Pen.Color;
            int i = 0;
            foreach (PlotPenSetup Pen in Pens0)
            {
                Chart.ViewXY.FreeformPointLineSeries[0].Points[i].PointColor = Pen.Pen.Color;
                Chart.ViewXY.FreeformPointLineSeries[1].Points[i].PointColor = Pen.Pen.Color;
                i++;
            }
            _Min = Pens0[0].Min;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Min"));
            Max = Pens0[0].Max;
        }

        /// <summary>
        /// On a "Stroke" change, finds the sender's index among the visible pens. That index
        /// matches SetCount's vertex order, and the same vertex is recolored in both fixed series.
        /// </summary>
        private void Pen_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Stroke")
            {
                int i = 0;
                foreach (PlotPenSetup Pen0 in Pens.Where(t => t.isVisiblePattern))
                {
                    if (Pen0.Pen == sender)
                    {
                        Chart.ViewXY.FreeformPointLineSeries[0].Points[i].PointColor = Pen0.Pen.Color;
                        Chart.ViewXY.FreeformPointLineSeries[0].InvalidateData();
                        Chart.ViewXY.FreeformPointLineSeries[1].Points[i].PointColor = Pen0.Pen.Color;
                        Chart.ViewXY.FreeformPointLineSeries[1].InvalidateData();
                        break;
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Redraws the red and blue polygons and every saved pattern from the current visible pens.
        /// It needs at least two pens.
        /// </summary>
        public void Plot()
        {
            if (Pens == null || isPlotting)
            {
                return;
            }
            List<PlotPenSetup> Pens0 = Pens.Where(t => t.isVisiblePattern).ToList();
            if (Pens0.Count < 2)
            {
                return;
            }
            isPlotting = true;

            PlotData(Chart.ViewXY.FreeformPointLineSeries[0], Pens0.Select(t => (float)t.Pen.RedValue).ToList(), Pens0);
            PlotData(Chart.ViewXY.FreeformPointLineSeries[1], Pens0.Select(t => (float)t.Pen.BlueValue).ToList(), Pens0);

            foreach (SavedPattern pat in SavedPatterns)
            {
                // Saved values are paired with the current visible pens by index, so changing pen
                // visibility moves a saved polygon onto different spokes.
                PlotData(pat.line, pat.DataVals.ToList(), Pens0);
            }
        }

        /// <summary>
        /// Draws one closed polygon. Point i takes value j; once j reaches Amps.Count, or Pens.Count
        /// when a saved pattern holds more values than there are pens now, it wraps to 0 and writes
        /// one last point, so the shape ends on its first spoke. The series therefore needs
        /// Amps.Count + 1 points to close; with fewer, the loop stops at PointCount and leaves the
        /// shape open. Amps and Pens are matched by index.
        /// </summary>
        private void PlotData(Arction.Wpf.Charting.SeriesXY.FreeformPointLineSeries line, List<float> Amps, List<PlotPenSetup> Pens)
        {
            int j = 0;
            int i = 0;
            bool done = false;
            while (!done)
            {
                if (j == Amps.Count || j == Pens.Count)
                {
                    j = 0;
                    done = true;
                }
                // Radius is 100 * (value - Min) / (Max - Min), floored at 0. With Min 0 and Max
                // 200, 50 maps to 25 and any value below Min sits at the centre. Values above Max
                // go past the outer ring.
                double y = Math.Max(0, (100 * ((Amps[j] - Min) / (Max - Min))));
                //plot data based on the angle of the Pens
                line.Points[i].X = y * Math.Cos(Math.PI * (Pens[j].Angle - 90) / 180);
                line.Points[i].Y = -y * Math.Sin(Math.PI * (Pens[j].Angle - 90) / 180);
                if (done)
                {
                    break;
                }
                j += 1;
                i++;
                if (i == line.PointCount)
                {
                    break;
                }
            }
            // The chart redraws the series only after InvalidateData.
            line.InvalidateData();
            // Releases the guard that Plot set.
            isPlotting = false;
        }

        /// <summary>
        /// Copies the whole control, chart plus rings and labels, to the clipboard. It renders a
        /// VisualBrush of it into a 96-dpi bitmap the size of its rounded ActualWidth and
        /// ActualHeight. Both the chart and grid context menus use it.
        /// </summary>
        public void MenuItemCopy_Click(object sender, RoutedEventArgs e)
        {
            var element = this;
            double actualWidth = element.ActualWidth;
            double actualHeight = element.ActualHeight;
            var rtb = new RenderTargetBitmap(
                (int)Math.Round(actualWidth), (int)Math.Round(actualHeight), 96, 96, PixelFormats.Default);
            var dv = new DrawingVisual();
            using (var ctx = dv.RenderOpen())
            {
                var vb = new VisualBrush(element);
                ctx.DrawRectangle(vb, null, new Rect(new System.Windows.Point(), new System.Windows.Size(actualWidth, actualHeight)));
            }
            rtb.Render(dv);
            Clipboard.SetImage(rtb);
        }
    }
}
