namespace AirFlyout.Services;

/// <summary>
/// Members without explicit values number from 0 in declaration order, so inserting or reordering
/// members shifts the numeric value of every later member.
/// </summary>
public enum AppLanguageMode
{
    Auto,
    Turkish,
    English
}

public enum AudioDeviceKind
{
    Speaker,
    Headphones,
    Monitor,
    Bluetooth
}

public enum AutoStartStatus
{
    Disabled,
    Enabled,
    DisabledByUser,
    DisabledByPolicy,
    EnabledByPolicy
}

public enum EffectivePowerTier
{
    FullPerformance,
    BalancedBattery,
    EcoSaver
}

public enum FullscreenAppRule
{
    Inherit,
    AlwaysShow,
    MiniPill,
    Hide
}

public enum FullscreenKind
{
    /// <summary>
    /// None is 0, the default value of this type.
    /// </summary>
    None,
    ExclusiveD3D,
    BorderlessFullscreen
}

public enum HotkeyAction
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 names no action and any zero-valued
    /// HotkeyAction must be treated as unset.
    /// </summary>
    CycleOutputDevice = 1,
    ToggleMicMute,
    ForegroundAppVolumeUp,
    ForegroundAppVolumeDown,
    ForegroundAppMute,
    SummonHud
}

public enum HudAccentMode
{
    Pure,
    AdaptiveAlbum,
    Sapphire,
    Violet,
    Emerald
}

public enum HudAnimationSpeed
{
    Smooth,
    Fast,
    Instant
}

public enum HudMonitorMode
{
    Primary,
    MouseCursor,
    ActiveWindow
}

public enum HudPerformanceMode
{
    Auto,
    Performance,
    Eco
}

public enum HudPositionMode
{
    BottomCenter,
    TopCenter,
    BottomLeft,
    BottomRight,
    TopLeft,
    TopRight
}

public enum HudScaleMode
{
    Compact,
    Normal,
    Large
}

public enum HudSeasonalMode
{
    Auto,
    Winter,
    Spring,
    Summer,
    Autumn,
    Off
}

public enum HudThemeMode
{
    Auto,
    Dark,
    Light
}

public enum MediaSourceBrand
{
    /// <summary>
    /// None is 0, the default value of this type.
    /// </summary>
    None,
    Spotify,
    YouTubeMusic,
    YouTube,
    SoundCloud,
    Vlc,
    Twitch,
    Tidal,
    Deezer,
    Netflix,
    Kick,
    MediaPlayer
}

public enum UpdateCategory
{
    Bugfix,
    Feature
}
