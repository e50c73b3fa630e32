using Arction.Wpf.Charting.Axes;

namespace LightPlot
{
    /// <summary>
    /// The Y axis drawn beside the XY chart: the labels follow the chart's Y axis, the title the
    /// selected pen.
    /// </summary>
    public class XYYAxis : YAxis
    {
        private readonly XYChartControl Chart;

        public XYYAxis(XYChartControl Chart) : base(Chart.grdPlot)
        {
            this.Chart = Chart;
            Chart.YAxis.RangeChanged += (s, e) => UpdateLabels();
        }

        protected override AxisY Axis { get { return Chart.YAxis; } }
    }
}
