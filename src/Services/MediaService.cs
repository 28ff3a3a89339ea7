/*
 * Tracks Windows global system media transport control sessions on a dedicated STA dispatcher
 * thread and publishes stabilized MediaSnapshot values through Current and MediaChanged.
 * InitializeAsync starts that thread, obtains the session manager and attaches the best session.
 * Manager events, session events and two of the three one-shot timers all lead to
 * RefreshMediaCoreAsync. That method reads metadata, artwork, timeline and transport state and
 * builds a preview for every session. Each refresh takes a number from a shared counter, drops its
 * work once a newer refresh has started, and commits through ApplyStabilized under _lock. Commands
 * and session switches are queued onto the same thread, and Dispose stops new work and then shuts
 * that thread down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Media.Control;
using Windows.Storage.Streams;
using Color = System.Windows.Media.Color;
using Timer = System.Threading.Timer;

namespace AirFlyout.Services;

/// <summary>
/// Holds one dispatcher thread, one session manager and at most one attached session at a time.
/// Methods whose names end in Unlocked expect the caller to hold _lock, and every call to them in
/// this class is made inside it.
/// </summary>
public sealed class MediaService : IDisposable
{
    // Guard large or malformed WinRT thumbnail streams before buffering them in memory.
    private const int MaxThumbnailBytes = 10 * 1024 * 1024;
    // GSMTC must be driven only from its own STA dispatcher thread.
    private readonly object _lock = new();
    /// <summary>
    /// Dispatcher of the background STA thread. It is null before the thread starts and after
    /// Dispose, and either case makes RunOnSmtcAsync a no-op.
    /// </summary>
    private Dispatcher? _smtcDispatcher;
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    private GlobalSystemMediaTransportControlsSession? _currentSession;
    /// <summary>
    /// App id cached when a session is attached, so FocusCurrentMediaApp can read it without
    /// touching the session object.
    /// </summary>
    private string? _currentSessionAppId;
    /// <summary>
    /// App id chosen by cycling or selecting. It is cleared when that app's session is gone or when
    /// no sessions exist.
    /// </summary>
    private string? _pinnedSessionAppId;
    /// <summary>
    /// Raw index into GetSessions of the attached session, which is not necessarily its position in
    /// the preview list.
    /// </summary>
    private int _activeSessionIndex;
    private int _sessionCount;
    /// <summary>
    /// Holds the published snapshot; every read and write of it goes through _lock.
    /// </summary>
    private readonly MediaTransitionStabilizer _stabilizer = new(TimeSpan.FromMilliseconds(950));
    /// <summary>
    /// One-shot timers, created on first use, re-armed with Change and disposed in Dispose.
    /// </summary>
    private Timer? _graceTimer;
    private Timer? _artRetryTimer;
    private Timer? _bgRefreshTimer;
    /// <summary>
    /// Non-primary sessions whose change events are currently subscribed, kept so the handlers can
    /// be removed again.
    /// </summary>
    private readonly List<GlobalSystemMediaTransportControlsSession> _watchedBackgroundSessions = [];
    /// <summary>
    /// Increases by one per refresh; a refresh whose number is below the current value has been
    /// superseded.
    /// </summary>
    private long _refreshSeq;
    /// <summary>
    /// Retry count for the track key in _lastArtRetryTrackKey; switching to a new key restarts it
    /// at zero.
    /// </summary>
    private int _artRetryCount;
    private string _lastArtRetryTrackKey = string.Empty;
    /// <summary>
    /// Decoded artwork and accent colour keyed by app, title, artist and byte size; it never holds
    /// more than 8 entries.
    /// </summary>
    private readonly Dictionary<string, (BitmapImage img, Color? accent)> _artCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Volatile so a Dispose on one thread is seen by the checks made on the GSMTC, timer and event
    /// threads.
    /// </summary>
    private volatile bool _disposed;

    public MediaSnapshot Current
    {
        // Read under _lock because the stabilizer is written from the GSMTC thread and from the
        // grace timer.
        get { lock (_lock) return _stabilizer.Current; }
    }
    /// <summary>
    /// Raised only when the stabilizer reports a change, either on the GSMTC thread or on a
    /// thread-pool timer thread.
    /// </summary>
    public event Action<MediaSnapshot>? MediaChanged;

    /// <summary>Starts the GSMTC thread once and returns its WPF dispatcher.</summary>
    private Task<Dispatcher> EnsureSmtcDispatcherAsync()
    {
        // Once the thread has published its dispatcher, later calls return that dispatcher without
        // starting another thread.
        lock (_lock) if (_smtcDispatcher is not null) return Task.FromResult(_smtcDispatcher);
        // RunContinuationsAsynchronously stops the awaiting caller's continuation from running
        // inline on the new thread inside TrySetResult, which would delay Dispatcher.Run.
        TaskCompletionSource<Dispatcher> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread thread = new(() =>
        {
            // CurrentDispatcher creates the dispatcher bound to this new thread. Installing its
            // synchronization context makes awaits inside queued work resume on this same thread.
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(dispatcher));
            // If Dispose has already run, the task is cancelled and the thread ends without a
            // message loop. InitializeAsync's await then throws and lands in its catch.
            lock (_lock)
            {
                if (_disposed)
                {
                    ready.TrySetCanceled();
                    return;
                }

                _smtcDispatcher = dispatcher;
            }
            ready.TrySetResult(dispatcher);
            // Pumps the queue until Dispose queues a shutdown. As a background thread it does not
            // keep the process alive.
            Dispatcher.Run();
        })
        { IsBackground = true, Name = "AirFlyout-SMTC" };
        // Set before Start, because the apartment state cannot be changed once the thread is
        // running.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task;
    }

    /// <summary>
    /// Runs work on the GSMTC thread and returns a task for its completion. Before the dispatcher
    /// exists, after Dispose, or while the dispatcher shuts down, the work is dropped and a
    /// completed task is returned, so callers cannot tell a skipped call from a finished one.
    /// </summary>
    private Task RunOnSmtcAsync(Func<Task> work)
    {
        if (_disposed) return Task.CompletedTask;

        Dispatcher? dispatcher;
        lock (_lock) dispatcher = _smtcDispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return Task.CompletedTask;
        // Work started on the GSMTC thread itself runs inline instead of waiting behind the queue.
        if (dispatcher.CheckAccess()) return work();
        // InvokeAsync gives an operation whose result is the Task that work returns. Unwrap
        // completes when that inner task finishes, not merely when it starts. If queuing fails, a
        // completed task is returned.
        try { return dispatcher.InvokeAsync(work).Task.Unwrap(); }
        catch { return Task.CompletedTask; }
    }

    /// <summary>
    /// Must run before any other call does real work, since every RunOnSmtcAsync call is a no-op
    /// until the dispatcher exists. Any failure, including cancellation by a concurrent Dispose, is
    /// swallowed and leaves the placeholder state.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            if (_disposed) return;

            await EnsureSmtcDispatcherAsync();
            await RunOnSmtcAsync(async () =>
            {
                if (_disposed) return;

                // Awaited on the GSMTC thread, so the manager and every session taken from it are
                // used from this thread.
                var mgr = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
                if (mgr is null || _disposed) return;

                // Checked again under the lock because Dispose may have run during the await.
                // Handlers are attached before the first refresh, so a change between the two
                // still triggers a refresh.
                lock (_lock)
                {
                    if (_disposed) return;
                    _manager = mgr;
                    _manager.CurrentSessionChanged += Manager_CurrentSessionChanged;
                    _manager.SessionsChanged += Manager_SessionsChanged;
                    AttachBestSessionUnlocked();
                }

                // The first refresh publishes the initial snapshot.
                await RefreshMediaCoreAsync();
            });
        }
        catch
        {
            // No media sessions available — display placeholder
        }
    }

    /// <summary>
    /// Re-runs session selection and then refreshes. The event may be raised on any thread, so the
    /// work is queued onto the GSMTC thread.
    /// </summary>
    private void Manager_CurrentSessionChanged(GlobalSystemMediaTransportControlsSessionManager sender,
        CurrentSessionChangedEventArgs args)
    {
        if (_disposed) return;
        _ = RunOnSmtcAsync(async () =>
        {
            if (_disposed) return;
            lock (_lock)
            {
                if (_disposed) return;
                AttachBestSessionUnlocked();
            }

            await RefreshMediaCoreAsync();
        });
    }

    /// <summary>
    /// Same path as Manager_CurrentSessionChanged, because a session appearing or vanishing can
    /// change which one is chosen.
    /// </summary>
    private void Manager_SessionsChanged(GlobalSystemMediaTransportControlsSessionManager sender,
        SessionsChangedEventArgs args)
    {
        if (_disposed) return;
        _ = RunOnSmtcAsync(async () =>
        {
            if (_disposed) return;
            lock (_lock)
            {
                if (_disposed) return;
                AttachBestSessionUnlocked();
            }

            await RefreshMediaCoreAsync();
        });
    }

    // ── Session selection ──────────────────────────────────────────────────────

    /// <summary>Choose the session to surface: an explicitly selected (pinned)
    /// session wins if it still exists; otherwise the session that is currently
    /// PLAYING (this is what makes a paused Spotify yield to a playing YouTube tab);
    /// otherwise GSMTC's own current session; otherwise the first.</summary>
    private void AttachBestSessionUnlocked()
    {
        // With no manager, the service detaches and reports zero sessions.
        if (_manager is null)
        {
            _sessionCount = 0;
            _activeSessionIndex = 0;
            AttachSessionUnlocked(null);
            return;
        }

        IReadOnlyList<GlobalSystemMediaTransportControlsSession> sessions;
        try
        { sessions = _manager.GetSessions(); }
        catch
        { sessions = Array.Empty<GlobalSystemMediaTransportControlsSession>(); }

        _sessionCount = sessions.Count;
        // An empty list also drops the pin, so an app that comes back is not pinned again on its
        // own.
        if (sessions.Count == 0)
        {
            _activeSessionIndex = 0;
            _pinnedSessionAppId = null;
            AttachSessionUnlocked(null);
            return;
        }

        GlobalSystemMediaTransportControlsSession? chosen = null;
        int chosenIdx = 0;

        // 1. User-pinned session (from cycling), if it still exists.
        if (!string.IsNullOrEmpty(_pinnedSessionAppId))
        {
            // The pin is matched by app id, ignoring case, so a new session object from the same
            // app keeps it.
            for (int i = 0; i < sessions.Count; i++)
            {
                if (string.Equals(sessions[i].SourceAppUserModelId, _pinnedSessionAppId, StringComparison.OrdinalIgnoreCase))
                {
                    chosen = sessions[i]; chosenIdx = i; break;
                }
            }
            if (chosen is null) _pinnedSessionAppId = null; // it went away — drop the pin
        }

        GlobalSystemMediaTransportControlsSession? systemCurrentSession = null;
        // A failure from GetCurrentSession is treated as having no system current session.
        try { systemCurrentSession = _manager.GetCurrentSession(); } catch { }

        // 2. Prefer a session that's actually PLAYING over a merely-current paused one.
        if (chosen is null)
        {
            // The system's current session wins only while it is playing; otherwise the first
            // playing session in list order is taken. For example, sessions [A paused and system
            // current, B playing] choose B at index 1.
            if (systemCurrentSession is not null && IsSessionPlaying(systemCurrentSession))
            {
                chosen = systemCurrentSession;
                chosenIdx = IndexOfSession(sessions, systemCurrentSession);
            }
            else
            {
                for (int i = 0; i < sessions.Count; i++)
                {
                    if (IsSessionPlaying(sessions[i])) { chosen = sessions[i]; chosenIdx = i; break; }
                }
            }
        }

        // 3. Fall back to GSMTC's current session, then the first one.
        if (chosen is null)
        {
            // When nothing is playing, the system's current session is used, or the first in the
            // list if there is none.
            chosen = systemCurrentSession ?? sessions[0];
            chosenIdx = IndexOfSession(sessions, chosen);
        }

        // IndexOfSession already returns an in-range index or 0, and the clamp keeps the stored
        // index valid either way.
        _activeSessionIndex = Math.Clamp(chosenIdx, 0, Math.Max(0, sessions.Count - 1));
        // Reattaches only when the chosen object differs, so the same session keeps its
        // subscriptions; background watches are rebuilt every time.
        if (!ReferenceEquals(_currentSession, chosen)) AttachSessionUnlocked(chosen);
        SyncWatchedBackgroundSessionsUnlocked(sessions, chosen);
    }

    /// <summary>
    /// Subscribes to every session except the primary, so changes in sources that are not shown
    /// still refresh their preview chips. The previous set is unsubscribed first, so repeated calls
    /// do not stack handlers.
    /// </summary>
    private void SyncWatchedBackgroundSessionsUnlocked(
        IReadOnlyList<GlobalSystemMediaTransportControlsSession> sessions,
        GlobalSystemMediaTransportControlsSession? primary)
    {
        ClearWatchedBackgroundSessionsUnlocked();
        foreach (var session in sessions)
        {
            if (primary is not null && ReferenceEquals(session, primary)) continue;
            try
            {
                session.MediaPropertiesChanged += BackgroundSession_MediaPropertiesChanged;
                session.PlaybackInfoChanged += BackgroundSession_PlaybackInfoChanged;
                // Only sessions whose subscription succeeded are recorded. This count is what
                // RefreshMediaCoreAsync compares against the session list.
                _watchedBackgroundSessions.Add(session);
            }
            catch { }
        }
    }

    /// <summary>
    /// Removes the handlers from every recorded session, ignoring failures, and then forgets the
    /// sessions.
    /// </summary>
    private void ClearWatchedBackgroundSessionsUnlocked()
    {
        foreach (var session in _watchedBackgroundSessions)
        {
            try
            {
                session.MediaPropertiesChanged -= BackgroundSession_MediaPropertiesChanged;
                session.PlaybackInfoChanged -= BackgroundSession_PlaybackInfoChanged;
            }
            catch { }
        }
        _watchedBackgroundSessions.Clear();
    }

    private void BackgroundSession_MediaPropertiesChanged(
        GlobalSystemMediaTransportControlsSession sender,
        MediaPropertiesChangedEventArgs args) => ScheduleBackgroundRefresh();

    private void BackgroundSession_PlaybackInfoChanged(
        GlobalSystemMediaTransportControlsSession sender,
        PlaybackInfoChangedEventArgs args) => ScheduleBackgroundRefresh();

    /// <summary>
    /// Debounces background events: each event pushes the one-shot timer to 140 ms from now. A
    /// burst of five events within 100 ms therefore yields one refresh about 140 ms after the last
    /// event. The callback runs on a thread-pool thread and queues the refresh onto the GSMTC
    /// thread.
    /// </summary>
    private void ScheduleBackgroundRefresh()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _bgRefreshTimer ??= new Timer(_ =>
            {
                if (!_disposed) _ = RefreshMediaAsync();
            }, null, Timeout.Infinite, Timeout.Infinite);
            _bgRefreshTimer.Change(140, Timeout.Infinite);
        }
    }

    /// <summary>True when the session is actively playing (not paused/stopped).</summary>
    private static bool IsSessionPlaying(GlobalSystemMediaTransportControlsSession session)
    {
        // A null playback info or any exception from the session counts as not playing.
        try
        {
            var info = session.GetPlaybackInfo();
            return info?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        }
        catch { return false; }
    }

    /// <summary>
    /// Finds target by app id, ignoring case, rather than by reference. The first matching entry
    /// wins, and 0 is returned when nothing matches.
    /// </summary>
    private static int IndexOfSession(IReadOnlyList<GlobalSystemMediaTransportControlsSession> sessions,
        GlobalSystemMediaTransportControlsSession target)
    {
        for (int i = 0; i < sessions.Count; i++)
        {
            if (string.Equals(sessions[i].SourceAppUserModelId, target.SourceAppUserModelId, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return 0;
    }

    /// <summary>Switch to the next/previous source, "taking over" playback.
    /// Cycles through all visible sessions in order.</summary>
    public Task CycleSessionAsync(int delta = 1)
    {
        // Only the sign of delta matters: a negative value steps back one, while zero or a
        // positive value steps forward one.
        return RunOnSmtcAsync(async () =>
        {
            if (_disposed) return;
            try
            {
                // Compute the target using the same preview ordering that drives the source
                // strip, so clicking/cycling Nth chip always focuses that exact session.
                IReadOnlyList<MediaSessionPreview> previews;
                int activePreviewIndex;
                lock (_lock)
                {
                    // Read from the published snapshot so the step follows the order in which the
                    // chips were shown. That order can differ from the raw order when sessions
                    // without metadata were left out.
                    previews = _stabilizer.Current.Sessions;
                    activePreviewIndex = _stabilizer.Current.ActiveSessionIndex;
                }

                int targetRawIndex = -1;
                if (previews is { Count: > 1 })
                {
                    int direction = delta < 0 ? -1 : 1;
                    // Adding Count before the modulo keeps the result non-negative. With 3
                    // previews, active 0 and delta -1, (0 - 1 + 3) % 3 = 2; with active 2 and
                    // delta +1, the result is 0. The preview's Index maps back to the raw session
                    // index.
                    int wrapped = (activePreviewIndex + direction + previews.Count) % previews.Count;
                    targetRawIndex = previews[wrapped].Index;
                }

                lock (_lock)
                {
                    if (_disposed || _manager is null) return;
                    // Sessions are read again because the list may have changed since the
                    // snapshot. With one session or none there is nothing to cycle, and nothing is
                    // refreshed.
                    var sessions = _manager.GetSessions();
                    _sessionCount = sessions.Count;
                    if (sessions.Count <= 1) return;

                    // Use preview-order target when valid; otherwise fall back to raw SMTC cycling.
                    if (targetRawIndex < 0 || targetRawIndex >= sessions.Count)
                    {
                        // Used when the snapshot had fewer than two previews or its raw index is
                        // now out of range. It steps from _activeSessionIndex across the raw list
                        // with the same wraparound.
                        int direction = delta < 0 ? -1 : 1;
                        targetRawIndex = (_activeSessionIndex + direction + sessions.Count) % sessions.Count;
                    }

                    _activeSessionIndex = targetRawIndex;
                    // Pinning the app id makes later session selection keep this session even if
                    // another one starts playing, until this one disappears.
                    _pinnedSessionAppId = sessions[_activeSessionIndex].SourceAppUserModelId;
                    AttachSessionUnlocked(sessions[_activeSessionIndex]);
                    SyncWatchedBackgroundSessionsUnlocked(sessions, sessions[_activeSessionIndex]);
                }

                // Refreshes outside the lock, since the refresh takes the lock itself.
                await RefreshMediaCoreAsync();
            }
            catch { }
        });
    }

    /// <summary>Select a specific session by RAW index (used by the source strip chips).</summary>
    public Task SelectSessionAsync(int index)
    {
        return RunOnSmtcAsync(async () =>
        {
            if (_disposed) return;
            try
            {
                lock (_lock)
                {
                    if (_disposed || _manager is null) return;
                    var sessions = _manager.GetSessions();
                    _sessionCount = sessions.Count;
                    // An index outside the current raw list is ignored, with no change and no
                    // refresh. A valid index pins that app in the same way cycling does.
                    if (sessions.Count == 0 || index < 0 || index >= sessions.Count) return;
                    _activeSessionIndex = index;
                    _pinnedSessionAppId = sessions[index].SourceAppUserModelId;
                    AttachSessionUnlocked(sessions[index]);
                    SyncWatchedBackgroundSessionsUnlocked(sessions, sessions[index]);
                }
                await RefreshMediaCoreAsync();
            }
            catch { }
        });
    }

    /// <summary>
    /// Moves the three per-session subscriptions from the old session to the new one, and null only
    /// detaches. If subscribing throws, _currentSession is left null.
    /// </summary>
    private void AttachSessionUnlocked(GlobalSystemMediaTransportControlsSession? session)
    {
        if (_currentSession is not null)
        {
            try
            {
                _currentSession.MediaPropertiesChanged -= Session_MediaPropertiesChanged;
                _currentSession.PlaybackInfoChanged -= Session_PlaybackInfoChanged;
                _currentSession.TimelinePropertiesChanged -= Session_TimelinePropertiesChanged;
            }
            catch { }
        }

        _currentSession = session;
        try { _currentSessionAppId = session?.SourceAppUserModelId; }
        catch { _currentSessionAppId = null; }

        if (_currentSession is not null)
        {
            try
            {
                _currentSession.MediaPropertiesChanged += Session_MediaPropertiesChanged;
                _currentSession.PlaybackInfoChanged += Session_PlaybackInfoChanged;
                _currentSession.TimelinePropertiesChanged += Session_TimelinePropertiesChanged;
            }
            catch { _currentSession = null; }
        }
    }

    /// <summary>
    /// Each of the three primary-session events queues a full refresh on the GSMTC thread, without
    /// debouncing.
    /// </summary>
    private void Session_MediaPropertiesChanged(GlobalSystemMediaTransportControlsSession sender,
        MediaPropertiesChangedEventArgs args) => _ = RefreshMediaAsync();

    private void Session_PlaybackInfoChanged(GlobalSystemMediaTransportControlsSession sender,
        PlaybackInfoChangedEventArgs args) => _ = RefreshMediaAsync();

    private void Session_TimelinePropertiesChanged(GlobalSystemMediaTransportControlsSession sender,
        TimelinePropertiesChangedEventArgs args) => _ = RefreshMediaAsync();

    /// <summary>
    /// Queues a refresh on the GSMTC thread; it is a no-op before InitializeAsync or after Dispose.
    /// </summary>
    public Task RefreshMediaAsync() => RunOnSmtcAsync(RefreshMediaCoreAsync);

    /// <summary>
    /// Runs on the GSMTC thread. Each call takes a new sequence number and gives up after any await
    /// if a newer call has started. For example, refresh A gets 5 and awaits metadata, an event
    /// starts refresh B with 6, and A resumes, sees 5 &lt; 6 and returns without publishing. The
    /// snapshot is committed with the same number.
    /// </summary>
    private async Task RefreshMediaCoreAsync()
    {
        if (_disposed) return;

        var seq = Interlocked.Increment(ref _refreshSeq);
        GlobalSystemMediaTransportControlsSession? session;
        lock (_lock)
        {
            if (_disposed) return;
            session = _currentSession;
        }
        if (session is null)
        {
            // With no attached session, the placeholder snapshot is published, reporting one
            // session at index 0 and no session list.
            ApplyStabilized(seq, new MediaSnapshot(
                HasSession: false, Title: string.Empty, Artist: string.Empty, IsPlaying: false,
                Thumbnail: null, AccentColor: null, SessionCount: 1, ActiveSessionIndex: 0,
                Sessions: null));
            return;
        }

        GlobalSystemMediaTransportControlsSessionPlaybackInfo? playback;
        try
        {
            var props = await session.TryGetMediaPropertiesAsync();
            if (_disposed || seq < Interlocked.Read(ref _refreshSeq)) return;

            playback = session.GetPlaybackInfo();
            var title = props?.Title?.Trim() ?? string.Empty;
            var artist = props?.Artist?.Trim() ?? string.Empty;
            bool playbackIsPlaying = playback?.PlaybackStatus ==
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;

            // A session with neither a title nor an artist is treated the same as having no
            // session.
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(artist))
            {
                ApplyStabilized(seq, new MediaSnapshot(
                    HasSession: false, Title: string.Empty, Artist: string.Empty, IsPlaying: false,
                    Thumbnail: null, AccentColor: null, SessionCount: 1, ActiveSessionIndex: 0,
                    Sessions: null));
                return;
            }

            var sourceApp = session.SourceAppUserModelId ?? string.Empty;
            bool isBrowser = IsBrowserSourceApp(sourceApp);

            var (thumbnail, accent, artUnavailable) = await LoadThumbnailAsync(
                session, props, title, artist, isBrowser, seq, isPrimarySession: true);
            if (_disposed || seq < Interlocked.Read(ref _refreshSeq)) return;

            // Placeholder art schedules a retry keyed by app, title and artist joined with NUL
            // characters. Real art cancels any pending retry. A missing thumbnail that is not a
            // placeholder leaves the retry state unchanged.
            if (artUnavailable)
                ScheduleArtworkRetry($"{sourceApp}\0{title}\0{artist}");
            else if (thumbnail is not null)
                CancelArtworkRetry();

            // Per-track progress via GetTimelineProperties (wall-clock accurate, so the
            // UI can drive a smooth visual progress even between GSMTC updates).
            double trackPosSeconds = 0d;
            double trackDurationSeconds = 0d;
            DateTimeOffset trackUpdatedUtc = DateTimeOffset.UtcNow;
            try
            {
                var timeline = session.GetTimelineProperties();
                // Only a timeline of positive length is used; otherwise position and duration stay
                // 0. Position is clamped into the track, so start 0, end 200 s and position 250 s
                // give 200 s.
                if (timeline != null && timeline.EndTime > timeline.StartTime)
                {
                    trackDurationSeconds = (timeline.EndTime - timeline.StartTime).TotalSeconds;
                    trackPosSeconds = Math.Clamp(
                        (timeline.Position - timeline.StartTime).TotalSeconds,
                        0d, trackDurationSeconds);
                    // A LastUpdatedTime in the year 2000 or earlier is ignored, and the current
                    // time is kept as the reference for the position.
                    if (timeline.LastUpdatedTime.Year > 2000)
                        trackUpdatedUtc = timeline.LastUpdatedTime.ToUniversalTime();
                }
            }
            catch { }

            // Shuffle/repeat availability + state for the transport controls.
            bool canShuffle = playback?.Controls?.IsShuffleEnabled ?? false;
            bool isShuffle = playback?.IsShuffleActive ?? false;
            bool canRepeat = playback?.Controls?.IsRepeatEnabled ?? false;
            // Repeat mode as the integer the UI expects: 0 none, 1 list, 2 track. A null mode maps
            // to 0.
            int repeatMode = playback?.AutoRepeatMode switch
            {
                Windows.Media.MediaPlaybackAutoRepeatMode.Track => 2,
                Windows.Media.MediaPlaybackAutoRepeatMode.List => 1,
                _ => 0,
            };

            // Browser windows often host multiple media views; use only titles from the
            // process that owns this GSMTC session to resolve the true tab brand.
            var browserTitles = isBrowser ? NativeMethods.GetVisibleWindowTitlesForApp(sourceApp) : null;
            // The thumbnail is decoded at 320 pixels wide, so only its aspect ratio matters to the
            // wide-frame check. A missing thumbnail passes 0 and skips that check.
            var brand = DetectMediaBrand(sourceApp, browserTitles, title, artist,
                thumbnail?.PixelWidth ?? 0, thumbnail?.PixelHeight ?? 0);

            // ── Build the source list ──
            // Every visible media session, each labelled with the brand from ITS OWN
            // AUMID (plus browser→video refinement), its playback status and its own
            // thumbnail.
            var dispSessions = new List<MediaSessionPreview>();
            IReadOnlyList<GlobalSystemMediaTransportControlsSession>? rawList = null;
            int rawActiveIdx;
            lock (_lock)
            {
                // The raw list is read again under the lock. If the number of watched sessions
                // differs from all sessions minus the primary (2 expected for 3 sessions), the
                // watches are rebuilt.
                try { rawList = _manager?.GetSessions(); } catch { }
                if (rawList is not null && _watchedBackgroundSessions.Count != Math.Max(0, rawList.Count - 1))
                    SyncWatchedBackgroundSessionsUnlocked(rawList, _currentSession);
                rawActiveIdx = _activeSessionIndex;
            }

            int primaryDispIdx = 0;
            bool needsBgRefresh = false;

            if (rawList is { Count: > 1 })
            {
                // The stored index is used only if it still points at a session with this app id;
                // otherwise it is looked up again.
                if (rawActiveIdx < 0 || rawActiveIdx >= rawList.Count
                    || !string.Equals(rawList[rawActiveIdx].SourceAppUserModelId, sourceApp, StringComparison.OrdinalIgnoreCase))
                    rawActiveIdx = IndexOfSession(rawList, session);

                // Sessions are visited in raw order and fetched one at a time. Those without
                // metadata are left out, so display positions can differ from raw indices. For
                // example, raw [A without metadata, B primary, C] displays [B, C], primaryDispIdx
                // is 0 and B keeps Index 1.
                for (int i = 0; i < rawList.Count; i++)
                {
                    if (i == rawActiveIdx)
                    {
                        primaryDispIdx = dispSessions.Count;
                        dispSessions.Add(new MediaSessionPreview(
                            Index: i,
                            SourceAppId: sourceApp,
                            Brand: brand,
                            Title: title,
                            Artist: artist,
                            IsPlaying: playbackIsPlaying,
                            Thumbnail: thumbnail,
                            AccentColor: accent));
                        continue;
                    }

                    var fetched = await FetchBackgroundPreviewAsync(rawList[i], i, seq);
                    // A newer refresh abandons this one partway through the list, so a partial
                    // list is never published.
                    if (_disposed || seq < Interlocked.Read(ref _refreshSeq)) return;
                    if (fetched.needsArtRefresh) needsBgRefresh = true;
                    if (fetched.preview is not null) dispSessions.Add(fetched.preview);
                }

                // A background session with placeholder art, or one playing without metadata yet,
                // leads to one debounced refresh later.
                if (needsBgRefresh) ScheduleBackgroundRefresh();
            }
            else
            {
                // With a single session or no readable list, the preview list holds only the
                // primary, at raw index 0.
                dispSessions.Add(new MediaSessionPreview(
                    Index: 0,
                    SourceAppId: sourceApp,
                    Brand: brand,
                    Title: title,
                    Artist: artist,
                    IsPlaying: playbackIsPlaying,
                    Thumbnail: thumbnail,
                    AccentColor: accent));
            }

            // dispActive is the primary's position in the display list, clamped into range.
            int dispCount = Math.Max(1, dispSessions.Count);
            int dispActive = Math.Clamp(primaryDispIdx, 0, dispCount - 1);

            // Last staleness check before publishing, because the background fetches awaited.
            if (_disposed || seq < Interlocked.Read(ref _refreshSeq)) return;
            ApplyStabilized(seq, new MediaSnapshot(
                HasSession: true, Title: title, Artist: artist, IsPlaying: playbackIsPlaying,
                Thumbnail: thumbnail, AccentColor: accent,
                SessionCount: dispCount, ActiveSessionIndex: dispActive,
                PositionSeconds: trackPosSeconds, DurationSeconds: trackDurationSeconds,
                TimelineUpdatedUtc: trackUpdatedUtc,
                SourceAppId: sourceApp,
                Brand: brand,
                CanShuffle: canShuffle,
                IsShuffleActive: isShuffle,
                CanRepeat: canRepeat,
                RepeatMode: repeatMode,
                Sessions: dispSessions));
        }
        catch
        {
            // Any failure during the refresh publishes the placeholder, unless the service has
            // been disposed.
            if (!_disposed)
                ApplyStabilized(seq, new MediaSnapshot(
                    HasSession: false, Title: string.Empty, Artist: string.Empty, IsPlaying: false,
                    Thumbnail: null, AccentColor: null, SessionCount: 1, ActiveSessionIndex: 0,
                    Sessions: null));
        }
    }

    /// <summary>
    /// Fetches metadata + thumbnail + accent for a non-primary GSMTC session without
    /// attaching it as the current session. Artwork is cached by
    /// source|title|artist|size so repeated refreshes remain fast.
    /// </summary>
    private async Task<(int rawIdx, MediaSessionPreview? preview, bool needsArtRefresh)> FetchBackgroundPreviewAsync(
        GlobalSystemMediaTransportControlsSession session,
        int rawIdx,
        long seq)
    {
        // Returns rawIdx unchanged with a null preview when the session has no metadata, a newer
        // refresh has started, or anything throws. The flag asks for another refresh when the art
        // was a placeholder, or when the session is playing but has no metadata yet.
        try
        {
            var props = await session.TryGetMediaPropertiesAsync();
            if (_disposed || seq < Interlocked.Read(ref _refreshSeq)) return (rawIdx, null, false);

            string title  = props?.Title?.Trim()  ?? string.Empty;
            string artist = props?.Artist?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(artist))
                return (rawIdx, null, IsSessionPlaying(session));

            string sourceApp  = session.SourceAppUserModelId ?? string.Empty;
            bool   isBrowser  = IsBrowserSourceApp(sourceApp);

            var (thumbnail, accent, needsArtRefresh) =
                await LoadThumbnailAsync(session, props, title, artist, isBrowser, seq,
                    isPrimarySession: false);

            if (_disposed || seq < Interlocked.Read(ref _refreshSeq)) return (rawIdx, null, false);

            var browserTitles = isBrowser ? NativeMethods.GetVisibleWindowTitlesForApp(sourceApp) : null;
            var brand = DetectMediaBrand(sourceApp, browserTitles, title, artist,
                thumbnail?.PixelWidth ?? 0, thumbnail?.PixelHeight ?? 0);

            bool isPlaying = IsSessionPlaying(session);

            var preview = new MediaSessionPreview(
                Index: rawIdx,
                SourceAppId: sourceApp,
                Brand: brand,
                Title: title,
                Artist: artist,
                IsPlaying: isPlaying,
                Thumbnail: thumbnail,
                AccentColor: accent);

            return (rawIdx, preview, needsArtRefresh);
        }
        catch
        {
            return (rawIdx, null, false);
        }
    }

    // Commits screen state only from the newest refresh. A short gap keeps the last
    // track on screen until the grace timer lets a genuine stop collapse to placeholders.
    private void ApplyStabilized(long seq, MediaSnapshot incoming)
    {
        bool changed;
        MediaSnapshot published;
        lock (_lock)
        {
            if (_disposed) return;
            // The stabilizer receives the sequence number and the current time. It reports whether
            // the visible snapshot changed and provides the snapshot to publish.
            changed = _stabilizer.TryApply(seq, incoming, DateTimeOffset.UtcNow, out published);
            // The stabilizer retains the last real song while bridging a short gap.
            // Schedule a local expiry so a genuine stop still returns to placeholders.
            if (_stabilizer.HasPendingCollapse)
            {
                // While a collapse is pending, the one-shot timer is pushed to one second after
                // this apply. Every later apply re-arms or disarms it, so it fires only after a
                // full second with no further apply.
                _graceTimer ??= new Timer(OnGraceTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
                _graceTimer.Change(1000, Timeout.Infinite);
            }
            else
            {
                _graceTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
        // Raised after the lock is released, so subscriber code never runs while _lock is held.
        if (changed && !_disposed) MediaChanged?.Invoke(published);
    }

    /// <summary>
    /// Runs on a thread-pool thread and lets the stabilizer expire a bridged gap with no new
    /// refresh arriving.
    /// </summary>
    private void OnGraceTimerElapsed(object? state)
    {
        bool changed;
        MediaSnapshot published;
        lock (_lock)
        {
            if (_disposed) return;
            changed = _stabilizer.TryExpireGrace(DateTimeOffset.UtcNow, out published);
        }
        if (changed && !_disposed) MediaChanged?.Invoke(published);
    }

    /// <summary>
    /// Allows at most three retries per track key, 350 ms apart, and a new key resets the count. If
    /// the art is still missing on the fourth refresh of the same track, nothing more is scheduled.
    /// </summary>
    private void ScheduleArtworkRetry(string trackKey)
    {
        lock (_lock)
        {
            if (_disposed) return;
            if (!string.Equals(_lastArtRetryTrackKey, trackKey, StringComparison.Ordinal))
            {
                _lastArtRetryTrackKey = trackKey;
                _artRetryCount = 0;
            }
            if (_artRetryCount >= 3) return;

            _artRetryCount++;
            _artRetryTimer ??= new Timer(_ =>
            {
                if (!_disposed) _ = RefreshMediaAsync();
            }, null, Timeout.Infinite, Timeout.Infinite);
            _artRetryTimer.Change(350, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Resets the count and disarms any pending retry; the timer object is kept for reuse.
    /// </summary>
    private void CancelArtworkRetry()
    {
        lock (_lock)
        {
            _artRetryCount = 0;
            _artRetryTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    // Artwork resolution depends only on thumbnail bytes + track identity and uses the
    // lock-protected _artCache.
    private async Task<(BitmapImage? thumbnail, Color? accent, bool artworkUnavailable)> LoadThumbnailAsync(
        GlobalSystemMediaTransportControlsSession session,
        Windows.Media.Control.GlobalSystemMediaTransportControlsSessionMediaProperties? props,
        string title,
        string artist,
        bool isBrowser,
        long seq,
        bool isPrimarySession)
    {
        // No thumbnail reference means no art but not a placeholder, so no retry is requested.
        if (props?.Thumbnail == null) return (null, null, false);

        try
        {
            using var stream = await props.Thumbnail.OpenReadAsync();
            if (_disposed || seq < Interlocked.Read(ref _refreshSeq)) return (null, null, false);

            ulong size = stream.Size;
            // The byte size is part of the key, so artwork of a different size for the same track
            // misses the cache. The cache is checked before the size limit is applied.
            string cacheKey = $"{session.SourceAppUserModelId}\0{title}\0{artist}\0{size}";

            lock (_lock)
            {
                if (_artCache.TryGetValue(cacheKey, out var cachedArt))
                    return (cachedArt.img, cachedArt.accent, false);
            }

            // Zero-byte or oversized streams yield no art and no retry.
            if (size == 0 || size > MaxThumbnailBytes)
                return (null, null, false);

            using var src = stream.AsStreamForRead();
            // The initial capacity is only a hint capped at 256 KiB, so the int cast cannot
            // overflow; the stream grows as CopyToAsync writes.
            using var ms = new MemoryStream((int)Math.Min(size, 256 * 1024));
            // ReadAsync may return a short count; CopyToAsync consumes the full stream.
            await src.CopyToAsync(ms);
            if (_disposed || seq < Interlocked.Read(ref _refreshSeq)) return (null, null, false);

            ms.Position = 0;
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes during EndInit, so the image no longer needs ms, which is disposed on
            // return. Freeze lets the image be used on the UI thread even though it was created on
            // this one.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.DecodePixelWidth = 320;
            img.StreamSource = ms;
            img.EndInit();
            img.Freeze();

            // A detected placeholder returns artworkUnavailable, which leads to a retry. It is
            // never cached, so each retry reads the stream again.
            if (IsBrowserPlaceholderIcon(img, isBrowser))
                return (null, null, true);

            Color? accent = ExtractVibrantAccentFromBitmap(img);
            lock (_lock)
            {
                // Once the cache reaches 8 entries it is emptied completely before the new entry
                // is stored.
                if (_artCache.Count >= 8) _artCache.Clear();
                _artCache[cacheKey] = (img, accent);
                // Real art for the primary session resets the retry counter.
                if (isPrimarySession) _artRetryCount = 0;
            }
            return (img, accent, false);
        }
        catch
        {
            // Any read or decode error gives no art and no retry.
            return (null, null, false);
        }
    }

    // ── Media brand detection ──────────────────────────────────────────────────

    /// <summary>True when the GSMTC source application is a real web browser
    /// (i.e. the tab may be playing a YouTube video or YT Music track).</summary>
    internal static bool IsBrowserSourceApp(string? appUserModelId)
    {
        // Matches substrings in the lower-cased id; a null, empty or whitespace id is not a
        // browser.
        if (string.IsNullOrWhiteSpace(appUserModelId)) return false;
        string id = appUserModelId.ToLowerInvariant();
        return id.Contains("chrome")  || id.Contains("msedge")  || id.Contains("brave")
            || id.Contains("opera")   || id.Contains("firefox") || id.Contains("vivaldi")
            || id.Contains("chromium")|| id.Contains("arc");
    }

    /// <summary>Resolves the media brand from the session's AUMID; for browsers, from the
    /// owning window titles (preferring one that mentions the track) and finally from a
    /// wide video-style thumbnail.</summary>
    internal static MediaSourceBrand DetectMediaBrand(
        string? appUserModelId,
        IReadOnlyList<string>? browserWindowTitles,
        string? trackTitle,
        string? trackArtist,
        int thumbWidth,
        int thumbHeight)
    {
        // Title patterns are tried in this order and the first match wins, so a title with the
        // music phrase maps to YouTubeMusic before the plain video pattern is tried.
        static MediaSourceBrand MatchTitleBrand(string lower)
        {
            if (lower.Contains("youtube music")) return MediaSourceBrand.YouTubeMusic;
            if (lower.Contains(" - youtube") || lower.Contains("youtube -")) return MediaSourceBrand.YouTube;
            if (lower.Contains("spotify")) return MediaSourceBrand.Spotify;
            if (lower.Contains("soundcloud")) return MediaSourceBrand.SoundCloud;
            if (lower.Contains("twitch")) return MediaSourceBrand.Twitch;
            if (lower.Contains("tidal")) return MediaSourceBrand.Tidal;
            if (lower.Contains("deezer")) return MediaSourceBrand.Deezer;
            if (lower.Contains("netflix")) return MediaSourceBrand.Netflix;
            if (lower.Contains(" - kick") || lower.Contains("kick.com")) return MediaSourceBrand.Kick;
            return MediaSourceBrand.None;
        }

        // The app id is checked first. Order matters: "youtubemusic" also contains "youtube", so
        // the music check has to come before the plain one.
        string id = (appUserModelId ?? string.Empty).Trim().ToLowerInvariant();
        if (id.Contains("spotify")) return MediaSourceBrand.Spotify;
        if (id.Contains("youtubemusic") || id.Contains("youtube music") || id.Contains("ytmusic"))
            return MediaSourceBrand.YouTubeMusic;
        if (id.Contains("youtube")) return MediaSourceBrand.YouTube;
        if (id.Contains("soundcloud")) return MediaSourceBrand.SoundCloud;
        if (id.Contains("vlc")) return MediaSourceBrand.Vlc;
        if (id.Contains("twitch")) return MediaSourceBrand.Twitch;
        if (id.Contains("tidal")) return MediaSourceBrand.Tidal;
        if (id.Contains("deezer")) return MediaSourceBrand.Deezer;
        if (id.Contains("netflix")) return MediaSourceBrand.Netflix;
        if (id.Contains("kick")) return MediaSourceBrand.Kick;
        if (id.Contains("aimp") || id.Contains("foobar") || id.Contains("potplayer") || id.Contains("mpv")
            || id.Contains("zunemusic") || id.Contains("media.player") || id.Contains("cider"))
            return MediaSourceBrand.MediaPlayer;

        // Only browser ids go on to the window titles and the thumbnail shape.
        if (IsBrowserSourceApp(id))
        {
            if (browserWindowTitles is { Count: > 0 })
            {
                string titleLower = (trackTitle ?? string.Empty).Trim().ToLowerInvariant();
                string artistLower = (trackArtist ?? string.Empty).Trim().ToLowerInvariant();

                // Prefer the window whose title mentions the current track.
                if (titleLower.Length >= 3 || artistLower.Length >= 3)
                {
                    foreach (var windowTitle in browserWindowTitles)
                    {
                        if (string.IsNullOrWhiteSpace(windowTitle)) continue;
                        string lower = windowTitle.ToLowerInvariant();
                        if ((titleLower.Length >= 3 && lower.Contains(titleLower))
                            || (artistLower.Length >= 3 && lower.Contains(artistLower)))
                        {
                            var matched = MatchTitleBrand(lower);
                            if (matched != MediaSourceBrand.None) return matched;
                        }
                    }
                }

                // If no window mentioning the track gave a brand, the first window title with any
                // brand pattern is used.
                foreach (var windowTitle in browserWindowTitles)
                {
                    if (string.IsNullOrWhiteSpace(windowTitle)) continue;
                    var matched = MatchTitleBrand(windowTitle.ToLowerInvariant());
                    if (matched != MediaSourceBrand.None) return matched;
                }
            }

            // A wide video-frame thumbnail from a browser is most likely a YouTube video.
            if (thumbWidth > 0 && thumbHeight > 0 && (double)thumbWidth / thumbHeight >= 1.55)
                return MediaSourceBrand.YouTube;
        }

        return MediaSourceBrand.None;
    }

    /// <summary>
    /// Detects a browser's generated placeholder icon that stands in for a media tab's
    /// missing artwork, so it is not shown as album art. The image is scaled to a
    /// 16×16 BGRA sample before the pixel check.
    /// </summary>
    internal static bool IsBrowserPlaceholderIcon(BitmapSource source, bool isBrowserSession)
    {
        if (source == null || source.PixelWidth <= 0 || source.PixelHeight <= 0) return false;
        try
        {
            // Separate X and Y scales squash any shape to about 16×16. If either side is under 8
            // pixels after rounding, the check is skipped.
            double scX = 16.0 / source.PixelWidth;
            double scY = 16.0 / source.PixelHeight;
            var tb = new TransformedBitmap(source, new ScaleTransform(scX, scY));
            var fc = new FormatConvertedBitmap(tb, PixelFormats.Bgra32, null, 0);
            int pw = fc.PixelWidth, ph = fc.PixelHeight;
            if (pw < 8 || ph < 8) return false;
            var px = new byte[pw * ph * 4];
            fc.CopyPixels(px, pw * 4, 0);
            return IsBrowserPlaceholderIconPixels(px, pw, ph, isBrowserSession);
        }
        catch { return false; }
    }

    /// <summary>Pure-pixel core of IsBrowserPlaceholderIcon: a mostly transparent tile for
    /// browser sessions, or a neutral rounded-square border around a blue centre with
    /// opaque red/green/yellow areas.</summary>
    internal static bool IsBrowserPlaceholderIconPixels(byte[] bgra, int w, int h, bool isBrowserSession)
    {
        // Requires at least 4×4 pixels and a buffer covering w*h pixels. Pixels are BGRA, 4 bytes
        // each, stored row by row.
        if (bgra == null || bgra.Length < w * h * 4 || w < 4 || h < 4) return false;

        byte Alpha(int x, int y)
        {
            int o = (y * w + x) * 4; return bgra[o + 3];
        }
        (byte b, byte g, byte r, byte a) Px(int x, int y)
        {
            int o = (y * w + x) * 4; return (bgra[o], bgra[o + 1], bgra[o + 2], bgra[o + 3]);
        }
        static bool IsNeutral(byte r, byte g, byte b)
            => Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) <= 22;

        // Chromium now gives windowless media tabs a black/transparent "E" mark while
        // GSMTC also reports a stale album thumbnail. For a browser media session, the
        // mostly-empty 16x16 mark is the reliable tell; real album art is normally not
        // a transparent tile with one large photo centered in it.
        if (isBrowserSession
            && Alpha(0, 0) <= 40 && Alpha(w - 1, 0) <= 40
            && Alpha(0, h - 1) <= 40 && Alpha(w - 1, h - 1) <= 40)
        {
            // For a 16×16 sample, 0.12 of 256 pixels means at least 31 pixels with alpha 40 or
            // less. Together with four such corners, that alone marks a placeholder.
            int transparent = 0, total = w * h;
            for (int i = 3; i < total * 4; i += 4)
                if (bgra[i] <= 40) transparent++;
            if (transparent / (double)total >= 0.12) return true;
        }

        // Corners: neutral and mutually similar — the rounded-square mark.
        var c00 = Px(0, 0); if (!IsNeutral(c00.r, c00.g, c00.b)) return false;
        // Every corner must be within 20 per channel of the top-left one. The top-left corner must
        // itself span at most 22 between its largest and smallest channel.
        var c10 = Px(w - 1, 0); var c01 = Px(0, h - 1); var c11 = Px(w - 1, h - 1);
        if (!Sim(c00, c10) || !Sim(c00, c01) || !Sim(c00, c11)) return false;

        // Centre: opaque and clearly blue-dominant.
        var cc = Px(w / 2, h / 2);
        // The centre pixel needs alpha above 200, blue above 150, and blue more than 40 above red.
        if (cc.a <= 200 || cc.b <= 150 || cc.b <= cc.r + 40) return false;

        // Only pixels with alpha of 180 or more are counted, each in at most one colour class, and
        // all three classes need at least 3 pixels.
        int redCount = 0, greenCount = 0, yellowCount = 0;
        for (int i = 0; i + 3 < w * h * 4; i += 4)
        {
            byte bv = bgra[i], gv = bgra[i + 1], rv = bgra[i + 2];
            if (bgra[i + 3] < 180) continue;
            if (rv > 180 && gv < 110 && bv < 100) redCount++;      // red
            else if (gv > 130 && rv < 115 && bv < 115) greenCount++;  // green
            else if (rv > 200 && gv > 155 && bv < 95) yellowCount++;   // yellow
        }
        return redCount >= 3 && greenCount >= 3 && yellowCount >= 3;
    }

    /// <summary>
    /// Compares per channel within 20, ignoring alpha. The tuple order matches Px.
    /// </summary>
    internal static bool Sim((byte b, byte g, byte r, byte a) first, (byte b, byte g, byte r, byte a) second)
        => Math.Abs(first.r - second.r) <= 20 && Math.Abs(first.g - second.g) <= 20 && Math.Abs(first.b - second.b) <= 20;

    // ── Vibrant accent extraction ────────────────────────────────────────────

    /// <summary>
    /// Saturation-weighted accent color. Unlike a plain average (which snuffs out
    /// highly saturated art like YouTube's red logo), each pixel's weight grows with
    /// the square of its colourfulness <c>(max-min)/max</c>, so saturated colours can
    /// dominate while desaturated backgrounds contribute less.
    ///
    /// The art is first scaled down to a 16×16 BGRA sample, which averages away
    /// per-pixel noise before the weighting is applied.
    /// </summary>
    internal static Color? ExtractVibrantAccentFromBitmap(BitmapSource source)
    {
        if (source == null || source.PixelWidth <= 0 || source.PixelHeight <= 0) return null;
        try
        {
            // Uses the same 16×16 sampling as IsBrowserPlaceholderIcon before weighting.
            double scX = 16.0 / source.PixelWidth;
            double scY = 16.0 / source.PixelHeight;
            var tb = new TransformedBitmap(source, new ScaleTransform(scX, scY));
            var fc = new FormatConvertedBitmap(tb, PixelFormats.Bgra32, null, 0);
            int pw = fc.PixelWidth, ph = fc.PixelHeight;
            if (pw <= 0 || ph <= 0) return null;
            var px = new byte[pw * ph * 4];
            fc.CopyPixels(px, pw * 4, 0);
            return ExtractVibrantAccentFromBgraPixels(px);
        }
        catch { return null; }
    }

    /// <summary>Pure-pixel core of ExtractVibrantAccentFromBitmap. Internal + testable.</summary>
    internal static Color? ExtractVibrantAccentFromBgraPixels(byte[] bgraPixels)
    {
        // Fewer than 4 bytes is not a pixel; trailing bytes beyond a multiple of 4 are ignored.
        if (bgraPixels == null || bgraPixels.Length < 4) return null;

        double accR = 0, accG = 0, accB = 0, totalW = 0;
        for (int i = 0; i + 3 < bgraPixels.Length; i += 4)
        {
            byte b = bgraPixels[i], g = bgraPixels[i + 1], r = bgraPixels[i + 2];
            byte alpha = bgraPixels[i + 3];
            // Mostly transparent pixels are skipped, as are pixels near black or white by luma
            // (below 0.14 or above 0.94).
            if (alpha < 128) continue;
            int max = Math.Max(r, Math.Max(g, b));
            int min = Math.Min(r, Math.Min(g, b));
            double satPart = max > 0 ? (max - min) / (double)max : 0;
            double luma = (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
            if (luma < 0.14 || luma > 0.94) continue;

            // Saturation-weighted ACCENT color. Colorful pixels get quadratically
            // more weight than grays — so saturated logos dominate, while desaturated
            // background photos lose their influence.
            double weight = 0.25 + (satPart * satPart) * 2.5;
            // Weight ranges from 0.25 for grey to 2.75 for full saturation. A pure red pixel (255,
            // 0, 0) has luma 0.299, passes the filter and counts eleven times as much as a
            // mid-grey.
            accR += r * weight; accG += g * weight; accB += b * weight;
            totalW += weight;
        }

        // If no pixel qualified, there is no accent.
        if (totalW <= 0.01) return null;

        double fR = accR / totalW, fG = accG / totalW, fB = accB / totalW;
        double colorPeak = Math.Max(fR, Math.Max(fG, fB));
        // A dim average whose peak is under 175 is scaled so its brightest channel reaches 205,
        // keeping the hue: (100, 60, 20) becomes (205, 123, 41). Averages peaking at 175 or above
        // are kept as they are.
        if (colorPeak < 175 && colorPeak > 1.0)
        {
            const double targetPeak = 205.0;
            double scale = targetPeak / colorPeak;
            fR = Math.Min(255, fR * scale);
            fG = Math.Min(255, fG * scale);
            fB = Math.Min(255, fB * scale);
        }
        return Color.FromRgb((byte)Math.Round(fR), (byte)Math.Round(fG), (byte)Math.Round(fB));
    }

    // ── Transport + seek control ───────────────────────────────────────────────

    /// <summary>Toggle shuffle on the current session.</summary>
    public Task ToggleShuffleAsync()
    {
        return RunOnSmtcAsync(async () =>
        {
            try
            {
                GlobalSystemMediaTransportControlsSession? session;
                lock (_lock) session = _currentSession;
                if (session is null) return;

                var info = session.GetPlaybackInfo();
                // Does nothing when the session does not allow shuffle. An unknown shuffle state
                // counts as off, so the toggle turns shuffle on.
                if (info?.Controls?.IsShuffleEnabled != true) return;
                bool next = !(info.IsShuffleActive ?? false);
                await session.TryChangeShuffleActiveAsync(next);
                await RefreshMediaCoreAsync();
            }
            catch { }
        });
    }

    /// <summary>Cycle repeat mode (None → Repeat All → Repeat One) on the current session.</summary>
    public Task CycleRepeatAsync()
    {
        return RunOnSmtcAsync(async () =>
        {
            try
            {
                GlobalSystemMediaTransportControlsSession? session;
                lock (_lock) session = _currentSession;
                if (session is null) return;

                var info = session.GetPlaybackInfo();
                if (info?.Controls?.IsRepeatEnabled != true) return;
                var mode = info.AutoRepeatMode ?? Windows.Media.MediaPlaybackAutoRepeatMode.None;
                // Steps None → List → Track → None. An unknown mode counts as None, and any other
                // value returns to None.
                var next = mode switch
                {
                    Windows.Media.MediaPlaybackAutoRepeatMode.None => Windows.Media.MediaPlaybackAutoRepeatMode.List,
                    Windows.Media.MediaPlaybackAutoRepeatMode.List => Windows.Media.MediaPlaybackAutoRepeatMode.Track,
                    _ => Windows.Media.MediaPlaybackAutoRepeatMode.None,
                };
                await session.TryChangeAutoRepeatModeAsync(next);
                await RefreshMediaCoreAsync();
            }
            catch { }
        });
    }

    public Task TogglePlayPauseAsync()
    {
        return RunOnSmtcAsync(async () =>
        {
            try
            {
                GlobalSystemMediaTransportControlsSession? session;
                lock (_lock) session = _currentSession;
                // Play/pause, next and previous only send the command; the attached session's
                // change events refresh the snapshot.
                if (session is not null) await session.TryTogglePlayPauseAsync();
            }
            catch { }
        });
    }

    public Task NextTrackAsync()
    {
        return RunOnSmtcAsync(async () =>
        {
            try
            {
                GlobalSystemMediaTransportControlsSession? session;
                lock (_lock) session = _currentSession;
                if (session is not null) await session.TrySkipNextAsync();
            }
            catch { }
        });
    }

    public Task PreviousTrackAsync()
    {
        return RunOnSmtcAsync(async () =>
        {
            try
            {
                GlobalSystemMediaTransportControlsSession? session;
                lock (_lock) session = _currentSession;
                if (session is not null) await session.TrySkipPreviousAsync();
            }
            catch { }
        });
    }

    /// <summary>Seek to a 0..1 ratio of the current track.</summary>
    public Task SeekToRatioAsync(double ratio)
    {
        return RunOnSmtcAsync(async () =>
        {
            // NaN and infinite ratios are ignored; finite ratios are clamped to 0..1.
            if (!double.IsFinite(ratio)) return;
            GlobalSystemMediaTransportControlsSession? session;
            lock (_lock) session = _currentSession;
            if (session is null) return;

            try
            {
                var tl = session.GetTimelineProperties();
                if (tl == null || tl.EndTime <= tl.StartTime) return;
                double clamped = Math.Clamp(ratio, 0.0, 1.0);
                // Position is counted in ticks from the timeline start. Start 0, end 180 s and
                // ratio 0.5 give 900,000,000 ticks, which is 90 s.
                long span = (tl.EndTime - tl.StartTime).Ticks;
                long target = tl.StartTime.Ticks + (long)Math.Round(span * clamped);
                await session.TryChangePlaybackPositionAsync(target);
                await RefreshMediaCoreAsync();
            }
            catch { }
        });
    }

    /// <summary>Clickable source chip: focus the owning app via its top-level
    /// window. Returns false when no valid handle was found.</summary>
    public bool FocusCurrentMediaApp()
    {
        string? appId;
        lock (_lock) appId = _currentSessionAppId;
        // Uses the cached app id, so no GSMTC call is made from the caller's thread.
        return NativeMethods.TryBringAppToForeground(appId);
    }

    /// <summary>Format a timeline duration for the UI (m:ss or h:mm:ss).</summary>
    internal static string FormatTrackTime(double totalSeconds)
    {
        // Fractions are floored: 3725.9 gives "1:02:05" and 65 gives "1:05". NaN, infinity and
        // negative values give "0:00".
        if (!double.IsFinite(totalSeconds) || totalSeconds < 0) return "0:00";
        int s = (int)Math.Floor(totalSeconds);
        int h = s / 3600;
        int m = (s % 3600) / 60;
        int sec = s % 60;
        if (h > 0) return $"{h}:{m:D2}:{sec:D2}";
        return $"{m}:{sec:D2}";
    }

    public void Dispose()
    {
        // Setting _disposed first makes in-flight refreshes, timer callbacks and event handlers
        // stop at their next check.
        if (_disposed) return;
        _disposed = true;

        Dispatcher? disp;
        lock (_lock)
        {
            // Timers are disposed under the lock. Their creators check _disposed inside the same
            // lock, so none can be recreated afterwards.
            _graceTimer?.Dispose();
            _graceTimer = null;
            _artRetryTimer?.Dispose();
            _artRetryTimer = null;
            _bgRefreshTimer?.Dispose();
            _bgRefreshTimer = null;

            disp = _smtcDispatcher;
            _smtcDispatcher = null; // prevent new BeginInvoke calls
        }

        // If the thread never started or is already stopping, nothing more is torn down.
        if (disp is null || disp.HasShutdownStarted || disp.HasShutdownFinished) return;

        try
        {
            // Session and manager handlers are removed on the GSMTC thread that added them. The
            // shutdown is then queued at Background priority, which ends Dispatcher.Run and lets
            // the thread exit.
            disp.BeginInvoke(() =>
            {
                lock (_lock)
                {
                    ClearWatchedBackgroundSessionsUnlocked();
                    AttachSessionUnlocked(null);
                    if (_manager is not null)
                    {
                        try
                        {
                            _manager.CurrentSessionChanged -= Manager_CurrentSessionChanged;
                            _manager.SessionsChanged -= Manager_SessionsChanged;
                        }
                        catch { }
                        _manager = null;
                    }
                }
                disp.BeginInvokeShutdown(DispatcherPriority.Background);
            });
        }
        catch { }
    }
}
