/*
 * Checks the HUD's layout math. A resolution tier comes from screen height and DPI scale, size
 * metrics come from scale mode and height, and a physical window position is placed in a work area
 * for each corner. The position rows also show the margin clamp and how the window's shadow hangs
 * outside the margin.
 */
using AirFlyout.Services;
using Xunit;

namespace AirFlyout.Tests;

public class HudLayoutCalculatorTests
{
    /// <summary>
    /// A larger DPI scale lowers the tier: 2160 rows give tier 2 at scale 1.0 but tier 1 at 1.5,
    /// and a scale below 1 still leaves 1440 at tier 1.
    /// </summary>
    [Theory]
    [InlineData(1080, 1.0, 0)]
    [InlineData(2160, 1.0, 2)]
    [InlineData(2160, 1.5, 1)]
    [InlineData(1440, 0.5, 1)]
    public void ResolutionTierFollowsEffectiveHeight(int height, double dpiScale, int tier)
        => Assert.Equal(tier, HudLayoutCalculator.ComputeResolutionTier(height, dpiScale));

    [Theory]
    [InlineData(HudScaleMode.Compact, 1080, 352, 38, 13)]
    [InlineData(HudScaleMode.Normal, 2160, 466, 52, 16)]
    [InlineData(HudScaleMode.Large, 1440, 470, 52, 16)]
    public void MetricsGrowWithScaleAndTier(HudScaleMode scale, int height, double width, double art, double titleFont)
    {
        // DPI is held at 1.0 so only scale mode and height vary between rows.
        var m = HudLayoutCalculator.ComputeMetrics(scale, height, 1.0);

        Assert.Equal((width, art, titleFont), (m.Width, m.AlbumArtSize, m.TitleFontSize));
    }

    /// <summary>
    /// A 518 x 200 DIP window holds a 466 x 150 controller inside its shadow (26 left and right,
    /// 20 top, 30 bottom); the margin is clamped to 8-80 DIPs before scaling.
    /// </summary>
    [Theory]
    [InlineData(HudPositionMode.BottomCenter, 1.0, 24, (1920 - 466) / 2 - 26, 1040 - 150 - 24 - 20)]
    [InlineData(HudPositionMode.BottomRight, 1.0, 24, 1920 - 466 - 24 - 26, 1040 - 150 - 24 - 20)]
    [InlineData(HudPositionMode.TopLeft, 1.0, 24, 24 - 26, 24 - 20)]
    [InlineData(HudPositionMode.TopRight, 1.5, 24, 1920 - 699 - 36 - 39, 36 - 30)]
    [InlineData(HudPositionMode.TopLeft, 1.0, 200, 80 - 26, 80 - 20)]
    [InlineData(HudPositionMode.TopLeft, 1.0, 0, 8 - 26, 8 - 20)]
    public void PositionKeepsTheControllerAtTheChosenCorner(HudPositionMode position, double dpi, int edge, int left, int top)
    {
        // The work area is 1920 x 1040 at the origin. For BottomRight at DPI 1, left = 1920 − 466
        // − 24 − 26 = 1404 and top = 1040 − 150 − 24 − 20 = 846. At 1.5 every DIP value is scaled
        // (699, 36, 39, 30), and margins of 200 and 0 clamp to 80 and 8, so TopLeft gives negative
        // coordinates.
        var result = HudLayoutCalculator.ComputePhysicalPosition(new HudRect(0, 0, 1920, 1040), 518, 200, dpi, position, edge);

        Assert.Equal((left, top), result);
    }
}
