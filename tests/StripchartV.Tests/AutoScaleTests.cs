using WPFTools.Tools;
using Xunit;

namespace StripchartV.Tests
{
    public class AutoScaleTests
    {
        // Every autoscale widens min and max to whole steps of a power of ten: Low the power at or
        // above the range, Medium the one at or below it, High a tenth of that (repeated clicks
        // zoom in); a flat range is one step wide.
        [Theory]
        [InlineData(3.2, 47, NumberTools.ZoomEnum.Low, 0, 100)]
        [InlineData(3.2, 47, NumberTools.ZoomEnum.Medium, 0, 50)]
        [InlineData(0.032, 0.47, NumberTools.ZoomEnum.High, 0.03, 0.47)]
        [InlineData(5, 5, NumberTools.ZoomEnum.Medium, 5, 6)]
        [InlineData(0, 0, NumberTools.ZoomEnum.Medium, 0, 1)]
        public void AutoScale_WidensToWholeStepsOfEachZoomLevel(double min, double max, NumberTools.ZoomEnum zoom, double lo, double hi)
        {
            NumberTools.AutoScale(ref min, ref max, zoom);
            Assert.Equal(lo, min, 9);
            Assert.Equal(hi, max, 9);
        }
    }
}
