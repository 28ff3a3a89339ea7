namespace AirFlyout.Services;

/// <summary>
/// Decides which media snapshot is on screen. Only the newest refresh may publish, and an empty
/// snapshot that follows a real session is held back for a grace period, so a short gap between
/// tracks or a brief SMTC failure does not flash the placeholders. Not thread-safe: MediaService
/// calls it under its own lock.
/// </summary>
internal sealed class MediaTransitionStabilizer
{
    private readonly TimeSpan _grace;
    private long _newestSeq = long.MinValue;
    private MediaSnapshot? _pendingEmpty;
    private DateTimeOffset _pendingSinceUtc;

    public MediaTransitionStabilizer(TimeSpan grace)
    {
        _grace = grace;
    }

    public MediaSnapshot Current { get; private set; } = new(
        HasSession: false, Title: string.Empty, Artist: string.Empty, IsPlaying: false,
        Thumbnail: null, AccentColor: null);

    /// <summary>True while an empty snapshot waits for the grace period to pass.</summary>
    public bool HasPendingCollapse => _pendingEmpty is not null;

    /// <summary>Returns whether Current changed; published is Current afterwards.</summary>
    public bool TryApply(long seq, MediaSnapshot incoming, DateTimeOffset nowUtc, out MediaSnapshot published)
    {
        published = Current;
        // A refresh that started before the newest applied one is stale.
        if (seq < _newestSeq) return false;
        _newestSeq = seq;

        if (incoming.HasSession || !Current.HasSession)
        {
            _pendingEmpty = null;
            return Publish(incoming, out published);
        }

        // An empty snapshot onto a real session: the first one starts the grace period, later
        // ones replace the held snapshot but keep its start.
        if (_pendingEmpty is null) _pendingSinceUtc = nowUtc;
        _pendingEmpty = incoming;
        return TryExpireGrace(nowUtc, out published);
    }

    /// <summary>Commits the held empty snapshot once the grace period has passed.</summary>
    public bool TryExpireGrace(DateTimeOffset nowUtc, out MediaSnapshot published)
    {
        published = Current;
        if (_pendingEmpty is null || nowUtc - _pendingSinceUtc < _grace) return false;
        var empty = _pendingEmpty;
        _pendingEmpty = null;
        return Publish(empty, out published);
    }

    private bool Publish(MediaSnapshot snapshot, out MediaSnapshot published)
    {
        bool changed = !Equals(Current, snapshot);
        Current = snapshot;
        published = snapshot;
        return changed;
    }
}
