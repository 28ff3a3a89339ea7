/*
 * Drives the media part of the HUD window. ApplyMediaSnapshot takes one snapshot and shows or
 * hides the media section. It builds a track key from title and artist and uses it to reset lyric
 * state on a track change. It then sets up either the animated swap or the final visuals, and
 * updates the timeline anchor, artwork, brand badge, session deck, shuffle and repeat controls and
 * the lyric line. The lyric renderer caches the last drawn line and word index in fields that
 * ApplyMediaSnapshot also clears, so it rebuilds runs only when something changed.
 * RefreshPowerProfile resolves a frame budget that gates seasonal animation, the live spectrum and
 * the render timer interval. The bool-returning updaters report whether their row's visibility
 * changed.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AirFlyout.Services;

namespace AirFlyout;

public partial class HudWindow
{
    /// <summary>
    /// Returns true only when LyricsRow ends with a different Visibility than it had on entry;
    /// forceCheck rebuilds the runs even when the cached text and word index still match.
    /// </summary>
    private bool UpdateLiveLyricsVisual(bool forceCheck = false)
    {
        var prevVis = LyricsRow.Visibility;

        // Lyrics are hidden when the setting is off, no lines exist, the track has no usable
        // duration (1 second or less), or the loaded lyrics were keyed to a different title+artist
        // key than the last applied track.
        if (!_settings.ShowLiveLyrics || _activeLyrics == null || _activeLyrics.Lines.Count == 0
            || _timelineDurSec <= 1.0
            || !string.Equals(_lyricsTrackId, _lastTrackId, StringComparison.Ordinal))
        {
            LyricsRow.Visibility = Visibility.Collapsed;
            _lastRenderedLyric = string.Empty;
            // -2 differs from the placeholder's -1 and from any real word index, so the next
            // visible render always rebuilds.
            _lastRenderedLyricWordIdx = -2;
            LyricsLineText.Inlines.Clear();
            return prevVis != LyricsRow.Visibility;
        }

        // The lead offset is passed through to the lyric lookup; a null result is drawn as the dot
        // placeholder below.
        var activeState = _activeLyrics.GetActiveWordState(_timelinePosSec, LyricsVisualLeadSec);
        LyricsRow.Visibility = Visibility.Visible;

        if (activeState == null)
        {
            // The placeholder text is cached together with index -1, so repeated calls with no
            // active line leave the existing run alone.
            if (forceCheck || _lastRenderedLyric != "• • •" || _lastRenderedLyricWordIdx != -1)
            {
                _lastRenderedLyric = "• • •";
                _lastRenderedLyricWordIdx = -1;
                LyricsLineText.Inlines.Clear();
                LyricsLineText.Inlines.Add(new Run("• • •")
                {
                    Foreground = _isDark ? DarkLyricFutureBrush : LightLyricFutureBrush,
                    FontSize = 11.2
                });
            }
            // Visibility may still have changed here, because the row was set Visible just above.
            return prevVis != LyricsRow.Visibility;
        }

        var state = activeState.Value;

        // Rebuilding on an index change means the runs are recreated each time the highlighted
        // word advances within the same line.
        if (forceCheck ||
            !string.Equals(state.LineText, _lastRenderedLyric, StringComparison.Ordinal) ||
            state.ActiveWordIndex != _lastRenderedLyricWordIdx)
        {
            _lastRenderedLyric = state.LineText;
            _lastRenderedLyricWordIdx = state.ActiveWordIndex;

            var activeBrush = ResolveActiveLyricBrush();
            var pastBrush = _isDark ? DarkLyricPastBrush : LightLyricPastBrush;
            var futureBrush = _isDark ? DarkLyricFutureBrush : LightLyricFutureBrush;

            LyricsLineText.Inlines.Clear();

            // Example with words a, b, c and active index 1: a is past, the space before b is past
            // (1 <= 1), b is active at 13pt ExtraBold, the space before c is future, and c is
            // future.
            for (int i = 0; i < state.Words.Count; i++)
            {
                if (i > 0)
                {
                    LyricsLineText.Inlines.Add(new Run(" ")
                    {
                        FontSize = 11.4,
                        Foreground = i <= state.ActiveWordIndex ? pastBrush : futureBrush
                    });
                }

                bool isActive = (i == state.ActiveWordIndex);
                bool isPast = (i < state.ActiveWordIndex);

                LyricsLineText.Inlines.Add(new Run(state.Words[i])
                {
                    FontSize = isActive ? 13.0 : 11.4,
                    FontWeight = isActive ? FontWeights.ExtraBold : FontWeights.SemiBold,
                    Foreground = isActive ? activeBrush : (isPast ? pastBrush : futureBrush)
                });
            }
        }

        return prevVis != LyricsRow.Visibility;
    }

    /// <summary>
    /// Light theme uses the accent brush, or DeepInkBrush in Pure mode; dark Pure uses white; dark
    /// with an accent lightens the accent colour below.
    /// </summary>
    private SolidColorBrush ResolveActiveLyricBrush()
    {
        if (!_isDark)
        {
            return _settings.Accent != HudAccentMode.Pure ? _cachedAccentBrush : DeepInkBrush;
        }

        if (_settings.Accent == HudAccentMode.Pure)
        {
            return PureWhiteBrush;
        }

        // Each channel becomes c*0.42+147.9 and is truncated by the byte cast, so the output stays
        // within 147..255; for example accent (0,120,255) gives (147,198,255).
        var a = _cachedAccentBrush.Color;
        return Freeze(new SolidColorBrush(Color.FromRgb(
            (byte)Math.Clamp((a.R * 0.42 + 147.9), 0, 255),
            (byte)Math.Clamp((a.G * 0.42 + 147.9), 0, 255),
            (byte)Math.Clamp((a.B * 0.42 + 147.9), 0, 255))));
    }

    /// <summary>
    /// Edge-triggered: SpectrumActiveChanged fires only when the requested state differs from the
    /// last one sent.
    /// </summary>
    private void SetSpectrumActive(bool active)
    {
        if (_spectrumActiveSent == active)
            return;

        _spectrumActiveSent = active;
        SpectrumActiveChanged?.Invoke(active);
    }

    private void SyncSpectrumActivation()
    {
        // The spectrum runs only outside mini-pill mode, when the power budget and the setting
        // allow it, and when the equalizer itself would animate.
        var want = !_isMiniPillMode
                   && _powerBudget.AllowLiveSpectrum
                   && _settings.LiveAudioSpectrum
                   && ShouldAnimateEqualizer();
        SetSpectrumActive(want);
    }

    /// <summary>
    /// A supplied snapshot replaces the system query; the budget is resolved first because every
    /// following step reads _powerBudget.
    /// </summary>
    public void RefreshPowerProfile(PowerSnapshot? powerOverride = null)
    {
        var ps = powerOverride ?? PowerProfileService.QuerySystemPower();
        _powerBudget = PowerProfileService.ResolveProfile(_settings.PerformanceMode, ps);
        SeasonalOverlay.SetPowerDensity(_powerBudget.ParticleDensityMultiplier);
        // When seasonal animation is disallowed but a season is active, a static frame is rendered
        // so the overlay stays visible without animating.
        if (!_powerBudget.AnimateSeason && SeasonalOverlay.ActiveSeason != HudSeasonalMode.Off)
            SeasonalOverlay.RenderStaticFrame();
        SyncSpectrumActivation();

        // The timer interval is recomputed only while rendering is hooked.
        if (_isRenderingHooked)
            _renderTimer.Interval = TimeSpan.FromMilliseconds(ComputeDesiredRenderIntervalMs());
    }

    internal FrameBudgetProfile CurrentPowerBudget => _powerBudget;
    /// <summary>
    /// Returns true when MediaSection visibility changed; animateTrackSwap permits the card swap
    /// animation, which still runs only for a genuinely new track.
    /// </summary>
    private bool ApplyMediaSnapshot(MediaSnapshot snapshot, bool animateTrackSwap)
    {
        var prevMediaVis = MediaSection.Visibility;
        // With no session, all track and lyric state is cleared, including _lastTrackId, so the
        // first track of a later session is not treated as a track change.
        if (!_settings.ShowMediaControls || snapshot == null || !snapshot.HasSession)
        {
            MediaSection.Visibility = Visibility.Collapsed;
            AlbumBackdropClip.Visibility = Visibility.Collapsed;
            AlbumBackdropImage.Source = null;
            _lastTrackId = string.Empty;
            _activeLyrics = null;
            _lyricsTrackId = string.Empty;
            _lastRenderedLyric = string.Empty;
            LyricsRow.Visibility = Visibility.Collapsed;
            if (_pendingBindAppVolumeOnNextMedia)
                _pendingBindAppVolumeOnNextMedia = false;
            ClearAppVolumeTarget(restoreMasterDisplay: true);
            return prevMediaVis != MediaSection.Visibility;
        }

        MediaSection.Visibility = Visibility.Visible;
        // The localized fallback also feeds the track key, so untitled tracks with the same artist
        // share one key.
        var safeTitle = string.IsNullOrWhiteSpace(snapshot.Title)
            ? LocalizationService.T(_settings.Language, "HudMediaFallback")
            : snapshot.Title;
        var safeArtist = snapshot.Artist;

        // Track-id yalnız başlık + sanatçıdan türetilir.
        string trackId = safeTitle + '\0' + safeArtist;

        // isNewTrack stays false on the first snapshot after a clear, so that track gets neither
        // the swap animation nor a forced lyric rebuild.
        bool isNewTrack = !string.IsNullOrEmpty(_lastTrackId) && !string.Equals(_lastTrackId, trackId, StringComparison.Ordinal);
        if (isNewTrack)
        {
            // Yeni parça geldiği an eski parçanın lirik haritasını ve basılı UI'ı anında temizle.
            _activeLyrics = null;
            _lyricsTrackId = string.Empty;
            _lastRenderedLyric = string.Empty;
            LyricsRow.Visibility = Visibility.Collapsed;
        }
        _lastTrackId = trackId;

        // Deck animasyonu → gerçek etkileşimlerde
        if (animateTrackSwap && isNewTrack && _settings.AnimationSpeed != HudAnimationSpeed.Instant)
        {
            // Eski kapak üstte kalır; yeni kapak görünmez başlar.
            AlbumArtPrevImage.Source = AlbumArtImage.Source;
            // With no previous artwork, the outgoing layer is made fully transparent instead of
            // showing an empty image.
            AlbumArtPrevImage.Opacity = AlbumArtPrevImage.Source != null ? 1.0 : 0.0;
            AlbumArtImage.Opacity = 0.0;

            TrackInfoPanel.Opacity = 0;
            // The text starts 7 units away in the direction held by _trackSlideDir.
            TrackTextSlide.Y = _trackSlideDir * 7.0;

            // Scale-in: yeni kapak küçük başlar.
            _artScale = 0.93;
            _artScaleVel = 0;
            // Parça geçişi ilerlemesi baştan başlar.
            _trackTransProgress = 0.0;

            // The render loop is started only after all the starting values above have been set.
            EnsureRenderLoopStarted();
        }
        else
        {
            // Ani geçiş — görselleri son durumlarına al
            AlbumArtPrevImage.Source = null;
            // The instant path also resets values a previous swap may have left mid-transition.
            AlbumArtPrevImage.Opacity = 0;
            AlbumArtImage.Opacity = 1;
            TrackInfoPanel.Opacity = 1;
            TrackTextSlide.Y = 0;
            _artScale = 1.0;
            _artScaleVel = 0;
            _trackTransProgress = 1.0;
        }

        TrackTitleText.Text = safeTitle;
        TrackArtistText.Text = safeArtist;
        // Parça sanatçısı boşsa ikincil satırı gizle; ana başlık tek satırda kalır.
        TrackArtistText.Visibility = string.IsNullOrWhiteSpace(safeArtist)
            ? Visibility.Collapsed
            : Visibility.Visible;
        PlayPauseIcon.Data = snapshot.IsPlaying ? PauseGeometry : PlayGeometry;

        // Timeline
        _timelineDurSec = snapshot.DurationSeconds;
        // The anchor is refreshed only for real durations and only while the user is not dragging;
        // during a drag neither branch runs, so the dragged position is kept.
        if (_timelineDurSec > 1.0 && !_isDraggingTimeline)
        {
            // Example: a reported position of 250 with a 240 duration clamps to 240.
            _timelineAnchorPosSec = Math.Clamp(snapshot.PositionSeconds, 0.0, _timelineDurSec);
            // Timestamps from year 2000 or earlier are treated as unset and replaced with the
            // current time.
            _timelineAnchorUtc = snapshot.TimelineUpdatedUtc.Year > 2000
                ? snapshot.TimelineUpdatedUtc
                : DateTimeOffset.UtcNow;
            // While playing, the shown position is computed live from the anchor; when paused it
            // is the anchor itself.
            _timelinePosSec = snapshot.IsPlaying
                ? ComputeLiveTimelineSeconds()
                : _timelineAnchorPosSec;
            TimelineHitArea.Cursor = System.Windows.Input.Cursors.Hand;
        }
        else if (_timelineDurSec <= 1.0)
        {
            _timelinePosSec = 0;
            _timelineAnchorPosSec = 0;
            // MinValue marks that no timeline anchor exists.
            _timelineAnchorUtc = DateTimeOffset.MinValue;
            TimelineHitArea.Cursor = System.Windows.Input.Cursors.Arrow;
            // Timeline hover state'i sıfırla; süresiz parçada hover görselleri kapalı kalır.
            if (_timelineHoverProgress > 0.0)
            {
                _timelineHoverProgress = 0.0;
                ApplyTimelineVisuals();
            }
        }
        UpdateTimelineFillAndLabels();

        // The marquee is told about track changes so it can reset its layout for the new text.
        UpdateMarqueeLayout(isNewTrack);

        // Thumbnail
        if (snapshot.Thumbnail != null)
        {
            AlbumArtImage.Source = snapshot.Thumbnail;
            AlbumArtImage.Visibility = Visibility.Visible;
            DefaultMusicIcon.Visibility = Visibility.Collapsed;

            // The backdrop reuses the album thumbnail only when the setting is on; otherwise its
            // source is released.
            if (_settings.ShowAlbumBackdrop)
            {
                AlbumBackdropImage.Source = snapshot.Thumbnail;
                AlbumBackdropClip.Visibility = Visibility.Visible;
            }
            else
            {
                AlbumBackdropClip.Visibility = Visibility.Collapsed;
                AlbumBackdropImage.Source = null;
            }
        }
        else
        {
            AlbumArtImage.Source = null;
            AlbumArtImage.Visibility = Visibility.Collapsed;
            DefaultMusicIcon.Visibility = Visibility.Visible;
            AlbumBackdropClip.Visibility = Visibility.Collapsed;
            AlbumBackdropImage.Source = null;
        }

        ApplyPlatformBrandBadge(snapshot.Brand);
        ApplySessionDeck(snapshot);
        UpdateShuffleRepeatVisuals();
        // On a new track the lyric state was cleared above, so this call keeps the row collapsed
        // until lyrics keyed to the new track are set.
        UpdateLiveLyricsVisual(forceCheck: isNewTrack);

        UpdateSeasonalClips();

        // Pending app-volume hedefi varsa, yeni medya kaynağının uygulamasına bağlan.
        if (_pendingBindAppVolumeOnNextMedia)
        {
            // The flag is cleared before binding, so the bind is attempted once per request.
            _pendingBindAppVolumeOnNextMedia = false;
            TryBindAppVolumeForAppId(snapshot.SourceAppId);
        }

        return prevMediaVis != MediaSection.Visibility;
    }

    /// <summary>
    /// Medya uygulaması logosu — Store sürümünde marka simgeleri yerine genel oynatıcı simgeleri kullanılır.
    /// </summary>
    private void ApplyPlatformBrandBadge(MediaSourceBrand brand)
    {
        // MediaSourceBrand.None hides the badge entirely.
        if (brand == MediaSourceBrand.None)
        {
            PlatformBrandBadge.Visibility = Visibility.Collapsed;
            return;
        }

        if (AppEnvironment.IsStoreBuild)
        {
            // Store builds map brands onto generic glyphs: video brands get the play glyph in
            // sapphire, Twitch and Kick get it in violet, and everything else gets the media
            // player glyph in emerald.
            var (geom, fill) = brand switch
            {
                MediaSourceBrand.YouTube or MediaSourceBrand.Vlc or MediaSourceBrand.Netflix =>
                    (PlayGeometry, SapphireBrush),
                MediaSourceBrand.Twitch or MediaSourceBrand.Kick =>
                    (PlayGeometry, VioletBrush),
                _ =>
                    (BrandMediaPlayerGeom, EmeraldBrush)
            };
            PlatformBrandGlyph.Data = geom;
            PlatformBrandGlyph.Fill = fill;
            PlatformBrandBadge.Visibility = Visibility.Visible;
            return;
        }

        // Brands without a case fall back to the Spotify glyph and brush; MediaPlayer is the only
        // entry that pairs a brand glyph with SapphireBrush.
        var (iconGeom, iconBrush) = brand switch
        {
            MediaSourceBrand.Spotify => (BrandSpotifyGeom, BrandSpotifyBrush),
            MediaSourceBrand.YouTubeMusic => (BrandYtMusicGeom, BrandYouTubeBrush),
            MediaSourceBrand.YouTube => (BrandYouTubeGeom, BrandYouTubeBrush),
            MediaSourceBrand.SoundCloud => (BrandSoundCloudGeom, BrandSoundCloudBrush),
            MediaSourceBrand.Vlc => (BrandVlcGeom, BrandVlcBrush),
            MediaSourceBrand.Twitch => (BrandTwitchGeom, BrandTwitchBrush),
            MediaSourceBrand.Tidal => (BrandTidalGeom, BrandTidalBrush),
            MediaSourceBrand.Deezer => (BrandDeezerGeom, BrandDeezerBrush),
            MediaSourceBrand.Netflix => (BrandNetflixGeom, BrandNetflixBrush),
            MediaSourceBrand.Kick => (BrandKickGeom, BrandKickBrush),
            MediaSourceBrand.MediaPlayer => (BrandMediaPlayerGeom, SapphireBrush),
            _ => (BrandSpotifyGeom, BrandSpotifyBrush),
        };
        PlatformBrandGlyph.Data = iconGeom;
        PlatformBrandGlyph.Fill = iconBrush;
        PlatformBrandBadge.Visibility = Visibility.Visible;
    }

    // Peek kartların dinlenme Y ofsetleri (kapak boyutuna göre hesaplanır).
    private double PeekCard1RestY => -Math.Round(_albumArtSize * 0.16);
    /// <summary>
    /// Example with a 64-unit cover: card 1 rests at -round(10.24) = -10 and card 2 at
    /// -round(17.28) = -17.
    /// </summary>
    private double PeekCard2RestY => -Math.Round(_albumArtSize * 0.27);

    /// <summary>
    /// Peek kart animasyonlarını temizleyip Y + Opacity base değerlerine döner.
    /// </summary>
    private void ResetPeekCardTransforms()
    {
        // Clearing the animations first matters because an active WPF animation would override the
        // local Y and Opacity values set afterwards.
        PeekCard1Slide.BeginAnimation(TranslateTransform.YProperty, null);
        PeekCard1.BeginAnimation(UIElement.OpacityProperty, null);
        PeekCard1Slide.Y = PeekCard1RestY;
        PeekCard1.Opacity = 0.68;

        PeekCard2Slide.BeginAnimation(TranslateTransform.YProperty, null);
        PeekCard2.BeginAnimation(UIElement.OpacityProperty, null);
        PeekCard2Slide.Y = PeekCard2RestY;
        PeekCard2.Opacity = 0.34;
    }

    /// <summary>
    /// Lays out the stacked peek cards for sessions after the active one and aligns the deck and
    /// the title panel to the arrow column height.
    /// </summary>
    private void ApplySessionDeck(MediaSnapshot snapshot)
    {
        var sessions = snapshot.Sessions;
        bool hasMultiple = sessions is { Count: > 1 };

        // Ok konteyneri opacity 0 iken de DockPanel'de yer kaplıyordu; Collapse ile düzelir.
        DeckArrowsPanel.Visibility = hasMultiple ? Visibility.Visible : Visibility.Collapsed;
        // The cover size is floored at 36; with a 64-unit cover the arrow column is round(15.36) =
        // 15, used as the top margin of the deck and the title.
        double artSize = Math.Max(36.0, _albumArtSize);
        double arrowColW = hasMultiple ? Math.Round(artSize * 0.24) : 0;
        DeckArrowsPanel.Margin = hasMultiple ? new Thickness(-2, arrowColW, 4, 0) : new Thickness(-2, 0, 4, 0);
        // Deck + title aynı offset ile hizalanır; kar başlığı yalnız tek oturumda görünür.
        bool isWinterNow = SettingsService.ResolveActiveSeason(_settings.SeasonalTheme) == HudSeasonalMode.Winter;
        // The snow cap only shows in winter with a single session, where no peek cards sit above
        // the cover.
        AlbumSnowCapImage.Visibility = (isWinterNow && !hasMultiple) ? Visibility.Visible : Visibility.Collapsed;
        AlbumDeckHost.Margin = hasMultiple ? new Thickness(0, arrowColW, 0, 0) : new Thickness(0);
        TrackInfoPanel.Margin = new Thickness(12.0, arrowColW, 6.0, 0.0);
        // Peek indexes are reset before the rebuild, so hidden cards never keep a stale session
        // index.
        _peekCard1SessionIdx = -1;
        _peekCard2SessionIdx = -1;
        ResetPeekCardTransforms();

        if (!hasMultiple || sessions == null)
        {
            PeekCard1.Visibility = Visibility.Collapsed;
            PeekCard2.Visibility = Visibility.Collapsed;
            PeekCard1Image.Source = null;
            PeekCard2Image.Source = null;
            return;
        }

        // With a 64-unit cover the peek cards are 56 and 49 wide, narrowing behind the front
        // cover.
        double w1 = Math.Round(artSize * 0.88);
        double w2 = Math.Round(artSize * 0.77);
        double artH = artSize;

        // The active index is clamped into range and peek cards show the following sessions with
        // wraparound; with three sessions and active index 2, card 1 shows session 0 and card 2
        // shows session 1.
        int activeIdx = Math.Clamp(snapshot.ActiveSessionIndex, 0, sessions.Count - 1);
        var s1 = sessions[(activeIdx + 1) % sessions.Count];
        // The session's own Index is stored, not its position in the list.
        _peekCard1SessionIdx = s1.Index;
        PeekCard1.Width = w1;
        PeekCard1.Height = artH;
        PeekCard1Image.Source = s1.Thumbnail;
        PeekCard1.ToolTip = string.IsNullOrWhiteSpace(s1.Artist) ? s1.Title : $"{s1.Title} — {s1.Artist}";
        PeekCard1.Visibility = Visibility.Visible;
        ApplyRoundedClip(PeekCard1Clip, w1, artH, 9);

        // A second peek card needs at least three sessions; with two, it would repeat the active
        // one.
        if (sessions.Count >= 3)
        {
            var s2 = sessions[(activeIdx + 2) % sessions.Count];
            _peekCard2SessionIdx = s2.Index;
            PeekCard2.Width = w2;
            PeekCard2.Height = artH;
            PeekCard2Image.Source = s2.Thumbnail;
            PeekCard2.ToolTip = string.IsNullOrWhiteSpace(s2.Artist) ? s2.Title : $"{s2.Title} — {s2.Artist}";
            PeekCard2.Visibility = Visibility.Visible;
            ApplyRoundedClip(PeekCard2Clip, w2, artH, 8);
        }
        else
        {
            PeekCard2.Visibility = Visibility.Collapsed;
            PeekCard2Image.Source = null;
        }
    }

    private static void ApplyRoundedClip(FrameworkElement target, double w, double h, double radius)
    {
        // A new frozen rounded-rectangle geometry is built per call to match the card's current
        // size.
        var clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, w, h), radius, radius);
        clip.Freeze();
        target.Clip = clip;
    }

    private void UpdateShuffleRepeatVisuals()
    {
        // Reads _latestMedia rather than taking the snapshot as a parameter.
        var m = _latestMedia;
        // Compact modda shuffle/repeat kontrolleri gizli.
        bool isCompact = _settings.Scale == HudScaleMode.Compact;
        bool showShuffle = m is { HasSession: true, CanShuffle: true } && !isCompact;
        bool showRepeat = m is { HasSession: true, CanRepeat: true } && !isCompact;
        ShuffleButton.Visibility = showShuffle ? Visibility.Visible : Visibility.Collapsed;
        RepeatButton.Visibility = showRepeat ? Visibility.Visible : Visibility.Collapsed;

        // In Pure (mono white) the controls still get colour: Spotify sessions use the Spotify brush,
        // others sapphire.
        var controlAccent = _settings.Accent == HudAccentMode.Pure
            ? (m?.Brand == MediaSourceBrand.Spotify ? BrandSpotifyBrush : SapphireBrush)
            : _cachedAccentBrush;
        var controlOff = _isDark ? DarkSecondaryText : LightSecondaryText;

        // Icon colours are only updated while a button is visible; hidden buttons keep their
        // previous fills.
        if (showShuffle && m != null)
        {
            ShuffleIcon.Fill = m.IsShuffleActive ? controlAccent : controlOff;
            ShuffleActiveDot.Fill = controlAccent;
            ShuffleActiveDot.Visibility = m.IsShuffleActive ? Visibility.Visible : Visibility.Collapsed;
        }

        if (showRepeat && m != null)
        {
            // Any RepeatMode above 0 counts as on; 2 selects the repeat-once glyph, and every
            // other value uses the repeat-all glyph.
            bool repeatOn = m.RepeatMode > 0;
            RepeatIcon.Data = m.RepeatMode == 2 ? RepeatOnceGeom : RepeatAllGeom;
            RepeatIcon.Fill = repeatOn ? controlAccent : controlOff;
            RepeatActiveDot.Fill = controlAccent;
            RepeatActiveDot.Visibility = repeatOn ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private bool ShouldAnimateEqualizer()
    {
        // The equalizer animates only while the HUD is visible, media controls and the equalizer
        // are enabled, and the latest media reports playing.
        if (!_isVisibleHud || !_settings.ShowMediaControls || !_settings.ShowEqualizer)
            return false;

        return _latestMedia?.IsPlaying == true;
    }

    private bool ShouldAnimateSeason()
    {
        // Season animation needs a visible HUD, a power budget that allows it, an active season
        // and a non-instant animation speed.
        return _isVisibleHud
               && _powerBudget.AnimateSeason
               && SeasonalOverlay.ActiveSeason != HudSeasonalMode.Off
               && _settings.AnimationSpeed != HudAnimationSpeed.Instant;
    }

    /// <summary>
    /// Returns true when TopMetaRow visibility changed; the app-volume chip text is refreshed on
    /// every call while a target app is set.
    /// </summary>
    private bool UpdateTopMetaRow()
    {
        var prevMetaVis = TopMetaRow.Visibility;
        var showDevice = _settings.ShowDeviceName && !string.IsNullOrWhiteSpace(_deviceName);
        var showEq = _settings.ShowMediaControls && _settings.ShowEqualizer && _latestMedia?.HasSession == true;
        var showSessionSwitch = false;
        var showAppTarget = !string.IsNullOrEmpty(_volumeTargetAppKey);

        DeviceNameText.Text = _deviceName;
        DevicePillButton.Visibility = showDevice ? Visibility.Visible : Visibility.Collapsed;
        EqualizerPanel.Visibility = showEq ? Visibility.Visible : Visibility.Collapsed;
        MediaSessionSwitchButton.Visibility = showSessionSwitch ? Visibility.Visible : Visibility.Collapsed;
        AppVolumeTargetRow.Visibility = showAppTarget ? Visibility.Visible : Visibility.Collapsed;
        if (showAppTarget)
        {
            AppVolumeChipText.Text = string.Format(
                LocalizationService.T(_settings.Language, "HudAppVolTargetFmt"),
                _volumeTargetAppLabel);
            AppVolumeReturnText.Text = LocalizationService.T(_settings.Language, "HudAppVolReturnLabel");
        }
        // The device drawer is closed when its pill is hidden, so it cannot stay open without its
        // toggle.
        if (!showDevice && _isDeviceDrawerOpen)
            SetDeviceDrawerOpen(false, reposition: false);

        // Microphone availability alone keeps the row visible; the app-volume target row does not
        // count toward it.
        bool metaVisible = showDevice || showEq || showSessionSwitch || _micState.Available;
        TopMetaRow.Visibility = metaVisible ? Visibility.Visible : Visibility.Collapsed;

        if (showEq)
        {
            // When playback stops, the bars snap straight to their 3-unit rest height if the HUD
            // is hidden or animations are instant; otherwise a decay from the current heights
            // starts.
            if (_latestMedia?.IsPlaying != true)
            {
                if (!_isVisibleHud || _settings.AnimationSpeed == HudAnimationSpeed.Instant)
                {
                    // Instant mode veya HUD gizli iken anında snap — animasyon yok.
                    _eqWasPlaying = false;
                    _eqDecayTime = -1;
                    _eqH1 = _eqH2 = _eqH3 = 3.0;
                    EqBar1.Height = 3.0;
                    EqBar2.Height = 3.0;
                    EqBar3.Height = 3.0;
                }
                else if (_eqH1 > 3.02 || _eqH2 > 3.02 || _eqH3 > 3.02)
                {
                    // Yavaşça düşür — decay timer ve _eqWasPlaying render loop içinde yönetilir.
                    if (_eqDecayTime < 0)
                    {
                        // Start heights are captured only when no decay is running (_eqDecayTime
                        // below 0), so repeated calls do not restart an ongoing decay.
                        _eqDecayStart1 = _eqH1;
                        _eqDecayStart2 = _eqH2;
                        _eqDecayStart3 = _eqH3;
                        _eqDecayTime = 0;
                    }
                    EnsureRenderLoopStarted();
                }
            }
        }

        return prevMetaVis != TopMetaRow.Visibility;
    }
}
