using System.Windows.Controls;

namespace LightPlot.Controls.XYControls
{
    /// <summary>A text label placed on the XY plot grid; XYChartControl.ClearLabels removes them all.</summary>
    public class PlotLabel : TextBlock
    {
    }
}
