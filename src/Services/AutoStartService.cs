using Microsoft.Win32;
using Windows.ApplicationModel;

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

/// <summary>
/// Start with Windows. Unpackaged builds write the current user's Run key with the exe path and
/// "--startup"; packaged builds use the package's startup task (the first one the manifest
/// declares), whose states map onto AutoStartStatus by name because the numbers differ.
/// Failures read as Disabled.
/// </summary>
public static class AutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "AirFlyout";

    public static async Task<AutoStartStatus> GetStatusAsync()
    {
        try
        {
            if (AppEnvironment.IsPackagedMsix)
            {
                return Map((await GetStartupTaskAsync())?.State);
            }

            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(RunValueName) is string ? AutoStartStatus.Enabled : AutoStartStatus.Disabled;
        }
        catch
        {
            return AutoStartStatus.Disabled;
        }
    }

    /// <summary>
    /// Returns the state afterwards. A packaged task disabled by the user or by policy cannot be
    /// enabled from the app; Windows then reports that state back.
    /// </summary>
    public static async Task<AutoStartStatus> SetEnabledAsync(bool enabled)
    {
        try
        {
            if (AppEnvironment.IsPackagedMsix)
            {
                var task = await GetStartupTaskAsync();
                if (task is null) return AutoStartStatus.Disabled;
                if (enabled) return Map(await task.RequestEnableAsync());
                task.Disable();
                return Map(task.State);
            }

            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enabled) key.SetValue(RunValueName, $"\"{Environment.ProcessPath}\" --startup");
            else key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        catch
        {
        }
        return await GetStatusAsync();
    }

    private static async Task<StartupTask?> GetStartupTaskAsync() =>
        (await StartupTask.GetForCurrentPackageAsync()).FirstOrDefault();

    private static AutoStartStatus Map(StartupTaskState? state) =>
        Enum.TryParse<AutoStartStatus>(state?.ToString(), out var status) ? status : AutoStartStatus.Disabled;
}
