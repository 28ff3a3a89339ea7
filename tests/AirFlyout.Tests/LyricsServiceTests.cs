/*
 * Checks lyrics lookup against a stubbed HTTP handler: the query built from cleaned names, the
 * search fallback with its duration filter, and caching of answers. It also checks the pure
 * helpers: LRC parsing with offsets and word times, title and artist cleanup, and active line and
 * word lookup in SyncedLyrics.
 */
using System.Net;
using AirFlyout.Services;
using Xunit;

namespace AirFlyout.Tests;

public class LyricsServiceTests
{
    /// <summary>
    /// The handler is returned too, so a test can read the request URLs in the order they were
    /// sent.
    /// </summary>
    private static (LyricsService Service, StubHttpHandler Handler) Create(Func<Uri, (HttpStatusCode, string)> respond)
    {
        var handler = new StubHttpHandler(respond);
        return (new LyricsService(new HttpClient(handler)), handler);
    }

    [Fact]
    public async Task GetEndpointAnswerGivesSyncedLines()
    {
        // The answer lists its lines out of order, and the result comes back sorted by time.
        var (service, handler) = Create(_ => (HttpStatusCode.OK, """{"syncedLyrics":"[00:03.50]World\n[00:01.00]Hello"}"""));

        // The title tag and the artist's " - Topic" suffix are stripped, and 200.6 s is rounded to
        // 201 in the query.
        var lyrics = await service.GetLyricsAsync("Song (Official Video)", "Artist - Topic", 200.6);

        Assert.Equal("https://lrclib.net/api/get?track_name=Song&artist_name=Artist&duration=201", Assert.Single(handler.Requests));
        Assert.Equal(new[] { (1.0, "Hello"), (3.5, "World") }, lyrics!.Lines.Select(l => (l.TimeSeconds, l.Text)));
    }

    [Fact]
    public async Task NotFoundFallsBackToSearchAndSkipsResultsFarOffInDuration()
    {
        // The get endpoint answers 404, so the service sends a search on title and artist. The
        // result at 250 s, 50 off the requested 200, is skipped and the one at 207 is taken.
        var (service, handler) = Create(uri => uri.AbsolutePath == "/api/get"
            ? (HttpStatusCode.NotFound, "")
            : (HttpStatusCode.OK, """[{"duration":250,"syncedLyrics":"[00:01]Far"},{"duration":207,"syncedLyrics":"[00:01]Near"}]"""));

        var lyrics = await service.GetLyricsAsync("Song", "Artist", 200);

        Assert.Equal("https://lrclib.net/api/search?q=Song%20Artist", handler.Requests[1]);
        // Position 2 falls after the line that starts at 1 s, so that line is active.
        Assert.Equal("Near", lyrics!.GetLineAt(2));
    }

    /// <summary>Found lyrics and a "none found" answer are cached; a server error is not.</summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, 1, true)]
    [InlineData(HttpStatusCode.NotFound, 2, false)]
    [InlineData(HttpStatusCode.InternalServerError, 2, false)]
    public async Task RepeatCallIsServedFromTheCacheUnlessTheServerFailed(HttpStatusCode status, int requests, bool found)
    {
        // Every request gets the same status and body, so the request count shows whether the
        // second call reached the server.
        var (service, handler) = Create(_ => (status, """{"syncedLyrics":"[00:01]Hi"}"""));

        await service.GetLyricsAsync("Song", "Artist", 200);
        // The repeat differs in title case and by one second of duration yet still matches the
        // first call's cache entry. With 404 the two requests are the get and its search fallback;
        // with a server error the repeat asks again.
        var again = await service.GetLyricsAsync("SONG", "Artist", 201);

        Assert.Equal(requests, handler.Requests.Count);
        Assert.Equal(found, again is not null);
    }

