/*
 * Checks how a media session's source id becomes an app key: a packaged id keeps the part after
 * the bang, an executable path keeps its file name without extension, and null stays null.
 */
using AirFlyout.Services;
using Xunit;

namespace AirFlyout.Tests;

public class AudioServiceTests
{
    [Theory]
    [InlineData("SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify", "Spotify")]
    [InlineData(@"C:\Program Files\VideoLAN\VLC\vlc.exe", "vlc")]
    [InlineData(null, null)]
    public void MediaSessionAppIdResolvesToTheAppKey(string? sourceAppId, string? expected)
    {
        Assert.Equal(expected, AudioService.ResolveAppKeyFromSmtcId(sourceAppId));
    }
}
