/*
 * Checks saving and loading of settings, and two pure resolvers for the season and the theme. Each
 * test points the static SettingsService.FilePath at a settings file in a fresh temporary folder
 * and deletes that folder in Dispose. The load tests cover a missing file and a truncated one, and
 * both must give defaults.
 */
using System.IO;
using AirFlyout.Services;
using Xunit;

namespace AirFlyout.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance; xUnit creates one instance per test, so each test starts with no
    /// folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "AirFlyoutTests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The folder is not created here; the round-trip test passes without creating it, so Save
    /// makes it.
    /// </summary>
    public SettingsServiceTests() => SettingsService.FilePath = Path.Combine(_dir, "settings.json");

    public void Dispose()
    {
        // Guarded because tests that never save leave no folder behind.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var saved = new AppSettings { Theme = HudThemeMode.Light, VolumeStep = 5, HotkeyAppMute = "Ctrl+Alt+M" };
        saved.FavoriteOutputIds.Add("dev-1");
        saved.FullscreenRules["cs2"] = FullscreenAppRule.MiniPill;

        // The round trip covers an enum, an int, a string, a list and a dictionary entry.
        SettingsService.Save(saved);
        var loaded = SettingsService.Load();

        Assert.True(SettingsService.Exists());
        Assert.Equal(HudThemeMode.Light, loaded.Theme);
        Assert.Equal(5, loaded.VolumeStep);
        Assert.Equal("Ctrl+Alt+M", loaded.HotkeyAppMute);
        Assert.Equal(new[] { "dev-1" }, loaded.FavoriteOutputIds);
        Assert.Equal(FullscreenAppRule.MiniPill, loaded.FullscreenRules["cs2"]);
    }

    [Fact]
    public void MissingFileGivesDefaults()
    {
        Assert.False(SettingsService.Exists());
        // The default volume step is 2.
        Assert.Equal(2, SettingsService.Load().VolumeStep);
    }

    [Fact]
    public void CorruptFileGivesDefaults()
    {
        Directory.CreateDirectory(_dir);
        // The JSON is truncated mid-object, and Load must return defaults rather than throw.
        File.WriteAllText(SettingsService.FilePath, "{ \"VolumeStep\": 5, ");

        Assert.Equal(2, SettingsService.Load().VolumeStep);
    }

    /// <summary>
    /// Auto picks the season from the month: January gives winter, April spring, July summer and
    /// October autumn. An explicit season ignores the date.
    /// </summary>
    [Theory]
    [InlineData(HudSeasonalMode.Auto, 1, HudSeasonalMode.Winter)]
    [InlineData(HudSeasonalMode.Auto, 4, HudSeasonalMode.Spring)]
    [InlineData(HudSeasonalMode.Auto, 7, HudSeasonalMode.Summer)]
    [InlineData(HudSeasonalMode.Auto, 10, HudSeasonalMode.Autumn)]
    [InlineData(HudSeasonalMode.Summer, 1, HudSeasonalMode.Summer)]
    public void ActiveSeasonFollowsModeOrMonth(HudSeasonalMode mode, int month, HudSeasonalMode expected)
    {
        Assert.Equal(expected, SettingsService.ResolveActiveSeason(mode, new DateTime(2024, month, 15)));
    }

    [Fact]
    public void ExplicitThemeIsTaken()
    {
        // An explicit Light theme resolves to not dark.
        Assert.False(SettingsService.ResolveIsDark(HudThemeMode.Light));
    }
}
