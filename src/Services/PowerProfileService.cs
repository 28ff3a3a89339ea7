namespace AirFlyout.Services;

/// <summary>
/// Watches the system power state and maps it, with the user's performance mode, to a frame
/// budget: 60 FPS on mains and in Performance, 45 FPS on battery in Auto, 30 FPS in Eco and
/// under battery saver (no season animation, no live spectrum), as the PerfState* texts say.
/// </summary>
public sealed class PowerProfileService : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    private readonly Timer _timer;
    private PowerSnapshot _last;

    /// <summary>Raised on a pool thread when the power state changes; App marshals to the UI.</summary>
    public event Action<PowerSnapshot>? PowerStateChanged;

    public PowerProfileService()
    {
        // Polled rather than hooked: battery saver switches raise no power-status broadcast.
        _last = QuerySystemPower();
        _timer = new Timer(_ => Poll(), null, PollInterval, PollInterval);
    }

    private void Poll()
    {
        var now = QuerySystemPower();
        if (now == _last) return;
        _last = now;
        PowerStateChanged?.Invoke(now);
    }

    /// <summary>The current power state; mains power when Windows cannot tell.</summary>
    public static PowerSnapshot QuerySystemPower()
    {
        if (!NativeMethods.GetSystemPowerStatus(out var s)) return default;
        return new PowerSnapshot(
            IsOnBattery: s.ACLineStatus == 0,
            BatteryPercent: s.BatteryLifePercent <= 100 ? s.BatteryLifePercent : null,
            IsBatterySaverOn: s.SystemStatusFlag == 1);
    }

    public static FrameBudgetProfile ResolveProfile(HudPerformanceMode mode, PowerSnapshot power)
    {
        var tier = mode switch
        {
            HudPerformanceMode.Performance => EffectivePowerTier.FullPerformance,
            HudPerformanceMode.Eco => EffectivePowerTier.EcoSaver,
            _ when power.IsBatterySaverOn => EffectivePowerTier.EcoSaver,
            _ when power.IsOnBattery => EffectivePowerTier.BalancedBattery,
            _ => EffectivePowerTier.FullPerformance
        };
        return tier switch
        {
            EffectivePowerTier.FullPerformance => new(tier, 16, 16, 33, 16, 1.0 / 60, true, true, 1.0),
            EffectivePowerTier.BalancedBattery => new(tier, 22, 22, 50, 22, 1.0 / 45, true, true, 0.75),
            _ => new(tier, 33, 33, 100, 33, 1.0 / 30, false, false, 0.5)
        };
    }

    public void Dispose() => _timer.Dispose();
}
