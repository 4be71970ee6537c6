using DorriRix.Core.Geo;

namespace DorriRix.Tests.Core;

public class OffScreenIndicatorTests
{
    // View 400×300, margin 36: the inset rectangle is x 36…364, y 36…264, centre (200, 150).
    [Theory]
    [InlineData(1000, 150, 364, 150, 0)]     // right
    [InlineData(200, 1000, 200, 264, 90)]    // below (screen y down → clockwise)
    [InlineData(-600, 150, 36, 150, 180)]    // left
    [InlineData(200, -500, 200, 36, -90)]    // above
    [InlineData(1200, 650, 364, 232, 26.565)] // right and down: leaves through the right side
    public void PointBeyondEdgeGivesEdgeAndAngle(double x, double y, double edgeX, double edgeY, double angle)
    {
        var result = OffScreenIndicatorCalculator.Calculate(400, 300, x, y, 1234);

        Assert.True(result.IsOffScreen);
        Assert.Equal(edgeX, result.EdgeX, 6);
        Assert.Equal(edgeY, result.EdgeY, 6);
        Assert.Equal(angle, result.AngleDegrees, 3);
        Assert.Equal("1.2 km", result.DistanceText);
    }

    [Fact]
    public void PointInsideMarginIsOnScreen()
    {
        var result = OffScreenIndicatorCalculator.Calculate(400, 300, 360, 40, 850);

        Assert.False(result.IsOffScreen);
        Assert.Equal("850 m", result.DistanceText);
    }
}
