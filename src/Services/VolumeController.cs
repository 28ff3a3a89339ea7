/*
 * Controls one replaceable volume endpoint under a lock, converting between its 0–1 scalar and
 * whole percents. Attach installs an endpoint and returns a new generation number. Callers pass
 * that number back with change notifications, so notifications from an endpoint that has since
 * been replaced are rejected. Each local change first records the values it expects and opens a
 * 180 ms window in which matching notifications are treated as echoes. When no endpoint is
 * attached, or the endpoint throws, each method returns a fallback state of 0%, muted, with an
 * empty name.
 */
using System;

namespace AirFlyout.Services;

internal interface IVolumeEndpoint
{
    float MasterVolumeScalar { get; set; }
    bool Mute { get; set; }
    string DeviceName { get; }
    /// <summary>
    /// A default interface member lets endpoints without a container ID omit it and report
    /// Guid.Empty.
    /// </summary>
    Guid ContainerId => Guid.Empty;
}

internal sealed class VolumeController
{
    private readonly object _lock = new();
    private IVolumeEndpoint? _endpoint;
    private long _generation;
    private DateTimeOffset _suppressEchoUntilUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// -1 never equals a clamped 0–100 percent, so before the first local change no notification
    /// can match it.
    /// </summary>
    private int _expectedPercent = -1;
    private bool _expectedMuted;

    public long Attach(IVolumeEndpoint endpoint)
    {
        lock (_lock)
        {
            _endpoint = endpoint;
            _generation++;
            // Closing the window stops an echo expected from the previous endpoint from hiding a
            // real change on the new one.
            _suppressEchoUntilUtc = DateTimeOffset.MinValue;
            return _generation;
        }
    }

    public AudioState GetState()
    {
        lock (_lock)
        {
            if (_endpoint is null)
            {
                return new AudioState(0, true, string.Empty);
            }

            try
            {
                // Rounding to the nearest percent means a scalar of 0.456 is reported as 46.
                return new AudioState(
                    Math.Clamp((int)System.Math.Round(_endpoint.MasterVolumeScalar * 100.0), 0, 100),
                    _endpoint.Mute,
                    _endpoint.DeviceName,
                    _endpoint.ContainerId);
            }
            catch
            {
                return new AudioState(0, true, string.Empty);
            }
        }
    }

    public AudioState StepVolume(int deltaPercent, DateTimeOffset nowUtc)
    {
        lock (_lock)
        {
            if (_endpoint is null)
            {
                return new AudioState(0, true, string.Empty);
            }

            try
            {
                var currentPercent = Math.Clamp((int)System.Math.Round(_endpoint.MasterVolumeScalar * 100.0), 0, 100);
                var nextPercent = Math.Clamp(currentPercent + deltaPercent, 0, 100);
                // Raising the volume always unmutes; a zero or negative step keeps the current
                // mute state. For example, muted at 30% with a step of +5 gives 35% and unmuted.
                var nextMuted = deltaPercent <= 0 ? _endpoint.Mute : false;

                // The change is marked before the endpoint writes, so the notifications those
                // writes raise already fall inside the echo window.
                MarkLocalMutation(nextPercent, nextMuted, nowUtc);

                if (deltaPercent > 0 && _endpoint.Mute)
                {
                    _endpoint.Mute = false;
                }

                _endpoint.MasterVolumeScalar = nextPercent / 100f;
                return new AudioState(nextPercent, nextMuted, _endpoint.DeviceName, _endpoint.ContainerId);
            }
            catch
            {
                return new AudioState(0, true, string.Empty);
            }
        }
    }

    public AudioState SetVolume(int percent, DateTimeOffset nowUtc)
    {
        lock (_lock)
        {
            if (_endpoint is null)
            {
                return new AudioState(0, true, string.Empty);
            }

            try
            {
                var nextPercent = Math.Clamp(percent, 0, 100);
                // Setting 0 keeps the current mute state, while any positive level unmutes.
                var nextMuted = nextPercent <= 0 ? _endpoint.Mute : false;

                MarkLocalMutation(nextPercent, nextMuted, nowUtc);

                if (nextPercent > 0 && _endpoint.Mute)
                {
                    _endpoint.Mute = false;
                }

                _endpoint.MasterVolumeScalar = nextPercent / 100f;
                return new AudioState(nextPercent, nextMuted, _endpoint.DeviceName, _endpoint.ContainerId);
            }
            catch
            {
                return new AudioState(0, true, string.Empty);
            }
        }
    }

    public AudioState ToggleMute(DateTimeOffset nowUtc)
    {
        lock (_lock)
        {
            if (_endpoint is null)
            {
                return new AudioState(0, true, string.Empty);
            }

            try
            {
                var muted = !_endpoint.Mute;
                var percent = Math.Clamp((int)System.Math.Round(_endpoint.MasterVolumeScalar * 100.0), 0, 100);

                MarkLocalMutation(percent, muted, nowUtc);
                _endpoint.Mute = muted;

                return new AudioState(percent, muted, _endpoint.DeviceName, _endpoint.ContainerId);
            }
            catch
            {
                return new AudioState(0, true, string.Empty);
            }
        }
    }

    public bool TryProcessExternalNotification(long generation, float masterScalar, bool muted, DateTimeOffset nowUtc, out AudioState? state)
    {
        lock (_lock)
        {
            // A mismatched generation means the notification belongs to an endpoint that has since
            // been replaced.
            if (generation != _generation || _endpoint is null)
            {
                state = null;
                return false;
            }

            var percent = Math.Clamp((int)System.Math.Round(masterScalar * 100.0), 0, 100);

            // Inside the echo window after a local change, its own notifications are dropped: the
            // echo of the expected values, and an earlier write's notification while the endpoint
            // still holds them. Any other change is reported as external.
            if (nowUtc <= _suppressEchoUntilUtc)
            {
                if (percent == _expectedPercent && muted == _expectedMuted)
                {
                    state = null;
                    return false;
                }

                try
                {
                    // This check reads the endpoint's live values. It catches the notification
                    // from an earlier write within the same change, such as the unmute carrying
                    // the old level, once the final values have been applied. If the read throws,
                    // the notification falls through and is reported.
                    if (Math.Clamp((int)System.Math.Round(_endpoint.MasterVolumeScalar * 100.0), 0, 100) == _expectedPercent
                        && _endpoint.Mute == _expectedMuted)
                    {
                        state = null;
                        return false;
                    }
                }
                catch
                {
                }
            }

            // The reported state carries the notification's own values, not a fresh read of the
            // endpoint.
            state = new AudioState(percent, muted, _endpoint.DeviceName, _endpoint.ContainerId);
            return true;
        }
    }

    private void MarkLocalMutation(int percent, bool muted, DateTimeOffset nowUtc)
    {
        _expectedPercent = percent;
        _expectedMuted = muted;
        // Each mutation restarts the window from its own timestamp, so rapid steps keep echoes
        // suppressed until 180 ms after the last one.
        _suppressEchoUntilUtc = nowUtc + TimeSpan.FromMilliseconds(180);
    }
}
