/*
 * Hosts a LightningChart plot with overlay axes, plus a second chart that shows the full ranges
 * while the main plot is zoomed. The built-in axes are hidden, and XAxisPlot and YAxisPlot draw
 * the scales from the axis ranges. Mouse input drives the view: a left drag rubber-band zooms, a
 * middle drag pans while zoomed, the wheel zooms about the cursor, and hovering shows the nearest
 * value of the highlighted series. Assigning Pens puts each pen's series into both charts. It also
 * selects one pen whose Min and Max set the Y range and the limits that panning and zooming are
 * clamped to.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Linq;
using WPFTools.Controls;
using Arction.Wpf.Charting.Titles;

namespace LightPlot
{
  public sealed partial class XYChartControl : UserControl, INotifyPropertyChanged
  {
    /// <summary>
    /// Clearing the flag drops the zoom stack and restores the revert ranges of X and every Y axis
    /// in one update. The zoom chart, with the full ranges, shows while it is set.
    /// </summary>
    public bool isZoomed { get { return _isZoomed; } set { _isZoomed = value; ZoomChart.Visibility = value ? Visibility.Visible : Visibility.Collapsed; if (value) ZoomChart.ViewXY.XAxes[0].SetRange(XAxis.RangeRevertMinimum, XAxis.RangeRevertMaximum); else { Chart.BeginUpdate(); Chart.ViewXY.ClearZoomStack(); XAxis.SetRange(XAxis.RangeRevertMinimum, XAxis.RangeRevertMaximum); foreach (var axisY in Chart.ViewXY.YAxes) axisY.SetRange(axisY.RangeRevertMinimum, axisY.RangeRevertMaximum); Chart.EndUpdate(); } } }
    private bool _isZoomed = false;

    public AxisX XAxis { get { return Chart.ViewXY.XAxes[0]; } }
    public AxisY YAxis { get { return Chart.ViewXY.YAxes[0]; } }

    /// <summary>
    /// Set from a left press until release while the rubber band is drawn.
    /// </summary>
    private bool isZooming = false;
    /// <summary>
    /// Set from a middle press until release, and only while zoomed.
    /// </summary>
    private bool isPanning = false;
    /// <summary>
    /// Press position in Chart coordinates; the zoom rectangle and the pan offsets are measured
    /// from it.
    /// </summary>
    private Point LastPt;
    /// <summary>
    /// Axis ranges at the start of a pan; each move shifts from these, so offsets do not
    /// accumulate.
    /// </summary>
    private double LastX1, LastX2, LastY1, LastY2;

    public event PropertyChangedEventHandler PropertyChanged;

    public LightningChart Chart = new LightningChart();
    public XAxis XAxisPlot;
    public XYYAxis YAxisPlot;
    public ValueBox vbValue = new ValueBox();
    /// <summary>
    /// Held while a pan step, hover lookup or wheel zoom runs; the move and wheel handlers skip
    /// that work while it is set.
    /// </summary>
    private bool isBusy = false;

    /// <summary>
    /// Applies the font to both overlay axes and its size to the value box.
    /// </summary>
    public FontObject FontObject { get { return _FontObject; } set { _FontObject = value; value.SetFont(YAxisPlot); value.SetFont(XAxisPlot); vbValue.FontSize = value.FontSize; } }
    private FontObject _FontObject = new FontObject(new TextBlock());

    public XYChartControl()
    {
      #region " Setup "

      InitializeComponent();

      ColorSet.colorSet.PropertyChanged += ColorSet_PropertyChanged;

      // With automatic margins off and zero margins the graph fills its grid cell, which the
      // overlay axes measure to place their tics.
      Chart.ViewXY.AxisLayout.AutoAdjustMargins = false;
      Chart.ViewXY.Margins = new Thickness(0);

      PlotCursor.Init(Chart);

      // Value box drawn above everything in the plot area and hidden until a hover finds a nearby
      // point.
      Panel.SetZIndex(vbValue, 1999);
      Grid.SetColumn(vbValue, 1);
      Grid.SetRow(vbValue, 1);
      Grid.SetColumnSpan(vbValue, 2);
      vbValue.Visibility = Visibility.Hidden;
      grdPlot.Children.Add(vbValue);

      Chart.ContextMenu = new ContextMenu();
      MenuItem mi = new MenuItem();
      mi.Header = "Copy";
      mi.Click += MenuItemCopy_Click;
      Chart.ContextMenu.Items.Add(mi);
      mi = new MenuItem();
      mi.Header = "Undo Zoom/Pan";
      mi.Click += MenuItemUnZoom_Click;
      Chart.ContextMenu.Items.Add(mi);

      // Batches the settings below until EndUpdate.
      Chart.BeginUpdate();

      Chart.ChartBackground.GradientFill = GradientFill.Solid;
      Chart.ViewXY.GraphBackground.GradientFill = GradientFill.Solid;

      Chart.ViewXY.ZoomPanOptions.RightToLeftZoomAction = RightToLeftZoomActionXY.RevertAxisRanges;

      // The overlay Y axis replaces the built-in one; the 0 to 100 range holds until SetYRange
      // applies a selected pen's limits.
      YAxisPlot = new XYYAxis(this);
      YAxis.Visible = false;

      Chart.ViewXY.LegendBoxes.Clear();
      YAxis.SetRange(0, 100);
      Chart.Title.Text = "";
      Chart.Title.Highlight = Highlight.Off;
      Chart.Title.Font = new WpfFont("Segoe UI", 14, false, false);

      // The overlay X axis adds itself to grdPlot and follows this axis's range changes.
      XAxisPlot = new XAxis(grdPlot, XAxis);
      XAxis.Visible = false;
      XAxis.SetRange(0, 100);

      rZoomMain.Visibility = Visibility.Hidden;

      // Press and wheel use preview events so these handlers run before the chart's own bubbling
      // handlers. Movement is taken from grdPlot, with positions still read relative to Chart.
      Chart.PreviewMouseDown += Chart_MouseDown;
      Chart.MouseUp += Chart_MouseUp;
      Chart.PreviewMouseWheel += Chart_MouseWheel;
      grdPlot.MouseMove += Chart_MouseMove;

      Chart.ViewXY.ZoomPanOptions.MultiTouchPanEnabled = false;
      Chart.ViewXY.ZoomPanOptions.MultiTouchZoomEnabled = false;

      Chart.EndUpdate();

      ZoomChart.ViewXY.AxisLayout.AutoAdjustMargins = false;
      ZoomChart.ViewXY.Margins = new Thickness(0);
      ZoomChart.ViewXY.LegendBoxes.Clear();
      ZoomChart.ViewXY.XAxes[0].Visible = false;
      ZoomChart.ViewXY.YAxes[0].Visible = false;

      Grid.SetColumn(Chart, 1);
      Grid.SetRow(Chart, 1);
      grdPlot.Children.Add(Chart);

      // Applies the current plot and foreground colors once, as if both had just changed.
      ColorSet_PropertyChanged(this, new PropertyChangedEventArgs("PlotColor"));
      ColorSet_PropertyChanged(this, new PropertyChangedEventArgs("ForeColor"));

      #endregion
    }

    private void ColorSet_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Property names other than these two are ignored.
      if (e.PropertyName == "ForeColor")
      {
        YAxisPlot.tbTitle.Foreground = new SolidColorBrush(ColorSet.colorSet.ForeColor);
        Chart.Title.Color = ColorSet.colorSet.ForeColor;
      }
      else if (e.PropertyName == "PlotColor")
      {
        Chart.ViewXY.GraphBackground.Color = ColorSet.colorSet.PlotColor;
        ZoomChart.ViewXY.GraphBackground.Color = ColorSet.colorSet.PlotColor;
      }
    }

    public void ClearLabels()
    {
      // Walks backwards so removing a child does not shift the ones not yet checked.
      for (int i = grdPlot.Children.Count - 1; i >= 0; i--)
        if (grdPlot.Children[i].GetType() == typeof(Controls.XYControls.PlotLabel)) grdPlot.Children.Remove(grdPlot.Children[i]);
    }
    private void Chart_MouseDown(object sender, MouseButtonEventArgs e)
    {
      // Recorded for every button.
      LastPt = e.GetPosition(Chart);
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        // Starts the rubber band as a zero-size rectangle at the press point. Capturing the mouse
        // keeps move and up events coming when the pointer leaves the chart.
        isZooming = true;
        rZoomMain.Visibility = Visibility.Visible;
        rZoomMain.Margin = new Thickness(LastPt.X, LastPt.Y, 0, 0);
        rZoomMain.Width = 0;
        rZoomMain.Height = 0;
        Chart.CaptureMouse();
      }
      else if (e.MiddleButton == MouseButtonState.Pressed && isZoomed)
      {
        // The current ranges become the fixed base for the whole drag.
        isPanning = true;
        LastX1 = XAxis.Minimum;
        LastX2 = XAxis.Maximum;
        LastY1 = YAxis.Minimum;
        LastY2 = YAxis.Maximum;
        Chart.CaptureMouse();
        Mouse.OverrideCursor = Cursors.ScrollAll;
      }
      // Every press is marked handled, whichever button it is.
      e.Handled = true;
    }

    private void Chart_MouseMove(object sender, MouseEventArgs e)
    {
      try
      {
        if (isZooming)
        {
          Point pt = e.GetPosition(Chart);
          // Normalizes the rectangle so any drag direction works: press (200,100) with pointer
          // (150,180) gives margin (150,100), width 50, height 80.
          var x = Math.Min(pt.X, LastPt.X);
          var y = Math.Min(pt.Y, LastPt.Y);
          var w = Math.Abs(pt.X - LastPt.X);
          var h = Math.Abs(pt.Y - LastPt.Y);
          rZoomMain.Margin = new Thickness(x, y, 0, 0);
          rZoomMain.Width = w;
          rZoomMain.Height = h;
          e.Handled = true;
        }

        if (!isBusy && isPanning)
        {
          isBusy = true;
          Point pt = e.GetPosition(Chart);
          Chart.BeginUpdate();
          // Pixel movement is scaled by the visible span. With a 1000 px chart showing 20 units, a
          // 100 px drag right gives xDiff 2 and the range moves 2 down, so the data follows the
          // mouse. The clamps shrink the shift so neither bound leaves its revert limit.
          double xDiff = (((pt.X - LastPt.X) / Chart.ActualWidth) * (XAxis.Maximum - XAxis.Minimum));
          if (LastX1 - xDiff < XAxis.RangeRevertMinimum) xDiff = LastX1 - XAxis.RangeRevertMinimum;
          if (LastX2 - xDiff > XAxis.RangeRevertMaximum) xDiff = LastX2 - XAxis.RangeRevertMaximum;
          XAxis.SetRange(LastX1 - xDiff, LastX2 - xDiff);
          // Screen Y grows downward, so the difference is taken the other way round.
          double yDiff = (((LastPt.Y - pt.Y) / Chart.ActualHeight) * (YAxis.Maximum - YAxis.Minimum));
          if (LastY1 - yDiff < YAxis.RangeRevertMinimum) yDiff = LastY1 - YAxis.RangeRevertMinimum;
          if (LastY2 - yDiff > YAxis.RangeRevertMaximum) yDiff = LastY2 - YAxis.RangeRevertMaximum;
          YAxis.SetRange(LastY1 - yDiff, LastY2 - yDiff);
          Chart.EndUpdate();
          isBusy = false;
        }

        // The hover readout runs with no left button held and more than one series present; it
        // uses the first highlighted series.
        if (!isBusy && e.LeftButton != MouseButtonState.Pressed && Chart.ViewXY.FreeformPointLineSeries.Count > 1)
        {
          isBusy = true;

          Point pt = e.GetPosition(Chart);
          FreeformPointLineSeries ffline = Chart.ViewXY?.FreeformPointLineSeries.FirstOrDefault(w => w.IsHighlighted());

          if (ffline == null)
          {
            vbValue.Visibility = Visibility.Hidden;
            isBusy = false;
            return;
          }

          if (ffline.SolveNearestDataPointByCoord((int)pt.X, (int)pt.Y, out double dpX, out double dpY, out int dpIndex))
          {
            double mouseYValue;
            YAxis.CoordToValue((float)pt.Y, out mouseYValue, true);

            double mouseXValue;
            XAxis.CoordToValue((int)pt.X, out mouseXValue, false, true);

            // A point counts only within 5% of the visible span on both axes. With X shown from 0
            // to 200 the tolerance is 10, so a point at 57 with the mouse at 70 hides the box.
            if (Math.Abs(dpX - mouseXValue) > (0.05 * (XAxis.Maximum - XAxis.Minimum)) || Math.Abs(dpY - mouseYValue) > (0.05 * (YAxis.Maximum - YAxis.Minimum)))
            {
              vbValue.Visibility = Visibility.Hidden;
              isBusy = false;
              return;
            }

            vbValue.Visibility = Visibility.Visible;

            string x = NumFormatConverter.NumFormat(dpX);
            string seriesName = ffline.Title.Text;
            vbValue.Init(seriesName, ffline.LineStyle.Color, x, NumFormatConverter.NumFormat(dpY));

            pt = e.GetPosition(Chart);
            // Placed up and left of the cursor, with each margin clamped at 0.
            vbValue.Margin = new Thickness(Math.Max(0, pt.X - vbValue.ActualWidth), Math.Max(0, pt.Y - vbValue.ActualHeight), 0, 0);

            isBusy = false;
            return;
          }
        }
      }
      catch { }

      // Reached whenever the hover branch did not return, including after an exception, so the box
      // hides.
      isBusy = false;
      vbValue.Visibility = Visibility.Hidden;
    }

    private void Chart_MouseUp(object sender, MouseButtonEventArgs e)
    {
      if (isZooming)
      {
        isZooming = false;

        rZoomMain.Visibility = Visibility.Hidden;

        Chart.BeginUpdate();
        // Rectangles of 50 px or less in either direction are ignored. The margin is in Chart
        // coordinates: the left and right edges become the X range, the bottom edge the Y minimum
        // and the top edge the Y maximum.
        if (rZoomMain.Width > 50 && rZoomMain.ActualHeight > 50)
        {
          Point p = e.GetPosition(grdPlot);
          if (p.X > LastPt.X) p.X = LastPt.X;
          if (p.Y > LastPt.Y) p.Y = LastPt.Y;
          double l, r;
          XAxis.CoordToValue((int)rZoomMain.Margin.Left, out l, false, true);
          XAxis.CoordToValue((int)(rZoomMain.Margin.Left + rZoomMain.ActualWidth), out r, false, true);
          XAxis.SetRange(l, r);
          double b, t;
          YAxis.CoordToValue((float)(rZoomMain.Margin.Top + rZoomMain.ActualHeight), out b, false);
          YAxis.CoordToValue((float)(rZoomMain.Margin.Top), out t, false);
          YAxis.SetRange(b, t);
          e.Handled = true;
          // The first zoom shows the overview chart.
          if (!isZoomed) isZoomed = true;
        }
        Chart.EndUpdate();
      }
      // Runs for any button, ending a pan and restoring the cursor.
      isPanning = false;
      Chart.ReleaseMouseCapture();
      Mouse.OverrideCursor = null;
    }

    private void Chart_MouseWheel(object sender, MouseWheelEventArgs e)
    {
      e.Handled = true;
      Point pt = e.GetPosition(Chart);
      // Ignored while another handler is busy or when the pointer is left or right of the chart.
      if (isBusy || pt.X < 0 || pt.X > Chart.ActualWidth) return;
      // Wheel up zooms in by 1.2 and wheel down zooms out by the same factor; a zero delta does
      // nothing.
      double ratio = 1.2;
      if (e.Delta > 0) ratio = 1.2;
      else if (e.Delta < 0) ratio = 1 / ratio;
      else return;

      isBusy = true;

      Chart.BeginUpdate();

      bool bRevert = true;

      XAxis.CoordToValue((int)pt.X, out double x, false, true);
      double l = XAxis.Minimum;
      double r = XAxis.Maximum;
      // Bounds scale about the value under the cursor, which stays in place. For range 0 to 100
      // with the cursor at 40, zooming in gives l = 40 - 40 / 1.2 ≈ 6.67 and r = 40 + 60 / 1.2 =
      // 90.
      l = x - (x - l) / ratio; r = x + (r - x) / ratio;
      // A bound past its revert limit is held at it. bRevert stays true only while every bound so
      // far has passed its limit. When all four X and Y bounds overshoot, the final isZoomed =
      // false restores the full ranges.
      bRevert &= l < XAxis.RangeRevertMinimum;
      if (l < XAxis.RangeRevertMinimum) l = XAxis.RangeRevertMinimum;
      bRevert &= r > XAxis.RangeRevertMaximum;
      if (r > XAxis.RangeRevertMaximum) r = XAxis.RangeRevertMaximum;
      XAxis.SetRange(l, r);

      YAxis.CoordToValue((int)pt.Y, out double y, false);
      double b = YAxis.Minimum;
      double t = YAxis.Maximum;
      b = y - (y - b) / ratio; t = y + (t - y) / ratio;
      bRevert &= b < YAxis.RangeRevertMinimum;
      if (b < YAxis.RangeRevertMinimum) b = YAxis.RangeRevertMinimum;
      bRevert &= t > YAxis.RangeRevertMaximum;
      if (t > YAxis.RangeRevertMaximum) t = YAxis.RangeRevertMaximum;
      YAxis.SetRange(b, t);

      // Marks the view zoomed and shows the overview chart, even when zooming out.
      isZoomed = true;

      isBusy = false;
      Chart.EndUpdate();
      if (bRevert) isZoomed = false;
    }

    public void MenuItemCopy_Click(object sender, RoutedEventArgs e)
    {
      // Renders the whole control at 96 DPI. Drawing it through a VisualBrush into a DrawingVisual
      // puts it at the bitmap's origin whatever its position in its parent.
      FrameworkElement fe = this;
      RenderTargetBitmap bmp = new RenderTargetBitmap(
            (int)Math.Round(fe.ActualWidth), (int)Math.Round(fe.ActualHeight),
            96, 96, PixelFormats.Default);

      DrawingVisual drv = new DrawingVisual();

      using (DrawingContext dc = drv.RenderOpen())
      {
        VisualBrush vb = new VisualBrush(fe);
        dc.DrawRectangle(vb, null, new Rect(new Point(), new Size(fe.ActualWidth, fe.ActualHeight)));
      }
      bmp.Render(drv);
      Clipboard.SetImage(bmp);
    }

    private void MenuItemUnZoom_Click(object sender, RoutedEventArgs e)
    {
      isZoomed = false;
    }

    /// <summary>
    /// Shared instance created when the type is first used.
    /// </summary>
    public static XYChartControl chartControl { get; } = new XYChartControl();

    private ObservableCollection<PlotPenSetup> _Pens;
    /// <summary>The pens of the shown plot tab; their XY lines are put on both charts.</summary>
    public ObservableCollection<PlotPenSetup> Pens
    {
      get { return _Pens; }
      set
      {
        // The previous pens' series leave both charts first; a null value stops after that, which
        // is how Clear empties the plot.
        if (_Pens != null)
          foreach (PlotPenSetup ps in _Pens)
            RemovePen(ps);
        _Pens = value;
        dgPenPlot.ItemsSource = value;
        if (value == null) return;
        foreach (PlotPenSetup ps in value)
        {
          Chart.ViewXY.FreeformPointLineSeries.Add(ps.Pen.XYPointLineSeries);
          ZoomChart.ViewXY.FreeformPointLineSeries.Add(ps.Pen.XYZoomPointLineSeries);
        }
        // Prefers the first selected non-X pen, then the first visible one; if neither exists, no
        // pen is selected here.
        PlotPenSetup selected = value.FirstOrDefault(t => t.isSelected && !t.isXPen);
        if (selected == null) selected = value.FirstOrDefault(t => t.isVisible && !t.isXPen);
        if (selected != null) SelectPen(selected);
      }
    }

    public void RemovePen(PlotPenSetup Pen)
    {
      Chart.ViewXY.FreeformPointLineSeries.Remove(Pen.Pen.XYPointLineSeries);
      ZoomChart.ViewXY.FreeformPointLineSeries.Remove(Pen.Pen.XYZoomPointLineSeries);
      // The Y axis drops the pen only if it was showing it.
      if (YAxisPlot.Pen == Pen.Pen) YAxisPlot.Pen = null;
    }

    private PlotPen SelectedPen;

    /// <summary>The Y axis shows the selected pen and takes its scale.</summary>
    public void SelectPen(PlotPenSetup Pen)
    {
      // Unhooks the old pen so only the selected pen's Min and Max changes reach SetYRange. The
      // argument must not be null.
      if (SelectedPen != null) SelectedPen.PropertyChanged -= SelectedPen_PropertyChanged;
      SelectedPen = Pen.Pen;
      SelectedPen.PropertyChanged += SelectedPen_PropertyChanged;
      YAxisPlot.Pen = Pen.Pen;
      dgPenPlot.Select(Pen);
      SetYRange();
    }

    private void SelectedPen_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "Max" || e.PropertyName == "Min") SetYRange();
    }

    private void SetYRange()
    {
      foreach (AxisY axisY in new[] { YAxis, ZoomChart.ViewXY.YAxes[0] })
      {
        // Both charts' Y axes take the pen's limits as their range and revert limits. These limits
        // also bound panning and wheel zoom, and setting them discards any Y zoom.
        axisY.RangeRevertMinimum = SelectedPen.Min;
        axisY.RangeRevertMaximum = SelectedPen.Max;
        axisY.SetRange(SelectedPen.Min, SelectedPen.Max);
      }
    }

    public void Clear()
    {
      // Removes all series, restores the full ranges and hides the overview chart, then removes
      // the plot labels.
      Pens = null;
      isZoomed = false;
      ClearLabels();
    }

    public void BeginUpdate()
    {
      // Batches changes on both charts and must be paired with EndUpdate.
      Chart.BeginUpdate();
      ZoomChart.BeginUpdate();
    }

    public void EndUpdate()
    {
      Chart.EndUpdate();
      ZoomChart.EndUpdate();
    }

    /// <summary>
    /// Write-only switches passed on to the pen grid and the sample panel.
    /// </summary>
    public bool ShowGroup { set { dgPenPlot.ShowGroup = value; } }

    public bool ShowSample { set { spSample.Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }

    /// <summary>Shows each pen's last value while sampling.</summary>
    public bool ShowValue { set { dgPenPlot.ShowValues(value, false); } }
  }
}
