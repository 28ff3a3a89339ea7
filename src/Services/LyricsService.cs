/*
 * Looks up time-synced lyrics for a track on a web lyrics service and parses them into timed lines
 * and words. GetLyricsAsync cleans the title and artist and builds a cache key that includes a
 * duration bucket. It checks a small least-recently-used cache before calling the exact-match get
 * endpoint, and it falls back to the search endpoint when that call gives a definitive miss. Both
 * fetches cap the body size through ReadBoundedAsync, then ExtractSyncedLyrics takes the
 * "syncedLyrics" string and hands it to ParseLrc, which turns LRC time tags, an offset tag and
 * per-word angle-bracket tags into sorted LyricLine values. Definitive outcomes, including "no
 * lyrics", are cached, while failed requests return null without caching; the cache map and list
 * share one lock, and Dispose makes later lookups return null.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AirFlyout.Services;

public sealed class LyricsService : IDisposable
{
    /// <summary>
    /// Each pattern gives up after 150 ms and throws RegexMatchTimeoutException, which the general
    /// catch in GetLyricsAsync turns into a null result.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Matches one bracketed upload tag such as "(Official Music Video)", "[HD 1080p]", "{4K
    /// Remastered}" or "(prod. by Name)"; the opening and closing bracket kinds need not be the
    /// same.
    /// </summary>
    private static readonly Regex TitleNoiseRegex = new(
        @"[\(\[\{]\s*(?:official(?:\s+(?:music|lyric|lyrics|audio|hd|4k|uhd|hq|mv|m/v|video|visualizer|visualiser|clip|track)){0,4}|music\s+video|lyric(?:s)?(?:\s+video)?|audio(?:\s+only)?|visualizer|visualiser|hd(?:\s+\d+p)?|4k(?:\s+(?:remaster(?:ed)?|upscaled|uhd|video))?|uhd|hq|mv|m/v|explicit|clean|full\s+(?:song|audio|video)|video\s+clip|prod\.?\s+by\s+[^)\]}]+)\s*[\)\]\}]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

    /// <summary>
    /// Strips a trailing "- Topic" written with a hyphen, an en dash or an em dash.
    /// </summary>
    private static readonly Regex TopicSuffixRegex = new(
        @"\s*[-–—]\s*topic\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

    /// <summary>
    /// Needs no space before "vevo", so "NameVEVO" becomes "Name" as well as "Name VEVO".
    /// </summary>
    private static readonly Regex VevoSuffixRegex = new(
        @"\s*vevo\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

    /// <summary>
    /// Drops everything from the first space-preceded feat, ft or featuring to the end, so "A feat.
    /// B" becomes "A".
    /// </summary>
    private static readonly Regex FeaturingRegex = new(
        @"\s+(?:feat\.?|ft\.?|featuring)\b.*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

    private static readonly Regex MultiSpaceRegex = new(
        @"\s{2,}",
        RegexOptions.Compiled, RegexTimeout);

    /// <summary>
    /// Groups are minutes, seconds and an optional 1 to 3 digit fraction after a dot or colon;
    /// seconds are not range-checked, so [0:75] reads as 75 s.
    /// </summary>
    private static readonly Regex LrcTimestampRegex = new(
        @"\[(\d{1,3}):(\d{1,2})(?:[.:](\d{1,3}))?\]",
        RegexOptions.Compiled, RegexTimeout);

    /// <summary>
    /// Matches only when the offset tag is the whole trimmed line.
    /// </summary>
    private static readonly Regex LrcOffsetRegex = new(
        @"^\[offset:\s*([+-]?\d+)\s*\]$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

    /// <summary>
    /// Has no capture groups, so TryParseEnhancedWords rewraps each match in square brackets to
    /// parse it with LrcTimestampRegex.
    /// </summary>
    private static readonly Regex EnhancedWordTimestampRegex = new(
        @"<\d{1,3}:\d{1,2}(?:[.:]\d{1,3})?>",
        RegexOptions.Compiled, RegexTimeout);

    /// <summary>
    /// Only bracketed credits are removed from titles, so an unbracketed "feat." stays part of the
    /// title.
    /// </summary>
    private static readonly Regex TitleFeatRegex = new(
        @"[\(\[\{]\s*(?:feat\.?|ft\.?|featuring)\b[^)\]}]*[\)\]\}]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

    private static readonly char[] LineBreakSeparators = ['\r', '\n'];

    private const int MaxCacheEntries = 48;
    /// <summary>
    /// Enforced twice, on the declared Content-Length and on the bytes actually read.
    /// </summary>
    private const int MaxLyricsResponseBytes = 512 * 1024;
    private const double MaxTrackDurationSeconds = 900;
    /// <summary>
    /// Search results whose duration differs from the playing track by more than this are skipped.
    /// </summary>
    private const double SearchDurationToleranceSeconds = 12;

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Holds 0 or 1 and is an int so that Interlocked.Exchange can set it atomically.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Guards both cache collections, which must change together: the map finds a node in constant
    /// time, and the list keeps recency with the most recent entry first.
    /// </summary>
    private readonly object _cacheLock = new();
    private readonly Dictionary<string, LinkedListNode<CacheEntry>> _cacheMap = new(StringComparer.Ordinal);
    private readonly LinkedList<CacheEntry> _cacheOrder = new();

    public LyricsService()
    {
        // Redirects are refused, and only TLS 1.2 or 1.3 with online revocation checking is
        // accepted.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            SslOptions = new SslClientAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.Online,
            },
        };

        // A request that runs past 6 s surfaces as a cancellation exception, which GetLyricsAsync
        // turns into null.
        _httpClient = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(6)
        };

        var version = UpdateService.GetCurrentVersion().ToString(3);
        _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent",
            $"AirFlyout/{version} (+https://airflyout.example)");
    }

    /// <summary>
    /// Uses the given client as it is, for tests that answer requests without the network.
    /// </summary>
    internal LyricsService(HttpClient httpClient) => _httpClient = httpClient;

    /// <summary>
    /// Example: "Song (Official Video) [feat. X] | Channel" is cut at the pipe, loses both
    /// bracketed tags and its extra spaces, and becomes "Song".
    /// </summary>
    internal static string CleanTrackTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }

        var original = title.Trim();
        var cleaned = original;

        var pipeIndex = cleaned.IndexOf('|');
        // A pipe at index 0 is ignored, and any text after the first later pipe is discarded.
        if (pipeIndex > 0)
        {
            var before = cleaned[..pipeIndex].Trim();
            if (before.Length > 0)
            {
                cleaned = before;
            }
        }

        cleaned = TitleNoiseRegex.Replace(cleaned, " ");
        cleaned = TitleFeatRegex.Replace(cleaned, " ");
        cleaned = MultiSpaceRegex.Replace(cleaned, " ").Trim();
        // Removes a dash left behind by a stripped tag, so "Song - (Lyrics)" becomes "Song".
        cleaned = cleaned.TrimEnd('-', '–', '—').Trim();

        // If cleaning removed everything, the trimmed input is returned instead of an empty
        // string.
        return string.IsNullOrWhiteSpace(cleaned) ? original : cleaned;
    }

    /// <summary>
    /// Steps run in a fixed order: Topic suffix, then vevo, then featuring, then the semicolon
    /// split, so "A ft. B; C" is cut to "A" by the featuring step alone.
    /// </summary>
    internal static string CleanArtistName(string artist)
    {
        if (string.IsNullOrWhiteSpace(artist))
        {
            return string.Empty;
        }

        var original = artist.Trim();
        var cleaned = TopicSuffixRegex.Replace(original, string.Empty).Trim();
        cleaned = VevoSuffixRegex.Replace(cleaned, string.Empty).Trim();
        cleaned = FeaturingRegex.Replace(cleaned, string.Empty).Trim();

        // Some sources provide multiple artists separated by semicolons; keep primary.
        var semicolon = cleaned.IndexOf(';');
        if (semicolon > 0)
        {
            var primary = cleaned[..semicolon].Trim();
            if (primary.Length > 0)
            {
                cleaned = primary;
            }
        }

        cleaned = MultiSpaceRegex.Replace(cleaned, " ").Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? original : cleaned;
    }

    internal static List<LyricLine> ParseLrc(string lrcText)
    {
        var lines = new List<LyricLine>();
        if (string.IsNullOrWhiteSpace(lrcText))
        {
            return lines;
        }

        // Removing empty entries keeps CRLF pairs from producing blank lines.
        var rawLines = lrcText.Split(LineBreakSeparators, StringSplitOptions.RemoveEmptyEntries);
        double globalOffsetSec = 0d;

        foreach (var untrimmedLine in rawLines)
        {
            // Strips a byte-order mark that can sit at the start of the first line.
            var rawLine = untrimmedLine.Trim().TrimStart('\uFEFF');
            if (rawLine.Length == 0 || rawLine[0] != '[')
            {
                continue;
            }

            var offsetMatch = LrcOffsetRegex.Match(rawLine);
            if (offsetMatch.Success &&
                double.TryParse(offsetMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var offsetMs))
            {
                // The offset is in milliseconds and a positive one shows lines sooner, so +500
                // becomes -0.5 s. It applies only to lines that come after the tag, and a later tag
                // replaces an earlier one.
                globalOffsetSec = -offsetMs / 1000d;
                continue;
            }

            List<double>? lineTimes = null;
            var cursor = 0;
            // Consumes consecutive time tags at the start of the line; a metadata tag such as
            // [ar:...] fails the match, leaves no times, and the line is skipped.
            while (cursor < rawLine.Length)
            {
                while (cursor < rawLine.Length && char.IsWhiteSpace(rawLine[cursor]))
                {
                    cursor++;
                }

                if (cursor >= rawLine.Length || rawLine[cursor] != '[')
                {
                    break;
                }

                var timestampMatch = LrcTimestampRegex.Match(rawLine, cursor);
                // Match(text, start) may find a later tag, so the index check keeps only a tag
                // that begins exactly at the cursor.
                if (!timestampMatch.Success || timestampMatch.Index != cursor)
                {
                    break;
                }

                // A tag that fails to parse is still consumed; a tag like [00:12.5] adds 12.5.
                if (TryParseTimestamp(timestampMatch, out var lineTimeSec))
                {
                    lineTimes ??= new List<double>(2);
                    lineTimes.Add(lineTimeSec);
                }

                cursor = timestampMatch.Index + timestampMatch.Length;
            }

            if (lineTimes == null || lineTimes.Count == 0)
            {
                continue;
            }

            // Text after the tags may be empty, and such lines are still added with empty text.
            var textRaw = cursor < rawLine.Length
                ? rawLine[cursor..].Trim()
                : string.Empty;

            var cleanText = textRaw;
            List<LyricWord>? words = null;

            // Example: "<00:01.00>Hello <00:01.50>world" yields the words Hello and world with
            // their times, and the clean text "Hello world".
            if (textRaw.Contains('<'))
            {
                words = TryParseEnhancedWords(textRaw, lineTimes[0], globalOffsetSec);
                cleanText = MultiSpaceRegex.Replace(
                    EnhancedWordTimestampRegex.Replace(textRaw, " "),
                    " ").Trim();
            }

            foreach (var lineTime in lineTimes)
            {
                // Times are clamped to 0 after the offset, and word timings are attached only when
                // the line has a single start time.
                lines.Add(new LyricLine(
                    Math.Max(0d, lineTime + globalOffsetSec),
                    cleanText,
                    lineTimes.Count == 1 ? words : null));
            }
        }

        if (lines.Count <= 1)
        {
            return lines;
        }

        // OrderBy is stable, so lines with equal times keep their file order.
        return lines.OrderBy(item => item.TimeSeconds).ToList();
    }

    /// <summary>
    /// Words before the first tag take the line start; each later tag sets the time for the words
    /// that follow it. With a start of 10 s, "Hi &lt;00:11.00&gt;there you" gives Hi at 10 s and
    /// both there and you at 11 s.
    /// </summary>
    private static List<LyricWord>? TryParseEnhancedWords(string rawText, double lineStartSec, double globalOffsetSec)
    {
        var wordMatches = EnhancedWordTimestampRegex.Matches(rawText);
        if (wordMatches.Count == 0)
        {
            return null;
        }

        var words = new List<LyricWord>();
        var cursor = 0;
        var currentWordTime = Math.Max(0d, lineStartSec + globalOffsetSec);

        foreach (Match wordMatch in wordMatches)
        {
            if (wordMatch.Index > cursor)
            {
                var segment = rawText[cursor..wordMatch.Index].Trim();
                var splitWords = segment.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                foreach (var word in splitWords)
                {
                    words.Add(new LyricWord(currentWordTime, word));
                }
            }

            var token = wordMatch.Value.Trim('<', '>');
            var parsed = LrcTimestampRegex.Match($"[{token}]");
            // A tag that cannot be parsed leaves the current word time unchanged.
            if (parsed.Success && TryParseTimestamp(parsed, out var wordTime))
            {
                currentWordTime = Math.Max(0d, wordTime + globalOffsetSec);
            }

            cursor = wordMatch.Index + wordMatch.Length;
        }

        if (cursor < rawText.Length)
        {
            var segment = rawText[cursor..].Trim();
            var splitWords = segment.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var word in splitWords)
            {
                words.Add(new LyricWord(currentWordTime, word));
            }
        }

        return words.Count > 0 ? words : null;
    }

    /// <summary>
    /// Returns null when disposed, for a blank title, or for a duration that is NaN, infinite or
    /// over 900 s. Negative durations pass but are treated like short ones.
    /// </summary>
    public async Task<SyncedLyrics?> GetLyricsAsync(string title, string artist, double durationSeconds, CancellationToken ct = default)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        if (double.IsNaN(durationSeconds) ||
            double.IsInfinity(durationSeconds) ||
            durationSeconds > MaxTrackDurationSeconds)
        {
            return null;
        }

        var cleanTitle = CleanTrackTitle(title);
        var cleanArtist = CleanArtistName(artist ?? string.Empty);
        if (string.IsNullOrWhiteSpace(cleanTitle))
        {
            return null;
        }

        // Example: 213 s gives 42.6, which rounds to 43, and 212 s gives 42.4, which rounds to 42;
        // all durations up to 10 s share bucket 0.
        var durationBucket = durationSeconds > 10.0
            ? (int)Math.Round(durationSeconds / 5.0)
            : 0;

        // NUL separators keep the title, artist and bucket from running into each other.
        var cacheKey = $"{BuildCacheKey(cleanTitle, cleanArtist)}\0{durationBucket}";
        // A cached null counts as a hit, so a known miss is not fetched again.
        if (TryGetCached(cacheKey, out var cached))
        {
            return cached;
        }

        try
        {
            var (lyrics, cacheable) = await FetchFromGetEndpointAsync(cleanTitle, cleanArtist, durationSeconds, ct)
                .ConfigureAwait(false);
            // The search runs only after a definitive miss, not after a failed request.
            if (lyrics == null && cacheable)
            {
                (lyrics, cacheable) = await FetchFromSearchEndpointAsync(cleanTitle, cleanArtist, durationSeconds, ct)
                    .ConfigureAwait(false);
            }

            // Non-cacheable outcomes, such as error statuses or oversized bodies, are not stored,
            // so a later call retries them.
            if (cacheable)
            {
                SetCached(cacheKey, lyrics);
            }

            return lyrics;
        }
        catch (OperationCanceledException) { return null; }
        catch (HttpRequestException) { return null; }
        catch (JsonException) { return null; }
        catch (ObjectDisposedException) { return null; }
        catch (Exception)
        {
            // Networking and parse failures are non-fatal for overlay lyrics.
            return null;
        }
    }

    /// <summary>
    /// Sends the duration, rounded to whole seconds, only above 10 s. A 404 or a body without
    /// synced lyrics counts as a definitive miss; any other failure is reported as not cacheable.
    /// </summary>
    private async Task<(SyncedLyrics? Lyrics, bool Cacheable)> FetchFromGetEndpointAsync(
        string cleanTitle,
        string cleanArtist,
        double durationSeconds,
        CancellationToken ct)
    {
        var url = "https://lrclib.net/api/get?track_name=" + Uri.EscapeDataString(cleanTitle)
                  + "&artist_name=" + Uri.EscapeDataString(cleanArtist);
        if (durationSeconds > 10.0)
        {
            url += $"&duration={(long)Math.Round(durationSeconds)}";
        }

        using var response = await _httpClient.GetAsync(url, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return (null, true);
        }

        if (!response.IsSuccessStatusCode)
        {
            return (null, false);
        }

        // The header can be absent, so ReadBoundedAsync also enforces the limit while reading.
        if (response.Content.Headers.ContentLength is > MaxLyricsResponseBytes)
        {
            return (null, false);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = await ReadBoundedAsync(stream, MaxLyricsResponseBytes, ct).ConfigureAwait(false);
        if (ms == null)
        {
            return (null, false);
        }

        // Malformed JSON throws JsonException, which GetLyricsAsync catches.
        using var doc = await JsonDocument.ParseAsync(ms, cancellationToken: ct).ConfigureAwait(false);
        return (ExtractSyncedLyrics(doc.RootElement), true);
    }

    /// <summary>
    /// Takes results in order and returns the first one with usable synced lyrics whose duration is
    /// close enough or not a number. Example: for a 200 s track, a 215 s result differs by 15 s and
    /// is skipped, while a 210 s result is kept.
    /// </summary>
    private async Task<(SyncedLyrics? Lyrics, bool Cacheable)> FetchFromSearchEndpointAsync(
        string cleanTitle,
        string cleanArtist,
        double durationSeconds,
        CancellationToken ct)
    {
        var searchTerm = string.IsNullOrWhiteSpace(cleanArtist)
            ? cleanTitle
            : cleanTitle + " " + cleanArtist;
        var searchUrl = "https://lrclib.net/api/search?q=" + Uri.EscapeDataString(searchTerm);

        using var response = await _httpClient.GetAsync(searchUrl, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return (null, true);
        }

        if (!response.IsSuccessStatusCode)
        {
            return (null, false);
        }

        if (response.Content.Headers.ContentLength is > MaxLyricsResponseBytes)
        {
            return (null, false);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = await ReadBoundedAsync(stream, MaxLyricsResponseBytes, ct).ConfigureAwait(false);
        if (ms == null)
        {
            return (null, false);
        }

        using var doc = await JsonDocument.ParseAsync(ms, cancellationToken: ct).ConfigureAwait(false);
        // A root that is not an array is treated as a definitive miss.
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
        {
            return (null, true);
        }

        var filterByDuration = durationSeconds > 10.0;
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            if (filterByDuration &&
                item.TryGetProperty("duration", out var itemDuration) &&
                itemDuration.ValueKind == JsonValueKind.Number &&
                itemDuration.TryGetDouble(out var candidateDuration) &&
                Math.Abs(candidateDuration - durationSeconds) > SearchDurationToleranceSeconds)
            {
                continue;
            }

            var lyrics = ExtractSyncedLyrics(item);
            if (lyrics != null)
            {
                return (lyrics, true);
            }
        }

        return (null, true);
    }

    /// <summary>
    /// Copies the source into memory and stops with null as soon as the running total exceeds
    /// maxBytes; a body of exactly maxBytes is accepted. The caller owns the returned stream.
    /// </summary>
    private static async Task<MemoryStream?> ReadBoundedAsync(Stream source, int maxBytes, CancellationToken ct)
    {
        var ms = new MemoryStream(Math.Min(maxBytes, 16 * 1024));
        var buffer = new byte[8192];
        var total = 0;
        int bytesRead;
        while ((bytesRead = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            total += bytesRead;
            if (total > maxBytes)
            {
                ms.Dispose();
                return null;
            }

            ms.Write(buffer, 0, bytesRead);
        }

        // Rewinds the stream so the JSON parser reads from the start.
        ms.Position = 0;
        return ms;
    }

    /// <summary>
    /// Returns null unless the element is an object whose non-empty "syncedLyrics" string parses to
    /// at least one line with visible text.
    /// </summary>
    private static SyncedLyrics? ExtractSyncedLyrics(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!element.TryGetProperty("syncedLyrics", out var syncedProp) ||
            syncedProp.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var syncedText = syncedProp.GetString();
        if (string.IsNullOrWhiteSpace(syncedText))
        {
            return null;
        }

        var parsedLines = ParseLrc(syncedText);
        if (parsedLines.Count == 0 || !parsedLines.Any(l => !string.IsNullOrWhiteSpace(l.Text)))
        {
            return null;
        }

        return new SyncedLyrics(parsedLines);
    }

    /// <summary>
    /// The fraction is scaled by its digit count, so "5" and "500" both give 0.5 and "05" gives
    /// 0.05; [01:02.34] becomes 62.34 s.
    /// </summary>
    private static bool TryParseTimestamp(Match match, out double totalSeconds)
    {
        totalSeconds = 0d;
        if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) ||
            !int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
        {
            return false;
        }

        double fraction = 0d;
        var fracGroup = match.Groups[3];
        if (fracGroup.Success && fracGroup.Length > 0)
        {
            if (!int.TryParse(fracGroup.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fracValue))
            {
                return false;
            }

            fraction = fracGroup.Length switch
            {
                1 => fracValue / 10.0,
                2 => fracValue / 100.0,
                _ => fracValue / 1000.0,
            };
        }

        totalSeconds = (minutes * 60.0) + seconds + fraction;
        return true;
    }

    /// <summary>
    /// Invariant lower-casing lets titles and artists that differ only in case share one cache
    /// entry.
    /// </summary>
    private static string BuildCacheKey(string cleanTitle, string cleanArtist)
        => cleanTitle.Trim().ToLowerInvariant() + "\0" + cleanArtist.Trim().ToLowerInvariant();

    /// <summary>
    /// A hit moves the node to the front of the list so it is the last to be evicted.
    /// </summary>
    private bool TryGetCached(string key, out SyncedLyrics? value)
    {
        lock (_cacheLock)
        {
            if (_cacheMap.TryGetValue(key, out var node))
            {
                _cacheOrder.Remove(node);
                _cacheOrder.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Updating an existing key changes its value in place and moves it to the front. A new key is
    /// added at the front, and entries are removed from the tail until no more than 48 remain.
    /// </summary>
    private void SetCached(string key, SyncedLyrics? value)
    {
        lock (_cacheLock)
        {
            if (_cacheMap.TryGetValue(key, out var existing))
            {
                existing.Value.Value = value;
                _cacheOrder.Remove(existing);
                _cacheOrder.AddFirst(existing);
                return;
            }

            var entry = new CacheEntry { Key = key, Value = value };
            var node = new LinkedListNode<CacheEntry>(entry);
            _cacheOrder.AddFirst(node);
            _cacheMap[key] = node;

            while (_cacheMap.Count > MaxCacheEntries)
            {
                var tail = _cacheOrder.Last;
                if (tail == null)
                {
                    break;
                }
                _cacheOrder.RemoveLast();
                _cacheMap.Remove(tail.Value.Key);
            }
        }
    }

    public void Dispose()
    {
        // Only the first Dispose call disposes the client. Requests still in flight may then throw
        // ObjectDisposedException, which GetLyricsAsync catches.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _httpClient.Dispose();
        }
    }

    /// <summary>
    /// Stores its key so that evicting the list tail can also remove the matching map entry.
    /// </summary>
    private sealed class CacheEntry
    {
        public required string Key { get; init; }
        public SyncedLyrics? Value { get; set; }
    }
}
