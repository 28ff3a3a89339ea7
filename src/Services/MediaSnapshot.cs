/*
 * Two immutable records hold media playback state: one summarises a single session for a list, the
 * other describes the current session with timeline, shuffle and repeat details and an optional
 * list of those summaries.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AirFlyout.Services;

/// <summary>
/// Thumbnail and AccentColor are nullable, so a session summary can exist without artwork or a
/// colour.
/// </summary>
public sealed record MediaSessionPreview(
    int Index,
    string SourceAppId,
    MediaSourceBrand Brand,
    string Title,
    string Artist,
    bool IsPlaying,
    BitmapImage? Thumbnail,
    Color? AccentColor);

/// <summary>
/// A snapshot built from only the first six values reports one session at index 0, zero position
/// and duration, no source brand and a null Sessions list.
/// </summary>
public sealed record MediaSnapshot(
    bool HasSession,
    string Title,
    string Artist,
    bool IsPlaying,
    BitmapImage? Thumbnail,
    Color? AccentColor,
    int SessionCount = 1,
    int ActiveSessionIndex = 0,
    double PositionSeconds = 0,
    double DurationSeconds = 0,
    DateTimeOffset TimelineUpdatedUtc = default,
    string SourceAppId = "",
    MediaSourceBrand Brand = MediaSourceBrand.None,
    bool CanShuffle = false,
    bool IsShuffleActive = false,
    bool CanRepeat = false,
    int RepeatMode = 0,
    IReadOnlyList<MediaSessionPreview>? Sessions = null);
