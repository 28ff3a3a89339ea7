/*
 * Checks how a HUD performance mode and a power snapshot resolve to a refresh interval and to
 * whether the seasonal animation and live spectrum run.
 */
using AirFlyout.Services;
using Xunit;

namespace AirFlyout.Tests;

public class PowerProfileServiceTests
{
    /// <summary>
    /// Auto steps down from 16 ms on mains to 22 ms on battery, and to 33 ms with both effects off
    /// under battery saver. Performance keeps 16 ms even with the saver on, and Eco is always 33 ms
    /// with the effects off.
    /// </summary>
    [Theory]
    [InlineData(HudPerformanceMode.Auto, false, false, 16, true)]
    [InlineData(HudPerformanceMode.Auto, true, false, 22, true)]
    [InlineData(HudPerformanceMode.Auto, true, true, 33, false)]
    [InlineData(HudPerformanceMode.Performance, true, true, 16, true)]
    [InlineData(HudPerformanceMode.Eco, false, false, 33, false)]
    public void ProfileFollowsModeAndPower(HudPerformanceMode mode, bool onBattery, bool saver, int intervalMs, bool animated)
    {
        // Battery level is held at 50 so only the battery and saver flags vary.
        var profile = PowerProfileService.ResolveProfile(mode, new PowerSnapshot(onBattery, 50, saver));

        Assert.Equal(intervalMs, profile.InteractiveIntervalMs);
        Assert.Equal(animated, profile.AnimateSeason);
        Assert.Equal(animated, profile.AllowLiveSpectrum);
    }
}
