using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace AirFlyout.Services;

/// <summary>
/// Reads and writes settings.json in %APPDATA%\AirFlyout, beside crash.log, and resolves the
/// Auto theme and season. Exists, Load and Save never throw: App calls them during start-up,
/// where an exception ends the process.
/// </summary>
public static class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        // Enums are stored by name, so a reordered enum does not change what a file means.
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>The settings file; tests point it at a temporary folder.</summary>
    internal static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AirFlyout", "settings.json");

    public static bool Exists() => File.Exists(FilePath);

    /// <summary>The stored settings; the defaults when the file is missing or unreadable.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new AppSettings();
        }
        catch { /* Corrupt or unreadable: defaults */ }
        return new AppSettings();
    }

    /// <summary>Writes the settings; a failed write is dropped and the file keeps its last content.</summary>
    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch { /* Read-only profile or full disk: the running settings stay in memory */ }
    }

    /// <summary>Dark and Light as named; Auto follows the Windows app theme (dark unless it is light).</summary>
    public static bool ResolveIsDark(HudThemeMode mode)
    {
        if (mode != HudThemeMode.Auto) return mode == HudThemeMode.Dark;
        try
        {
            return Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", null) is not 1;
        }
        catch { return true; }
    }

    /// <summary>The season to draw: Auto picks by month (Dec–Feb winter, Mar–May spring, Jun–Aug
    /// summer, Sep–Nov autumn); any other mode is returned as it is.</summary>
    public static HudSeasonalMode ResolveActiveSeason(HudSeasonalMode mode, DateTime? now = null)
    {
        if (mode != HudSeasonalMode.Auto) return mode;
        return (now ?? DateTime.Now).Month switch
        {
            12 or 1 or 2 => HudSeasonalMode.Winter,
            >= 3 and <= 5 => HudSeasonalMode.Spring,
            >= 6 and <= 8 => HudSeasonalMode.Summer,
            _ => HudSeasonalMode.Autumn
        };
    }
}
