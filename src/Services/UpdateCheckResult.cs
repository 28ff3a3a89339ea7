namespace AirFlyout.Services;

/// <summary>
/// The outcome of one update check. Error is null for a found release, else a code such as
/// "NO_RELEASE", "STORE_MANAGED", "RATE_LIMIT", "BAD_TAG" or "NETWORK".
/// </summary>
public sealed record UpdateCheckResult(
    bool CheckSucceeded,
    bool IsNewer,
    Version CurrentVersion,
    Version? LatestVersion,
    string? DownloadUrl,
    string? ReleaseNotesUrl,
    string? ReleaseNotes,
    string? Error,
    string? ChecksumUrl = null,
    string? AssetName = null,
    long? AssetSizeBytes = null);
