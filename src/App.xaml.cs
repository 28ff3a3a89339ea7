/*
 * Runs the WPF tray application. It holds a named mutex so only one instance runs, loads settings,
 * builds the HUD window and the audio, media, power, Bluetooth battery, hotkey, taskbar-scroll and
 * keyboard-hook services, and wires their events to the HUD, the settings window and the tray
 * menu. Events that can arrive off the UI thread are posted through the Dispatcher before they
 * touch any window. The shared `_settings` object is replaced whenever the settings window saves.
 * `_isShuttingDown`, a battery sequence counter and a lyrics cancellation source let late
 * background results drop out. Startup ends by creating the tray icon, marking startup complete,
 * briefly waiting for media initialisation and optionally checking for updates; OnExit disposes
 * everything.
 */
namespace AirFlyout
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Created with initialOwner true, so a successful acquire keeps the named mutex held for
        /// the process lifetime; OnExit disposes it last, after every service.
        /// </summary>
        private System.Threading.Mutex? _singleInstanceMutex;
        /// <summary>
        /// Listens for later launches that failed to get the mutex and opens the settings window in
        /// response.
        /// </summary>
        private AirFlyout.Services.SingleInstanceActivator? _instanceActivator;
        private AirFlyout.Services.AudioService? _audioService;
        private AirFlyout.Services.AudioSpectrumService? _spectrumService;
        private AirFlyout.Services.PowerProfileService? _powerProfile;
        private AirFlyout.Services.BluetoothBatteryService? _bluetoothBattery;
        private AirFlyout.Services.GlobalHotkeyService? _globalHotkeys;
        private AirFlyout.Services.TaskbarScrollService? _taskbarScroll;
        private AirFlyout.Services.LyricsService? _lyricsService;
        /// <summary>
        /// Cancellation source of the newest lyrics lookup. A new lookup cancels and replaces it,
        /// and each lookup task clears the field on completion only if it still holds that task's
        /// own source.
        /// </summary>
        private System.Threading.CancellationTokenSource? _lyricsCts;
        /// <summary>
        /// Holds title + NUL + artist of the last requested lookup, or empty when lyrics are off or
        /// there is no track. It suppresses repeat lookups for the same track and lets stale
        /// results be discarded.
        /// </summary>
        private string _lastLyricsQueryKey = string.Empty;
        /// <summary>
        /// Bumped by every RefreshBluetoothBattery call; an async battery result is applied only if
        /// the counter still equals the value captured when its query started.
        /// </summary>
        private long _batteryQuerySeq;
        /// <summary>
        /// Device chosen by the last cycle-output hotkey press; for 750 ms after
        /// `_pendingCycleTick64` it counts as the current device even if the default has not
        /// switched yet.
        /// </summary>
        private string? _pendingCycleDeviceId;
        private long _pendingCycleTick64;
        /// <summary>
        /// Volatile because thread-pool continuations read it; set by SessionEnding and OnExit so
        /// pending background work stops posting to the UI.
        /// </summary>
        private volatile bool _isShuttingDown;
        /// <summary>
        /// Before this is true, an unhandled dispatcher exception shuts the app down; afterwards it
        /// is logged and marked handled.
        /// </summary>
        private volatile bool _startupCompleted;
        private AirFlyout.Services.KeyboardHookService? _keyboardHook;
        /// <summary>
        /// Starts as defaults so handlers never see null before Load runs; SettingsUpdated later
        /// replaces the whole object rather than mutating it.
        /// </summary>
        private AirFlyout.Services.AppSettings _settings = new AirFlyout.Services.AppSettings();
        private AirFlyout.Services.MediaService? _mediaService;
        private HudWindow? _hud;
        private SettingsWindow? _settingsWindow;
        private System.Windows.Forms.NotifyIcon? _trayIcon;
        private System.Windows.Forms.ContextMenuStrip? _trayMenu;
        private System.Drawing.Font? _trayBoldFont;
        private System.Drawing.Icon? _loadedTrayIcon;
        /// <summary>
        /// True only when the icon came from the embedded resource; the shared system fallback icon
        /// must not be disposed.
        /// </summary>
        private bool _ownsTrayIcon;
        private System.Windows.Forms.ToolStripMenuItem? _traySettingsItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayPreviewItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayMuteItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayUpdateItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayExitItem;
        /// <summary>
        /// One-shot 320 ms timer restarted on each media key press; if MediaChanged has not
        /// revealed media by then, the tick polls the media service once itself.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _mediaKeyFallbackTimer;
        /// <summary>
        /// UTC time of the last media key press; MinValue means none, so the 2-second reveal window
        /// in MediaChanged never matches before the first press.
        /// </summary>
        private System.DateTime _lastMediaKeyUtc = System.DateTime.MinValue;
        /// <summary>
        /// Set once media has been shown for the current key press, so the timer tick and
        /// MediaChanged do not both reveal it; reset on each new press.
        /// </summary>
        private bool _mediaRevealedForKey;
        /// <summary>
        /// Cached successful update result, so a settings window created after the background check
        /// can still show the badge.
        /// </summary>
        private AirFlyout.Services.UpdateCheckResult? _availableUpdate;
        /// <summary>
        /// Replaces every occurrence of the user profile folder with the literal %USERPROFILE%,
        /// ignoring case; for example C:\Users\name\src\a.cs becomes %USERPROFILE%\src\a.cs. Null
        /// or empty input returns an empty string, and if the profile path cannot be resolved the
        /// text is returned unchanged.
        /// </summary>
        internal static string RedactSensitivePaths(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }

            var userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(userProfile))
            {
                raw = raw.Replace(userProfile, "%USERPROFILE%", System.StringComparison.OrdinalIgnoreCase);
            }

            return raw;
        }

        /// <summary>
        /// 256 KiB limit. The size is checked before each append, so the log can pass the limit by
        /// one entry before it is rotated.
        /// </summary>
        private const long MaxCrashLogBytes = 262_144;
        /// <summary>
        /// Resolves to the roaming AppData folder plus AirFlyout\crash.log.
        /// </summary>
        private static readonly string CrashLogPath = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "AirFlyout",
            "crash.log");

        /// <summary>
        /// Appends one redacted, timestamped exception entry to the crash log. Every failure inside
        /// is swallowed, so calling it from the unhandled-exception handler can never throw a
        /// second exception.
        /// </summary>
        private static void LogCrash(System.Exception ex)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(CrashLogPath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }
                // Rotation keeps one backup: an oversized log is moved to crash.log.1, overwriting
                // any older backup, and the next append starts a new file.
                if (System.IO.File.Exists(CrashLogPath))
                {
                    var fi = new System.IO.FileInfo(CrashLogPath);
                    if (fi.Length > MaxCrashLogBytes)
                    {
                        var backup = CrashLogPath + ".1";
                        System.IO.File.Move(CrashLogPath, backup, overwrite: true);
                    }
                }

                // ToString includes the type, message, stack trace and inner exceptions, which is
                // why path redaction runs before writing.
                var raw = ex.ToString();
                var safe = RedactSensitivePaths(raw);
                System.IO.File.AppendAllText(
                    CrashLogPath,
                    $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] {safe}{System.Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Async void, so after each await the rest runs as a later dispatcher callback. Everything
        /// up to `_startupCompleted = true` runs before the first await on a normal launch, and the
        /// wiring order below matters because some calls read fields assigned earlier.
        /// </summary>
        protected override async void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);

            // Every dispatcher exception is logged. A failure during startup ends the process with
            // exit code -1 instead of leaving a half-built app running, and the nested try guards
            // against Shutdown itself throwing.
            this.DispatcherUnhandledException += (_, ex) =>
            {
                App.LogCrash(ex.Exception);
                if (this._startupCompleted)
                {
                    ex.Handled = true;
                }
                else
                {
                    try
                    {
                        this.Shutdown(-1);
                    }
                    catch
                    {
                    }
                }
            };
            // Lets background lyrics, battery and lock-key work stop touching the UI once Windows
            // begins logging off or shutting down.
            this.SessionEnding += (_, _) => this._isShuttingDown = true;

            var args = e.Args;
            // A launch by the updater is detected by the --updated argument, matched without
            // regard to case.
            var launchedFromUpdater = System.Linq.Enumerable.Any(args, a => string.Equals(a, "--updated", System.StringComparison.OrdinalIgnoreCase));

            var acquired = false;
            // The updater case allows for the old instance still exiting: up to 25 attempts with a
            // 150 ms wait after each failure, about 3.75 s in total. A normal launch tries exactly
            // once.
            var attempts = launchedFromUpdater ? 25 : 1;
            for (var i = 0; i < attempts; i++)
            {
                // Releases the handle from the previous failed attempt before asking for a new
                // one, so handles do not pile up across retries.
                this._singleInstanceMutex?.Dispose();
                this._singleInstanceMutex = new System.Threading.Mutex(true, AirFlyout.Services.AppEnvironment.SingleInstanceMutexName, out acquired);
                if (acquired)
                {
                    break;
                }
                if (launchedFromUpdater)
                {
                    await System.Threading.Tasks.Task.Delay(150);
                }
            }

            // Another instance owns the mutex: it is told to come forward (its activator opens its
            // settings window) and this process exits without building anything.
            if (!acquired)
            {
                AirFlyout.Services.SingleInstanceActivator.SignalExisting();
                this.Shutdown();
                return;
            }

            // Runs only after the mutex is held, so this instance is the single running one.
            AirFlyout.Services.AppEnvironment.CleanupStaleUpdateFiles();

            // Activation is posted with BeginInvoke, so the settings window is always opened on
            // the UI thread whichever thread raises the callback.
            this._instanceActivator = new AirFlyout.Services.SingleInstanceActivator(
                onActivate: () => this.Dispatcher.BeginInvoke(() => this.OpenSettingsWindow()));

            // A launch by the startup task counts as silent and skips the initial volume HUD,
            // unless this is a first run.
            var silentStartup = AirFlyout.Services.AppEnvironment.IsLaunchedByStartupTask(e.Args);
            // Existence is recorded before Load so a missing file (true first run) can be told
            // apart from an existing one. An existing file lacking FirstRunCompleted is marked and
            // saved at once, so that user is never shown the welcome banner.
            var settingsFileExistedBeforeLoad = AirFlyout.Services.SettingsService.Exists();
            this._settings = AirFlyout.Services.SettingsService.Load();
            var loadedFreshDefaults = !settingsFileExistedBeforeLoad;
            if (settingsFileExistedBeforeLoad && !this._settings.FirstRunCompleted)
            {
                this._settings.FirstRunCompleted = true;
                AirFlyout.Services.SettingsService.Save(this._settings);
            }

            // The HUD is created and given settings before any service exists, because the
            // handlers wired below call into it immediately.
            this._hud = new HudWindow();
            this._hud.ApplySettings(this._settings);
            this._audioService = new AirFlyout.Services.AudioService();
            this._spectrumService = new AirFlyout.Services.AudioSpectrumService();
            this._powerProfile = new AirFlyout.Services.PowerProfileService();
            this._bluetoothBattery = new AirFlyout.Services.BluetoothBatteryService();
            // May run on whichever thread raises PowerStateChanged: the FFT interval is set
            // directly, while the HUD and settings-window labels are updated through BeginInvoke.
            System.Action<AirFlyout.Services.PowerSnapshot> onPowerStateChanged = snap =>
            {
                var profile = AirFlyout.Services.PowerProfileService.ResolveProfile(this._settings.PerformanceMode, snap);
                if (this._spectrumService != null)
                {
                    this._spectrumService.MinFftIntervalMs = profile.FftIntervalMs;
                }

                this.Dispatcher.BeginInvoke(() =>
                {
                    this._hud?.RefreshPowerProfile(snap);
                    this._settingsWindow?.RefreshPowerStatusLabel(snap);
                });
            };
            this._powerProfile.PowerStateChanged += onPowerStateChanged;
            // Invoked once by hand with the current power snapshot, so the spectrum interval and
            // HUD profile are correct before the first change event.
            onPowerStateChanged(AirFlyout.Services.PowerProfileService.QuerySystemPower());
            this._lyricsService = new AirFlyout.Services.LyricsService();
            this._globalHotkeys = new AirFlyout.Services.GlobalHotkeyService();
            this._taskbarScroll = new AirFlyout.Services.TaskbarScrollService();
            this._mediaService = new AirFlyout.Services.MediaService();
            this._keyboardHook = new AirFlyout.Services.KeyboardHookService();
            this._mediaKeyFallbackTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(320)
            };
            // The tick stops the timer first so it fires only once per key press. The reveal flag
            // is checked again after the await because MediaChanged may have revealed media while
            // the refresh was running.
            this._mediaKeyFallbackTimer.Tick += async (_, _) =>
            {
                this._mediaKeyFallbackTimer.Stop();
                if (this._mediaRevealedForKey || this._mediaService == null || this._hud == null || this._audioService == null)
                {
                    return;
                }
                await this._mediaService.RefreshMediaAsync();
                if (!this._mediaRevealedForKey && this._mediaService.Current.HasSession)
                {
                    this._mediaRevealedForKey = true;
                    // Media content is set without revealing the HUD, then UpdateVolume is called
                    // with the current volume state.
                    this._hud.UpdateMedia(this._mediaService.Current, false);
                    this._hud.UpdateVolume(this._audioService.GetState(), true, false);
                }
            };
            this._audioService.VolumeChanged += state =>
                this.Dispatcher.BeginInvoke(() => this._hud?.UpdateVolume(state, true, false));
            // The spectrum notice and a forced battery query for the new device's container id run
            // on the raising thread; only the window updates are marshalled.
            this._audioService.DeviceChanged += state =>
            {
                this._spectrumService?.NotifyAudioDeviceChanged();
                this.RefreshBluetoothBattery(state.ContainerId, forceRefresh: true);
                this.Dispatcher.BeginInvoke(() =>
                {
                    this._hud?.UpdateVolume(state, true, false);
                    this._settingsWindow?.RefreshLiveDeviceSummary();
                });
            };
            this._hud.RequestCachedBattery = cid => this._bluetoothBattery?.TryGetCachedBattery(cid);
            // Returns a (live, bass, mid, high) tuple for the HUD; when no spectrum service exists
            // it reports not live with all bands at zero.
            this._hud.RequestAudioSpectrum = () =>
            {
                if (this._spectrumService is not { } ss)
                {
                    return (false, 0, 0, 0);
                }
                var (bass, mid, hi) = ss.GetBands();
                return (ss.IsLive, bass, mid, hi);
            };
            this._hud.SpectrumActiveChanged += active => this._spectrumService?.SetActive(active);
            // Media is refreshed fire-and-forget each time the HUD reappears, unless shutdown has
            // begun.
            this._hud.HudRevealedFromHidden += () =>
            {
                if (!this._isShuttingDown)
                {
                    _ = this._mediaService?.RefreshMediaAsync();
                }
            };
            // Toggles membership case-insensitively: an id already present (in any casing) is
            // removed at its first match, otherwise it is appended. The change is saved straight
            // away. Blank ids are ignored.
            this._hud.UserToggleFavoriteOutput += deviceId =>
            {
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    return;
                }

                var idx = this._settings.FavoriteOutputIds.FindIndex(id => string.Equals(id, deviceId, System.StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    this._settings.FavoriteOutputIds.RemoveAt(idx);
                }
                else
                {
                    this._settings.FavoriteOutputIds.Add(deviceId);
                }
                AirFlyout.Services.SettingsService.Save(this._settings);
            };
            // The lock-key pill is built on a thread-pool task that waits 35 ms, then hops to the
            // UI thread. Shutdown and the ShowLockKeyPill setting are checked again at each hop,
            // since either can change while waiting.
            this._keyboardHook.LockKeyPressed += vk =>
            {
                if (!this._settings.ShowLockKeyPill || this._isShuttingDown)
                {
                    return;
                }
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(35).ConfigureAwait(false);
                    if (this._isShuttingDown)
                    {
                        return;
                    }
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        if (this._isShuttingDown || this._hud is null || !this._settings.ShowLockKeyPill)
                        {
                            return;
                        }
                        // The key's toggle state is read on the UI thread after the delay, not
                        // taken from the hook event.
                        var on = AirFlyout.Services.NativeMethods.IsLockKeyOn(vk);
                        // Any key code other than Caps Lock and Num Lock is labelled Scroll Lock.
                        var name = vk == AirFlyout.Services.NativeMethods.VK_CAPITAL
                            ? AirFlyout.Services.LocalizationService.T(this._settings.Language, "HudCapsLock")
                            : vk == AirFlyout.Services.NativeMethods.VK_NUMLOCK
                                ? AirFlyout.Services.LocalizationService.T(this._settings.Language, "HudNumLock")
                                : AirFlyout.Services.LocalizationService.T(this._settings.Language, "HudScrollLock");
                        var state = AirFlyout.Services.LocalizationService.T(this._settings.Language, on ? "HudStateOn" : "HudStateOff");
                        this._hud.ShowStatusPill(name, state, isActive: on, isWarning: false);
                    });
                });
            };
            // Positive dir steps up by VolumeStep and anything else steps down.
            this._taskbarScroll.TaskbarScrolled += dir =>
                this.Dispatcher.BeginInvoke(() =>
                {
                    if (this._audioService == null || this._hud == null)
                    {
                        return;
                    }
                    var step = dir > 0 ? this._settings.VolumeStep : -this._settings.VolumeStep;
                    var before = this._audioService.GetState();
                    var after = this._audioService.StepVolume(step);
                    // Boundary is judged from the level before the step: scrolling up at 100 % or
                    // down at 0 % sets boundaryHit, while scrolling up from 98 % to 100 % does
                    // not.
                    var boundaryHit = (step > 0 && before.Percent == 100) || (step < 0 && before.Percent == 0);
                    this._hud.UpdateVolume(after, true, false, boundaryHit);
                });
            this._globalHotkeys.HotkeyTriggered += action =>
                this.Dispatcher.BeginInvoke(() => this.HandleGlobalHotkey(action));
            // Runs after HotkeyTriggered is subscribed, so registered hotkeys already have a
            // handler. The settings window does not exist yet; it later replays
            // LastRegistrationResults.
            this.ApplyGlobalFeaturesFromSettings();
            this._keyboardHook.VolumeUpPressed += () =>
                this.Dispatcher.BeginInvoke(() =>
                {
                    if (this._audioService == null || this._hud == null)
                    {
                        return;
                    }
                    var before = this._audioService.GetState();
                    var after = this._audioService.StepVolume(this._settings.VolumeStep);
                    // Volume-key boundary requires the level to be at 100 % both before and after
                    // the step; 100 → 100 sets boundaryHit, 96 → 100 does not.
                    var boundaryHit = before.Percent == 100 && after.Percent == 100;
                    this._hud.UpdateVolume(after, true, false, boundaryHit);
                });
            this._keyboardHook.VolumeDownPressed += () =>
                this.Dispatcher.BeginInvoke(() =>
                {
                    if (this._audioService == null || this._hud == null)
                    {
                        return;
                    }
                    var before = this._audioService.GetState();
                    var after = this._audioService.StepVolume(-this._settings.VolumeStep);
                    // Mirror of volume-up: boundaryHit only when the level was 0 % and is still 0
                    // % after the step.
                    var boundaryHit = before.Percent == 0 && after.Percent == 0;
                    this._hud.UpdateVolume(after, true, false, boundaryHit);
                });
            this._keyboardHook.VolumeMutePressed += () =>
                this.Dispatcher.BeginInvoke(() =>
                {
                    if (this._audioService == null || this._hud == null)
                    {
                        return;
                    }
                    var after = this._audioService.ToggleMute();
                    this._hud.UpdateVolume(after, true, false);
                });
            // Each media key press records its time, resets the reveal flag, sets the slide
            // direction for track changes, and restarts the fallback timer (Stop then Start resets
            // the full 320 ms).
            this._keyboardHook.MediaKeyActivity += vk =>
                this.Dispatcher.BeginInvoke(() =>
                {
                    this._lastMediaKeyUtc = System.DateTime.UtcNow;
                    this._mediaRevealedForKey = false;
                    if (vk == AirFlyout.Services.NativeMethods.VK_PREV_TRACK)
                    {
                        // Previous track slides one way, next track the other.
                        this._hud?.SetNextTrackSlideDirection(-1);
                    }
                    else if (vk == AirFlyout.Services.NativeMethods.VK_NEXT_TRACK)
                    {
                        this._hud?.SetNextTrackSlideDirection(1);
                    }
                    this._mediaKeyFallbackTimer?.Stop();
                    this._mediaKeyFallbackTimer?.Start();
                });

            // HUD user events call the audio service directly without Dispatcher marshalling,
            // unlike the hook and taskbar events above.
            this._hud.UserSetVolume += percent =>
            {
                if (this._audioService == null || this._hud == null)
                {
                    return;
                }
                this._hud.UpdateVolume(this._audioService.SetVolume(percent), true, true);
            };
            this._hud.UserStepVolume += delta =>
            {
                if (this._audioService == null || this._hud == null)
                {
                    return;
                }
                var before = this._audioService.GetState();
                var after = this._audioService.StepVolume(delta);
                // Same before-based boundary rule as taskbar scrolling, with the sign of delta
                // choosing the limit.
                var boundaryHit = (delta > 0 && before.Percent == 100) || (delta < 0 && before.Percent == 0);
                this._hud.UpdateVolume(after, true, true, boundaryHit);
            };
            this._hud.UserToggleMute += () =>
            {
                if (this._audioService == null || this._hud == null)
                {
                    return;
                }
                this._hud.UpdateVolume(this._audioService.ToggleMute(), true, true);
            };
            // When the audio service is missing, these pull callbacks return an empty list or a
            // MicState built from (false, false) instead of null.
            this._hud.RequestOutputDevices = () => this._audioService?.GetActiveOutputDevices()
                                                   ?? System.Array.Empty<AirFlyout.Services.AudioDeviceInfo>();
            this._hud.RequestAppAudioSessions = () => this._audioService?.GetAppAudioSessions()
                                                       ?? System.Array.Empty<AirFlyout.Services.AppAudioSessionInfo>();
            this._hud.RequestMicState = () => this._audioService?.GetMicrophoneState()
                                               ?? new AirFlyout.Services.MicState(false, false);
            this._hud.UserToggleMicMute = () => this._audioService?.ToggleMicrophoneMute()
                                                 ?? new AirFlyout.Services.MicState(false, false);
            // Switching the default device runs on the thread pool; the result arrives later
            // through DeviceChanged.
            this._hud.UserSelectOutputDevice += deviceId =>
                System.Threading.Tasks.Task.Run(() => this._audioService?.SetDefaultOutputDevice(deviceId));
            this._hud.UserSetAppVolume += (appKey, percent, unmute) =>
                this._audioService?.SetAppSessionVolume(appKey, percent, unmute);
            // Reports false when there is no audio service.
            this._hud.UserToggleAppMute = appKey => this._audioService?.ToggleAppSessionMute(appKey) ?? false;
            // The media-session actions below await the media service and do nothing when it is
            // null.
            this._hud.UserCycleMediaSession += async delta =>
            {
                if (this._mediaService != null)
                {
                    await this._mediaService.CycleSessionAsync(delta);
                }
            };
            this._hud.UserSelectMediaSession += async idx =>
            {
                if (this._mediaService != null)
                {
                    await this._mediaService.SelectSessionAsync(idx);
                }
            };
            this._hud.UserToggleShuffle += async () =>
            {
                if (this._mediaService != null)
                {
                    await this._mediaService.ToggleShuffleAsync();
                }
            };
            this._hud.UserCycleRepeat += async () =>
            {
                if (this._mediaService != null)
                {
                    await this._mediaService.CycleRepeatAsync();
                }
            };
            this._hud.UserSeekMedia += async ratio =>
            {
                if (this._mediaService != null)
                {
                    await this._mediaService.SeekToRatioAsync(ratio);
                }
            };
            this._hud.UserFocusMediaApp += () => this._mediaService?.FocusCurrentMediaApp();
            this._hud.UserOpenSettings += () => this.Dispatcher.BeginInvoke(() => this.OpenSettingsWindow());
            this._hud.UserPlayPause += async () =>
            {
                if (this._mediaService != null)
                {
                    await this._mediaService.TogglePlayPauseAsync();
                }
            };
            this._hud.UserNextTrack += async () =>
            {
                if (this._mediaService != null)
                {
                    await this._mediaService.NextTrackAsync();
                }
            };
            this._hud.UserPrevTrack += async () =>
            {
                if (this._mediaService != null)
                {
                    await this._mediaService.PreviousTrackAsync();
                }
            };
            // Within 2 s of a media key press, the first snapshot that has a session reveals media
            // once and cancels the fallback timer; every other snapshot only refreshes the HUD
            // content. Either way a lyrics lookup is considered.
            this._mediaService.MediaChanged += snapshot =>
                this.Dispatcher.BeginInvoke(() =>
                {
                    if (this._hud is null)
                    {
                        return;
                    }
                    if ((System.DateTime.UtcNow - this._lastMediaKeyUtc).TotalSeconds < 2.0 && snapshot.HasSession
                        && !this._mediaRevealedForKey)
                    {
                        this._mediaRevealedForKey = true;
                        this._mediaKeyFallbackTimer?.Stop();
                        this._hud.UpdateMedia(snapshot, revealHud: false);
                        if (this._audioService != null)
                        {
                            this._hud.UpdateVolume(this._audioService.GetState(), true, false);
                        }
                    }
                    else
                    {
                        this._hud.UpdateMedia(snapshot, revealHud: false);
                    }
                    this.TriggerLyricsLookupIfNeeded(snapshot);
                });
            // The tray icon comes before `_startupCompleted`, so a failure creating it still shuts
            // the app down; from here on, UI exceptions are logged and survived.
            this.SetupTrayIcon();
            this._startupCompleted = true;

            // Waits at most 450 ms for media initialisation; a slower init keeps running
            // unawaited, and Current may not yet have a session when it is read below.
            var initTask = this._mediaService.InitializeAsync();
            var timeoutTask = System.Threading.Tasks.Task.Delay(450);
            await System.Threading.Tasks.Task.WhenAny(initTask, timeoutTask);

            if (this._mediaService.Current.HasSession)
            {
                this._hud.UpdateMedia(this._mediaService.Current, revealHud: false);
            }

            var state = this._audioService.GetState();

            // A true first run saves FirstRunCompleted, opens settings with the welcome banner and
            // shows the HUD even on a silent launch; otherwise a silent launch skips the initial
            // HUD.
            if (loadedFreshDefaults)
            {
                this._settings.FirstRunCompleted = true;
                AirFlyout.Services.SettingsService.Save(this._settings);
                this.OpenSettingsWindow(showWelcomeBanner: true);
                this._hud.UpdateVolume(state, true, true);
            }
            else if (!silentStartup)
            {
                this._hud.UpdateVolume(state, true, true);
            }

            // The initial battery query may use a cached value, unlike the forced query on device
            // change.
            this.RefreshBluetoothBattery(state.ContainerId, forceRefresh: false);
            this.TriggerLyricsLookupIfNeeded(this._mediaService.Current);
            AirFlyout.Services.NativeMethods.TrimMemory();
            // The update check is skipped for store builds and when AutoCheckUpdates is off, and
            // runs fire-and-forget.
            if (this._settings.AutoCheckUpdates && !AirFlyout.Services.AppEnvironment.IsStoreBuild)
            {
                _ = this.CheckUpdatesInBackgroundAsync();
            }
        }

        /// <summary>
        /// Waits 5 s after startup, then checks for updates. Only a successful result that is newer
        /// and carries a version is cached and shown. Invoke runs the badge and balloon on the UI
        /// thread, and any exception is swallowed. ToString(3) gives major.minor.build, e.g. 2.1.0.
        /// </summary>
        private async System.Threading.Tasks.Task CheckUpdatesInBackgroundAsync()
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(5000);
                var res = await AirFlyout.Services.UpdateService.CheckForUpdatesAsync();
                if (res.CheckSucceeded && res.IsNewer && res.LatestVersion != null)
                {
                    this._availableUpdate = res;
                    this.Dispatcher.Invoke(() =>
                    {
                        this._settingsWindow?.ShowUpdateBadge(res);
                        if (this._trayIcon != null)
                        {
                            var title = AirFlyout.Services.LocalizationService.T(this._settings.Language, "UpdateBalloonTitle") + " (v" + res.LatestVersion.ToString(3) + ")";
                            var body  = AirFlyout.Services.LocalizationService.T(this._settings.Language, "UpdateBalloonBody");
                            this._trayIcon.ShowBalloonTip(5000, title, body, System.Windows.Forms.ToolTipIcon.Info);
                        }
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the settings window lazily on first call and reuses it afterwards, so the
        /// handlers inside are wired exactly once. Every call then shows, restores and activates
        /// the window and applies the optional welcome banner or update view.
        /// </summary>
        private void OpenSettingsWindow(bool openToUpdates = false, bool useCachedUpdate = false, bool showWelcomeBanner = false)
        {
            if (this._settingsWindow == null)
            {
                this._settingsWindow = new SettingsWindow(this._settings)
                {
                    RequestOutputDevices = () => this._audioService?.GetActiveOutputDevices()
                                                 ?? System.Array.Empty<AirFlyout.Services.AudioDeviceInfo>(),
                    RequestCachedBattery = cid => this._bluetoothBattery?.TryGetCachedBattery(cid)
                };
                this._settingsWindow.UserSelectOutputDevice += deviceId =>
                    System.Threading.Tasks.Task.Run(() => this._audioService?.SetDefaultOutputDevice(deviceId));
                this._settingsWindow.RefreshLiveDeviceSummary();
                // A save replaces the shared settings object, then pushes it to the HUD, hotkeys,
                // taskbar scroll, spectrum interval, lyrics, battery display and tray text, so a
                // language change also relabels the tray.
                this._settingsWindow.SettingsUpdated += updated =>
                {
                    this._settings = updated;
                    this._hud?.ApplySettings(this._settings);
                    this.ApplyGlobalFeaturesFromSettings();
                    if (this._mediaService != null)
                    {
                        this.TriggerLyricsLookupIfNeeded(this._mediaService.Current);
                    }
                    if (this._audioService != null)
                    {
                        this.RefreshBluetoothBattery(this._audioService.GetState().ContainerId, forceRefresh: false);
                    }
                    this.RefreshTrayMenuText();
                };
                this._settingsWindow.PreviewRequested += () =>
                {
                    if (this._audioService != null && this._hud != null)
                    {
                        this._hud.UpdateVolume(this._audioService.GetState(), true, true);
                    }
                };
                // Shutdown is run through the Dispatcher with Invoke so it happens on the UI
                // thread.
                this._settingsWindow.RequestAppShutdownForUpdate += () => this.Dispatcher.Invoke(this.Shutdown);
                // While a hotkey is being recorded, all global hotkeys are unregistered so the
                // keys reach the recorder; when recording ends they are re-registered from current
                // settings.
                this._settingsWindow.HotkeyRecordingStateChanged += isRecording =>
                {
                    if (isRecording)
                    {
                        this._globalHotkeys?.UnregisterAll();
                    }
                    else
                    {
                        this.ApplyGlobalFeaturesFromSettings();
                    }
                };
                // Replays state gathered before this window existed: a cached update result and
                // the last hotkey registration outcome.
                if (this._availableUpdate != null)
                {
                    this._settingsWindow.ShowUpdateBadge(this._availableUpdate);
                }
                // Replay last registration result so the user sees any conflict immediately
                if (this._globalHotkeys != null)
                {
                    this._settingsWindow.UpdateHotkeyStatuses(this._globalHotkeys.LastRegistrationResults);
                }
            }

            if (!this._settingsWindow.IsVisible)
            {
                this._settingsWindow.Show();
            }

            if (this._settingsWindow.WindowState == System.Windows.WindowState.Minimized)
            {
                this._settingsWindow.WindowState = System.Windows.WindowState.Normal;
            }

            // Setting Topmost on and then off brings the window above others without leaving it
            // pinned on top.
            this._settingsWindow.Topmost = true;
            this._settingsWindow.Topmost = false;
            this._settingsWindow.Activate();
            this._settingsWindow.Focus();

            if (showWelcomeBanner)
            {
                this._settingsWindow.ShowWelcomeBanner();
            }

            // Ignored on store builds, which have no in-app updater.
            if (openToUpdates && !AirFlyout.Services.AppEnvironment.IsStoreBuild)
            {
                this._settingsWindow.OpenToUpdatesAndCheck(useCachedUpdate);
            }
        }

        /// <summary>
        /// Relabels each tray item in the current language; the update item is null on store
        /// builds, hence the checks.
        /// </summary>
        private void RefreshTrayMenuText()
        {
            if (this._traySettingsItem != null)
            {
                this._traySettingsItem.Text = AirFlyout.Services.LocalizationService.T(this._settings.Language, "TraySettings");
            }
            if (this._trayPreviewItem != null)
            {
                this._trayPreviewItem.Text = AirFlyout.Services.LocalizationService.T(this._settings.Language, "TrayPreview");
            }
            if (this._trayMuteItem != null)
            {
                this._trayMuteItem.Text = AirFlyout.Services.LocalizationService.T(this._settings.Language, "TrayMute");
            }
            if (this._trayUpdateItem != null)
            {
                this._trayUpdateItem.Text = AirFlyout.Services.LocalizationService.T(this._settings.Language, "TrayCheckUpdate");
            }
            if (this._trayExitItem != null)
            {
                this._trayExitItem.Text = AirFlyout.Services.LocalizationService.T(this._settings.Language, "TrayExit");
            }
        }

        /// <summary>
        /// Builds the tray context menu and the notify icon. The bold font and the loaded icon are
        /// kept in fields so OnExit can dispose them. WinForms click handlers use Dispatcher.Invoke
        /// to run the WPF logic on the UI thread.
        /// </summary>
        private void SetupTrayIcon()
        {
            this._trayMenu = new System.Windows.Forms.ContextMenuStrip();
            this._traySettingsItem = new System.Windows.Forms.ToolStripMenuItem();
            // The bold font is derived from the item's default font and applied only to the
            // Settings item.
            this._trayBoldFont = new System.Drawing.Font(this._traySettingsItem.Font, System.Drawing.FontStyle.Bold);
            this._traySettingsItem.Font = this._trayBoldFont;
            this._traySettingsItem.Click += (_, _) => this.Dispatcher.Invoke(() => this.OpenSettingsWindow());

            this._trayPreviewItem = new System.Windows.Forms.ToolStripMenuItem();
            this._trayPreviewItem.Click += (_, _) =>
                this.Dispatcher.Invoke(() =>
                {
                    if (this._audioService != null && this._hud != null)
                    {
                        this._hud.UpdateVolume(this._audioService.GetState(), true, true);
                    }
                });

            this._trayMuteItem = new System.Windows.Forms.ToolStripMenuItem();
            this._trayMuteItem.Click += (_, _) =>
                this.Dispatcher.Invoke(() =>
                {
                    if (this._audioService != null && this._hud != null)
                    {
                        var after = this._audioService.ToggleMute();
                        this._hud.UpdateVolume(after, true, true);
                    }
                });

            this._trayExitItem = new System.Windows.Forms.ToolStripMenuItem();
            this._trayExitItem.Click += (_, _) => this.Dispatcher.Invoke(this.Shutdown);

            this._trayMenu.Items.Add(this._traySettingsItem);
            this._trayMenu.Items.Add(this._trayPreviewItem);
            this._trayMenu.Items.Add(this._trayMuteItem);
            this._trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            // Store builds get no update item and no extra separator.
            if (!AirFlyout.Services.AppEnvironment.IsStoreBuild)
            {
                this._trayUpdateItem = new System.Windows.Forms.ToolStripMenuItem();
                this._trayUpdateItem.Click += (_, _) =>
                    this.Dispatcher.Invoke(() => this.OpenSettingsWindow(openToUpdates: true));
                this._trayMenu.Items.Add(this._trayUpdateItem);
                this._trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            }
            this._trayMenu.Items.Add(this._trayExitItem);
            this.RefreshTrayMenuText();

            var (loadedIcon, ownsIcon) = LoadEmbeddedTrayIcon();
            this._loadedTrayIcon = loadedIcon;
            this._ownsTrayIcon = ownsIcon;

            this._trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = "AirFlyout",
                Icon = this._loadedTrayIcon,
                ContextMenuStrip = this._trayMenu,
                Visible = true
            };
            // Left click opens settings; the right-click menu comes from ContextMenuStrip.
            this._trayIcon.MouseClick += (_, args) =>
            {
                if (args.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    this.Dispatcher.Invoke(() => this.OpenSettingsWindow());
                }
            };
            if (!AirFlyout.Services.AppEnvironment.IsStoreBuild)
            {
                // A balloon click opens the update section using the cached result instead of
                // starting a new check.
                this._trayIcon.BalloonTipClicked += (_, _) =>
                    this.Dispatcher.Invoke(() => this.OpenSettingsWindow(openToUpdates: true, useCachedUpdate: true));
            }
        }

        /// <summary>
        /// Loads the packaged .ico at the system small-icon size. If the resource is missing or
        /// loading throws, it returns the shared SystemIcons.Application with OwnedByCaller false,
        /// so the caller knows not to dispose it.
        /// </summary>
        private static (System.Drawing.Icon Icon, bool OwnedByCaller) LoadEmbeddedTrayIcon()
        {
            try
            {
                var resource = System.Windows.Application.GetResourceStream(
                    new System.Uri("pack://application:,,,/Assets/AirFlyout.ico", System.UriKind.Absolute));
                if (resource is not null)
                {
                    using var stream = resource.Stream;
                    var size = System.Windows.Forms.SystemInformation.SmallIconSize;
                    return (new System.Drawing.Icon(stream, size), OwnedByCaller: true);
                }
            }
            catch
            {
            }
            return (System.Drawing.SystemIcons.Application, OwnedByCaller: false);
        }

        /// <summary>
        /// Sets the shutdown flag before disposing anything, so in-flight battery, lyrics and
        /// lock-key work bails out. The tray icon is hidden before disposal so it leaves the
        /// notification area at once.
        /// </summary>
        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            this._isShuttingDown = true;
            this._mediaKeyFallbackTimer?.Stop();
            if (this._trayIcon is not null)
            {
                this._trayIcon.Visible = false;
                this._trayIcon.Dispose();
                this._trayIcon = null;
            }
            this._trayMenu?.Dispose();
            this._trayMenu = null;
            this._trayBoldFont?.Dispose();
            this._trayBoldFont = null;
            // Disposes the icon only if it was created here; the shared system icon is left alone.
            if (this._ownsTrayIcon)
            {
                this._loadedTrayIcon?.Dispose();
            }
            this._loadedTrayIcon = null;
            this._keyboardHook?.Dispose();
            this._taskbarScroll?.Dispose();
            this._globalHotkeys?.Dispose();
            this._spectrumService?.Dispose();
            this._powerProfile?.Dispose();
            // Takes the lyrics source atomically so the lookup task's own CompareExchange cleanup
            // cannot clear it at the same moment; cancelling stops a lookup that is still in
            // progress.
            var cts = System.Threading.Interlocked.Exchange(ref this._lyricsCts, null);
            if (cts is not null)
            {
                try { cts.Cancel(); } catch { }
            }
            this._lyricsService?.Dispose();
            this._mediaService?.Dispose();
            this._audioService?.Dispose();
            this._instanceActivator?.Dispose();
            this._singleInstanceMutex?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Reapplies settings-driven features. The power state is queried fresh to set the FFT
        /// interval, and taskbar scrolling is toggled. Hotkeys are either all unregistered (the
        /// window gets an empty status map) or registered from the six bindings, with the
        /// per-action results pushed to the settings window if it is open.
        /// </summary>
        private void ApplyGlobalFeaturesFromSettings()
        {
            var power = AirFlyout.Services.PowerProfileService.QuerySystemPower();
            var profile = AirFlyout.Services.PowerProfileService.ResolveProfile(this._settings.PerformanceMode, power);
            if (this._spectrumService != null)
            {
                this._spectrumService.MinFftIntervalMs = profile.FftIntervalMs;
            }

            this._taskbarScroll?.SetEnabled(this._settings.EnableTaskbarScroll);

            if (this._globalHotkeys == null)
            {
                return;
            }

            if (!this._settings.EnableGlobalHotkeys)
            {
                this._globalHotkeys.UnregisterAll();
                this._settingsWindow?.UpdateHotkeyStatuses(new System.Collections.Generic.Dictionary<AirFlyout.Services.HotkeyAction, bool>());
                return;
            }

            var bindings = new System.Collections.Generic.Dictionary<AirFlyout.Services.HotkeyAction, string>
            {
                [AirFlyout.Services.HotkeyAction.CycleOutputDevice] = this._settings.HotkeyCycleOutput,
                [AirFlyout.Services.HotkeyAction.ToggleMicMute] = this._settings.HotkeyToggleMic,
                [AirFlyout.Services.HotkeyAction.SummonHud] = this._settings.HotkeySummonHud,
                [AirFlyout.Services.HotkeyAction.ForegroundAppVolumeUp] = this._settings.HotkeyAppVolUp,
                [AirFlyout.Services.HotkeyAction.ForegroundAppVolumeDown] = this._settings.HotkeyAppVolDown,
                [AirFlyout.Services.HotkeyAction.ForegroundAppMute] = this._settings.HotkeyAppMute
            };
            var results = this._globalHotkeys.RegisterAll(bindings);
            this._settingsWindow?.UpdateHotkeyStatuses(results);
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke from HotkeyTriggered, and does nothing if the
        /// audio service or HUD is missing.
        /// </summary>
        private void HandleGlobalHotkey(AirFlyout.Services.HotkeyAction action)
        {
            if (this._audioService is null || this._hud is null)
            {
                return;
            }

            switch (action)
            {
                case AirFlyout.Services.HotkeyAction.CycleOutputDevice:
                {
                    var devices = SelectCycleDevices(
                        this._audioService.GetActiveOutputDevices(),
                        this._settings.FavoriteOutputIds,
                        this._settings.HiddenOutputIds,
                        this._settings.SkipMonitorOnCycle);
                    // With zero or one candidate there is nothing to cycle to.
                    if (devices.Count <= 1)
                    {
                        return;
                    }

                    var currentIndex = -1;
                    // A press within 750 ms of the previous one continues from the device that
                    // press chose, since the async default switch may not have landed; otherwise,
                    // or if that device has left the list, the current default is used.
                    if (!string.IsNullOrEmpty(this._pendingCycleDeviceId)
                        && System.Environment.TickCount64 - this._pendingCycleTick64 < 750)
                    {
                        currentIndex = devices.FindIndex(d => string.Equals(d.Id, this._pendingCycleDeviceId, System.StringComparison.OrdinalIgnoreCase));
                    }
                    if (currentIndex < 0)
                    {
                        currentIndex = devices.FindIndex(d => d.IsDefault);
                    }

                    // Wraps to the next index; for 3 devices, index 2 gives (2+1+3)%3 = 0. If no
                    // default was found, the index is -1 and the first device is chosen.
                    var next = devices[(currentIndex + 1 + devices.Count) % devices.Count];
                    this._pendingCycleDeviceId = next.Id;
                    this._pendingCycleTick64 = System.Environment.TickCount64;
                    // Records the chosen device and time before the switch runs on the thread
                    // pool, so a quick second press moves past it.
                    _ = System.Threading.Tasks.Task.Run(() => this._audioService.SetDefaultOutputDevice(next.Id));
                    break;
                }
                case AirFlyout.Services.HotkeyAction.ToggleMicMute:
                {
                    var mic = this._audioService.ToggleMicrophoneMute();
                    // No pill appears when no microphone is available.
                    if (!mic.Available)
                    {
                        return;
                    }

                    var pillName = AirFlyout.Services.LocalizationService.T(
                        this._settings.Language,
                        mic.IsMuted ? "HudMicMuted" : "HudMicLive");
                    // A muted mic shows as a warning pill; a live mic shows as active.
                    this._hud.ShowStatusPill(pillName, string.Empty, isActive: !mic.IsMuted, isWarning: mic.IsMuted);
                    break;
                }
                case AirFlyout.Services.HotkeyAction.SummonHud:
                {
                    // Summoning refreshes the battery (cached allowed) and shows the HUD with the
                    // current volume state.
                    var state = this._audioService.GetState();
                    this.RefreshBluetoothBattery(state.ContainerId, forceRefresh: false);
                    this._hud.UpdateVolume(state, true, true);
                    break;
                }
                case AirFlyout.Services.HotkeyAction.ForegroundAppVolumeUp:
                case AirFlyout.Services.HotkeyAction.ForegroundAppVolumeDown:
                {
                    // Targets the foreground process by name; a blank name, or a null result (no
                    // matching session), shows nothing.
                    var procName = AirFlyout.Services.FullscreenDetector.GetForegroundProcessName();
                    if (string.IsNullOrWhiteSpace(procName))
                    {
                        return;
                    }
                    var step = action == AirFlyout.Services.HotkeyAction.ForegroundAppVolumeUp
                        ? this._settings.VolumeStep
                        : -this._settings.VolumeStep;
                    var info = this._audioService.StepAppSessionVolume(procName, step);
                    if (info is not null)
                    {
                        this._hud.ShowForegroundAppVolume(info);
                    }
                    break;
                }
                case AirFlyout.Services.HotkeyAction.ForegroundAppMute:
                {
                    var procName = AirFlyout.Services.FullscreenDetector.GetForegroundProcessName();
                    if (string.IsNullOrWhiteSpace(procName))
                    {
                        return;
                    }
                    var info = this._audioService.ToggleAppSessionMuteWithInfo(procName);
                    if (info is not null)
                    {
                        this._hud.ShowForegroundAppVolume(info);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Picks the devices the cycle hotkey rotates through, keeping the order of allDevices and
        /// matching ids case-insensitively. Hidden devices are always dropped. If at least two
        /// favourites remain, only they are used. Otherwise, with skipMonitors, non-monitor devices
        /// are used if at least two remain. Failing both, every visible device is used; e.g. one
        /// favourite among four visible devices falls through.
        /// </summary>
        internal static System.Collections.Generic.List<AirFlyout.Services.AudioDeviceInfo> SelectCycleDevices(
            System.Collections.Generic.IReadOnlyList<AirFlyout.Services.AudioDeviceInfo> allDevices,
            System.Collections.Generic.IReadOnlyList<string> favoriteIds,
            System.Collections.Generic.IReadOnlyList<string> hiddenIds,
            bool skipMonitors)
        {
            var visible = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(allDevices, d => !System.Linq.Enumerable.Contains(hiddenIds, d.Id, System.StringComparer.OrdinalIgnoreCase)));

            if (favoriteIds.Count > 0)
            {
                var favs = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Where(visible, d => System.Linq.Enumerable.Contains(favoriteIds, d.Id, System.StringComparer.OrdinalIgnoreCase)));
                if (favs.Count >= 2)
                {
                    return favs;
                }
            }

            if (skipMonitors)
            {
                var nonMonitor = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(visible, d => d.Kind != AirFlyout.Services.AudioDeviceKind.Monitor));
                if (nonMonitor.Count >= 2)
                {
                    return nonMonitor;
                }
            }

            return visible;
        }

        /// <summary>
        /// The sequence is bumped before the guard checks, so turning the feature off or selecting
        /// a non-Bluetooth device (Guid.Empty container) also invalidates a query still in flight.
        /// </summary>
        private void RefreshBluetoothBattery(System.Guid containerId, bool forceRefresh)
        {
            var seq = System.Threading.Interlocked.Increment(ref this._batteryQuerySeq);

            if (this._isShuttingDown
                || !this._settings.ShowBluetoothBattery
                || this._bluetoothBattery == null
                || containerId == System.Guid.Empty)
            {
                // Clear stale values immediately while disabled / not Bluetooth.
                this.Dispatcher.BeginInvoke(() => this._hud?.UpdateBluetoothBattery(null));
                return;
            }

            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // Queried on the thread pool; the result is checked against the sequence twice, on
                // the pool and again on the UI thread, because a newer call can arrive between the
                // hops.
                var pct = await this._bluetoothBattery.QueryBatteryAsync(containerId, forceRefresh)
                                              .ConfigureAwait(false);
                if (this._isShuttingDown || seq != System.Threading.Interlocked.Read(ref this._batteryQuerySeq))
                {
                    return;
                }
                this.Dispatcher.BeginInvoke(() =>
                {
                    if (this._isShuttingDown || seq != System.Threading.Interlocked.Read(ref this._batteryQuerySeq))
                    {
                        return;
                    }
                    // The setting is re-read because it may have been switched off while the query
                    // ran.
                    if (!this._settings.ShowBluetoothBattery)
                    {
                        this._hud?.UpdateBluetoothBattery(null);
                        return;
                    }
                    // Applied only if the current output device still has the queried container
                    // id.
                    if (this._audioService != null && this._audioService.GetState().ContainerId == containerId)
                    {
                        this._hud?.UpdateBluetoothBattery(pct);
                    }
                });
            });
        }

        /// <summary>
        /// Starts a background lyrics lookup when the track changes and lyrics are enabled. Any
        /// disqualifying condition clears the key and cancels the running lookup. Only the newest
        /// lookup can reach the HUD, and the result is tagged with the track key.
        /// </summary>
        private void TriggerLyricsLookupIfNeeded(AirFlyout.Services.MediaSnapshot snapshot)
        {
            if (this._isShuttingDown || !this._settings.ShowMediaControls
                || !this._settings.ShowLiveLyrics || this._lyricsService is null
                || !snapshot.HasSession || string.IsNullOrWhiteSpace(snapshot.Title))
            {
                this._lastLyricsQueryKey = string.Empty;
                try { this._lyricsCts?.Cancel(); } catch { }
                return;
            }

            var title = snapshot.Title!;
            var artist = snapshot.Artist;
            // NUL separates title and artist so different splits cannot produce the same key; a
            // null artist leaves just title plus NUL.
            var trackId = title + "\0" + artist;
            if (string.Equals(trackId, this._lastLyricsQueryKey, System.StringComparison.Ordinal))
            {
                return;
            }
            this._lastLyricsQueryKey = trackId;

            // Cancels the previous lookup before a new source takes its place in the field.
            try { this._lyricsCts?.Cancel(); } catch { }
            var cts = new System.Threading.CancellationTokenSource();
            var token = cts.Token;
            this._lyricsCts = cts;

            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    AirFlyout.Services.SyncedLyrics? lyrics;
                    // Any failure, cancellation included, ends the lookup without touching the
                    // HUD.
                    try
                    {
                        lyrics = await this._lyricsService.GetLyricsAsync(
                            title, artist, snapshot.DurationSeconds, token).ConfigureAwait(false);
                    }
                    catch
                    {
                        return;
                    }
                    if (token.IsCancellationRequested || this._isShuttingDown)
                    {
                        return;
                    }
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        if (this._isShuttingDown || token.IsCancellationRequested)
                        {
                            return;
                        }
                        // Discards the result if a different track has been requested since this
                        // lookup started.
                        if (!string.Equals(this._lastLyricsQueryKey, trackId, System.StringComparison.Ordinal))
                        {
                            return;
                        }
                        this._hud?.UpdateSyncedLyrics(trackId, lyrics);
                    });
                }
                finally
                {
                    // Clears the field only if it still holds this lookup's source, so a newer
                    // lookup's source is left in place; then disposes its own source.
                    System.Threading.Interlocked.CompareExchange(ref this._lyricsCts, null, cts);
                    try { cts.Dispose(); } catch { }
                }
            });
        }

    }
}
