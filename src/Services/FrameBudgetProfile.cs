namespace AirFlyout.Services;

/// <summary>
/// How much drawing the HUD and the spectrum may do under a power tier. Intervals are in ms: the
/// render loop runs at InteractiveIntervalMs while something moves under the user's hand, at
/// AmbientIntervalMs for the equalizer, particles and marquee, otherwise at TimelineIntervalMs.
/// </summary>
public sealed record FrameBudgetProfile(
    EffectivePowerTier Tier,
    int InteractiveIntervalMs,
    int AmbientIntervalMs,
    int TimelineIntervalMs,
    int FftIntervalMs,
    double SeasonStepSec,
    bool AnimateSeason,
    bool AllowLiveSpectrum,
    double ParticleDensityMultiplier);
