using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using AirFlyout.Services;
using Cursors = System.Windows.Input.Cursors;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using MediaTransform = System.Windows.Media.Transform;

using WpfBrush = System.Windows.Media.Brush;
using WpfPoint = System.Windows.Point;
using Label = System.Windows.Controls.Label;

namespace AirFlyout
{
    public partial class HudWindow : Window
    {
        // ── Device switcher drawer ──────────────────

        private void SwitchDrawerTab(bool isApps)
        {
            // Re-tapping the already-active tab is a no-op. Critical: a spurious
            // extra tap would otherwise start a second drawer-height measure +
            // population pass on top of the one already running, doubling the
            // visible jank — most noticeable when the drawer is in a populated
            // state (Apps tab with many sessions) and the user expects the tap
            // to be ignored.
            if (_drawerTabIsApps == isApps && _isDeviceDrawerOpen) return;

            _drawerTabIsApps = isApps;
            // Reset close-armed so the user gets a full 1.05s grace window going
            // into the new tab, instead of inheriting the previous tab's 0.7s
            // accelerated close countdown. Otherwise the drawer feels under-dwelled
            // when switching to a less-engaged tab.
            _drawerCloseArmed = false;
            // The old tab's pending auto-close is cancelled. It is restarted only on the next
            // mouse leave.
            _drawerAutoCloseTimer.Stop();
            UpdateDrawerTabVisuals();
            if (_isDeviceDrawerOpen)
            {
                // Tab switching uses the SAME fast memory snapshot pipeline as the open-drawer
                // initial load.
                // This ensures the new tab's heading and items render instantly from
                // cached memory state, without ever showing empty headings.
                RefreshActiveDrawerTabFast(allowAsync: true);
            }
        }

