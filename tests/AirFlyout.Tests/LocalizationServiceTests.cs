using AirFlyout.Services;
using Xunit;

namespace AirFlyout.Tests;

public class LocalizationServiceTests
{
    [Theory]
    [InlineData(AppLanguageMode.Turkish, "ThemeDark", "Koyu Cam")]
    [InlineData(AppLanguageMode.English, "ThemeDark", "Dark Glass")]
    [InlineData(AppLanguageMode.English, "NoSuchKey", "NoSuchKey")]
    public void TranslatesKnownKeysAndReturnsUnknownOnes(AppLanguageMode mode, string key, string expected)
        => Assert.Equal(expected, LocalizationService.T(mode, key));

    [Theory]
    [InlineData(AppLanguageMode.Turkish, "%40", "1,5 sn")]
    [InlineData(AppLanguageMode.English, "40%", "1.5s")]
    public void FormatsPercentAndSecondsPerLanguage(AppLanguageMode mode, string percent, string seconds)
    {
        Assert.Equal(percent, LocalizationService.FormatPercent(mode, 40));
        Assert.Equal(seconds, LocalizationService.FormatSeconds(mode, 1.5));
    }
}
