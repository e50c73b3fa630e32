/*
 * Draws a custom X axis as an overlay on a plot grid: eleven evenly spaced tic marks and labels
 * across the plot width, with dotted vertical grid lines at the nine interior positions. The
 * constructor builds all shapes once and places itself and the grid lines into the given grid.
 * After that, Redraw only moves the shapes when the plot grid or this control changes size.
 * UpdateLabels only rewrites label text when the chart axis range changes or ordinal mode is
 * toggled.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Titles;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LightPlot
{
  public partial class XAxis : UserControl
  {
    private Grid grdPlot;
    private AxisX AxisX;

    private bool _isOrdinal = false;
    /// <summary>
    /// Setting it reformats the labels at once, switching between date-time text and plain numbers.
    /// </summary>
    public bool isOrdinal { get { return _isOrdinal; } set { _isOrdinal = value; UpdateLabels(); } }

    public String Title { get { return tbTitle.Text; } set { tbTitle.Text = value; } }

    private List<Line> GridLines = new List<Line>();
    private List<Line> Tics = new List<Line>();
    private List<TextBlock> Labels = new List<TextBlock>();

    public XAxis(Grid grdPlot, AxisX AxisX)
    {
      InitializeComponent();

      this.grdPlot = grdPlot;
      grdPlot.SizeChanged += GrdPlot_SizeChanged;

      this.AxisX = AxisX;
      AxisX.RangeChanged += XAxis_RangeChanged;

      // Any color-set change repaints the shapes; the handler does not check which property
      // changed.
      ColorSet.colorSet.PropertyChanged += ColorSet_PropertyChanged;
      SizeChanged += XAxis_SizeChanged;

      // Draws above the chart; its tics, labels and grid lines sit just below at 500.
      Panel.SetZIndex(this, 501);

      for (int i = 0; i < 12; i++)
      {
        Line Tic = new Line();
        Tic.VerticalAlignment = VerticalAlignment.Top;
        Tic.HorizontalAlignment = HorizontalAlignment.Left;
        Tic.Stroke = new SolidColorBrush(ColorSet.colorSet.ForeColor);
        Tic.StrokeThickness = 1;
        Tic.Opacity = 0.5;
        Tic.Y2 = 4;
        Panel.SetZIndex(Tic, 500);
        Tics.Add(Tic);
        grdAxis.Children.Add(Tic);

        if (i < 10)
        {
          Line Line = new Line();
          Grid.SetColumn(Line, 1);
          Grid.SetRow(Line, 1);
          Line.VerticalAlignment = VerticalAlignment.Top;
          Line.HorizontalAlignment = HorizontalAlignment.Left;
          Line.Stroke = new SolidColorBrush(ColorSet.colorSet.ForeColor);
          Line.StrokeThickness = 1;
          Line.Opacity = 0.5;
          Line.StrokeDashArray = new DoubleCollection() { 1, 3 };
          Panel.SetZIndex(Line, 500);
          GridLines.Add(Line);
        }

        TextBlock Label = new TextBlock();
        Label.Foreground = new SolidColorBrush(ColorSet.colorSet.ForeColor);
        Label.Background = new SolidColorBrush(Colors.Transparent);
        Label.HorizontalAlignment = HorizontalAlignment.Left;
        Label.VerticalAlignment = VerticalAlignment.Top;
        Panel.SetZIndex(Label, 500);
        Labels.Add(Label);
        grdAxis.Children.Add(Label);
      }
      grdPlot.Children.Add(this);
      Grid.SetColumn(this, 1);
      Grid.SetColumnSpan(this, 2);
      Grid.SetRow(this, 2);

      // Grid lines go into the plot grid rather than this control so they can reach the full plot
      // height; they take its column 1, row 1 cell.
      for (int k = 0; k < 9; k++) { grdPlot.Children.Add(GridLines[k]); }
    }

    private void ColorSet_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      for (int i = 0; i < 11; i++)
      {
        Labels[i].Foreground = new SolidColorBrush(ColorSet.colorSet.ForeColor);
        Tics[i].Stroke = new SolidColorBrush(ColorSet.colorSet.ForeColor);
        if (i > 0 && i < 10) GridLines[i - 1].Stroke = new SolidColorBrush(ColorSet.colorSet.ForeColor);
      }
    }

    private void GrdPlot_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      Redraw();
    }

    private void XAxis_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      Redraw();
    }

    private void Redraw()
    {
      // Positions are tenths of the width left after subtracting the plot grid's column 2 and one
      // pixel. Example: width 520 with a 19 px column gives x = 0, 50, ..., 500. Interior
      // positions 1 to 9 use GridLines[i - 1], and each label is centered on its tic by its
      // current width.
      for (int i = 0; i < 11; i++)
      {
        double x = (ActualWidth - grdPlot.ColumnDefinitions[2].ActualWidth - 1) * i / 10.0;
        Tics[i].X1 = x;
        Tics[i].X2 = x;
        if (i > 0 && i < 10)
        {
          GridLines[i - 1].Y2 = grdPlot.ActualHeight;
          GridLines[i - 1].X1 = x;
          GridLines[i - 1].X2 = x;
        }
        Labels[i].Margin = new Thickness(x - Labels[i].ActualWidth / 2, 5, 0, 0);
      }
    }

    private void XAxis_RangeChanged(object sender, RangeChangedEventArgs e)
    {
      UpdateLabels();
    }

    public void UpdateLabels()
    {
      double min = AxisX.Minimum;
      double max = AxisX.Maximum;

      for (int i = 0; i < 11; i++)
      {
        // Linear steps over the visible range: min 0 and max 50 give 0.0, 5.0, ..., 50.0.
        double t = (max - min) * i / 10.0 + min;

        string s;

        if (isOrdinal)
        {
          // In ordinal mode the value counts seconds from XSpan.StartTime and shows as a date line
          // over a time line.
          DateTime d = XSpan.StartTime;
          d = d.AddSeconds(t);
          s = d.ToString("yyyy/MM/dd\r\nHH:mm:ss");
        }
        else s = t.ToString("N1");

        // Assigns only text that changed.
        if (Labels[i].Text != s) Labels[i].Text = s;
      }
    }
  }
}
