namespace AirFlyout.Services;

/// <summary>
/// The user's settings as stored in settings.json. Defaults are what a first run shows; the HUD
/// clamps CornerRadius (12–28), EdgeMargin (8–80) and HideDelaySeconds (1–5) where it reads them.
/// </summary>
public sealed class AppSettings
{
    public AppLanguageMode Language { get; set; } = AppLanguageMode.Auto;
    public HudThemeMode Theme { get; set; } = HudThemeMode.Auto;
    public HudAccentMode Accent { get; set; } = HudAccentMode.Pure;
    public HudScaleMode Scale { get; set; } = HudScaleMode.Normal;
    public HudPositionMode Position { get; set; } = HudPositionMode.BottomCenter;
    public HudMonitorMode Monitor { get; set; } = HudMonitorMode.Primary;
    public HudAnimationSpeed AnimationSpeed { get; set; } = HudAnimationSpeed.Smooth;
    public HudSeasonalMode SeasonalTheme { get; set; } = HudSeasonalMode.Auto;
    public HudPerformanceMode PerformanceMode { get; set; } = HudPerformanceMode.Auto;

    /// <summary>Card opacity, 0..1.</summary>
    public double Opacity { get; set; } = 1.0;
    public int CornerRadius { get; set; } = 20;
    public int EdgeMargin { get; set; } = 24;
    public double HideDelaySeconds { get; set; } = 2.4;

    /// <summary>Percent per volume step: 1, 2 or 5.</summary>
    public int VolumeStep { get; set; } = 2;

    public bool ShowVolumePercent { get; set; } = true;
    public bool ShowMediaControls { get; set; } = true;
    public bool ShowDeviceName { get; set; } = true;
    public bool ShowEqualizer { get; set; } = true;
    public bool ShowAlbumBackdrop { get; set; } = true;
    public bool LiveAudioSpectrum { get; set; } = true;
    public bool ShowBluetoothBattery { get; set; } = true;
    public bool ShowLockKeyPill { get; set; } = true;
    public bool HideInFullscreen { get; set; } = true;
    public bool EnableGameMiniPill { get; set; } = true;
    public bool EnableGlobalHotkeys { get; set; } = true;
    public bool SkipMonitorOnCycle { get; set; }

    /// <summary>Off until the user opts in: lyrics lookups query lrclib.net.</summary>
    public bool ShowLiveLyrics { get; set; }
    public bool EnableTaskbarScroll { get; set; } = true;
    public bool AutoCheckUpdates { get; set; } = true;
    public bool FirstRunCompleted { get; set; }

    public List<string> FavoriteOutputIds { get; set; } = new();
    public List<string> HiddenOutputIds { get; set; } = new();

    /// <summary>Process name (without .exe) to its rule; FullscreenDetector matches names ignoring case.</summary>
    public Dictionary<string, FullscreenAppRule> FullscreenRules { get; set; } = new();

    public string HotkeyCycleOutput { get; set; } = "Ctrl+Alt+S";
    public string HotkeyToggleMic { get; set; } = "Ctrl+Alt+M";
    public string HotkeySummonHud { get; set; } = "Ctrl+Alt+A";
    public string HotkeyAppVolUp { get; set; } = "Ctrl+Alt+Up";
    public string HotkeyAppVolDown { get; set; } = "Ctrl+Alt+Down";
    public string HotkeyAppMute { get; set; } = "Ctrl+Alt+End";
}
