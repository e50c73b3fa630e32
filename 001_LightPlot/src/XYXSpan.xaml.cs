/*
 * Edits the X range of a shared chart's first X axis through two text boxes bound to Min and Max.
 * The range is stored as the axis revert limits, copied into the current pen setup, and applied to
 * the main chart and, when zoomed, to the zoom chart. PropertyChanged then refreshes the boxes.
 * Assigning a pen loads its limits through the same setters.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace LightPlot
{
    /// <summary>
    /// Interaction logic for XYXSpan.xaml
    /// </summary>
    public partial class XYXSpan : UserControl, INotifyPropertyChanged
    {
        Arction.Wpf.Charting.Axes.AxisX AxisX =>
    XYChartControl.chartControl.Chart.ViewXY.XAxes[0];

        PlotPenSetup _Xpen;

        public PlotPenSetup Xpen
        {
            get { return _Xpen; }
            set
            {
                _Xpen = value;
                if (value == null) return;
                // The order keeps each intermediate SetRange from inverting. Going from 0..10 to
                // 20..30, setting Max first gives 0..30 and then 20..30, whereas setting Min first
                // would give 20..10.
                if (Xpen.Max > Min)
                {
                    Max = Xpen.Max;
                    Min = Xpen.Min;
                }
                else
                {
                    Min = Xpen.Min;
                    Max = Xpen.Max;
                }
            }
        }


        public double Min
        {
            // Reads the revert limit, not the axis Minimum, so while zoomed it can differ from the
            // visible range.
            get { return AxisX.RangeRevertMinimum; }
            set
            {
                if (value == AxisX.RangeRevertMinimum) return;
                AxisX.RangeRevertMinimum = value;
                if (Xpen != null)
                {
                    Xpen.Min = value;
                }
                // While zoomed, the main axis only moves when the new minimum narrows its visible
                // span; the zoom chart below always gets the full range.
                if (!XYChartControl.chartControl.isZoomed || value > AxisX.Minimum)
                {
                    XYChartControl.chartControl.BeginUpdate();
                    AxisX.SetRange(value, Max);
                    XYChartControl.chartControl.EndUpdate();
                }

                if (XYChartControl.chartControl.isZoomed)
                {
                    XYChartControl.chartControl.ZoomChart.BeginUpdate();
                    XYChartControl.chartControl.ZoomChart.ViewXY.XAxes[0].SetRange(Min, Max);
                    XYChartControl.chartControl.ZoomChart.EndUpdate();
                }
                PropertyChanged?.Invoke(this,new PropertyChangedEventArgs("Min"));
            }
        }

        public double Max
        {
            get { return AxisX.RangeRevertMaximum; }
            set
            {
                if (value == AxisX.RangeRevertMaximum) return;
                AxisX.RangeRevertMaximum = value;
                if (Xpen != null)
                {
                    Xpen.Max = value;
                }
                // Mirrors Min: while zoomed, only a smaller maximum reaches the main axis.
                if (!XYChartControl.chartControl.isZoomed || value <AxisX.Maximum)
                { 
                 XYChartControl.chartControl.BeginUpdate();
                AxisX.SetRange(Min, value);
                XYChartControl.chartControl.EndUpdate();
                }
                if (XYChartControl.chartControl.isZoomed)
                {
                    XYChartControl.chartControl.ZoomChart.BeginUpdate();
                    XYChartControl.chartControl.ZoomChart.ViewXY.XAxes[0].SetRange(Min, Max);
                    XYChartControl.chartControl.ZoomChart.EndUpdate();
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Max"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public XYXSpan()
        {
            InitializeComponent();
            // Bindings in both boxes resolve against this control's Min and Max.
            tbMin.DataContext = this;
            tbMax.DataContext = this;
        }

        private void btnAuto_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until a pen has been assigned.
            Xpen?.AutoScale(false);

        }
    }
}