    /// <summary>
    /// Several leading timestamps repeat the text at each time. An offset tag subtracts its
    /// milliseconds from later lines, so −500 moves 2.25 to 2.75. A timestamp inside the text stays
    /// literal, while a leading BOM and metadata tags are skipped, and 01:02.345 gives 62.345.
    /// </summary>
    [Theory]
    [InlineData("[00:05.5][00:01.00]Chorus\n[00:03]Verse", "1:Chorus|3:Verse|5.5:Chorus")]
    [InlineData("[00:01]A\n[offset:-500]\n[00:02.25]B [00:09] text", "1:A|2.75:B [00:09] text")]
    [InlineData("\uFEFF[ar:Someone]\n[01:02.345]Late", "62.345:Late")]
    public void ParseLrcReadsTimestampsAndOffsets(string lrc, string expected)
    {
        var lines = LyricsService.ParseLrc(lrc);

        // Invariant culture keeps the decimal point fixed whatever the machine's culture is.
        Assert.Equal(expected, string.Join("|", lines.Select(l => $"{l.TimeSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{l.Text}")));
    }

    [Fact]
    public void ParseLrcReadsEnhancedWordTimes()
    {
        // Offset +500 moves every time half a second earlier, so the line starts at 9.5 and the
        // inline stamps are removed from Text.
        var line = Assert.Single(LyricsService.ParseLrc("[offset:+500]\n[00:10.00]Hello <00:10.50>big <00:11.00>world"));

        Assert.Equal("Hello big world", line.Text);
        // The first word takes the line's own time, and each later word takes the inline stamp
        // before it, shifted by the same offset.
        Assert.Equal(new[] { new LyricWord(9.5, "Hello"), new LyricWord(10, "big"), new LyricWord(10.5, "world") }, line.Words);
    }

    /// <summary>
    /// Bracketed tags, feat. parts and text after a dash or bar are removed. A title made only of a
    /// tag is just trimmed, not emptied.
    /// </summary>
    [Theory]
    [InlineData("Song - (Official Music Video) | Channel", "Song")]
    [InlineData("Song (feat. Other) [Lyrics]", "Song")]
    [InlineData(" (Official Video) ", "(Official Video)")]
    public void CleanTrackTitleDropsNoise(string title, string expected)
        => Assert.Equal(expected, LyricsService.CleanTrackTitle(title));

    /// <summary>
    /// Only the primary artist is kept: a " - Topic" or VEVO suffix is removed, and so is anything
    /// after feat. or a semicolon.
    /// </summary>
    [Theory]
    [InlineData("Artist - Topic", "Artist")]
    [InlineData("ArtistVEVO", "Artist")]
    [InlineData("Artist feat. Other", "Artist")]
    [InlineData("Artist; Other", "Artist")]
    public void CleanArtistNameKeepsThePrimaryArtist(string artist, string expected)
        => Assert.Equal(expected, LyricsService.CleanArtistName(artist));

    /// <summary>
    /// A line without word times spreads its words over an estimated duration (1.38 s for three
    /// words here); a line with word times follows them. Both lead the position by 0.08 s.
    /// </summary>
    [Theory]
    [InlineData(0.5, null, -1)]
    [InlineData(0.95, "aa bb cc", 0)]
    [InlineData(1.8, "aa bb cc", 1)]
    [InlineData(6.0, "aa bb cc", 2)]
    [InlineData(10.45, "Hello big world", 1)]
    public void SyncedLyricsFindsActiveLineAndWord(double position, string? line, int word)
    {
        // Worked rows with the 0.08 s lead: 0.95 becomes 1.03, which is in line one, word 0. Since
        // 1.38 s over three words gives 0.46 each, 1.88 is 0.88 into the line, which is word 1. At
        // 6.0 the line is past its estimate and stays on the last word. At 10.45 + 0.08 = 10.53
        // the 10.5 stamp is passed, which is word 1. At 0.5 no line has started.
        var lyrics = new SyncedLyrics(new[]
        {
            new LyricLine(1, "aa bb cc"),
            new LyricLine(10, "Hello big world", new[] { new LyricWord(10, "Hello"), new LyricWord(10.5, "big"), new LyricWord(11, "world") }),
        });

        var state = lyrics.GetActiveWordState(position);

        Assert.Equal(line, lyrics.GetLineAt(position));
        Assert.Equal(line, state?.LineText);
        Assert.Equal(word, state?.ActiveWordIndex ?? -1);
    }
}
