/*
 * Checks VolumeController against an in-memory endpoint: stepping, setting and muting, echo
 * suppression of the app's own writes and generation checks after re-attach. Every call takes an
 * explicit timestamp, so the echo window is tested without a real clock, and the state reported
 * back uses whole percents.
 */
using AirFlyout.Services;
using Xunit;

namespace AirFlyout.Tests;

public class VolumeControllerTests
{
    /// <summary>
    /// A fixed instant that timestamps are offset from, so timing in the echo tests is
    /// deterministic.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Starts at 50% and muted, so each test can see whether a change unmutes.
    /// </summary>
    private sealed class FakeEndpoint : IVolumeEndpoint
    {
        public float MasterVolumeScalar { get; set; } = 0.5f;
        public bool Mute { get; set; } = true;
        public string DeviceName => "Speakers";
    }

    /// <summary>The volume keys step from 50%; the HUD slider sets a level.</summary>
    [Theory]
    [InlineData(false, 2, 52, false)]
    [InlineData(false, -2, 48, true)]
    [InlineData(true, 30, 30, false)]
    [InlineData(true, 0, 0, true)]
    public void StepUpOrAPositiveLevelUnmutesAndOtherwiseMuteStays(bool slider, int value, int percent, bool muted)
    {
        var endpoint = new FakeEndpoint();
        var controller = new VolumeController();
        controller.Attach(endpoint);

        // Stepping up by 2 gives 52 and unmutes, while stepping down gives 48 and keeps the mute.
        // A slider level of 30 unmutes, and 0 keeps the mute.
        var state = slider ? controller.SetVolume(value, T0) : controller.StepVolume(value, T0);

        Assert.Equal(new AudioState(percent, muted, "Speakers"), state);
        // The endpoint receives the level as a 0–1 scalar, so 52% is written as 0.52.
        Assert.Equal((percent / 100f, muted), (endpoint.MasterVolumeScalar, endpoint.Mute));
    }

    [Fact]
    public void ToggleMuteFlipsTheEndpointsMuteAndKeepsTheLevel()
    {
        var endpoint = new FakeEndpoint();
        var controller = new VolumeController();
        controller.Attach(endpoint);

        // Unmuting reports the unchanged 50% level.
        Assert.Equal(new AudioState(50, false, "Speakers"), controller.ToggleMute(T0));
        Assert.False(endpoint.Mute);
        Assert.True(controller.ToggleMute(T0).IsMuted);
        Assert.True(endpoint.Mute);
    }

    [Fact]
    public void EchoOfTheAppsOwnChangeIsDroppedAndOtherChangesAreReported()
    {
        var endpoint = new FakeEndpoint();
        var controller = new VolumeController();
        // Attach returns the generation that notifications must carry to be accepted.
        var generation = controller.Attach(endpoint);
        // This step writes the unmute first and then the 0.52 level, and each write can come back
        // as a notification.
        controller.StepVolume(2, T0);

        // The unmute write's own notification comes before the level write's echo.
        Assert.False(controller.TryProcessExternalNotification(generation, 0.5f, false, T0.AddMilliseconds(5), out _));
        // The 0.52 echo is still dropped 180 ms after the write.
        Assert.False(controller.TryProcessExternalNotification(generation, 0.52f, false, T0.AddMilliseconds(180), out _));
        // A value the controller did not write is reported, and 0.3 muted converts to 30% muted.
        Assert.True(controller.TryProcessExternalNotification(generation, 0.3f, true, T0.AddMilliseconds(181), out var state));
        Assert.Equal(new AudioState(30, true, "Speakers"), state);

        // Another app's change inside the echo window is reported too.
        controller.StepVolume(-2, T0.AddSeconds(1));
        (endpoint.MasterVolumeScalar, endpoint.Mute) = (0.3f, true);
        // Only 100 ms after its own step to 48, a different value is still reported, because it
        // does not match the written one.
        Assert.True(controller.TryProcessExternalNotification(generation, 0.3f, true, T0.AddSeconds(1).AddMilliseconds(100), out state));
        Assert.Equal(new AudioState(30, true, "Speakers"), state);
    }

    [Fact]
    public void NotificationFromAStaleGenerationIsRejected()
    {
        var controller = new VolumeController();
        var stale = controller.Attach(new FakeEndpoint());
        // Attaching again makes the first generation stale.
        controller.Attach(new FakeEndpoint());

        Assert.False(controller.TryProcessExternalNotification(stale, 0.3f, false, T0, out var state));
        // A rejected notification sets the out state to null.
        Assert.Null(state);
    }

    [Fact]
    public void NoEndpointGivesMutedZero()
    {
        var controller = new VolumeController();

        // With no endpoint the state is muted at zero with an empty device name, and stepping
        // changes nothing.
        Assert.Equal(new AudioState(0, true, ""), controller.GetState());
        Assert.Equal(new AudioState(0, true, ""), controller.StepVolume(5, T0));
    }
}
