/*
 * Maps a playback position to the lyric line being sung and to the word to highlight within it.
 * Both public lookups use a binary search over Lines, which assumes Lines is sorted by start time.
 * Each lookup shifts the position by the caller's offset plus a fixed 0.08 s lead. When a line
 * carries per-word times, those decide the highlighted word; otherwise the line's words are spread
 * over an estimated duration and weighted by length.
 */
namespace AirFlyout.Services;

public readonly record struct LyricLine(double TimeSeconds, string Text, IReadOnlyList<LyricWord>? Words = null);

public readonly record struct ActiveLyricState(string LineText, IReadOnlyList<string> Words, int ActiveWordIndex);

public sealed class SyncedLyrics
{
    public IReadOnlyList<LyricLine> Lines { get; }

    public SyncedLyrics(IReadOnlyList<LyricLine> lines)
    {
        // A null list becomes empty, so every lookup then finds no line.
        Lines = lines ?? Array.Empty<LyricLine>();
    }

    public string? GetLineAt(double positionSeconds, double offsetSeconds = 0.0)
    {
        var index = FindLineIndex(positionSeconds, offsetSeconds);
        if (index < 0)
        {
            return null;
        }

        var line = Lines[index].Text;
        // Whitespace-only lines act as breaks and yield null instead of blank text.
        return string.IsNullOrWhiteSpace(line) ? null : line;
    }

    public ActiveLyricState? GetActiveWordState(double positionSeconds, double offsetSeconds = 0.0)
    {
        var index = FindLineIndex(positionSeconds, offsetSeconds);
        if (index < 0)
        {
            return null;
        }

        var lyricLine = Lines[index];
        if (string.IsNullOrWhiteSpace(lyricLine.Text))
        {
            return null;
        }

        var adjustedPositionSeconds = positionSeconds + offsetSeconds + 0.08;
        if (lyricLine.Words is { Count: > 0 })
        {
            // The index stays 0 while the first word's time is still ahead. The scan stops at the
            // first later word, so word times must ascend.
            var currentWordIndex = 0;
            for (var i = 0; i < lyricLine.Words.Count; i++)
            {
                if (!(lyricLine.Words[i].TimeSeconds <= adjustedPositionSeconds))
                {
                    break;
                }

                currentWordIndex = i;
            }

            var timedWords = new string[lyricLine.Words.Count];
            for (var i = 0; i < lyricLine.Words.Count; i++)
            {
                timedWords[i] = lyricLine.Words[i].Text;
            }

            return new ActiveLyricState(lyricLine.Text, timedWords, currentWordIndex);
        }

        var words = lyricLine.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return null;
        }

        if (words.Length == 1)
        {
            return new ActiveLyricState(lyricLine.Text, words, 0);
        }

        // The last line has no next start time, so it uses this guess of 0.36 s per word, clamped
        // to 1.2–5.2 s.
        var estimatedLineDurationSeconds = Math.Clamp(words.Length * 0.36, 1.2, 5.2);
        var syncedLineDurationSeconds = index + 1 < Lines.Count
            ? Math.Max(0.7, Lines[index + 1].TimeSeconds - lyricLine.TimeSeconds)
            : estimatedLineDurationSeconds;
        // For example, four words 3 s before the next line give min(3×0.78=2.34, max(1.44, 1.84))
        // = 1.84 s.
        var effectiveLineDurationSeconds = Math.Min(syncedLineDurationSeconds * 0.78,
            Math.Max(estimatedLineDurationSeconds, words.Length * 0.46));

        // A position at or before the line start gives 0. The 0.9999 cap keeps the target weight
        // below the total, so the loop below always picks a word.
        var progress = Math.Clamp((adjustedPositionSeconds - lyricLine.TimeSeconds)
            / Math.Max(0.45, effectiveLineDurationSeconds), 0.0, 0.9999);

        var totalWeight = 0.0;
        for (var wordIndex = 0; wordIndex < words.Length; wordIndex++)
        {
            // Adding 2 gives even one-letter words a share. With lengths 2, 2, 4, 3 and progress
            // 0.5, the total is 19 and the target is 9.5. Running sums of 4, 8, 14 select index 2.
            totalWeight += words[wordIndex].Length + 2.0;
        }

        var targetWeight = progress * totalWeight;
        var accumulatedWeight = 0.0;
        var activeWordIndex = words.Length - 1;

        for (var i = 0; i < words.Length; i++)
        {
            accumulatedWeight += words[i].Length + 2.0;
            if (targetWeight <= accumulatedWeight)
            {
                activeWordIndex = i;
                break;
            }
        }

        return new ActiveLyricState(lyricLine.Text, words, activeWordIndex);
    }

    /// <summary>
    /// Returns the last line starting at or before the adjusted position. It returns -1 for an
    /// empty list, a NaN input, or a time before the first line.
    /// </summary>
    private int FindLineIndex(double positionSeconds, double offsetSeconds)
    {
        if (Lines.Count == 0 || double.IsNaN(positionSeconds) || double.IsNaN(offsetSeconds))
        {
            return -1;
        }

        var adjustedPositionSeconds = positionSeconds + offsetSeconds + 0.08;
        var low = 0;
        var high = Lines.Count - 1;
        var result = -1;

        while (low <= high)
        {
            var mid = low + ((high - low) >> 1);
            if (Lines[mid].TimeSeconds <= adjustedPositionSeconds)
            {
                result = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return result;
    }
}
