/*
 * Drives the HUD card's look and content from settings, screen metrics, theme, media snapshots,
 * battery level and lyrics. ApplySettings is the full refresh: it stores the settings, localizes
 * tooltips, picks the target screen and sizes the card for it, then reapplies theme, media,
 * seasonal overlay, battery, lyrics and spectrum. Several helpers read shared fields (_settings,
 * _isDark, _latestMedia, _isMuted), so _settings and _isDark must be assigned before the helpers
 * that read them run. Clip geometries are rebuilt from actual sizes on SizeChanged and are skipped
 * while width or height is still zero. UpdateMedia, UpdateBluetoothBattery and UpdateSyncedLyrics
 * are the incremental entry points between full refreshes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.Media.Control;
using AirFlyout.Services;
using MediaColor = System.Windows.Media.Color;

namespace AirFlyout;

public partial class HudWindow : Window
{
    public void ApplySettings(AppSettings settings)
    {
        // Stored first because every helper below reads _settings rather than the parameter.
        _settings = settings;
        // Hide delay is clamped to 1–5 seconds, so a stored 0 becomes 1 s and a stored 10 becomes
        // 5 s.
        _hideTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(settings.HideDelaySeconds, 1d, 5d));
        PrevButton.ToolTip = LocalizationService.T(settings.Language, "HudPrevTip");
        PlayPauseButton.ToolTip = LocalizationService.T(settings.Language, "HudPlayPauseTip");
        NextButton.ToolTip = LocalizationService.T(settings.Language, "HudNextTip");
        ShuffleButton.ToolTip = LocalizationService.T(settings.Language, "HudShuffleTip");
        RepeatButton.ToolTip = LocalizationService.T(settings.Language, "HudRepeatTip");
        DeckPrevButton.ToolTip = LocalizationService.T(settings.Language, "HudDeckPrevTip");
        DeckNextButton.ToolTip = LocalizationService.T(settings.Language, "HudDeckNextTip");
        AppVolumeChipButton.ToolTip = LocalizationService.T(settings.Language, "HudAppVolReturnTip");
        AppVolumeReturnText.Text = LocalizationService.T(settings.Language, "HudAppVolReturnLabel");
        RefreshPowerProfile();
        MuteButton.ToolTip = LocalizationService.T(settings.Language, "HudMuteTip");
        DevicePillButton.ToolTip = LocalizationService.T(settings.Language, "HudSwitchDeviceTip");
        MediaSessionSwitchButton.ToolTip = LocalizationService.T(settings.Language, "HudSwitchMediaTip");
        MicMuteButton.ToolTip = LocalizationService.T(settings.Language, "HudMicMuteTip");
        AlbumArtBorder.ToolTip = LocalizationService.T(settings.Language, "HudAlbumFocusTip");
        TimelineHitArea.ToolTip = null;
        DrawerTabOutputsBtn.Content = LocalizationService.T(settings.Language, "HudDrawerOutputs");
        DrawerTabAppsBtn.Content = LocalizationService.T(settings.Language, "HudDrawerApps");

        // The screen is resolved before metrics because DPI, window height and card size all
        // derive from it.
        _activeScreen = ResolveTargetScreen();
        ApplyResponsiveMetrics(_activeScreen);
        ApplyTheme(SettingsService.ResolveIsDark(settings.Theme));
        ApplyMediaSnapshot(_latestMedia, false);
        UpdateTopMetaRow();
        VolumePercentText.Visibility = settings.ShowVolumePercent ? Visibility.Visible : Visibility.Collapsed;
        // Hiding the percent also collapses its 40-unit column and trims the slider's right margin
        // from 10 to 2, so the track grows into the freed space.
        VolumePercentCol.Width = settings.ShowVolumePercent ? new GridLength(40) : new GridLength(0);
        SliderHitArea.Margin = settings.ShowVolumePercent ? new Thickness(10, 0, 10, 0) : new Thickness(10, 0, 2, 0);
        ConfigureSeasonalOverlay();
        SyncCardVerticalAnchor();
        UpdateBluetoothBatteryVisuals();
        UpdateLiveLyricsVisual(forceCheck: true);
        SyncSpectrumActivation();
        SyncCardVerticalAnchor();

        // UpdateLayout forces a synchronous measure and arrange pass, so the fill-width update
        // that follows reads sizes that already reflect the settings just applied.
        UpdateLayout();
        UpdateVolumeFillWidth();

        // Opacity, render loop and position only matter while the card is shown; a hidden HUD
        // picks them up on its next reveal.
        if (_isVisibleHud)
        {
            // Force snap final state since updating settings usually requires an immediate visual update
            _targetOpacity = _settings.Opacity;
            EnsureRenderLoopStarted();
            PositionHud();
        }
    }

    private void ConfigureSeasonalOverlay()
    {
        // The season comes from the seasonal-theme setting alone; the second argument is passed as
        // null.
        var season = SettingsService.ResolveActiveSeason(_settings.SeasonalTheme, null);
        SeasonalOverlay.Configure(season, _isDark, _settings.Scale);
        bool isWinter = season == HudSeasonalMode.Winter;
        // A null snapshot counts as a single session, so the snow cap can still appear before any
        // media arrives.
        bool isMultiSession = (_latestMedia?.SessionCount ?? 1) > 1;
        WinterSnowClipLayer.Visibility = isWinter ? Visibility.Visible : Visibility.Collapsed;
        // The snow cap on the album art is shown only in winter and only when there is one
        // session.
        AlbumSnowCapImage.Visibility = isWinter && !isMultiSession
            ? Visibility.Visible : Visibility.Collapsed;
        // Bottom snow height follows the scale mode: 26 for Compact, 34 for Large and 30 for any
        // other mode.
        BottomSnowImage.Height = _settings.Scale == HudScaleMode.Compact ? 26
            : _settings.Scale == HudScaleMode.Large ? 34 : 30;
        UpdateSeasonalClips();
    }

    /// <summary>
    /// 把季节雪面/封面蒙层裁进卡面圆角内。
    /// </summary>
    private void UpdateSeasonalClips()
    {
        double w = RootCardGrid.ActualWidth;
        double h = RootCardGrid.ActualHeight;
        // Same 12–28 clamp as the card's CornerRadius in ApplyResponsiveMetrics, so the clips
        // match the visible corners.
        double r = Math.Clamp(_settings.CornerRadius, 12d, 28d);
        // The overlay is updated before the size guard, so it also receives zero sizes during
        // early layout.
        SeasonalOverlay.UpdateClip(w, h, r);
        if (w <= 0 || h <= 0) return;

        // The clip radius is one less than the card radius (for example 16 becomes 15), so the
        // overlay stays just inside the border's curve.
        var clip = new RectangleGeometry(new Rect(0, 0, w, h), Math.Max(0, r - 1), Math.Max(0, r - 1));
        // Freezing lets the same geometry instance serve as the clip for both layers below.
        if (clip.CanFreeze) clip.Freeze();
        WinterSnowClipLayer.Clip = clip;
        AlbumBackdropClip.Clip = clip;

        // The backdrop image is stretched to the card's full size so that the card-sized clip
        // covers it exactly.
        AlbumBackdropImage.Width = w;
        AlbumBackdropImage.Height = h;
    }

    /// <summary>
    /// 卡面几何变化时同步裁剪。
    /// </summary>
    private void RootCardGrid_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateSeasonalClips();

    private void VolumeTrack_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateVolumeTrackClip();
        UpdateVolumeFillWidth();
    }
    
    private void AlbumArtClipHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateAlbumArtClip();
    }

    private void UpdateAlbumArtClip()
    {
        double w = AlbumArtClipHost.ActualWidth;
        double h = AlbumArtClipHost.ActualHeight;
        if (w <= 0 || h <= 0) return;
        // The album art uses a fixed 11-unit corner radius that does not follow the CornerRadius
        // setting.
        var clip = new RectangleGeometry(new Rect(0, 0, w, h), 11, 11);
        if (clip.CanFreeze) clip.Freeze();
        AlbumArtClipHost.Clip = clip;
    }

    private void UpdateVolumeTrackClip()
    {
        double w = VolumeTrack.ActualWidth;
        // Height is read rather than ActualHeight because ApplyTrackHeight sets it directly and it
        // can change during a hover before layout runs.
        double h = VolumeTrack.Height;
        if (w <= 0 || h <= 0) return;
        // Half the height gives a pill shape; a 6-unit track gets 3-unit end radii.
        double r = h / 2;
        var clip = new RectangleGeometry(new Rect(0, 0, w, h), r, r);
        if (clip.CanFreeze) clip.Freeze();
        VolumeTrack.Clip = clip;
    }

    private void UpdateTimelineTrackClip()
    {
        double w = MediaDivider.ActualWidth;
        double h = MediaDivider.Height;
        if (w <= 0 || h <= 0) return;
        double r = h / 2;
        var clip = new RectangleGeometry(new Rect(0, 0, w, h), r, r);
        if (clip.CanFreeze) clip.Freeze();
        MediaDivider.Clip = clip;
    }

    private void ApplyResponsiveMetrics(System.Windows.Forms.Screen screen)
    {
        // DPI is sampled at the centre of the working area, so a card on a mixed-DPI setup uses
        // that monitor's scale.
        double dpiScale = NativeMethods.GetDpiScaleForPoint(screen.WorkingArea.Left + (screen.WorkingArea.Width / 2), screen.WorkingArea.Top + (screen.WorkingArea.Height / 2));
        var metrics = HudLayoutCalculator.ComputeMetrics(_settings.Scale, screen.Bounds.Height, dpiScale);

        // Update window size
        this.Width = metrics.Width;

        // Converts working-area pixels to DIPs, subtracts a 24 margin and clamps to 260–456. At
        // 1.5 scale with 1040 px, 693.3 − 24 floors to 669 and clamps to 456. At 1.25 with 400 px,
        // 320 − 24 = 296 is kept. Max(1, scale) treats scales below 1 as 1.
        double maxHeightDips = Math.Clamp(Math.Floor(screen.WorkingArea.Height / Math.Max(1d, dpiScale) - 24), 260, 456);
        // Height is written only when it differs by more than half a unit, which avoids layout
        // passes from rounding noise.
        if (Math.Abs(this.Height - maxHeightDips) > 0.5)
        {
            this.Height = maxHeightDips;
        }
        // Re-anchored right after the height change, because the card's vertical placement depends
        // on the window height.
        SyncCardVerticalAnchor();

        // UI Radius
        double r = Math.Clamp(_settings.CornerRadius, 12, 28);
        // The card, shadow and glow share one radius; the glow keeps only its top corners, one
        // unit tighter.
        this.RootCard.CornerRadius = new CornerRadius(r);
        this.ShadowBackdrop.CornerRadius = new CornerRadius(r);
        this.AmbientGlowOverlay.CornerRadius = new CornerRadius(Math.Max(0, r - 1), Math.Max(0, r - 1), 0, 0);
        UpdateSeasonalClips();

        // Update Paddings
        bool winter = SettingsService.ResolveActiveSeason(_settings.SeasonalTheme, null) == HudSeasonalMode.Winter;
        // In winter the bottom padding grows by 8 so content clears the bottom snow image.
        this.CardContentStack.Margin = new Thickness(metrics.PaddingH, metrics.PaddingV, metrics.PaddingH, metrics.PaddingV + (winter ? 8 : 0));

        // Update Art size
        _albumArtSize = metrics.AlbumArtSize;
        AlbumArtBorder.Width = metrics.AlbumArtSize;
        AlbumArtBorder.Height = metrics.AlbumArtSize;
        // The session deck is rebuilt because its layout depends on the new album art size.
        if (_latestMedia is not null) ApplySessionDeck(_latestMedia);

        // Update Fonts
        TrackTitleText.FontSize = metrics.TitleFontSize;
        TrackTitleDupText.FontSize = metrics.TitleFontSize;
        // The title clip is about 1.48 line heights, rounded up: a 14-unit title gives 20.72, so
        // 21.
        TrackTitleClip.Height = Math.Ceiling(metrics.TitleFontSize * 1.48);
        TrackArtistText.FontSize = metrics.ArtistFontSize;
        DeviceNameText.FontSize = metrics.DeviceFontSize;
        VolumePercentText.FontSize = metrics.VolumeFontSize;

        // Track Height
        if (Math.Abs(_baseTrackHeight - metrics.BaseTrackHeight) > 0.01)
        {
            _baseTrackHeight = metrics.BaseTrackHeight;
            _currentTrackHeight = _isHoveringSlider ? _baseTrackHeight + 2 : _baseTrackHeight;
            ApplyTrackHeight(_currentTrackHeight);
        }
    }

    private void ApplyTrackHeight(double h)
    {
        VolumeTrack.Height = h;
        // Track and fill share half-height radii so the fill's ends match the track's rounded
        // ends.
        var cr = new CornerRadius(h / 2);
        VolumeTrack.CornerRadius = cr;
        VolumeFill.CornerRadius = cr;
        UpdateVolumeTrackClip();
    }

    private void ApplyTheme(bool isDark)
    {
        // Set before anything else because UpdateAccentBrushes, the battery visuals and the
        // seasonal overlay below read _isDark, not the parameter.
        _isDark = isDark;

        RootCard.Background = isDark ? DarkCardBg : LightCardBg;
        RootCard.BorderBrush = isDark ? DarkCardBorder : LightCardBorder;

        // Update Shared Shadow Base
        ShadowBackdrop.Background = isDark ? DarkShadowBase : LightShadowBase;
        
        // Card shadow is crisper by default
        CardShadow.Opacity = isDark ? 0.48 : 0.22;

        // Mini Pill (缩略条)
        MiniPillBorder.Background = isDark ? DarkCardBg : LightCardBg;
        MiniPillBorder.BorderBrush = isDark ? DarkCardBorder : LightCardBorder;
        MiniPillShadow.Background = isDark ? DarkShadowBase : LightShadowBase;
        MiniPillShadowEffect.Opacity = isDark ? 0.42 : 0.2;
        MiniPillTrack.Background = isDark ? DarkTrackBg : LightTrackBg;
        MiniPillPercentText.Foreground = isDark ? DarkPrimaryText : LightPrimaryText;
        MiniPillStatusLabel.Foreground = isDark ? DarkPrimaryText : LightPrimaryText;
        MiniPillStatusState.Foreground = isDark ? DarkSecondaryText : LightSecondaryText;

        // Foreground colors
        var primary = isDark ? DarkPrimaryText : LightPrimaryText;
        var secondary = isDark ? DarkSecondaryText : LightSecondaryText;

        // Device Pill
        DeviceNameText.Foreground = secondary;
        DeviceChevronIcon.Stroke = secondary;
        // The device pill is tinted only while the drawer is open; otherwise it is transparent.
        DevicePillButton.Background = _isDeviceDrawerOpen ? (isDark ? DarkPillActiveBg : LightPillActiveBg) : Brushes.Transparent;

        // Drawer
        DeviceSwitcherDrawer.Background = isDark ? DarkDrawerBg : LightDrawerBg;
        DeviceSwitcherDrawer.BorderBrush = isDark ? DarkPillBorder : LightPillBorder;
        DrawerTabStripBg.Background = isDark ? DarkTabStripBg : LightTabStripBg;
        UpdateDrawerTabVisuals();

        // Media Session Switch
        MediaSessionSwitchButton.Background = isDark ? DarkPillBg : LightPillBg;
        MediaSessionSwitchButton.BorderBrush = isDark ? DarkPillBorder : LightPillBorder;
        MediaSessionBadgeText.Foreground = secondary;

        // Media Meta & Timeline
        TrackTitleText.Foreground = primary;
        TrackTitleDupText.Foreground = primary;
        TrackArtistText.Foreground = secondary;
        LyricsLineText.Foreground = secondary;
        TimelineCurrentText.Foreground = secondary;
        TimelineTotalText.Foreground = secondary;

        // Volume
        VolumePercentText.Foreground = primary;
        ApplyMicBadgeVisuals();
        
        // Icons inside Pill
        PrevIcon.Fill = primary;
        PlayPauseIcon.Fill = primary;
        NextIcon.Fill = primary;
        DeckPrevIcon.Stroke = secondary;
        DeckNextIcon.Stroke = secondary;
        DefaultMusicIcon.Fill = secondary;

        // Art Border & Placeholder
        AlbumArtBorder.Background = isDark ? DarkArtBg : LightArtBg;
        PeekCard1.Background = isDark ? DarkArtBg : LightArtBg;
        PeekCard2.Background = isDark ? DarkArtBg : LightArtBg;
        PlatformBrandBadge.Background = isDark ? DarkBrandBadgeBg : LightBrandBadgeBg;
        PlatformBrandBadge.BorderBrush = isDark ? DarkShadowBase : LightShadowBase;

        // App Volume Chip
        AppVolumeChipButton.Background = Brushes.Transparent;
        AppVolumeChipButton.Foreground = secondary;
        AppVolumeChipText.Foreground = primary;
        AppVolumeReturnText.Foreground = secondary;
        AppVolumeChipCloseIcon.Stroke = secondary;

        AlbumBackdropImage.Opacity = isDark ? 0.44 : 0.24;
        MediaDivider.Background = isDark ? DarkDividerBrush : LightDividerBrush;

        // Volume Track
        VolumeTrack.Background = isDark ? DarkTrackBg : LightTrackBg;

        // Wave Dimmer
        Wave1.Stroke = primary;
        Wave2.Stroke = primary;
        Wave3.Stroke = secondary;

        // Accent and glow depend on _isDark, which is part of their cache key, so a theme change
        // rebuilds them here.
        UpdateAccentBrushes();
        UpdateBluetoothBatteryVisuals();
        UpdateLiveLyricsVisual(forceCheck: true);
        ConfigureSeasonalOverlay();
        
        // 抽屉打开时随主题切换重建内容，保持深浅配色一致
        if (_isDeviceDrawerOpen)
            PopulateActiveDrawerTab();
    }

    private void UpdateAccentBrushes()
    {
        // For the speaker icon, a volume of zero counts as muted; the fill below checks only
        // _isMuted.
        bool isMuted = _isMuted || _targetVolume <= 0;

        // 音量静音时喇叭图标改用当前主题 mute 色
        SpeakerBody.Fill = isMuted
            ? (_isDark ? DarkMutedText : LightMutedText)
            : (_isDark ? DarkPrimaryText : LightPrimaryText);

        // Resolve accent color.
        (bool IsDark, HudAccentMode Accent, MediaColor? AlbumAccent) cacheKey = (_isDark, _settings.Accent,
            _settings.Accent == HudAccentMode.AdaptiveAlbum ? _latestMedia?.AccentColor : null);
        if (!_cachedGlowKey.Equals(cacheKey))
        {
            _cachedGlowKey = cacheKey;

            SolidColorBrush newFill = _settings.Accent switch
            {
                HudAccentMode.Sapphire => SapphireBrush,
                HudAccentMode.Violet => VioletBrush,
                HudAccentMode.Emerald => EmeraldBrush,
                HudAccentMode.AdaptiveAlbum when cacheKey.AlbumAccent is { } c => Freeze(new SolidColorBrush(EnsureContrastForTheme(c, _isDark))),
                _ => _isDark ? DarkPureFill : LightPureFill
            };
            _cachedAccentBrush = newFill;

            // Generate monochrome glow only if pure mode
            if (_settings.Accent == HudAccentMode.Pure)
            {
                _cachedGlowBrush = _isDark ? DarkPureGlow : LightPureGlow;
            }
            else
            {
                var bc = _cachedAccentBrush.Color;
                // The glow runs from the accent colour at alpha 66 (dark) or 44 (light) to
                // transparent along a 90° gradient.
                _cachedGlowBrush = Freeze(new LinearGradientBrush(MediaColor.FromArgb(_isDark ? (byte)66 : (byte)44, bc.R, bc.G, bc.B), Colors.Transparent, 90));
            }
        }

        // Apply to dynamic elements
        VolumeFill.Background = _isMuted ? (_isDark ? DarkMutedFill : LightMutedFill) : _cachedAccentBrush;
        MiniPillFill.Background = VolumeFill.Background;
        MiniPillSpeakerIcon.Fill = SpeakerBody.Fill;
        MiniPillSpeakerIcon.Data = isMuted ? SpeakerMutedGeom : SpeakerIconGeom;

        EqBar1.Background = _cachedAccentBrush;
        EqBar2.Background = _cachedAccentBrush;
        EqBar3.Background = _cachedAccentBrush;
        TimelineFill.Background = _cachedAccentBrush;

        // In Pure mode the lyrics note and chip dot use sapphire instead of the monochrome fill,
        // so they keep a colour.
        LyricsNoteIcon.Fill = _settings.Accent == HudAccentMode.Pure ? SapphireBrush : _cachedAccentBrush;
        AppVolumeChipDot.Fill = _settings.Accent == HudAccentMode.Pure ? SapphireBrush : _cachedAccentBrush;

        AmbientGlowOverlay.Background = _cachedGlowBrush;
        UpdateShuffleRepeatVisuals();
    }

    public void UpdateMedia(MediaSnapshot? snapshot, bool revealHud = false)
    {
        _latestMedia = snapshot;
        // The second argument is the visible state, so changes are handled as animated only when
        // the card is on screen.
        bool changed = ApplyMediaSnapshot(snapshot, _isVisibleHud);
        UpdateAccentBrushes();
        bool topMetaChanged = UpdateTopMetaRow();
        // Re-layout and repositioning happen only when the content or the top row actually changed
        // and the card is visible.
        if ((changed || topMetaChanged) && _isVisibleHud)
        {
            this.UpdateLayout();
            PositionHud();
        }

        // A reveal needs the media-controls setting, a snapshot and an active session; otherwise a
        // visible HUD just keeps its loop going when something moves.
        if (revealHud && _settings.ShowMediaControls && snapshot is not null && snapshot.HasSession)
        {
            ShowHudAnimated();
        }
        else if (_isVisibleHud)
        {
            // The render loop is restarted only for motion: the equalizer, an unfinished track
            // transition, a running timeline longer than one second, or the title marquee.
            if (ShouldAnimateEqualizer() || _trackTransProgress < 1d || (_timelineDurSec > 1d && snapshot?.IsPlaying == true) || _marqueeActive)
            {
                EnsureRenderLoopStarted();
            }
        }

        // 频谱激活随播放/会话/迷你态变化（见 SyncSpectrumActivation）
        SyncSpectrumActivation();
    }

    public void UpdateBluetoothBattery(byte? percent)
    {
        _bluetoothBatteryPercent = percent;
        UpdateBluetoothBatteryVisuals();
    }

    private void UpdateBluetoothBatteryVisuals()
    {
        // The badge is hidden when the setting is off or no level is known.
        if (!_settings.ShowBluetoothBattery || _bluetoothBatteryPercent is null)
        {
            BatteryBadgePanel.Visibility = Visibility.Collapsed;
            return;
        }

        byte percent = _bluetoothBatteryPercent.Value;
        BatteryPercentText.Text = LocalizationService.FormatPercent(_settings.Language, percent);
        var dangerBrush = _isDark ? MicMutedIconBrush : LightDangerBrush;
        var warnBrush = _isDark ? BatteryWarnBrush : LightWarnBrush;
        var safeBrush = _isDark ? EmeraldBrush : LightEmeraldBrush;
        var neutralBrush = _isDark ? DarkSecondaryText : LightSecondaryText;
        // At 15% or below the danger colour is used, at 16–25% the warning colour, and above that
        // the outline stays neutral while the fill turns emerald.
        var batteryBrush = percent <= 15 ? dangerBrush : percent <= 25 ? warnBrush : neutralBrush;
        BatteryOutline.BorderBrush = batteryBrush;
        BatteryCap.Background = batteryBrush;
        BatteryFillBar.Background = percent <= 15 ? dangerBrush : percent <= 25 ? warnBrush : safeBrush;
        // The fill is a share of a 12-unit width with an 8% minimum, so 0% is empty, 5% is 0.96
        // and 50% is 6.
        BatteryFillBar.Width = percent == 0 ? 0 : Math.Clamp(percent / 100d, 0.08, 1d) * 12d;
        BatteryPercentText.Foreground = batteryBrush;
        BatteryBadgePanel.Visibility = Visibility.Visible;
    }

    private static MediaColor EnsureContrastForTheme(MediaColor c, bool isDark)
    {
        // Perceived brightness from weighted RGB (0.299/0.587/0.114), normalized to 0–1.
        double lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        if (!isDark && lum > 0.62)
        {
            // Bright colours on the light theme are scaled so brightness becomes 0.56:
            // (240,240,240) has brightness 0.94, scale 0.595, result about (142,142,142).
            double scale = 0.56 / lum;
            return MediaColor.FromRgb(
                (byte)Math.Clamp((int)(c.R * scale), 0, 255),
                (byte)Math.Clamp((int)(c.G * scale), 0, 255),
                (byte)Math.Clamp((int)(c.B * scale), 0, 255));
        }
        if (isDark && lum < 0.3)
        {
            // Dark colours on the dark theme are lifted by 70 per channel, capped at 255:
            // (20,40,60) becomes (90,110,130).
            return MediaColor.FromRgb(
                (byte)Math.Min(255, c.R + 70),
                (byte)Math.Min(255, c.G + 70),
                (byte)Math.Min(255, c.B + 70));
        }
        return c;
    }

    public void UpdateSyncedLyrics(string trackId, SyncedLyrics? lyrics)
    {
        // Lyrics that arrive for a track other than the current one are dropped; the comparison is
        // ordinal.
        if (!string.Equals(trackId, _lastTrackId, StringComparison.Ordinal))
        {
            return;
        }

        _lyricsTrackId = trackId;
        _activeLyrics = lyrics;
        // Clearing the cached line and using the word index -2 forces the next visual update to
        // redraw.
        _lastRenderedLyric = string.Empty;
        _lastRenderedLyricWordIdx = -2;
        // Clips are refreshed only when the lyrics visual changed and the full card, not the mini
        // pill, is shown.
        if (UpdateLiveLyricsVisual(forceCheck: true))
        {
            if (_isVisibleHud && !_isMiniPillMode)
                UpdateSeasonalClips();
        }
    }

    private double ComputeLiveTimelineSeconds()
    {
        // Tracks of one second or less, or with unknown duration, report position 0.
        if (_timelineDurSec <= 1d) return 0d;
        // While dragging, paused, or before an anchor is set, the stored position is used as is,
        // clamped to the duration.
        if (_isDraggingTimeline || _latestMedia?.IsPlaying != true || _timelineAnchorUtc == DateTimeOffset.MinValue)
            return Math.Clamp(_timelinePosSec, 0d, _timelineDurSec);
        double elapsed = Math.Max(0d, (DateTimeOffset.UtcNow - _timelineAnchorUtc).TotalSeconds);
        // Otherwise the position is extrapolated from the anchor: anchored at 30 s with 4.5 s
        // elapsed gives 34.5, capped at the duration.
        return Math.Clamp(_timelineAnchorPosSec + elapsed, 0d, _timelineDurSec);
    }
}