        /// <summary>
        /// Centralized fast-path drawer engine memory snapshot initializer.
        /// Unifies drawer-open initial load, device-change dynamic items refresh,
        /// and tab-change fast population into a single source of truth.
        /// Renders instantly from cached memory snapshots (within 450ms TTL),
        /// launching background thread refresh only as lightweight fallback.
        /// </summary>
        private void RefreshActiveDrawerTabFast(bool allowAsync)
        {
            long now = Environment.TickCount64;
            if (_drawerTabIsApps)
            {
                if (allowAsync && _cachedDrawerApps != null)
                {
                    // Synchronous path (open/tab-change): render instantly from cache.
                    PopulateAppMixerList(_cachedDrawerApps);
                    RemeasureDrawerHeight();
                    if (now - _cachedDrawerAppsTick64 < 450) return; // cache fresh — done
                }
                if (allowAsync && RequestAppAudioSessions != null)
                {
                    // Off-thread path: fetch + post to dispatcher.
                    long seq = Interlocked.Increment(ref _drawerAsyncFetchSeq);
                    // The delegate is copied to a local so the worker thread calls the one seen at
                    // request time, even if the field is reassigned later.
                    var fetcher = RequestAppAudioSessions;
                    Task.Run(() =>
                    {
                        // A null result is stored as an empty list, so a completed fetch never
                        // leaves the cache null.
                        IReadOnlyList<AppAudioSessionInfo> fresh = fetcher() ?? Array.Empty<AppAudioSessionInfo>();
                        // Cache fields and UI are only touched on the dispatcher thread. The
                        // worker only runs the fetch.
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            _cachedDrawerApps = fresh;
                            _cachedDrawerAppsTick64 = Environment.TickCount64;
                            // The cache is written before the sequence check, so a superseded
                            // fetch still refreshes the cached snapshot. Only the newest request
                            // repaints the list.
                            if (seq != Interlocked.Read(ref _drawerAsyncFetchSeq)) return;
                            // If the drawer closed or the tab changed while the fetch ran, the
                            // result only updates the cache.
                            if (!_isDeviceDrawerOpen || !_drawerTabIsApps) return;
                            // Repopulating clears DeviceListStack, which would destroy the bar
                            // being dragged while it holds mouse capture. The fresh data still
                            // lands in the cache.
                            if (_isDraggingAppSlider) return;
                            PopulateAppMixerList(fresh);
                            RemeasureDrawerHeight();
                        }));
                    });
                    return;
                }
                // Reached when allowAsync is false or no fetcher is set. PopulateAppMixerList then
                // calls RequestAppAudioSessions synchronously on the UI thread.
                PopulateAppMixerList();
                RemeasureDrawerHeight();
                return;
            }

            if (allowAsync && _cachedDrawerDevices != null)
            {
                PopulateDeviceList(_cachedDrawerDevices);
                RemeasureDrawerHeight();
                if (now - _cachedDrawerDevicesTick64 < 450) return; // cache fresh — done
            }
            if (allowAsync && RequestOutputDevices != null)
            {
                long seq = Interlocked.Increment(ref _drawerAsyncFetchSeq);
                var fetcher = RequestOutputDevices;
                Task.Run(() =>
                {
                    IReadOnlyList<AudioDeviceInfo> fresh = fetcher() ?? Array.Empty<AudioDeviceInfo>();
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        _cachedDrawerDevices = fresh;
                        _cachedDrawerDevicesTick64 = Environment.TickCount64;
                        if (seq != Interlocked.Read(ref _drawerAsyncFetchSeq)) return;
                        if (!_isDeviceDrawerOpen || _drawerTabIsApps) return;
                        PopulateDeviceList(fresh);
                        RemeasureDrawerHeight();
                    }));
                });
                return;
            }
            PopulateDeviceList();
            RemeasureDrawerHeight();
        }

        private void UpdateDrawerTabVisuals()
        {
            var activeBg = _isDark ? DarkTabActiveBg : LightTabActiveBg;
            var activeFg = _isDark ? DarkPrimaryText : LightPrimaryText;
            var inactiveFg = _isDark ? DarkSecondaryText : LightSecondaryText;
            DrawerTabOutputsBtn.Background = !_drawerTabIsApps ? activeBg : Brushes.Transparent;
            DrawerTabOutputsBtn.Foreground = !_drawerTabIsApps ? activeFg : inactiveFg;
            DrawerTabAppsBtn.Background = _drawerTabIsApps ? activeBg : Brushes.Transparent;
            DrawerTabAppsBtn.Foreground = _drawerTabIsApps ? activeFg : inactiveFg;
        }

        private void PopulateActiveDrawerTab()
        {
            // Both branches fetch synchronously on the UI thread.
            if (_drawerTabIsApps) PopulateAppMixerList();
            else PopulateDeviceList();
        }

        /// <summary>
        /// Measure drawer tab strip + the populated list so the animation
        /// has a real target height. Called whenever tab content changes.
        /// </summary>
        private void RemeasureDrawerHeight()
        {
            // Use the card's actual laid-out interior width when known; otherwise
            // something close to Width - 36 - 50.
            double innerW = CardContentStack.ActualWidth > 40
                ? CardContentStack.ActualWidth
                : Math.Max(260, Width - 36 - 50);

            // Example: with no layout yet and Width 400, innerW = max(260, 314) = 314, so drawerW
            // = 300.
            double drawerW = Math.Max(200, innerW - 14);
            DrawerTabStripBg.Measure(new Size(drawerW, double.PositiveInfinity));
            DeviceListStack.Measure(new Size(drawerW, double.PositiveInfinity));

            // The list is max-height-clamped to 164px before it scrolls, so a long
            // list never pushes the drawer off the screen.
            double stripMeasured = Math.Max(28, DrawerTabStripBg.DesiredSize.Height) + 6; // inner gap
            double listMeasured = Math.Min(164, DeviceListStack.DesiredSize.Height);
            // Example: a 30px strip gives 36. A 200px list is clamped to 164. The total is 36 +
            // 164 + 24 = 224. An empty list gives 34 + 0 + 24 = 58, which is raised to 74.
            _drawerFullHeight = Math.Clamp(stripMeasured + listMeasured + 24, 74, 236);   // +24 = outer 12×2 margin

            // If the animation is mid-flight, keep it interpolating toward the new
            // measured target without viewport-Y jitter.
            ApplyDrawerAnimationFrame();
        }

        private void PopulateAppMixerList(IReadOnlyList<AppAudioSessionInfo>? preloaded = null)
        {
            DeviceListStack.Children.Clear();
            // Without a preloaded list, this fetches synchronously. With one, the cache gets the
            // same list and keeps the timestamp of the fetch that produced it.
            var sessions = preloaded ?? RequestAppAudioSessions?.Invoke() ?? Array.Empty<AppAudioSessionInfo>();

            // Update cache so the next drawer refresh can paint from it without the COM call.
            _cachedDrawerApps = sessions;
            if (preloaded == null) _cachedDrawerAppsTick64 = Environment.TickCount64;

            var primaryBrush = _isDark ? DarkPrimaryText : LightPrimaryText;
            var secondaryBrush = _isDark ? DarkSecondaryText : LightSecondaryText;
            var trackBaseBrush = _isDark ? DarkTrackBg : LightTrackBg;
            var fillBrush = _settings.Accent == HudAccentMode.Sapphire ? SapphireBrush : _cachedAccentBrush;

            if (sessions.Count == 0)
            {
                DeviceListStack.Children.Add(new TextBlock
                {
                    Text = LocalizationService.T(_settings.Language, "HudNoApps"),
                    Foreground = secondaryBrush,
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(10, 10, 10, 10)
                });
                return;
            }

            foreach (var session in sessions)
            {
                // These are per-row copies. curVol is updated by drags, so a later SizeChanged
                // redraws the fill at the dragged level. A mute change rebuilds the row instead of
                // updating isAppMuted.
                bool isAppMuted = session.IsMuted;
                int curVol = session.VolumePercent;

                // Column widths are fixed: the name gets 96px and trims with an ellipsis, the
                // percent gets 28px, and the bar takes what is left.
                var appRow = new Grid { Margin = new Thickness(4, 4, 6, 4) };
                // Columns: 0 = mute pill, 1 = app name, 2 = bar, 3 = percent
                appRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                appRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
                appRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                appRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

                // Mute pill (clickable)
                var mutePath = new Path
                {
                    Data = isAppMuted ? SpeakerMutedGeom : SpeakerIconGeom,
                    Width = 11, Height = 11,
                    Stretch = Media.Stretch.Uniform,
                    Fill = isAppMuted ? MicMutedIconBrush : secondaryBrush
                };
                // Each pill gets its own brush, so the hover tint changes only that pill.
                var muteHoverBrush = new SolidColorBrush(Colors.Transparent);
                var mutePill = new Border
                {
                    Width = 22, Height = 22,
                    CornerRadius = new CornerRadius(6),
                    Background = muteHoverBrush,
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 0, 5, 0),
                    Child = mutePath
                };
                // The hover tint depends on whether the session is muted.
                mutePill.MouseEnter += (_, __) => muteHoverBrush.Color = isAppMuted ? Colors.CornflowerBlue : Color.FromArgb(0xA0, 0xED, 0x42, 0x45);
                mutePill.MouseLeave += (_, __) => muteHoverBrush.Color = Colors.Transparent;
                Grid.SetColumn(mutePill, 0);
                appRow.Children.Add(mutePill);

                // App name
                var appLabel = new TextBlock
                {
                    Text = session.DisplayName,
                    Foreground = primaryBrush,
                    FontSize = 11.5,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(appLabel, 1);
                appRow.Children.Add(appLabel);

                // Volume bar (draggable track). Sized via SizeChanged so that
                // an auto width (Width="Auto") doesn't collapse the fill to 0px.
                var fillBar = new Border
                {
                    CornerRadius = new CornerRadius(2.5),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = isAppMuted
                        ? (_isDark ? DarkMutedFill : LightMutedFill)
                        : fillBrush
                };
                var barTrack = new Border
                {
                    Height = 5,
                    CornerRadius = new CornerRadius(2.5),
                    Background = trackBaseBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    ClipToBounds = true,
                    Child = fillBar
                };
                var barHit = new Grid
                {
                    Height = 20,
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand
                };
                barHit.Children.Add(barTrack);
                Grid.SetColumn(barHit, 2);
                appRow.Children.Add(barHit);

                // Volume % label
                var pctText = new TextBlock
                {
                    Text = isAppMuted ? "0" : $"{curVol}",
                    Foreground = secondaryBrush,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(pctText, 3);
                appRow.Children.Add(pctText);

                // Size the fill bar when the track actually lays out. Binding width to
                // Width="Auto" (ActualWidth 0) makes it invisible on the first paint.
                barTrack.SizeChanged += (_, __) =>
                {
                    // A muted row always shows a 4px stub, whatever the volume. Example: a 120px
                    // track at 35% gives a 42px fill.
                    fillBar.Width = isAppMuted ? 4 : Math.Max(0, barTrack.ActualWidth * curVol / 100.0);
                };

                barHit.MouseEnter += (_, __) => fillBar.Background = isAppMuted
                    ? (_isDark ? DarkMutedHover : LightMutedHover)
                    : HoverFill;
                barHit.MouseLeave += (_, __) => fillBar.Background = isAppMuted
                    ? (_isDark ? DarkMutedFill : LightMutedFill)
                    : fillBrush;

                var draggingApp = false;
                barHit.MouseLeftButtonDown += (_, e) =>
                {
                    // Muted rows ignore presses, so a muted app's volume cannot be dragged.
                    if (isAppMuted) return;
                    draggingApp = true;
                    _isDraggingAppSlider = true;
                    // With capture, MouseMove and MouseLeftButtonUp keep arriving after the cursor
                    // leaves the bar. Handled stops the press from bubbling to the row and the
                    // card.
                    barHit.CaptureMouse();
                    UpdateFill(e.GetPosition(barTrack).X);
                    e.Handled = true;
                };
                barHit.MouseMove += (_, e) =>
                {
                    if (!draggingApp || isAppMuted) return;
                    UpdateFill(e.GetPosition(barTrack).X);
                };

                // Apply app volume instantly inside the row — NO full list refresh,
                // which would destroy barHit while LostMouseCapture is firing.
                void UpdateFill(double rawX)
                {
                    // Clamping keeps drags past either end of the track inside 0..100. Example: X
                    // = 60 on a 120px track gives 50.
                    int vol = (int)Math.Round(Math.Clamp(rawX / barTrack.ActualWidth, 0.0, 1.0) * 100.0);
                    curVol = vol;
                    fillBar.Width = Math.Max(0, barTrack.ActualWidth * vol / 100.0);
                    pctText.Text = $"{vol}";
                    // This runs on every mouse move of a drag, so the session volume and the percent
                    // follow the cursor live.
                    UserSetAppVolume?.Invoke(session.AppKey, vol, true);
                }

                void FinishSlider()
                {
                    if (!draggingApp) return;
                    // The flag is cleared before ReleaseMouseCapture because releasing capture
                    // raises LostMouseCapture, which calls FinishSlider again. The guard above
                    // then turns that second call into a no-op.
                    draggingApp = false;
                    barHit.ReleaseMouseCapture();
                    // This must be cleared before the refresh below. Otherwise the async repaint
                    // would see a drag in progress and skip the list.
                    _isDraggingAppSlider = false;

                    // One fast-path call repopulates from cache instantly, then async-refreshes
                    // mute states from Windows.
                    RefreshActiveDrawerTabFast(allowAsync: true);
                }

                barHit.MouseLeftButtonUp += (_, __) =>
                {
                    FinishSlider();
                };

                barHit.LostMouseCapture += (_, __) =>
                {
                    FinishSlider();
                };

                mutePill.MouseLeftButtonUp += (_, __) =>
                {
                    // The mute state is read live from Windows instead of from isAppMuted, so the
                    // toggle flips the real current state even if it changed outside the HUD.
                    UserToggleAppMute?.Invoke(session.AppKey);
                    // Re-populate UI instantly for this app.
                    RefreshActiveDrawerTabFast(allowAsync: false);
                };

                DeviceListStack.Children.Add(appRow);
            }
        }

        /// <summary>
        /// Test entry-point: directly drive the drawer open/closed state.
        /// Safe to call repeatedly — alternates fine.
        /// </summary>
        internal void TestOpenDrawer(bool open, bool appsTab = false)
        {
            // The tab is set before opening so PopulateActiveDrawerTab fills the requested tab.
            _drawerTabIsApps = appsTab;
            SetDeviceDrawerOpen(open, reposition: false);
            // Instant: skip animation for test invocations.
            _drawerProgress = open ? 1.0 : 0.0;
            ApplyDrawerAnimationFrame();
        }

        /// <summary>
        /// Test hook: directly drive the drawer open animation progress
        /// without running a real frame pass.
        /// </summary>
        internal void TestSetDrawerAnimationProgress(double progress, bool opening = true)
        {
            _drawerTarget = opening ? 1.0 : 0.0;
            _drawerProgress = Math.Clamp(progress, 0.0, 1.0);
            // The clip is only made visible here, never collapsed, so progress 0 leaves its
            // visibility as it was.
            if (_drawerProgress > 0.0) DeviceSwitcherClip.Visibility = Visibility.Visible;
            ApplyDrawerAnimationFrame();
        }

        /// <summary>
        /// Test hook: drive the marquee offset by N pixels without
        /// running a real frame pass (no WPF dispatcher pumping required).
        /// </summary>
        internal void TestSetMarqueeOffset(double offsetPx)
        {
            _marqueeOffset = offsetPx;
            // A positive offset shifts the title left.
            TrackTitleMarqueeX.X = -offsetPx;
        }

        private void SyncCardVerticalAnchor()
        {
            OuterGrid.VerticalAlignment = IsTopPosition() ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        }

        // ── Outside-click dismiss ─────────────────────────
        // Poll the global left/right buttons; when one transitions from
        // up→down AND the cursor isn't over the HUD card, slide the HUD away.

        // Async state reading instead of GetKeyState (which is a THREAD-queue
        // state and can be desynchronized from the physical button state).
        private static bool IsAnyMouseButtonPhysicallyDown()
        {
            // Bit 0x8000 of GetAsyncKeyState is set while the key is currently down.
            return (NativeMethods.GetAsyncKeyState(NativeMethods.VK_LBUTTON) & 0x8000) != 0
                || (NativeMethods.GetAsyncKeyState(NativeMethods.VK_RBUTTON) & 0x8000) != 0;
        }

        // Generous hit-rect for the visible HUD card. We always pull from the
        // CARD (RootCard), NOT the HudWindow's full rect, so everything else
        // counts as "outside".
        private bool IsCursorOverRootCard()
        {
            try
            {
                if (!RootCard.IsVisible || RootCard.ActualWidth <= 1 || RootCard.ActualHeight <= 1)
                    return false;

                var pt = Forms.Cursor.Position;
                var p = RootCard.PointFromScreen(new WpfPoint(pt.X, pt.Y));
                // A 4px margin lets clicks right on the card's edge count as inside.
                const double slop = 4.0;
                return p.X >= -slop && p.X <= RootCard.ActualWidth + slop
                    && p.Y >= -slop && p.Y <= RootCard.ActualHeight + slop;
            }
            catch { return false; }
        }

        /// <summary>
        /// Poll fired while the HUD is visible. Dismisses the HUD on a left or
        /// right click outside the card.
        /// </summary>
        private void CheckOutsideClickDismiss()
        {
            // The poll stops its own timer when the HUD is hidden or in mini-pill mode, so
            // something else must start it again.
            if (!_isVisibleHud || _isMiniPillMode)
            {
                _outsideClickTimer.Stop();
                return;
            }

            // Left OR right button currently down?
            bool anyDown = IsAnyMouseButtonPhysicallyDown();

            // Only an up-to-down transition counts, so a held button dismisses at most once. The
            // stored state is updated before the later early returns, so a press ignored during
            // the grace period or a drag is not acted on afterwards.
            bool edge = anyDown && !_wasMouseBtnDown;
            _wasMouseBtnDown = anyDown;
            if (!edge) return;

            // Do NOT dismiss on the very SAME click that caused the reveal
            // (the reveal frame and the immediately-following tick).
            if (Environment.TickCount64 - _lastRevealTick64 < 220) return;

            if (_isDraggingSlider || _isDraggingTimeline || _isDraggingAppSlider) return;

            if (IsCursorOverRootCard()) return;

            // Hover and drawer state are cleared so the drawer auto-close timer cannot fire after
            // the HUD starts hiding.
            _isHovering = false;
            _isHoveringDrawer = false;
            _drawerCloseArmed = false;
            _drawerAutoCloseTimer.Stop();
            HideHudAnimated();
        }

        private bool IsCursorOverDrawerOrPill()
        {
            try
            {
                var cursor = Forms.Cursor.Position;
                var screenPoint = new WpfPoint(cursor.X, cursor.Y);

                if (DeviceSwitcherDrawer.IsVisible &&
                    DeviceSwitcherDrawer.ActualWidth > 1 &&
                    DeviceSwitcherDrawer.ActualHeight > 1)
                {
                    var point = DeviceSwitcherDrawer.PointFromScreen(screenPoint);
                    // The drawer and pill use a 6px margin, a little wider than the card's 4px.
                    if (point.X >= -6 && point.X <= DeviceSwitcherDrawer.ActualWidth + 6 &&
                        point.Y >= -6 && point.Y <= DeviceSwitcherDrawer.ActualHeight + 6)
                        return true;
                }

                if (DevicePillButton.IsVisible &&
                    DevicePillButton.ActualWidth > 1 &&
                    DevicePillButton.ActualHeight > 1)
                {
                    var point = DevicePillButton.PointFromScreen(screenPoint);
                    if (point.X >= -6 && point.X <= DevicePillButton.ActualWidth + 6 &&
                        point.Y >= -6 && point.Y <= DevicePillButton.ActualHeight + 6)
                        return true;
                }
            }
            catch { }

            return false;
        }


        private void DeviceSwitcherDrawer_MouseEnter(object sender, MouseEventArgs e)
        {
            _isHoveringDrawer = true;
            _drawerAutoCloseTimer.Stop();
        }

        private void DeviceSwitcherDrawer_MouseLeave(object sender, MouseEventArgs e)
        {
            // Don't close the drawer on leave while the cursor is still over the
            // drawer or pill, or while dragging the slider.
            if (IsCursorOverDrawerOrPill())
            {
                _isHoveringDrawer = true;
                return;
            }

            _isHoveringDrawer = false;
            if (_isDeviceDrawerOpen && !_isDraggingAppSlider)
            {
                // The timer is stopped before the interval changes so the countdown starts fresh
                // from this leave.
                _drawerAutoCloseTimer.Stop();
                _drawerAutoCloseTimer.Interval = TimeSpan.FromMilliseconds(_drawerCloseArmed ? 700 : 1050);
                _drawerAutoCloseTimer.Start();
            }
        }

        private void DevicePillButton_Click(object sender, RoutedEventArgs e)
        {
            _drawerCloseArmed = false;
            _drawerAutoCloseTimer.Stop();
            SetDeviceDrawerOpen(!_isDeviceDrawerOpen, reposition: true);
        }

        private void SetDeviceDrawerOpen(bool open, bool reposition)
        {
            _isDeviceDrawerOpen = open;
            // The pill and device name are restyled as active while the drawer is open.
            DevicePillButton.Background = open ? (_isDark ? DarkPillActiveBg : LightPillActiveBg) : Brushes.Transparent;
            DeviceNameText.Foreground = open
                ? (_isDark ? DarkPrimaryText : LightPrimaryText)
                : (_isDark ? DarkSecondaryText : LightSecondaryText);

            if (open)
            {
                // Reset snapshot every open so the first paint shows the live device list.
                _drawerDeviceOrderSnapshot = null;
                UpdateDrawerTabVisuals();
                // The list is filled before the measure below, so the animation target height
                // includes the new rows.
                PopulateActiveDrawerTab();

                DeviceSwitcherClip.Visibility = Visibility.Visible;
                RemeasureDrawerHeight();
                _drawerTarget = 1.0;

                // Drawer takes focus from the card; stop the card's hide
                // countdown so the user has unlimited time to read the dropdown.
                _hideTimer.Stop();

                if (reposition && _isVisibleHud)
                {
                    if (_settings.AnimationSpeed == HudAnimationSpeed.Instant)
                    {
                        // Skip animation entirely — snap to fully open state.
                        _drawerProgress = 1.0;
                        ApplyDrawerAnimationFrame();
                        // Forcing layout here lets UpdateSeasonalClips see the snapped, fully open
                        // size.
                        base.UpdateLayout();
                        UpdateSeasonalClips();
                    }
                    else
                    {
                        // Progress is left where it is, so a drawer caught mid-close animates back
                        // open from its current height.
                        ApplyDrawerAnimationFrame();
                        // Ensure the render loop is running to animate.
                        EnsureRenderLoopStarted();
                    }
                }
                else
                {
                    _drawerProgress = 1.0;
                    ApplyDrawerAnimationFrame();
                }
            }
            else
            {
                // Closing clears the armed state, the order snapshot and the optimistic selection,
                // so the next open starts clean.
                _drawerTarget = 0.0;
                _drawerCloseArmed = false;
                _drawerDeviceOrderSnapshot = null;
                _optimisticSelectedDeviceId = null;
                _drawerAutoCloseTimer.Stop();

                if (reposition && _isVisibleHud)
                {
                    if (_settings.AnimationSpeed == HudAnimationSpeed.Instant)
                    {
                        // Skip animation — immediately close and reset state.
                        _drawerProgress = 0.0;
                        ApplyDrawerAnimationFrame();
                        // Only the instant and non-repositioned paths collapse the clip, drop the
                        // mask and clear the rows here.
                        DeviceSwitcherClip.Visibility = Visibility.Collapsed;
                        DeviceSwitcherClip.OpacityMask = null;
                        DeviceListStack.Children.Clear();
                        base.UpdateLayout();
                        UpdateSeasonalClips();
                    }
                    else
                    {
                        // Ensure the render loop is running to animate.
                        EnsureRenderLoopStarted();
                    }
                }
                else
                {
                    _drawerProgress = 0.0;
                    ApplyDrawerAnimationFrame();
                    DeviceSwitcherClip.Visibility = Visibility.Collapsed;
                    DeviceSwitcherClip.OpacityMask = null;
                    DeviceListStack.Children.Clear();
                }
            }
        }

        // ── Custom drawer animation ──────────────

        /// <summary>
        /// Apply a single animation frame based on _drawerProgress (0..1).
        /// </summary>
        private void ApplyDrawerAnimationFrame()
        {
            double t = Math.Clamp(_drawerProgress, 0.0, 1.0);
            // Use a refined easing curve per direction:
            //   Opening: ease-out cubic for quick, natural open that decelerates
            //   Closing: smoothstep ease-in-out (cubic S-curve) for cleaner close feel
            bool opening = _drawerTarget > 0.5;
            // Example at t = 0.5: opening gives 1 - 0.5^3.2 ≈ 0.89, and closing gives 0.5.
            double eased = opening
                ? 1.0 - Math.Pow(1.0 - t, 3.2)              // ease-out: fast start, smooth landing
                : t * t * (3.0 - 2.0 * t);                  // smoothstep ease-in-out: symmetric S-curve

            // ── Height: direct set on clip.
            DeviceSwitcherClip.Height = Math.Max(0, _drawerFullHeight * eased);

            // ── OpacityMask: use a single full-length top-down gradient mask while
            // the clip is mid-animation.
            DeviceSwitcherClip.OpacityMask = (t > 0.001 && t < 0.995) ? DrawerAnimFadeMask : null;

            // ── Inner drawer: SMOOTH fade tied to opening/closing direction.
            // Opening: fade in delayed — inner card stays fully hidden until
            // the clip has visibly revealed (eased > 0.1 = after first 10%).
            // Closing: fade out along a squared curve of the collapse.
            DeviceSwitcherDrawer.Opacity = opening
                ? Math.Clamp((eased - 0.1) / 0.9, 0, 1)   // fade starts after 10% reveal
                : Math.Clamp(Math.Pow(eased, 2.0), 0, 1);  // fade out: steep curve at start

            // ── Translate: gentle lift on the drawer while animating.
            DeviceDrawerSlide.Y = (opening ? -6.0 : -4.0) * (1.0 - eased);

            // ── Chevron: 180° rotation while opening, back to 0° closing.
            DeviceChevronRotate.Angle = 180.0 * eased;
        }
    }
}
