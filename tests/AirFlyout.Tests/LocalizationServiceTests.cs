/*
 * Checks key translation and per-language number formatting through the static LocalizationService
 * methods. Auto mode takes its language from the current UI culture, so that test sets and
 * restores the culture.
 */
using System.Globalization;
using AirFlyout.Services;
using Xunit;

namespace AirFlyout.Tests;

public class LocalizationServiceTests
{
    [Theory]
    [InlineData(AppLanguageMode.Turkish, "ThemeDark", "Koyu Cam")]
    [InlineData(AppLanguageMode.English, "ThemeDark", "Dark Glass")]
    [InlineData(AppLanguageMode.English, "NoSuchKey", "NoSuchKey")]
    [InlineData(AppLanguageMode.Auto, "ThemeDark", "Koyu Cam")]
    public void TranslatesKnownKeysAndReturnsUnknownOnes(AppLanguageMode mode, string key, string expected)
    {
        // Under a Turkish UI culture, so Auto follows it and the explicit modes do not.
        var culture = CultureInfo.CurrentUICulture;
        // CurrentUICulture belongs to the running thread, so it is put back in finally even when
        // the assertion throws, keeping later tests on this thread unaffected.
        CultureInfo.CurrentUICulture = new CultureInfo("tr-TR");
        try
        {
            // An unknown key comes back as the key itself, in any language.
            Assert.Equal(expected, LocalizationService.T(mode, key));
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Theory]
    [InlineData(AppLanguageMode.Turkish, "%40", "1,5 sn")]
    [InlineData(AppLanguageMode.English, "40%", "1.5s")]
    public void FormatsPercentAndSecondsPerLanguage(AppLanguageMode mode, string percent, string seconds)
    {
        // Turkish puts the percent sign first and uses a decimal comma with a spaced unit. English
        // uses a trailing sign, a decimal point and no space.
        Assert.Equal(percent, LocalizationService.FormatPercent(mode, 40));
        Assert.Equal(seconds, LocalizationService.FormatSeconds(mode, 1.5));
    }
}
