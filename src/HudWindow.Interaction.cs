/*
 * Shows, hides, positions and handles input for the HUD window. ShowHudAnimated picks a screen,
 * applies the fullscreen rule, the theme and mini-pill mode, and resets the hide timer.
 * RevealInternal then shows the window, positions it and sets animation targets, which a render
 * loop started by EnsureRenderLoopStarted eases toward. HideHudAnimated reverses this. Mouse
 * handlers for the volume slider, timeline, session deck, peek cards, mic badge and title marquee
 * share flags such as _isVisibleHud, _isHovering and the drag flags. They change the UI locally
 * and raise User* events for the host, sending volume to a per-app target whenever
 * _volumeTargetAppKey is set.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Screen = System.Windows.Forms.Screen; // Required for Screen info
using AirFlyout.Services;
using System.ComponentModel;

namespace AirFlyout
{
    public partial class HudWindow : Window
    {
        // ─── Public API ────────────────────────────────────────────────────────

        public void ShowHudAnimated(bool forceShow = false)
        {
            // One monotonic millisecond reading is shared by both throttles below, so the
            // fullscreen and theme checks compare against the same instant.
            long tickNow = Environment.TickCount64;
            // Active means the full card is showing. Once a hide begins, _isVisibleHud is false,
            // so a HUD that is fading out counts as inactive. Only an active HUD reuses its screen
            // and its cached fullscreen rule.
            bool wasActiveHud =
                _isVisibleHud
                && IsVisible
                && !_isMiniPillMode;
            bool followsCursor = _settings.Monitor == HudMonitorMode.MouseCursor;
            // The screen is resolved again when the HUD was not active, none has been chosen yet,
            // the show is forced, or the HUD follows the cursor. In cursor mode each show can
            // therefore jump to the monitor under the mouse.
            if (!wasActiveHud || _activeScreen == null || forceShow || followsCursor)
                _activeScreen = ResolveTargetScreen();

            bool showMiniPill = false;
            // A forced show skips fullscreen detection, so showMiniPill stays false and the full
            // card appears even over a fullscreen app.
            if (!forceShow)
            {
                FullscreenAppRule rule;
                // While the HUD stays active, calls within 1000 ms reuse the last rule. For
                // example, a check at tick 10000 is reused at 10600 and run again at 11000.
                if (wasActiveHud && tickNow - _lastFullscreenCheckTick64 < 1000)
                    rule = _cachedFullscreenRule;
                else
                {
                    var screen = _activeScreen;
                    // The monitor handle comes from the working-area centre.
                    // MONITOR_DEFAULTTONEAREST still returns a monitor if that point lies on no
                    // display.
                    var screenCenter = new NativeMethods.POINT
                    {
                        X = screen.WorkingArea.Left + screen.WorkingArea.Width / 2,
                        Y = screen.WorkingArea.Top + screen.WorkingArea.Height / 2
                    };
                    IntPtr hScreen = NativeMethods.MonitorFromPoint(screenCenter, NativeMethods.MONITOR_DEFAULTTONEAREST);
                    var info = FullscreenDetector.Detect(hScreen);
                    // Combines the detected fullscreen state with the user's hide, mini-pill and
                    // per-app settings into a single rule.
                    rule = FullscreenDetector.ResolveRule(info, _settings.HideInFullscreen, _settings.EnableGameMiniPill, _settings.FullscreenRules);
                    _cachedFullscreenRule = rule;
                    _lastFullscreenCheckTick64 = tickNow;
                }
                // A Hide rule returns before the theme, mode, timer or visuals are touched, so
                // nothing else in this method runs.
                if (rule == FullscreenAppRule.Hide) return;
                showMiniPill = rule == FullscreenAppRule.MiniPill;
            }

            // Respect dark mode when the theme is Auto — but only every
            // ~2.5 s while visible.
            if (_settings.Theme == HudThemeMode.Auto &&
                (!wasActiveHud || tickNow - _lastThemeCheckTick64 >= 2500))
            {
                // The tick is updated before the theme is resolved, so the next check waits 2500
                // ms even when the theme does not change.
                _lastThemeCheckTick64 = tickNow;
                bool wantDark = SettingsService.ResolveIsDark(HudThemeMode.Auto);
                if (wantDark != _isDark) ApplyTheme(wantDark);
            }

            // Captured before the mode switch so RevealInternal can tell that the HUD went from
            // mini pill to full card.
            bool previouslyMini = _isMiniPillMode;

            // The visual mode is switched only when it actually flips between mini pill and full
            // card.
            if (previouslyMini != showMiniPill)
                SetMiniPillVisualMode(showMiniPill, false);

            // Reset the hide timer — mini pill mode uses a fixed short linger.
            _hideTimer.Stop();
            // The mini pill lingers a fixed 1.25 s. Otherwise HideDelaySeconds is clamped: 0.5
            // becomes 1.0, 8 becomes 5.0 and 3 stays 3.0. The timer is stopped first so the new
            // interval counts from now.
            _hideTimer.Interval = TimeSpan.FromSeconds(showMiniPill
                ? 1.25
                : Math.Clamp(_settings.HideDelaySeconds, 1.0, 5.0));
            
            // transitionedFromMini is true only for mini to full. Going from full to mini passes
            // false.
            RevealInternal(forceShow, showMiniPill, transitionedFromMini: previouslyMini && !showMiniPill);
            // Runs after the reveal so spectrum activation sees the updated visibility and mode.
            SyncSpectrumActivation();
        }

        /// <summary>
        /// Makes the window visible and sets animation targets. The order matters: metrics first,
        /// then Show, a layout pass, and positioning.
        /// </summary>
        private void RevealInternal(bool wasForced, bool isMini, bool transitionedFromMini = false)
        {
            // Read before Show() runs, because Show changes IsVisible.
            bool wasHidden = !IsVisible;

            // Two cases need fresh layout metrics:
            //   - Window was completely hidden: full metrics recompute required
            //     (theme/mini-pill flips can change every dimension).
            //   - Already visible, but mini-pill just transitioned to full:
            //     full layout metrics change; refresh so compact height
            //     doesn't bleed into the new visuals.
            // Anything else (forced re-show of an already-full HUD) keeps
            // the cached metrics.
            if (wasHidden || transitionedFromMini)
            {
                // Makes sure a screen exists before the responsive metrics are computed from it.
                if (_activeScreen == null) _activeScreen = ResolveTargetScreen();
                ApplyResponsiveMetrics(_activeScreen);
                RefreshMicBadge();
            }

            // Set first so the mouse and hide handlers treat the HUD as shown from this point on.
            _isVisibleHud = true;
            // Turning hit testing off makes the mini pill's grid and its children ignore the
            // mouse.
            OuterGrid.IsHitTestVisible = !isMini;

            if (wasHidden)
            {
                // Before showing, the timeline snaps to the live playback position so the first
                // frame does not show the position from when the HUD hid. This is skipped during a
                // user drag, and for durations of 1 s or less, which count as having no timeline.
                if (_timelineDurSec > 1.0 && (_latestMedia?.IsPlaying ?? false) && !_isDraggingTimeline)
                {
                    _timelinePosSec = ComputeLiveTimelineSeconds();
                    UpdateTimelineFillAndLabels();
                    if (!isMini)
                        UpdateLiveLyricsVisual(true);
                }
                // Show comes before UpdateLayout and PositionHud, because positioning needs the
                // window handle and the real ActualWidth and ActualHeight.
                Show();

                // Force the visual tree to settle BEFORE measuring
                // and positioning the window.
                UpdateLayout();

                // The fill width depends on the laid-out track width, so it is computed only after
                // the layout pass.
                UpdateVolumeFillWidth();
                PositionHud();
                if (!isMini)
                    SeasonalOverlay.OnHudShown();
                // Raised only on a hidden-to-shown reveal, never on re-shows of a visible HUD.
                HudRevealedFromHidden?.Invoke();
            }
            else if (transitionedFromMini || wasForced)
            {
                // When the mini-pill expands, run one real layout pass before
                // measuring the seasonal clips or positioning the restored card.
                UpdateLayout();
                // The seasonal clips and overlay restart only when the mini pill expands. A forced
                // re-show of the full card only repositions.
                if (transitionedFromMini)
                {
                    UpdateVolumeFillWidth();
                    UpdateSeasonalClips();
                    SeasonalOverlay.OnHudShown();
                }
                // Mini pill and full card differ in height, and PositionHud reads ActualHeight, so
                // positioning must follow the layout pass.
                PositionHud();
            }

            // Instant mode snaps every animated value to its final state and stops the loop. The
            // loop is restarted only if the equalizer or a playing timeline still needs per-frame
            // updates.
            if (_settings.AnimationSpeed == HudAnimationSpeed.Instant)
            {
                StopRenderLoop();
                _currentOpacity = _settings.Opacity;
                _targetOpacity = _settings.Opacity;
                _currentScale = _targetScale = 1.0;
                _scaleVel = _currentSlide = _targetSlide = _slideVel = 0.0;
                OuterGrid.Opacity = _currentOpacity;
                CardScaleTransform.ScaleX = CardScaleTransform.ScaleY = 1.0;
                CardSlideTransform.Y = 0;
                if (!isMini)
                    SeasonalOverlay.RenderStaticFrame();
                if (!isMini && (ShouldAnimateEqualizer() || (_timelineDurSec > 1.0 && (_latestMedia?.IsPlaying ?? false))))
                    EnsureRenderLoopStarted();
            }
            else
            {
                // A fresh reveal starts at scale 0.94, offset 14 units toward the docked edge
                // (negative for top positions), with zero velocity. An already-visible HUD keeps
                // its current values, so an interrupted hide turns back smoothly from where it is.
                if (wasHidden) { _currentScale = 0.94; _scaleVel = 0; _currentSlide = IsTopPosition() ? -14 : 14; _slideVel = 0; }
                _targetOpacity = _settings.Opacity;
                _targetScale = 1.0;
                _targetSlide = 0.0;
                EnsureRenderLoopStarted();
            }

            // Restarted on every reveal, so repeated shows extend how long the HUD lingers.
            _hideTimer.Start();
            if (!isMini)
            {
                // Records the reveal time and whether a mouse button is already down, then starts
                // outside-click polling. The mini pill does not run that timer.
                _lastRevealTick64 = Environment.TickCount64;
                _wasMouseBtnDown = IsAnyMouseButtonPhysicallyDown();
                _outsideClickTimer.Start();
            }
            else
            {
                _outsideClickTimer.Stop();
            }
        }

        /// <summary>
        /// Both timers stop even when the HUD is already hidden. The flag check then stops a second
        /// hide from running.
        /// </summary>
        private void HideHudAnimated()
        {
            _hideTimer.Stop();
            _outsideClickTimer.Stop();
            if (!_isVisibleHud) return;
            _isVisibleHud = false;

            // Instant mode zeroes opacity and finishes the hide at once. Otherwise only targets
            // are set, and the render loop carries the fade.
            if (_settings.AnimationSpeed == HudAnimationSpeed.Instant)
            {
                StopRenderLoop();
                _currentOpacity = 0;
                _targetOpacity = 0;
                OuterGrid.Opacity = 0;
                FinishHide();
            }
            else
            {
                // The exit motion is smaller than the entrance: scale 0.95 and 9 units, against
                // 0.94 and 14.
                _targetOpacity = 0.0;
                _targetScale = 0.95;
                _targetSlide = IsTopPosition() ? -9 : 9;
                EnsureRenderLoopStarted();
            }
        }

        /// <summary>
        /// Only the three Top modes count. Every other position is treated as bottom-anchored, so
        /// its slide offset is positive.
        /// </summary>
        private bool IsTopPosition()
        {
            return _settings.Position == HudPositionMode.TopCenter ||
                   _settings.Position == HudPositionMode.TopLeft ||
                   _settings.Position == HudPositionMode.TopRight;
        }

        // ─── Screen Positioning Logic ──────────────────────────────────────────

        private Screen ResolveTargetScreen()
        {
            // Any exception from the cursor or foreground lookup falls through to the fallback
            // chain below.
            try
            {
                if (_settings.Monitor == HudMonitorMode.MouseCursor)
                {
                    return Screen.FromPoint(System.Windows.Forms.Cursor.Position);
                }
                else if (_settings.Monitor == HudMonitorMode.ActiveWindow)
                {
                    // In ActiveWindow mode with no foreground window (a zero handle), the code
                    // also falls through to the fallback.
                    var foreground = NativeMethods.GetForegroundWindow();
                    if (foreground != IntPtr.Zero) return Screen.FromHandle(foreground);
                }
            }
            catch { /* Fallback */ }

            var screens = Screen.AllScreens;
            // The fallback order is the primary screen, then the first of all screens, then the
            // screen containing (0,0).
            return Screen.PrimaryScreen ?? (screens.Length > 0 ? screens[0] : Screen.FromPoint(System.Drawing.Point.Empty));
        }

        private void PositionHud()
        {
            var handle = new WindowInteropHelper(this).Handle;
            // Before the window's native handle exists there is nothing to move, so positioning is
            // skipped.
            if (handle == IntPtr.Zero) return;

            var screen = _activeScreen ?? ResolveTargetScreen();
            var workArea = screen.WorkingArea;
            // The working-area centre is used to look up the DPI scale of that monitor.
            int px = workArea.Left + workArea.Width / 2;
            int py = workArea.Top + workArea.Height / 2;
            double dpiScale = NativeMethods.GetDpiScaleForPoint(px, py);

            // Before the first layout, the actual size is zero. Width and a 148-unit height stand
            // in as the size in device-independent units.
            double currentDipWidth = ActualWidth > 0 ? ActualWidth : Width;
            double currentDipHeight = ActualHeight > 0 ? ActualHeight : 148.0;

            // Produces physical-pixel coordinates in the same space as Screen.WorkingArea, which
            // SetWindowPos expects, applying the DPI scale, position mode and edge margin.
            var (left, top) = HudLayoutCalculator.ComputePhysicalPosition(
                new HudRect(workArea.Left, workArea.Top, workArea.Width, workArea.Height),
                currentDipWidth,
                currentDipHeight,
                dpiScale,
                _settings.Position,
                _settings.EdgeMargin);

            // SWP_NOSIZE makes the 0,0 size arguments ignored, SWP_NOACTIVATE avoids taking focus,
            // and HWND_TOPMOST keeps the HUD above other windows.
            const uint swpNoSizeNoActivate = NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE;
            NativeMethods.SetWindowPos(handle, NativeMethods.HWND_TOPMOST,
                left, top, 0, 0,
                swpNoSizeNoActivate);
        }

        // ================================================================
        // EVENT HANDLERS (USER INTERACTIONS)
        // ================================================================

        private void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering keeps the HUD open by stopping the hide timer.
            _isHovering = true;
            _hideTimer.Stop();
            // If a hide animation is under way and opacity is still above 0.15, hovering cancels
            // it by restoring the show targets. For example, a card fading at 0.4 comes back,
            // while one at 0.1 finishes hiding.
            if (!_isVisibleHud && IsVisible && _currentOpacity > 0.15)
            {
                _isVisibleHud = true;
                OuterGrid.IsHitTestVisible = true;
                _targetOpacity = _settings.Opacity;
                _targetScale = 1.0;
                _targetSlide = 0.0;
                EnsureRenderLoopStarted();
            }
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            _isHovering = false;
            // The hide timer restarts only when no volume, timeline or app slider drag is active.
            // Each drag's end handler restarts it instead.
            if (!_isDraggingSlider && !_isDraggingTimeline && !_isDraggingAppSlider && _isVisibleHud)
                _hideTimer.Start();
        }

        private void SliderHitArea_MouseEnter(object sender, MouseEventArgs e)
        {
            // The render loop reads this hover flag, so it is woken to animate the change.
            _isHoveringSlider = true;
            EnsureRenderLoopStarted();
        }

        private void SliderHitArea_MouseLeave(object sender, MouseEventArgs e)
        {
            _isHoveringSlider = false;
            EnsureRenderLoopStarted();
        }

        private void Window_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel is ignored while the device drawer is open.
            if (_isDeviceDrawerOpen) return;
            // Only the sign of Delta is used, so a fast scroll with a large delta moves by the
            // same VolumeStep as a single notch.
            int delta = e.Delta > 0 ? _settings.VolumeStep : -_settings.VolumeStep;
            if (!string.IsNullOrEmpty(_volumeTargetAppKey))
            {
                // Steps from the rounded current value and clamps to 0–100. For example, 97 plus a
                // step of 5 gives 100.
                int next = Math.Clamp((int)Math.Round(_targetVolume) + delta, 0, 100);
                // Scrolling up unmutes the app, while scrolling down keeps the current mute state.
                // The local UI updates before the event is raised.
                bool unmute = delta > 0;
                ApplyLocalAppVolumeUi(next, unmute ? false : _isMuted);
                UserSetAppVolume?.Invoke(_volumeTargetAppKey!, next, unmute);
                return;
            }

            // For master volume only the signed step is passed on, and this handler does not
            // change the local UI.
            UserStepVolume?.Invoke(delta);
        }

        private void SliderHitArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingSlider = true;
            // Capturing the mouse keeps move events coming while the pointer leaves the track
            // during a drag.
            SliderHitArea.CaptureMouse();
            ApplySliderPoint(e.GetPosition(VolumeTrack).X);
        }

        private void SliderHitArea_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingSlider) return;
            // If the button-up was missed, for example released outside the window, the next move
            // ends the drag.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndSliderDrag();
                return;
            }

            ApplySliderPoint(e.GetPosition(VolumeTrack).X);
        }

        private void SliderHitArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDraggingSlider)
                EndSliderDrag();
        }

        private void SliderHitArea_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isDraggingSlider)
                EndSliderDrag();
        }

        private void EndSliderDrag()
        {
            // The flag is cleared before capture is released. Releasing raises LostMouseCapture,
            // whose handler then sees no drag and does not end it a second time.
            _isDraggingSlider = false;
            if (SliderHitArea.IsMouseCaptured)
                SliderHitArea.ReleaseMouseCapture();
            // The hide timer restarts only if the pointer has also left the window.
            if (!_isHovering && _isVisibleHud)
                _hideTimer.Start();
        }

        private void ApplySliderPoint(double x)
        {
            // x is in VolumeTrack coordinates. A zero width before layout is ignored to avoid
            // dividing by zero.
            double width = VolumeTrack.ActualWidth;
            if (width <= 0) return;
            // For example, with width 200, x 150 gives 75, and x −10 clamps to 0.
            int target = (int)Math.Round(Math.Clamp(x / width, 0.0, 1.0) * 100.0);
            // Skips repeats of the same percent while unmuted, so small mouse moves do not flood
            // events. When muted, the same value still goes through.
            if (target == (int)Math.Round(_targetVolume) && !_isMuted) return;
            if (!string.IsNullOrEmpty(_volumeTargetAppKey))
            {
                // At 0 the current mute flag is kept, while any positive value shows the app as
                // unmuted.
                ApplyLocalAppVolumeUi(target, target <= 0 ? _isMuted : false);
                UserSetAppVolume?.Invoke(_volumeTargetAppKey!, target, true);
                return;
            }

            UserSetVolume?.Invoke(target);
        }

        private void MuteButton_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_volumeTargetAppKey))
            {
                // The host returns the new mute state. If no handler is attached or it returns
                // null, the local flag is simply toggled.
                bool? nowMuted = UserToggleAppMute?.Invoke(_volumeTargetAppKey!);
                ApplyLocalAppVolumeUi((int)Math.Round(_targetVolume), nowMuted ?? !_isMuted);
                return;
            }

            // The master path only raises the event and does not change the local UI.
            UserToggleMute?.Invoke();
        }

        private void PlayPauseButton_Click(object sender, RoutedEventArgs e) => UserPlayPause?.Invoke();
        private void ShuffleButton_Click(object sender, RoutedEventArgs e) => UserToggleShuffle?.Invoke();
        private void RepeatButton_Click(object sender, RoutedEventArgs e) => UserCycleRepeat?.Invoke();

        private void DeckPrevButton_Click(object sender, RoutedEventArgs e)
        {
            _trackSlideDir = -1;
            // Each session switch sets a slide direction and marks that the next media update
            // should rebind per-app volume.
            _pendingBindAppVolumeOnNextMedia = true;
            UserCycleMediaSession?.Invoke(-1);
        }

        private void DeckNextButton_Click(object sender, RoutedEventArgs e)
        {
            _trackSlideDir = 1;
            _pendingBindAppVolumeOnNextMedia = true;
            UserCycleMediaSession?.Invoke(1);
        }

        private void AlbumDeckHost_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // With one session or none (no media defaults to 1), the event is left unhandled, so
            // it bubbles to the window and changes the volume instead.
            if ((_latestMedia?.SessionCount ?? 1) <= 1)
                return;
            e.Handled = true;
            // Wheel up selects the previous session (−1) and wheel down the next.
            int dir = e.Delta > 0 ? -1 : 1;
            _trackSlideDir = dir;
            _pendingBindAppVolumeOnNextMedia = true;
            UserCycleMediaSession?.Invoke(dir);
        }

        private void PeekCard1_MouseEnter(object sender, MouseEventArgs e)
            => AnimatePeekCard(PeekCard1, PeekCard1Slide, PeekCard1RestY - 3.5, 0.92);
        private void PeekCard1_MouseLeave(object sender, MouseEventArgs e)
            => AnimatePeekCard(PeekCard1, PeekCard1Slide, PeekCard1RestY, 0.68);

        private void PeekCard2_MouseEnter(object sender, MouseEventArgs e)
            => AnimatePeekCard(PeekCard2, PeekCard2Slide, PeekCard2RestY - 3.5, 0.62);
        private void PeekCard2_MouseLeave(object sender, MouseEventArgs e)
            => AnimatePeekCard(PeekCard2, PeekCard2Slide, PeekCard2RestY, 0.34);

        private void PeekCard1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // A negative index means the card shows no session. The click is still marked handled
            // so it does not reach the card beneath.
            if (_peekCard1SessionIdx >= 0)
            {
                _trackSlideDir = 1;
                _pendingBindAppVolumeOnNextMedia = true;
                UserSelectMediaSession?.Invoke(_peekCard1SessionIdx);
            }
        }

        private void PeekCard2_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (_peekCard2SessionIdx >= 0)
            {
                _trackSlideDir = 1;
                _pendingBindAppVolumeOnNextMedia = true;
                UserSelectMediaSession?.Invoke(_peekCard2SessionIdx);
            }
        }

        private void AnimatePeekCard(Border card, TranslateTransform slide,
            double toY, double toOpacity)
        {
            // Passing null first clears any running animation, which would otherwise override the
            // directly assigned values.
            if (_settings.AnimationSpeed == HudAnimationSpeed.Instant)
            {
                slide.BeginAnimation(TranslateTransform.YProperty, null);
                card.BeginAnimation(UIElement.OpacityProperty, null);
                slide.Y = toY;
                card.Opacity = toOpacity;
                return;
            }
            // Runs a 160 ms ease-out from the current value, so a hover that reverses midway turns
            // back smoothly.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            slide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(toY, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
            card.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(toOpacity, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
        }

        private void AppVolumeChipButton_Click(object sender, RoutedEventArgs e)
            => ClearAppVolumeTarget(restoreMasterDisplay: true);

        /// <summary>Clears Active App routing; optionally reloads master mute/percent from cache.</summary>
        internal void ClearAppVolumeTarget(bool restoreMasterDisplay)
        {
            // Does nothing when no app target is set, so the master display is not reloaded
            // needlessly.
            if (string.IsNullOrEmpty(_volumeTargetAppKey)) return;
            _volumeTargetAppKey = null;
            _volumeTargetAppLabel = string.Empty;
            UpdateTopMetaRow();
            if (restoreMasterDisplay)
                ApplyLocalAppVolumeUi(_masterPercentCache, _masterMutedCache);
        }

        /// <summary>Binds the volume target to the lane derived from SMTC <c>SourceAppUserModelId</c>.</summary>
        private void TryBindAppVolumeForAppId(string? sourceAppId)
        {
            // If the SMTC id resolves to no app key, volume falls back to master.
            string? appKey = AudioService.ResolveAppKeyFromSmtcId(sourceAppId);
            if (string.IsNullOrWhiteSpace(appKey))
            {
                ClearAppVolumeTarget(restoreMasterDisplay: true);
                return;
            }

            // Sessions are requested from the host and matched case-insensitively. A missing
            // handler or no match clears the target.
            var sessions = RequestAppAudioSessions?.Invoke();
            var row = sessions?.FirstOrDefault(a =>
                string.Equals(a.AppKey, appKey, StringComparison.OrdinalIgnoreCase));
            if (row == null)
            {
                ClearAppVolumeTarget(restoreMasterDisplay: true);
                return;
            }

            // The stored key uses the session row's own casing.
            _volumeTargetAppKey = row.AppKey;
            _volumeTargetAppLabel = row.DisplayName;
            UpdateTopMetaRow();
            ApplyLocalAppVolumeUi(row.VolumePercent, row.IsMuted);
        }

        /// <summary>Updates the volume bar + mini fill to reflect a per-app state without touching _masterPercentCache/_masterMutedCache.</summary>
        private void ApplyLocalAppVolumeUi(int percent, bool muted)
        {
            // For example, 130 is stored as 100 and −5 as 0.
            int clamped = Math.Clamp(percent, 0, 100);
            _targetVolume = clamped;
            _isMuted = muted;

            // While muted, the percent text reads "0" even though the stored level is kept.
            VolumePercentText.Text = muted ? "0" : $"{clamped}";
            MiniPillPercentText.Text = VolumePercentText.Text;

            double ratio = muted ? 0.0 : Math.Clamp(clamped / 100.0, 0.0, 1.0);
            // The mini-pill fill spans 68 units at 100%, so 50% gives 34.
            MiniPillFill.Width = ratio * 68.0;

            UpdateSpeakerWaves(clamped, muted);
            UpdateAccentBrushes();
            // Instant mode writes the displayed volume and bar width straight away. Otherwise the
            // render loop is woken to move the bar.
            if (_settings.AnimationSpeed == HudAnimationSpeed.Instant)
            {
                _displayedVolume = muted ? 0 : clamped;
                UpdateVolumeFillWidth();
                return;
            }

            EnsureRenderLoopStarted();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            _trackSlideDir = 1;       // new track slides in from the right
            UserNextTrack?.Invoke();
        }

        private void PrevButton_Click(object sender, RoutedEventArgs e)
        {
            _trackSlideDir = -1;      // new track slides in from the left
            UserPrevTrack?.Invoke();
        }

        private void MediaSessionSwitchButton_Click(object sender, RoutedEventArgs e)
        {
            // This button always cycles sessions forward.
            _trackSlideDir = 1;
            UserCycleMediaSession?.Invoke(1);
        }

        // ---- Mic badge (top-right of media bar) --------------------------

        private void RefreshMicBadge()
        {
            // With no mic-state provider, the badge is left unchanged.
            if (RequestMicState == null) return;
            _micState = RequestMicState();
            // The badge is collapsed when no microphone is available.
            MicMuteButton.Visibility = _micState.Available
                ? Visibility.Visible
                : Visibility.Collapsed;
            ApplyMicBadgeVisuals();
            UpdateTopMetaRow();
        }

        private void ApplyMicBadgeVisuals()
        {
            // Red icon + soft red fill when muted, neutral secondary icon +
            // transparent fill when unmuted.
            MicMuteIcon.Data = _micState.IsMuted ? MicOffGeom : MicOnGeom;
            // A muted mic uses a danger colour matching the theme, and an unmuted one uses the
            // theme's secondary text colour.
            MicMuteIcon.Fill = _micState.IsMuted
                ? (_isDark ? MicMutedIconBrush : LightDangerBrush)
                : (_isDark ? DarkSecondaryText : LightSecondaryText);
            MicMuteButton.Background = _micState.IsMuted
                ? MicMutedBgBrush
                : System.Windows.Media.Brushes.Transparent;
        }

        private void MicMuteButton_Click(object sender, RoutedEventArgs e)
        {
            if (UserToggleMicMute == null) return;
            // The toggle returns the new mic state, which is applied the same way as in
            // RefreshMicBadge.
            _micState = UserToggleMicMute();
            MicMuteButton.Visibility = _micState.Available
                ? Visibility.Visible
                : Visibility.Collapsed;
            ApplyMicBadgeVisuals();
            UpdateTopMetaRow();
        }

        // ---- Card-level interactions -------------------------------------

        private void RootCard_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the right-click does not bubble further once settings are
            // requested.
            e.Handled = true;
            UserOpenSettings?.Invoke();
        }

        private void AlbumArtBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // The render loop reads this flag for the hover effect, so it is woken.
            _isHoveringAlbumArt = true;
            EnsureRenderLoopStarted();
        }

        private void AlbumArtBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            _isHoveringAlbumArt = false;
            EnsureRenderLoopStarted();
        }

        private void AlbumArtBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Trigger a quick "press pop" — the artwork dips then settles
            // back, which confirms that the click registered.
            _artScale = 0.88;
            // The starting velocity is positive, so the rebound from 0.88 begins on the first
            // frame.
            _artScaleVel = 2.6;
            EnsureRenderLoopStarted();
            UserFocusMediaApp?.Invoke();
        }

        // ---- Marquee overflow detection ----------------------------------

        private void TrackTitleClip_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resizing keeps the scroll offset so the marquee does not restart mid-scroll.
            UpdateMarqueeLayout(resetOffset: false);
        }

        /// <summary>
        /// Recomputes whether the title overflows the clip, clones the text
        /// to the duplicate text block, and toggles marquee activity.
        /// </summary>
        private void UpdateMarqueeLayout(bool resetOffset)
        {
            string fullTitle = TrackTitleText.Text ?? string.Empty;
            double clipWidth = TrackTitleClip.ActualWidth;
            // Clips of 20 units or less, or blank titles, turn the marquee off and clear the
            // duplicate, mask and offset.
            if (clipWidth <= 20 || string.IsNullOrWhiteSpace(fullTitle))
            {
                _marqueeActive = false;
                TrackTitleDupText.Visibility = Visibility.Collapsed;
                TrackTitleClip.OpacityMask = null;
                TrackTitleMarqueeX.X = 0;
                return;
            }

            // Measure natural width with an unconstrained size.
            TrackTitleText.Measure(
                new Size(double.PositiveInfinity, double.PositiveInfinity));
            double naturalWidth = TrackTitleText.DesiredSize.Width;

            // A 2-unit tolerance stops rounding from toggling the marquee. For example, a 201-unit
            // title in a 200-unit clip does not scroll.
            if (naturalWidth > clipWidth + 2)
            {
                // The separator goes before the duplicate, so the loop reads title • title.
                string separator = "   •   ";
                TrackTitleDupText.Text = separator + fullTitle;
                TrackTitleDupText.Visibility = Visibility.Visible;

                // Measure the dup copy too — the scroll span covers the
                // larger of the two widths.
                TrackTitleDupText.Measure(
                    new Size(double.PositiveInfinity, double.PositiveInfinity));
                double dupWidth = TrackTitleDupText.DesiredSize.Width;

                // For example, a natural width of 300 and a duplicate width of 340 give a span of
                // max(324, 340) = 340.
                _marqueeSpan = Math.Max(naturalWidth + 24, dupWidth);

                // Only reset offset when explicitly requested OR when the
                // marquee wasn't active before (first detection). Prevents
                // mid-scroll teleports when the title flickers overflow state.
                if (resetOffset || !_marqueeActive)
                {
                    _marqueeOffset = 0;
                    // Begin with a pause so the user can read the
                    // opening characters before scrolling starts.
                    _marqueePauseSec = 1.4;
                    TrackTitleMarqueeX.X = 0;
                }

                // After scrolling past 1 unit both edges fade. At the start only the right edge
                // fades.
                TrackTitleClip.OpacityMask = _marqueeOffset > 1.0
                    ? MarqueeFadeMask
                    : MarqueeRightFadeMask;
                _marqueeActive = true;

                // Wake the render loop so the first scroll pass starts
                // immediately.
                if (_isVisibleHud) EnsureRenderLoopStarted();
            }
            else
            {
                _marqueeActive = false;
                // Resetting the offset, together with the inactive flag, means the next overflow
                // starts from the beginning with the opening pause.
                _marqueeOffset = 0;
                TrackTitleDupText.Visibility = Visibility.Collapsed;
                TrackTitleClip.OpacityMask = null;
                TrackTitleMarqueeX.X = 0;
            }
        }

        // ---- Timeline drag -----------------------------------------------

        private void MediaDivider_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A width change rescales the track clip and the fill.
            UpdateTimelineTrackClip();
            UpdateTimelineFillAndLabels();
        }

        private void ApplyTimelineVisuals()
        {
            bool hasTimeline = _timelineDurSec > 1.0;
            // Hover progress gets a quartic ease-out. For example, h = 0.5 gives 0.9375, a
            // thickness of about 4.81, a lift of 5.625 and time-row opacity of about 0.88.
            double h = hasTimeline ? Math.Clamp(_timelineHoverProgress, 0.0, 1.0) : 0.0;
            double hEased = 1.0 - Math.Pow(1.0 - h, 4.0);

            double thick = hasTimeline ? (2.0 + 3.0 * hEased) : 1.0;
            MediaDivider.Height = thick;
            // A corner radius of half the thickness keeps rounded pill ends at every height.
            var barR = new CornerRadius(thick / 2.0);
            MediaDivider.CornerRadius = barR;
            TimelineFill.CornerRadius = barR;
            UpdateTimelineTrackClip();

            TimelineBarSlide.Y = hasTimeline ? (-6.0 * hEased) : 0.0;
            TimelineTimeRow.Opacity = hEased * hEased;
            TimelineTimeSlide.Y = 4.0 * (1.0 - hEased);
        }

        private void UpdateTimelineFillAndLabels()
        {
            // A duration of 1 s or less counts as no timeline. The caches reset to −1 so the next
            // real track redraws its labels.
            if (_timelineDurSec <= 1.0)
            {
                MediaDivider.Height = 1.0;
                TimelineFill.Width = 0;
                _lastTimelineFillW = 0;
                _lastTimelinePosInt = -1;
                _lastTimelineDurInt = -1;
                return;
            }

            double w = MediaDivider.ActualWidth;
            double ratio = Math.Clamp(_timelinePosSec / _timelineDurSec, 0.0, 1.0);
            if (w > 0)
            {
                double fillW = w * ratio;
                // The fill width is written only when it changes by at least half a unit, avoiding
                // layout work on every frame.
                if (Math.Abs(fillW - _lastTimelineFillW) >= 0.5)
                {
                    _lastTimelineFillW = fillW;
                    TimelineFill.Width = fillW;
                }
            }

            // Labels are rewritten only when the whole second changes. For example, 61.2 to 61.9
            // does nothing, while 62.0 updates.
            int curInt = (int)Math.Floor(Math.Max(0, _timelinePosSec));
            if (curInt != _lastTimelinePosInt)
            {
                _lastTimelinePosInt = curInt;
                TimelineCurrentText.Text = MediaService.FormatTrackTime(_timelinePosSec);
            }
            int durInt = (int)Math.Floor(Math.Max(0, _timelineDurSec));
            if (durInt != _lastTimelineDurInt)
            {
                _lastTimelineDurInt = durInt;
                TimelineTotalText.Text = MediaService.FormatTrackTime(_timelineDurSec);
            }

            // Revert bar to thin when not hovered (handles e.g. playback end while hovering)
            if (!_isHoveringTimeline && !_isDraggingTimeline &&
                Math.Abs(MediaDivider.Height - 2.0) > 0.05 &&
                _timelineHoverProgress <= 0.005)
            {
                // With hover progress near zero, this brings the bar back to its 2-unit resting
                // thickness.
                ApplyTimelineVisuals();
            }
        }

        private void TimelineHitArea_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover is ignored when there is no timeline, so the bar does not thicken.
            if (_timelineDurSec <= 1.0) return;
            _isHoveringTimeline = true;
            EnsureRenderLoopStarted();
        }

        private void TimelineHitArea_MouseLeave(object sender, MouseEventArgs e)
        {
            _isHoveringTimeline = false;
            // During a drag the loop is not woken here. EndTimelineDrag wakes it when the drag
            // finishes.
            if (!_isDraggingTimeline)
                EnsureRenderLoopStarted();
        }

        private void TimelineHitArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_timelineDurSec <= 1.0) return;
            _isDraggingTimeline = true;
            TimelineHitArea.CaptureMouse();
            // Pressing previews the position without seeking. The seek is sent when the drag ends.
            ApplyTimelinePoint(e.GetPosition(MediaDivider).X, false);
        }

        private void TimelineHitArea_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingTimeline) return;
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                // A missed button-up still commits the seek to the last previewed position.
                EndTimelineDrag(true);
                return;
            }

            ApplyTimelinePoint(e.GetPosition(MediaDivider).X, false);
        }

        private void TimelineHitArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDraggingTimeline)
                EndTimelineDrag(true);
        }

        private void TimelineHitArea_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Losing capture without a normal release ends the drag without seeking.
            if (_isDraggingTimeline)
                EndTimelineDrag(false);
        }

        private void ApplyTimelinePoint(double x, bool commitSeek)
        {
            // x is in MediaDivider coordinates. For example, width 300, x 75 and a 200 s track
            // give ratio 0.25, which is 50 s.
            double width = MediaDivider.ActualWidth;
            if (width <= 0 || _timelineDurSec <= 1.0) return;
            double ratio = Math.Clamp(x / width, 0.0, 1.0);
            _pendingSeekRatio = ratio;
            _timelinePosSec = ratio * _timelineDurSec;
            // The timeline anchor also moves to this position and the current time.
            _timelineAnchorPosSec = _timelinePosSec;
            _timelineAnchorUtc = DateTimeOffset.UtcNow;
            UpdateTimelineFillAndLabels();
            UpdateLiveLyricsVisual(forceCheck: true);
            if (commitSeek)
                UserSeekMedia?.Invoke(ratio);
        }

        private void EndTimelineDrag(bool commitSeek)
        {
            // The flag is cleared before releasing capture, so the LostMouseCapture this raises
            // does not end the drag a second time without a seek.
            _isDraggingTimeline = false;
            if (TimelineHitArea.IsMouseCaptured)
                TimelineHitArea.ReleaseMouseCapture();
            // A ratio of −1 marks no pending seek, so a drag that never produced a point sends
            // nothing.
            if (commitSeek && _pendingSeekRatio >= 0.0)
                UserSeekMedia?.Invoke(_pendingSeekRatio);
            _pendingSeekRatio = -1.0;
            if (!_isHovering && _isVisibleHud)
                _hideTimer.Start();
            // The loop is woken so the hover thickness can ease back after the drag.
            EnsureRenderLoopStarted();
        }

        // ─── Device picker subview switchers ──────────────────────────────
        // Two entry points flip between the Outputs list and the Apps list.
        private void DrawerTabOutputsBtn_Click(object sender, RoutedEventArgs e)
            => SwitchDrawerTab(isApps: false);
        /// <summary>
        /// Both tab buttons only choose which list the drawer shows.
        /// </summary>
        private void DrawerTabAppsBtn_Click(object sender, RoutedEventArgs e)
            => SwitchDrawerTab(isApps: true);
    }
}
