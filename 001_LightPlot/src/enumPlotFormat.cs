namespace LightPlot
{
    /// <summary>What a plot tab shows: the time strip chart, Y against an X pen, the radial pattern or a table.</summary>
    public enum enumPlotFormat { TimeStrip, XY, Pattern, Table }
}
