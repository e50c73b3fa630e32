/*
 * Draws a labelled vertical axis beside a plot grid. The constructor builds tick lines, dashed
 * grid lines and labels once, adds itself and nine grid lines to the host grid, and hooks resize
 * and colour events. Redraw places ticks, grid lines and labels at eleven evenly spaced heights
 * whenever the host grid or the axis resizes. UpdateLabels rewrites the label texts whenever the
 * assigned Pen's AxisY range changes. The Pen setter moves both subscriptions from the old pen to
 * the new one.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Views.ViewXY;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LightPlot
    {
    /// <summary>
    /// Interaction logic for YAxis.xaml
    /// </summary>
    public partial class YAxis : UserControl
        {
        /// <summary>
        /// Host grid. Redraw reads its width and the height of its third row, so it needs at least
        /// three row definitions.
        /// </summary>
        Grid grdPlot;
        private PlotPen _Pen;
        public PlotPen Pen { get { return _Pen; }
            set
                {
                // Unhooks the old pen first so its range and colour changes stop reaching this
                // axis.
                if(_Pen!=null)
                    {
                    Pen.AxisY.RangeChanged -= AxisY_RangeChanged;
                    Pen.PropertyChanged -= _Pen_PropertyChanged;
                    }
                _Pen = value;
                if(value!=null)
                    {
                    tbTitle.Text = _Pen.Label;
                    tbTitle.Foreground = new SolidColorBrush(_Pen.Color);
                    Pen.PropertyChanged += _Pen_PropertyChanged;
                    Pen.AxisY.RangeChanged += AxisY_RangeChanged;

                    // Fills the labels at once instead of waiting for the first RangeChanged.
                    UpdateLabels();
                    }
                else
                    tbTitle.Text = "";


                }}
        /// <summary>The axis whose range the labels show.</summary>
        protected virtual AxisY Axis { get { return Pen.AxisY; } }
        List<Line> GridLines = new List<Line>();
        List<Line> Tics = new List<Line>();
        List<TextBlock> Labels = new List<TextBlock>();
        public YAxis(Grid GrdPlot)
            {
            InitializeComponent();
            this.grdPlot = GrdPlot;
            grdPlot.SizeChanged += GrdPlot_SizeChanged;
            ColorSet.colorSet.PropertyChanged += ColorSet_PropertyChanged;
            this.SizeChanged += YAxis_SizeChanged;
            // Sits above the grid lines, which are added to the same host grid at level 500.
            Panel.SetZIndex(this, 501);
            for (int i = 0; i < 12; i++)
                {
                Line l = new Line();
                Grid.SetColumn(l, 1);
                l.VerticalAlignment = VerticalAlignment.Top;
                l.HorizontalAlignment = HorizontalAlignment.Right;
                l.Stroke = new SolidColorBrush(ColorSet.colorSet.ForeColor);
                l.StrokeThickness = 1;
                l.Opacity = 0.5;
                Panel.SetZIndex(l, 500);
                Tics.Add(l);
                grdAxis.Children.Add(l);

                if (i < 10)
                    {
                    // Grid lines go to the host grid, not grdAxis, so they can stretch across the
                    // whole plot width.
                    l = new Line();
                    Grid.SetColumn(l, 1);
                    Grid.SetRow(l, 1);
                    l.VerticalAlignment = VerticalAlignment.Top;
                    l.HorizontalAlignment = HorizontalAlignment.Left;
                    l.Stroke = new SolidColorBrush(ColorSet.colorSet.ForeColor);
                    l.StrokeThickness = 1;
                    l.Opacity = 0.5;
                    l.StrokeDashArray = new DoubleCollection() { 1, 3 };
                    Panel.SetZIndex(l, 500);
                    GridLines.Add(l);
                    }

                TextBlock block = new TextBlock();
                Grid.SetColumn(block, 1);

                block.Foreground = new SolidColorBrush(ColorSet.colorSet.ForeColor);
                block.Background = new SolidColorBrush(Colors.Transparent);
                block.HorizontalAlignment = HorizontalAlignment.Right;
                block.VerticalAlignment = VerticalAlignment.Top;
                Panel.SetZIndex(block, 500);
                Labels.Add(block);
                grdAxis.Children.Add(block);
                }
            grdPlot.Children.Add(this);
            Grid.SetRow(this, 1);
            Grid.SetRowSpan(this, 2);

            // Only the first nine grid lines are attached. Redraw uses them for the inner
            // positions 1 to 9, leaving the top and bottom ticks without a grid line.
            for(int i=0;i<9;i++)
                grdPlot.Children.Add(GridLines[i]);
            }

        private void ColorSet_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
            // Recolours the eleven labels and ticks that Redraw places, plus the nine attached
            // grid lines.
            for(int i=0; i<11;i++)
                {
                Labels[i].Foreground = new SolidColorBrush(ColorSet.colorSet.ForeColor);
                Tics[i].Stroke = new SolidColorBrush(ColorSet.colorSet.ForeColor);
                if (i > 0&&i<10)
                    GridLines[i - 1].Stroke = new SolidColorBrush(ColorSet.colorSet.ForeColor);
                }
            }

        private void GrdPlot_SizeChanged(object sender, SizeChangedEventArgs e)
            {
            Redraw();
            }
        private void _Pen_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
            // Only the colour is re-read here; the title text changes only when a new Pen is set.
            tbTitle.Foreground = new SolidColorBrush(Pen.Color);
            }

        private void YAxis_SizeChanged(object sender, SizeChangedEventArgs e)
            {
            Redraw();
            }
        public void Redraw()
            {
            ChartControl.chartControl.XAxisPlot.Measure(new Size(9999, 999));
            double h = ChartControl.chartControl.XAxisPlot.DesiredSize.Height;
            // Lifts the title by half the height of the host grid's third row.
            tbTitle.Margin = new Thickness(3, -(grdPlot.RowDefinitions[2].ActualHeight / 2), 3, 0);
            for (int i = 0; i < 11; i++)
                {
                // Divides the height left after the third row and two more pixels into ten steps.
                // For ActualHeight 430 and a 28-pixel third row, 400 / 10 puts ticks at 0, 40,
                // ..., 400.
                double pos = ((ActualHeight - grdPlot.RowDefinitions[2].ActualHeight-2) * i / 10);
                Tics[i].X1 = 0;
                Tics[i].X2 = 4;
                Tics[i].Y1 = pos;
                Tics[i].Y2 = pos;
                if (i > 0&&i<10)
                    {
                    GridLines[i - 1].X2 = grdPlot.ActualWidth;
                    GridLines[i - 1].Y1 = pos;
                    GridLines[i - 1].Y2 = pos;
                    }
                // Position 0 is the top, so it gets Labels[10], the Maximum, and Labels[0], the
                // Minimum, lands at the bottom. Subtracting half the label height centres each
                // text on its tick.
                Labels[10-i].Margin = new Thickness(0, pos - (Labels[10 - i].ActualHeight / 2), 10, 0);
                }
            }

        private void AxisY_RangeChanged(object sender, RangeChangedEventArgs e)
            {
            UpdateLabels();
            }
        /// <summary>
        /// Needs Pen to be set (the XY axis needs none). The labels split the range into ten steps: Minimum 0 and Maximum 50
        /// give 0, 5, ..., 50, all formatted from the span.
        /// </summary>
        public void UpdateLabels()
            {
            for (int i = 0; i < 11; i++)
                {
                double val = Axis.Minimum + (Axis.Maximum - Axis.Minimum) * i / 10;
                // Every label uses the format chosen from the whole span, so all eleven share one
                // precision.
                string text = val.ToString(NumFormatConverter.Format(Axis.Maximum - Axis.Minimum));
                if (Labels[i].Text != text)
                    Labels[i].Text = text;
                }
            }
        }
    }
