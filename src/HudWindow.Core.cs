/*
 * Turns audio state updates into HUD visuals and drives one timer-based render loop that eases the
 * volume fill, opacity, scale, slide, hover effects and feedback springs until they all settle.
 * UpdateVolume stores the new master state, sets text, icons and feedback velocities, then either
 * snaps the fill (HUD hidden or Instant speed) or starts the loop through EnsureRenderLoopStarted.
 * OnFrameRender advances every animation by a clamped time step and records whether anything is
 * still moving. When nothing is, it calls StopRenderLoop, and once the card has faded out it
 * finishes hiding through FinishHide. The timer interval follows ComputeDesiredRenderIntervalMs on
 * every frame. Mini-pill mode, status pills and foreground app volume reuse the same window by
 * switching visibility and click-through.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using FormsScreen = System.Windows.Forms.Screen;
using Brushes = System.Windows.Media.Brushes;
using ImageSource = System.Windows.Media.ImageSource;
using SystemIcons = System.Drawing.SystemIcons;
using DrawingColor = System.Drawing.Color;
using MenuControl = System.Windows.Controls.Control;

using AirFlyout.Services;
namespace AirFlyout;

public partial class HudWindow
{
        /// <summary>
        /// Applies a master volume snapshot. revealHud shows the HUD, forceShow is passed on to
        /// ShowHudAnimated, and boundaryHit lets the 0%/100% bounce fire even when the previous
        /// value was already at that boundary.
        /// </summary>
        public void UpdateVolume(AudioState state, bool revealHud = true, bool forceShow = false, bool boundaryHit = false)
        {
            // Out-of-range input is pinned, so 130 becomes 100 and -5 becomes 0.
            int targetPercent = Math.Clamp(state.Percent, 0, 100);
            // The cached master values are read before they are overwritten. When an app session
            // was the volume target, they stand in for the previous state instead of the display
            // fields.
            int previousPercent = _masterPercentCache;
            bool previousMuted = _masterMutedCache;

            _masterPercentCache = targetPercent;
            _masterMutedCache = state.IsMuted;

            // A container change resets the battery reading. Guid.Empty or a missing
            // RequestCachedBattery handler leaves the battery null.
            if (state.ContainerId != _activeDeviceContainerId)
            {
                _activeDeviceContainerId = state.ContainerId;
                _bluetoothBatteryPercent = state.ContainerId != Guid.Empty
                    ? RequestCachedBattery?.Invoke(state.ContainerId)
                    : null;
                UpdateBluetoothBatteryVisuals();
            }

            // With an app session targeted and no reveal requested, the app display stays on
            // screen. Only the device name and meta row follow the master change, while the master
            // caches above are already updated.
            bool wasAppTarget = !string.IsNullOrEmpty(_volumeTargetAppKey);
            if (wasAppTarget && !revealHud && !forceShow)
            {
                _deviceName = state.DeviceName;
                UpdateTopMetaRow();
                return;
            }

            // The master display is rewritten just below, so clearing the app target does not need
            // to restore it first.
            if (revealHud || forceShow)
                ClearAppVolumeTarget(restoreMasterDisplay: false);

            bool wasMuted = wasAppTarget ? previousMuted : _isMuted;
            double previousTarget = wasAppTarget ? previousPercent : _targetVolume;
            // Ordinal comparison, so a change in letter case alone counts as a device change.
            bool deviceChanged = !string.Equals(_deviceName, state.DeviceName, StringComparison.Ordinal);
            _targetVolume = targetPercent;
            _isMuted = state.IsMuted;
            _deviceName = state.DeviceName;

            // Muted shows "0" whatever the stored percent is. The stored percent is kept so
            // unmuting returns to it.
            VolumePercentText.Text = _isMuted ? "0" : $"{targetPercent}";
            MiniPillPercentText.Text = VolumePercentText.Text;
            // The mini-pill track is 68 px wide, so 50% gives a 34 px fill and muted gives 0.
            MiniPillFill.Width = _isMuted ? 0 : Math.Clamp(targetPercent / 100.0, 0, 1) * 68;

            int waveTier = UpdateSpeakerWaves(targetPercent, _isMuted);

            UpdateAccentBrushes();
            bool topMetaUpdated = UpdateTopMetaRow();

            // An open drawer is rebuilt for the new device. The apps list is left alone while its
            // slider is being dragged.
            if (deviceChanged && _isDeviceDrawerOpen)
            {
                _optimisticSelectedDeviceId = null;
                if (!_drawerTabIsApps)
                {
                    PopulateDeviceList();
                    RemeasureDrawerHeight();
                }
                else if (!_isDraggingAppSlider)
                {
                    PopulateAppMixerList();
                    RemeasureDrawerHeight();
                }
            }

            // ------ Seasonal/animation feedback cues ------
            if (_hasInitialVolume && _settings.AnimationSpeed != HudAnimationSpeed.Instant)
            {
                // Feedback cues are skipped on the very first update and at Instant speed. Muting
                // starts the shake at time 0. Unmuting drops the speaker to 0.88 scale with upward
                // velocity. Crossing a wave tier raises the velocity to at least 1.15 without
                // lowering a larger one.
                if (!wasMuted && _isMuted) _muteShakeTime = 0;                 // → 静音：自定义左右摇晃（≤ 300ms）
                else if (wasMuted && !_isMuted) { _speakerScale = 0.88; _speakerScaleVel = 2.6; } // 🔉 静音 → 取消：猛然弹起
                else if (_lastWaveTier >= 0 && waveTier != _lastWaveTier)
                    _speakerScaleVel = Math.Max(_speakerScaleVel, 1.15);       // 音量等级跨越：声波层级弹动

                // 边界 stretch-bounce 使用 opacity only / RenderTransform only，禁止 Layout 属性动画
                if (!_isMuted && targetPercent == 100 && (previousTarget < 100 || boundaryHit)) // 达到 100%：向右弹性拉伸+回弹 + 数字 pop + 发光
                {
                    // The origin sits on the left edge, so the stretch extends to the right. Max
                    // keeps any stronger velocity already in flight.
                    VolumeTrack.RenderTransformOrigin = new Point(0, 0.5);
                    _trackStretchVel = Math.Max(_trackStretchVel, 0.55);
                    _pctPopVel = Math.Max(_pctPopVel, 1.75);
                    _glowBoost = 0.14;
                }
                else if (!_isMuted && targetPercent == 0 && (previousTarget > 0 || boundaryHit)) // 触及 0%：向左弹性收缩
                {
                    // The origin sits on the right edge, so the squeeze pulls leftwards. Min keeps
                    // the more negative of the two velocities.
                    VolumeTrack.RenderTransformOrigin = new Point(1, 0.5);
                    _trackStretchVel = Math.Min(_trackStretchVel, -0.45);
                }
            }
            // Set after the cue block so that only updates after the first one trigger cues.
            _hasInitialVolume = true;
            // Remembered so the next update can detect a tier crossing.
            _lastWaveTier = waveTier;

            // A hidden HUD or Instant speed jumps straight to the final fill width. Otherwise the
            // render loop eases toward it.
            if (!_isVisibleHud || _settings.AnimationSpeed == HudAnimationSpeed.Instant)
            {
                _displayedVolume = _isMuted ? 0 : _targetVolume;
                UpdateVolumeFillWidth();
            }
            else
                EnsureRenderLoopStarted();

            // A changed meta row can change the card size, so layout is forced before the HUD is
            // repositioned.
            if (topMetaUpdated && _isVisibleHud)
            {
                UpdateLayout();
                PositionHud();
            }

            if (revealHud)
            {
                // During a slider drag on a visible HUD, only the hide countdown is halted so the
                // card stays put instead of replaying its show animation.
                if (_isVisibleHud && _isDraggingSlider)
                {
                    _hideTimer.Stop();
                    EnsureRenderLoopStarted();
                }
                else
                    ShowHudAnimated(forceShow);
            }
        }

        /// <summary>
        /// Shows or hides the speaker waves and returns the tier. 0% or muted gives tier 0 with the
        /// slash, 1–33 gives 1, 34–66 gives 2 and 67–100 gives 3. For example, 50 shows Wave1 and
        /// Wave2 and returns 2.
        /// </summary>
        private int UpdateSpeakerWaves(int percent, bool isMuted)
        {
            bool showMute = isMuted || percent == 0;
            MuteSlash.Visibility = showMute ? Visibility.Visible : Visibility.Collapsed;
            Wave1.Visibility = !showMute && percent > 0 ? Visibility.Visible : Visibility.Collapsed;
            Wave2.Visibility = !showMute && percent >= 34 ? Visibility.Visible : Visibility.Collapsed;
            Wave3.Visibility = !showMute && percent >= 67 ? Visibility.Visible : Visibility.Collapsed;
            if (showMute) return 0;
            return percent >= 67 ? 3 : percent >= 34 ? 2 : 1;
        }
        /// <summary>
        /// Checks in priority order: interactive motion uses the interactive interval, equalizer,
        /// season or scrolling marquee uses the ambient one, and otherwise the timeline interval is
        /// used.
        /// </summary>
        private int ComputeDesiredRenderIntervalMs()
        {
            if (HasActiveInteractiveMotion())
                return _powerBudget.InteractiveIntervalMs;
            if (ShouldAnimateEqualizer() || ShouldAnimateSeason()
                || (_isVisibleHud && _marqueeActive && _marqueeSpan > 2 && _settings.AnimationSpeed != HudAnimationSpeed.Instant))
                return _powerBudget.AmbientIntervalMs;
            return _powerBudget.TimelineIntervalMs;
        }

        /// <summary>
        /// If the loop is already running, the interval is only shortened, and only when it is more
        /// than 2 ms longer than wanted. OnFrameRender retunes it in both directions on each tick.
        /// </summary>
        private void EnsureRenderLoopStarted()
        {
            int desiredInterval = ComputeDesiredRenderIntervalMs();

            if (_isRenderingHooked)
            {
                if (_renderTimer.Interval.TotalMilliseconds > desiredInterval + 2)
                    _renderTimer.Interval = TimeSpan.FromMilliseconds(desiredInterval);
                return;
            }

            // Resetting _lastAppliedOpacity to -1 forces the first frame to write opacity.
            // Restarting the clock keeps idle time out of the first dt.
            _isRenderingHooked = true;
            _lastAppliedOpacity = -1;
            _seasonAccumDt = 0;
            _renderTimer.Interval = TimeSpan.FromMilliseconds(desiredInterval);
            _frameClock.Restart();
            _renderTimer.Start();
        }

        private void StopRenderLoop()
        {
            // Safe to call repeatedly, since an unhooked loop returns at once.
            if (!_isRenderingHooked)
                return;
            _isRenderingHooked = false;
            _renderTimer.Stop();
            _frameClock.Stop();
        }

        /// <summary>
        /// 任何正在进行的交互动效（拖动追踪、悬浮进度条变化、显隐淡入缩放滑移等）；
        /// 否则说明画面已静止。
        /// </summary>
        private bool HasActiveInteractiveMotion()
        {
            // Each threshold matches the one OnFrameRender uses to settle the same animation, so
            // this returns false exactly when those animations have stopped. Equalizer, marquee,
            // season and live timeline motion are not counted here and fall under the ambient
            // interval instead.
            if (Math.Abs((_isMuted ? 0 : _targetVolume) - _displayedVolume) >= 0.08) return true;
            double trackTarget = _isHoveringSlider ? _baseTrackHeight + 2 : _baseTrackHeight;
            if (Math.Abs(trackTarget - _currentTrackHeight) > 0.05) return true;
            if (Math.Abs(_targetOpacity - _currentOpacity) >= 0.005) return true;
            if (Math.Abs(_targetScale - _currentScale) >= 0.0008 || Math.Abs(_scaleVel) >= 0.005) return true;
            if (Math.Abs(_targetSlide - _currentSlide) >= 0.08 || Math.Abs(_slideVel) >= 0.5) return true;
            if (_trackTransProgress < 1) return true;
            if (Math.Abs((_isHoveringAlbumArt ? 1.045 : 1) - _artScale) >= 0.0008
                || Math.Abs(_artScaleVel) >= 0.005) return true;
            if (_muteShakeTime >= 0) return true;
            if (Math.Abs(1 - _speakerScale) >= 0.0008 || Math.Abs(_speakerScaleVel) >= 0.005) return true;
            if (Math.Abs(1 - _trackStretchX) >= 0.0006 || Math.Abs(_trackStretchVel) >= 0.005) return true;
            if (Math.Abs(1 - _pctPopScale) >= 0.0008 || Math.Abs(_pctPopVel) >= 0.005) return true;
            if (_glowBoost > 0.002) return true;
            if (Math.Abs(_drawerTarget - _drawerProgress) > 0.001) return true;
            double targetHover = _timelineDurSec > 1 && (_isHoveringTimeline || _isDraggingTimeline) ? 1 : 0;
            if (Math.Abs(targetHover - _timelineHoverProgress) > 0.001) return true;
            return false;
        }

        private void OnFrameRender(object? sender, EventArgs e)
        {
            // Retunes the interval when it differs by more than 1 ms, so the timer slows again
            // once interactive motion ends.
            int desiredInterval = ComputeDesiredRenderIntervalMs();
            if (Math.Abs(_renderTimer.Interval.TotalMilliseconds - desiredInterval) > 1)
                _renderTimer.Interval = TimeSpan.FromMilliseconds(desiredInterval);
            // Clamped so a stalled timer cannot jump animations. A 0.5 s gap is treated as 0.14 s.
            double dt = Math.Clamp(_frameClock.Elapsed.TotalSeconds, 0.001, 0.14);
            _frameClock.Restart();

            bool fast = _settings.AnimationSpeed == HudAnimationSpeed.Fast;
            double volumeK = fast ? 28 : 18;
            // Exponential smoothing that does not depend on frame rate. At dt = 0.016 and k = 18,
            // the factor is 1 − e^−0.288 ≈ 0.25, so a quarter of the remaining gap closes each
            // frame.
            double volumeFactor = 1 - Math.Exp(-volumeK * dt);
            bool unsettled = false;

            double volumeTarget = _isMuted ? 0 : _targetVolume;
            var diff = volumeTarget - _displayedVolume;
            // Within 0.08 of the target the value snaps and counts as settled.
            if (Math.Abs(diff) < 0.08)
                _displayedVolume = volumeTarget;
            else
            {
                _displayedVolume += diff * volumeFactor;
                unsettled = true;
            }
            // The width is only rewritten after a change of more than 0.01 percent since the last
            // render.
            if (Math.Abs(_displayedVolume - _lastRenderedVol) > 0.01)
                UpdateVolumeFillWidth();

            // ---- 轨道高度动力学 ----
            double trackTarget = _isHoveringSlider ? _baseTrackHeight + 2 : _baseTrackHeight;
            if (Math.Abs(trackTarget - _currentTrackHeight) > 0.05)
            {
                // Hovering the slider eases the track 2 px taller at rate 22. The else branch
                // snaps the last small remainder.
                _currentTrackHeight += (trackTarget - _currentTrackHeight) * (1 - Math.Exp(-22 * dt));
                ApplyTrackHeight(_currentTrackHeight);
                unsettled = true;
            }
            else if (Math.Abs(_currentTrackHeight - trackTarget) > 0.0001)
            {
                _currentTrackHeight = trackTarget;
                ApplyTrackHeight(trackTarget);
            }

            // ---- 显隐/缩放/滑移 ----
            double oDelta = _targetOpacity - _currentOpacity;
            // Opacity under 0.005 from the target snaps. Showing uses slightly faster rates than
            // hiding.
            if (Math.Abs(oDelta) < 0.005)
                _currentOpacity = _targetOpacity;
            else
            {
                double oK = _isVisibleHud ? (fast ? 26 : 17) : (fast ? 24 : 15);
                _currentOpacity += oDelta * (1 - Math.Exp(-oK * dt));
                unsettled = true;
            }
            double opacityClamped = Math.Clamp(_currentOpacity, 0, 1);
            // Opacity and hit-testing are only written after a change of more than 0.001.
            if (Math.Abs(opacityClamped - _lastAppliedOpacity) > 0.001)
            {
                _lastAppliedOpacity = opacityClamped;
                OuterGrid.Opacity = opacityClamped;
                // Mini-pill mode is never hit-testable. While fading out, the card still accepts
                // input until its opacity falls below 0.2.
                OuterGrid.IsHitTestVisible = !_isMiniPillMode && (_isVisibleHud || opacityClamped >= 0.2);
            }

            // Shared spring constants for card scale and slide. Fast mode is stiffer and more
            // damped.
            double springK = fast ? 420 : 260;
            double springDamp = fast ? 36 : 25;
            // StepSpring snaps the value when it settles and returns false. The else branch then
            // writes that snapped value once.
            if (StepSpring(ref _currentScale, ref _scaleVel, _targetScale, springK, springDamp, dt, 0.0008, 0.005))
            {
                CardScaleTransform.ScaleX = _currentScale;
                CardScaleTransform.ScaleY = _currentScale;
                unsettled = true;
            }
            else if (Math.Abs(CardScaleTransform.ScaleX - _currentScale) > 0.0001)
            {
                CardScaleTransform.ScaleX = _currentScale;
                CardScaleTransform.ScaleY = _currentScale;
            }
            if (StepSpring(ref _currentSlide, ref _slideVel, _targetSlide, springK, springDamp, dt, 0.08, 0.5))
            {
                CardSlideTransform.Y = _currentSlide;
                unsettled = true;
            }
            else if (Math.Abs(CardSlideTransform.Y - _currentSlide) > 0.01)
                CardSlideTransform.Y = _currentSlide;

            // ------ 曲目封面/文字交叉切换 ------
            // （文字以“滑移+淡入”变体增paint，刻意不做 FormattedText layout 属性插值）
            if (_trackTransProgress < 1)
            {
                // Linear progress runs over 0.22 s (0.15 s fast) with a cubic ease-out. Progress
                // 0.5 gives te = 1 − 0.5³ = 0.875.
                double transSpan = fast ? 0.15 : 0.22;
                _trackTransProgress = Math.Min(1, _trackTransProgress + dt / transSpan);
                var te = 1 - Math.Pow(1 - _trackTransProgress, 3);
                AlbumArtImage.Opacity = te;
                AlbumArtPrevImage.Opacity = 1 - te;
                TrackInfoPanel.Opacity = te;
                // The new text starts 7 px away in the _trackSlideDir direction and slides to 0 as
                // te reaches 1.
                TrackTextSlide.Y = _trackSlideDir * 7.0 * (1 - te);
                if (_trackTransProgress >= 1)
                {
                    AlbumArtPrevImage.Source = null; // 切换完成即清除缓存，避免长期占用内存
                    AlbumArtPrevImage.Opacity = 0;
                    TrackTextSlide.Y = 0;
                }
                else
                    unsettled = true;
            }

            // ------ 封面 hover 灵动放大 ------
            {
                // The hover target is 1.045 scale, sprung with k 340 and damping 28.
                double artTarget = _isHoveringAlbumArt ? 1.045 : 1.0;
                if (StepSpring(ref _artScale, ref _artScaleVel, artTarget, 340, 28, dt, 0.0008, 0.005))
                {
                    AlbumArtScale.ScaleX = _artScale; AlbumArtScale.ScaleY = _artScale; unsettled = true;
                }
                else if (Math.Abs(AlbumArtScale.ScaleX - _artScale) > 0.0001)
                { AlbumArtScale.ScaleX = _artScale; AlbumArtScale.ScaleY = _artScale; }
            }

            // ------ 静音：自定义左右抖动（0.28s · X 位移曲线）------
            if (_muteShakeTime >= 0)
            {
                // The shake is a decaying sine of 3.2 px amplitude. After 0.28 s it is reset to
                // −1, which marks it inactive, and the offset returns to 0.
                _muteShakeTime += dt;
                if (_muteShakeTime >= 0.28) { _muteShakeTime = -1; SpeakerShakeX.X = 0; }
                else
                {
                    SpeakerShakeX.X = 3.2 * Math.Exp(-14 * _muteShakeTime) * Math.Sin(38 * _muteShakeTime);
                    unsettled = true;
                }
            }
            // ------ 喇叭图标/声波：缩放回 1 + 声波层级跨越弹动 ------
            if (StepSpring(ref _speakerScale, ref _speakerScaleVel, 1.0, 420, 24, dt, 0.0008, 0.005))
            {
                // The speaker springs back toward 1 from any kick given by UpdateVolume.
                SpeakerPopScale.ScaleX = _speakerScale; SpeakerPopScale.ScaleY = _speakerScale; unsettled = true;
            }
            else if (Math.Abs(SpeakerPopScale.ScaleX - _speakerScale) > 0.0001)
            { SpeakerPopScale.ScaleX = _speakerScale; SpeakerPopScale.ScaleY = _speakerScale; }
            // ------ 边界 stretch-bounce 恢复（opacity only / RenderTransform only），极短峰值 ------
            if (StepSpring(ref _trackStretchX, ref _trackStretchVel, 1.0, 360, 26, dt, 0.0006, 0.005))
            {
                // Only the displayed scale is clamped to 0.96–1.04. The spring value itself may
                // overshoot further and still settles at 1.
                VolumeTrackScale.ScaleX = Math.Clamp(_trackStretchX, 0.96, 1.04); unsettled = true;
            }
            else if (Math.Abs(VolumeTrackScale.ScaleX - 1.0) > 0.0001)
                VolumeTrackScale.ScaleX = 1.0;
            // ------ 数字 100% 轻微弹跳（RenderTransform Scale · Spring）------
            if (StepSpring(ref _pctPopScale, ref _pctPopVel, 1.0, 380, 26, dt, 0.0008, 0.005))
            {
                // The percent text springs back to 1 after the velocity kick at 100%.
                VolumePercentScale.ScaleX = _pctPopScale; VolumePercentScale.ScaleY = _pctPopScale; unsettled = true;
            }
            else if (Math.Abs(VolumePercentScale.ScaleX - _pctPopScale) > 0.0001)
            { VolumePercentScale.ScaleX = _pctPopScale; VolumePercentScale.ScaleY = _pctPopScale; }
            // ------ 100% 边界发光脉冲衰减（paint 属性插值 Opacity）------
            if (_glowBoost > 0.002)
            {
                // The glow decays exponentially, halving in about 0.08 s (ln 2 / 8.5), on top of
                // the 0.16 base opacity. Below 0.002 it snaps to the base.
                _glowBoost *= Math.Exp(-8.5 * dt);
                AmbientGlowOverlay.Opacity = 0.16 + _glowBoost;
                unsettled = true;
            }
            else if (_glowBoost > 0)
            {
                _glowBoost = 0;
                AmbientGlowOverlay.Opacity = 0.16;
            }
            // ------ 柱状均衡器：播放时上下浮动 ------
            if (ShouldAnimateEqualizer())
            {
                // Marks the bars as playing and cancels any decay, so stopping later starts a
                // fresh decay from the current heights.
                _eqWasPlaying = true;
                _eqDecayTime = -1;
                double hGoal1, hGoal2, hGoal3;
                // Live bands are used only when the setting is on and a handler exists. Otherwise
                // the default tuple with hasBands false selects the synthetic wave.
                var live = _settings.LiveAudioSpectrum && RequestAudioSpectrum != null
                    ? RequestAudioSpectrum()
                    : (false, 0, 0, 0);
                if (live.hasBands)
                {
                    // An exponent of 0.72 lifts quiet levels, for example 0.25 becomes about 0.37.
                    // Bar heights run from 3.2 px up to about 14–14.6 px.
                    double z1 = Math.Pow(Math.Clamp(live.low, 0, 1), 0.72);
                    double z2 = Math.Pow(Math.Clamp(live.mid, 0, 1), 0.72);
                    double z3 = Math.Pow(Math.Clamp(live.high, 0, 1), 0.72);
                    hGoal1 = 3.2 + 10.8 * z1;
                    hGoal2 = 3.2 + 11.4 * z2;
                    hGoal3 = 3.2 + 10.6 * z3;
                    double alpha = 1 - Math.Exp(-26 * dt);
                    _eqH1 += (hGoal1 - _eqH1) * alpha;
                    _eqH2 += (hGoal2 - _eqH2) * alpha;
                    _eqH3 += (hGoal3 - _eqH3) * alpha;
                }
                else
                {
                    // Three sines with different rates and phases keep the bars out of step. They
                    // are smoothed more slowly (rate 14) than live bands (rate 26).
                    _eqPhase += dt * 7.5;
                    hGoal1 = 3.2 + 8.0 * (0.5 + 0.5 * Math.Sin(_eqPhase));
                    hGoal2 = 3.2 + 9.6 * (0.5 + 0.5 * Math.Sin(_eqPhase * 1.25 + 1.4));
                    hGoal3 = 3.2 + 7.6 * (0.5 + 0.5 * Math.Sin(_eqPhase * 0.9 + 2.8));
                    double alpha = 1 - Math.Exp(-14 * dt);
                    _eqH1 += (hGoal1 - _eqH1) * alpha;
                    _eqH2 += (hGoal2 - _eqH2) * alpha;
                    _eqH3 += (hGoal3 - _eqH3) * alpha;
                }
                EqBar1.Height = _eqH1; EqBar2.Height = _eqH2; EqBar3.Height = _eqH3;
                unsettled = true;
            }
            else if (_eqWasPlaying || _eqDecayTime >= 0)
            {
                // Starting heights are captured once per decay. Each bar then eases to 3 px over
                // 0.3 s, staggered by 0, 45 and 90 ms.
                if (_eqDecayTime < 0)
                {
                    _eqDecayStart1 = _eqH1;
                    _eqDecayStart2 = _eqH2;
                    _eqDecayStart3 = _eqH3;
                    _eqDecayTime = 0;
                }
                _eqWasPlaying = false;
                _eqDecayTime += dt;
                _eqH1 = CubicDecay(_eqDecayStart1, _eqDecayTime, 0.0);
                _eqH2 = CubicDecay(_eqDecayStart2, _eqDecayTime, 0.045);
                _eqH3 = CubicDecay(_eqDecayStart3, _eqDecayTime, 0.090);
                EqBar1.Height = _eqH1; EqBar2.Height = _eqH2; EqBar3.Height = _eqH3;
                // 0.39 s is the last bar's 0.09 s delay plus its 0.3 s ease, so every bar has
                // reached 3 px by then.
                if (_eqDecayTime >= 0.39)
                {
                    _eqDecayTime = -1;
                    _eqH1 = _eqH2 = _eqH3 = 3;
                    EqBar1.Height = EqBar2.Height = EqBar3.Height = 3;
                }
                else
                    unsettled = true;
            }

            // ------ 设备/应用抽屉（展开与收起共用同一进度值）------
            if (Math.Abs(_drawerTarget - _drawerProgress) > 0.001)
            {
                // Opening and closing share one linear progress value. Opening takes 0.40 s (0.24
                // s fast) and closing takes 0.30 s (0.20 s fast).
                double drawerSpanSec = _drawerTarget > _drawerProgress ? (fast ? 0.24 : 0.40) : (fast ? 0.20 : 0.30);
                double delta = dt / drawerSpanSec;
                _drawerProgress = _drawerTarget > _drawerProgress
                    ? Math.Min(1, _drawerProgress + delta)
                    : Math.Max(0, _drawerProgress - delta);
                ApplyDrawerAnimationFrame();
                if (Math.Abs(_drawerTarget - _drawerProgress) > 0.001)
                    unsettled = true;
                else if (_drawerTarget <= 0)
                {
                    // Once fully closed, the drawer is collapsed and its list children are
                    // dropped.
                    DeviceSwitcherClip.Visibility = Visibility.Collapsed;
                    DeviceSwitcherClip.OpacityMask = null;
                    DeviceListStack.Children.Clear();
                }
            }
            // ------ 进度条悬浮增高（高度十分接近时自动静止，避免每帧更新 Y 缩放）------
            double hoverTarget = _timelineDurSec > 1 && (_isHoveringTimeline || _isDraggingTimeline) ? 1 : 0;
            if (Math.Abs(hoverTarget - _timelineHoverProgress) > 0.001)
            {
                // The timeline only grows on hover for media longer than 1 s. It rises over 0.30 s
                // and falls over 0.28 s (faster in fast mode).
                double hoverSpanSec = hoverTarget > _timelineHoverProgress ? (fast ? 0.22 : 0.30) : (fast ? 0.18 : 0.28);
                double delta = dt / hoverSpanSec;
                _timelineHoverProgress = hoverTarget > _timelineHoverProgress
                    ? Math.Min(1, _timelineHoverProgress + delta)
                    : Math.Max(0, _timelineHoverProgress - delta);
                ApplyTimelineVisuals();
                if (Math.Abs(hoverTarget - _timelineHoverProgress) > 0.001) unsettled = true;
            }
            // ------ 进度/时间标签平滑走动 ------
            if (_isVisibleHud && _timelineDurSec > 1 && _latestMedia?.IsPlaying == true && !_isDraggingTimeline)
            {
                // The position advances every frame only while visible, playing, longer than 1 s
                // and not being dragged.
                _timelinePosSec = ComputeLiveTimelineSeconds();
                UpdateTimelineFillAndLabels();
                // When the lyrics visual reports a change, the seasonal clip regions are
                // refreshed.
                if (!_isMiniPillMode && UpdateLiveLyricsVisual(false))
                    UpdateSeasonalClips();
                unsettled = true;
            }
            // ------ 歌词跑马灯 ------
            if (_isVisibleHud && _marqueeActive && _marqueeSpan > 2 && _settings.AnimationSpeed != HudAnimationSpeed.Instant)
            {
                // The title scrolls at 24 px/s. Each time it passes the span it wraps by
                // subtracting it and pauses for 1.2 s, so a 120 px span takes 5 s per pass.
                if (_marqueePauseSec > 0)
                    _marqueePauseSec = Math.Max(0, _marqueePauseSec - dt);
                else
                {
                    _marqueeOffset += dt * 24.0;
                    if (_marqueeOffset >= _marqueeSpan)
                    {
                        _marqueeOffset -= _marqueeSpan;
                        _marqueePauseSec = 1.2;
                    }
                    TrackTitleMarqueeX.X = -_marqueeOffset;
                    // The mask fades both edges once the text has moved more than 1 px, and only
                    // the right edge before that.
                    TrackTitleClip.OpacityMask = _marqueeOffset > 1 ? MarqueeFadeMask : MarqueeRightFadeMask;
                }
                unsettled = true;
            }

            // ------ Seasonal easter egg particles ------
            if (ShouldAnimateSeason())
            {
                // Time accumulates until SeasonStepSec has passed, then the overlay steps once
                // with the whole accumulated time.
                _seasonAccumDt += dt;
                if (_seasonAccumDt >= _powerBudget.SeasonStepSec)
                {
                    SeasonalOverlay.StepAndRender(_seasonAccumDt);
                    _seasonAccumDt = 0;
                }
                unsettled = true;
            }

            // Nothing moved this frame, so the timer stops. A HUD that is hidden and faded to 0.01
            // or below also completes its hide.
            if (!unsettled)
            {
                StopRenderLoop();
                if (!_isVisibleHud && _currentOpacity <= 0.01)
                    FinishHide();
            }

            // Example: start 12, elapsed 0.195 s, delay 0.045 s gives progress 0.5 and eased
            // 0.875, so the result is 12 + (3 − 12) × 0.875 = 4.125.
            static double CubicDecay(double start, double elapsed, double delay)
            {
                double progress = Math.Clamp((elapsed - delay) / 0.3, 0, 1);
                double eased = 1 - Math.Pow(1 - progress, 3);
                return start + (3 - start) * eased;
            }
        }

        /// <summary>
        /// Semi-implicit Euler: velocity updates first and position uses the new velocity. Unmuting
        /// from 0.88 with velocity 2.6, k 420, damping 24 and dt 0.016 gives acceleration −12,
        /// velocity 2.408 and value ≈ 0.9185. Returns true while still moving.
        /// </summary>
        private static bool StepSpring(
            ref double value, ref double velocity, double target,
            double k, double damp, double dt, double epsVal, double epsVel)
        {
            if (Math.Abs(target - value) < epsVal && Math.Abs(velocity) < epsVel)
            {
                value = target;
                velocity = 0;
                return false;
            }
            double acceleration = (target - value) * k - velocity * damp;
            velocity += acceleration * dt;
            value += velocity * dt;
            return true;
        }

        /// <summary>
        /// Clears every hover, drag and drawer state, stops the drawer and outside-click timers,
        /// restores the master display and resets transforms, then hides the window.
        /// </summary>
        private void FinishHide()
        {
            _isHovering = false;
            _isHoveringSlider = false;
            _isDraggingSlider = false;
            _isDraggingAppSlider = false;
            _isHoveringTimeline = false;
            _isDraggingTimeline = false;
            _isHoveringAlbumArt = false;
            _isHoveringDrawer = false;
            _drawerCloseArmed = false;
            _drawerDeviceOrderSnapshot = null;
            _optimisticSelectedDeviceId = null;
            _drawerAutoCloseTimer.Stop();
            _outsideClickTimer.Stop();
            _pendingBindAppVolumeOnNextMedia = false;
            ClearAppVolumeTarget(restoreMasterDisplay: true);
            _artScale = 1.0;
            _artScaleVel = 0.0;
            AlbumArtScale.ScaleX = 1.0;
            AlbumArtScale.ScaleY = 1.0;
            ResetPeekCardTransforms();
            if (Math.Abs(_currentTrackHeight - _baseTrackHeight) > 0.05) { _currentTrackHeight = _baseTrackHeight; ApplyTrackHeight(_currentTrackHeight); }
            if (_timelineHoverProgress > 0.005) { _timelineHoverProgress = 0; ApplyTimelineVisuals(); };
            if (_isDeviceDrawerOpen) SetDeviceDrawerOpen(false, reposition: false);
            SetSpectrumActive(false);
            SetMiniPillVisualMode(false, false);
            Hide();
            // Memory is trimmed at most once every 45 s (TickCount64 is in milliseconds), however
            // often the HUD hides.
            if (Environment.TickCount64 - _lastMemoryTrimTick > 45000)
            {
                _lastMemoryTrimTick = Environment.TickCount64;
                NativeMethods.TrimMemory();
            }
        }

        /// <summary>
        /// Entering mini-pill mode drops every hover state, ends slider and timeline drags, and
        /// closes the drawer. The pill is then aligned left, right or center to match the position
        /// setting.
        /// </summary>
        private void SetMiniPillVisualMode(bool miniPill, bool statusMode)
        {
            _isMiniPillMode = miniPill;
            if (miniPill)
            {
                _isHovering = false;
                _isHoveringSlider = false;
                _isHoveringTimeline = false;
                _isHoveringAlbumArt = false;
                _isHoveringDrawer = false;
                _drawerCloseArmed = false;
                _drawerDeviceOrderSnapshot = null;
                _optimisticSelectedDeviceId = null;
                _drawerAutoCloseTimer.Stop();
                _outsideClickTimer.Stop();
                if (_isDraggingSlider) EndSliderDrag();
                if (_isDraggingTimeline) EndTimelineDrag(false);
                _isDraggingAppSlider = false;
                if (_isDeviceDrawerOpen) SetDeviceDrawerOpen(false, reposition: false);
                MiniPillHost.HorizontalAlignment = _settings.Position switch
                {
                    HudPositionMode.BottomLeft or HudPositionMode.TopLeft => HorizontalAlignment.Left,
                    HudPositionMode.BottomRight or HudPositionMode.TopRight => HorizontalAlignment.Right,
                    _ => HorizontalAlignment.Center
                };
            }
            // Card and shadow are swapped for the pill. Hit-testing is off in pill mode.
            RootCard.Visibility = miniPill ? Visibility.Collapsed : Visibility.Visible;
            ShadowBackdrop.Visibility = miniPill ? Visibility.Collapsed : Visibility.Visible;
            MiniPillHost.Visibility = miniPill ? Visibility.Visible : Visibility.Collapsed;
            OuterGrid.IsHitTestVisible = !miniPill;
            if (miniPill)
            {
                MiniPillVolumeContent.Visibility = statusMode ? Visibility.Collapsed : Visibility.Visible;
                MiniPillStatusContent.Visibility = statusMode ? Visibility.Visible : Visibility.Collapsed;
            }

            // Click-through is applied to the native window only once a handle exists. Before that
            // the call is skipped.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
                NativeMethods.SetClickThrough(hwnd, miniPill);
        }
        public void ShowStatusPill(string label, string stateText, bool isActive, bool isWarning = false)
        {
            // Refresh theme first
            if (_settings.Theme == HudThemeMode.Auto)
            {
                // Auto theme is re-resolved on each status pill, and the theme is reapplied only
                // if the result differs from the current one.
                var expectedDark = SettingsService.ResolveIsDark(HudThemeMode.Auto);
                if (expectedDark != _isDark) ApplyTheme(expectedDark);
            }

            _activeScreen = ResolveTargetScreen();

            // Check fullscreen rule before showing
            var fsState = FullscreenDetector.Detect(NativeMethods.MonitorFromPoint(
                new NativeMethods.POINT { X = _activeScreen.WorkingArea.Left + _activeScreen.WorkingArea.Width / 2,
                                          Y = _activeScreen.WorkingArea.Top + _activeScreen.WorkingArea.Height / 2 }, NativeMethods.MONITOR_DEFAULTTONEAREST));
            var rule = FullscreenDetector.ResolveRule(fsState, _settings.HideInFullscreen, _settings.EnableGameMiniPill, _settings.FullscreenRules);
            // The Hide rule suppresses the pill entirely. Any other rule lets it show.
            if (rule == FullscreenAppRule.Hide) return;

            MiniPillStatusLabel.Text = label;
            MiniPillStatusState.Text = stateText;
            MiniPillStatusState.Visibility = string.IsNullOrWhiteSpace(stateText) ? Visibility.Collapsed : Visibility.Visible;
            var emerald = _isDark ? EmeraldBrush : LightEmeraldBrush;
            var warning = _isDark ? MicMutedIconBrush : LightDangerBrush;
            // Colour priority is warning first, then active, then muted, each picked for the
            // current theme.
            MiniPillStatusDot.Fill = isWarning ? warning : isActive ? emerald : _isDark ? DarkMutedText : LightMutedText;
            MiniPillStatusState.Foreground = isWarning ? warning : isActive ? emerald : _isDark ? DarkSecondaryText : LightSecondaryText;
            SetMiniPillVisualMode(true, true);
            SetSpectrumActive(false);
            _hideTimer.Stop();
            // Status pills use a fixed 1.25 s hide interval instead of the normal one.
            _hideTimer.Interval = TimeSpan.FromSeconds(1.25);
            RevealInternal(wasForced: true, isMini: true);
        }

        public void ShowForegroundAppVolume(AppAudioSessionInfo info)
        {
            // Setting the app key makes later UpdateVolume calls without a reveal keep this app's
            // volume on screen.
            _volumeTargetAppKey = info.AppKey;
            _volumeTargetAppLabel = info.DisplayName;
            UpdateTopMetaRow();
            ApplyLocalAppVolumeUi(info.VolumePercent, info.IsMuted);
            ShowHudAnimated(false);
        }

        internal void TestEnableMiniPillMode(
            bool miniPill,
            bool statusMode = false,
            string? label = null,
            string? state = null,
            bool active = true)
        {
            // Null label or state leaves the current text. The dot uses the dark-theme brushes
            // whatever the active theme is.
            if (label != null) MiniPillStatusLabel.Text = label;
            if (state != null) MiniPillStatusState.Text = state;
            MiniPillStatusDot.Fill = active ? EmeraldBrush : DarkMutedText;
            SetMiniPillVisualMode(miniPill, statusMode);
        }
        private void UpdateVolumeFillWidth()
        {
            // When the track has no measured width yet, _lastRenderedVol stays unchanged, so the
            // next frame retries. At width 200 and volume 37.5 the fill is 75 px.
            double width = VolumeTrack.ActualWidth;
            if (width > 0)
            {
                _lastRenderedVol = _displayedVolume;
                VolumeFill.Width = Math.Clamp(_displayedVolume / 100.0, 0, 1) * width;
            }
            // The mini-pill fill is always updated, using its fixed 68 px track.
            MiniPillFill.Width = Math.Clamp(_displayedVolume / 100.0, 0, 1) * 68;
        }
}
