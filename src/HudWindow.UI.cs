/*
 * Builds, once per process, the shared drawing resources for the HUD window's UI: vector path
 * geometries for playback, brand, device, microphone and star icons, plus solid and gradient
 * brushes for the dark and light palettes, accent colours and opacity masks. All of it happens in
 * the static constructor. The runtime runs that constructor a single time, before HudWindow's
 * first instance is created or any static member is read, so every window shares the same objects.
 * Each geometry goes through CreateFrozenGeometry and each brush through Freeze before it is
 * stored in its static field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Net.Http;
using System.Text.Json;
using AirFlyout.Services;
using WinRT.Interop;

namespace AirFlyout
{
    public partial class HudWindow : Window
    {
        // --- BRANDS ---
        static HudWindow() {
            // Path markup strings are handed to CreateFrozenGeometry and the results are stored
            // statically. Because this runs in the static constructor, an exception raised for any
            // of these strings surfaces as a TypeInitializationException and leaves HudWindow
            // unusable for the rest of the process, so a changed string should be checked before
            // shipping.
            PlayGeometry = CreateFrozenGeometry("M8,5.14V19.14L19,12.14L8,5.14Z");
            PauseGeometry = CreateFrozenGeometry("M6,5H10V19H6V5M14,5H18V19H14V5Z");
            RepeatAllGeom = CreateFrozenGeometry("M17,17H7V14L3,18L7,22V19H19V13H17M7,7H17V10L21,6L17,2V5H5V11H7V7Z");
            // This string is the repeat-all path with an extra leading figure, so a change to the
            // arrow figures has to be made in both strings to keep the two icons matching.
            RepeatOnceGeom = CreateFrozenGeometry("M13,15V9H12L10,10V11H11.5V15M17,17H7V14L3,18L7,22V19H19V13H17M7,7H17V10L21,6L17,2V5H5V11H7V7Z");
            BrandSpotifyGeom = CreateFrozenGeometry("M17.9,16.5C17.6,16.9 17.1,17.1 16.7,16.8C13.9,15.1 10.4,14.7 6.3,15.6C5.8,15.7 5.4,15.4 5.3,15C5.2,14.5 5.5,14.1 5.9,14C10.5,13 14.4,13.4 17.6,15.3C18,15.6 18.1,16.1 17.9,16.5M19.3,13.3C19,13.8 18.3,14 17.8,13.7C14.6,11.7 9.8,11.1 6,12.3C5.5,12.4 4.9,12.1 4.7,11.6C4.6,11.1 4.9,10.5 5.4,10.3C9.8,9 15.1,9.6 18.9,11.9C19.4,12.2 19.6,12.8 19.3,13.3M19.5,9.9C15.7,7.6 9.3,7.4 5.6,8.5C5,8.7 4.4,8.3 4.2,7.8C4,7.2 4.4,6.6 4.9,6.4C9.2,5.1 16.2,5.3 20.6,7.9C21.2,8.2 21.3,8.9 21,9.5C20.7,10 20,10.2 19.5,9.9Z");
            BrandYouTubeGeom = CreateFrozenGeometry("M21.5,7.2C21.3,6.3 20.6,5.6 19.7,5.4C18.1,5 12,5 12,5C12,5 5.9,5 4.3,5.4C3.4,5.6 2.7,6.3 2.5,7.2C2.1,8.8 2.1,12 2.1,12C2.1,12 2.1,15.2 2.5,16.8C2.7,17.7 3.4,18.4 4.3,18.6C5.9,19 12,19 12,19C12,19 18.1,19 19.7,18.6C20.6,18.4 21.3,17.7 21.5,16.8C21.9,15.2 21.9,12 21.9,12C21.9,12 21.9,8.8 21.5,7.2M10,15V9L15.2,12L10,15Z");
            BrandYtMusicGeom = CreateFrozenGeometry("M12,2A10,10 0 1,0 22,12A10,10 0 0,0 12,2M12,4A8,8 0 1,1 4,12A8,8 0 0,1 12,4M10,8.5V15.5L16,12L10,8.5Z");
            BrandSoundCloudGeom = CreateFrozenGeometry("M18.5,17H6.5A3.5,3.5 0 0,1 5.9,10.1A5.2,5.2 0 0,1 15.8,8.5A3.8,3.8 0 0,1 18.5,17Z");
            BrandVlcGeom = CreateFrozenGeometry("M12,3L17.2,17.5H19.5V20H4.5V17.5H6.8L12,3M10.1,11.5L9.1,14.5H14.9L13.9,11.5H10.1Z");
            BrandTwitchGeom = CreateFrozenGeometry("M4,2L2,6V19H7V22L10,19H14L20,13V2H4M18,12L15,15H11L8.5,17.5V15H5V4H18V12M15,7H13V11H15V7M11,7H9V11H11V7Z");
            BrandTidalGeom = CreateFrozenGeometry("M12,6L15,9L12,12L9,9L12,6M6,6L9,9L6,12L3,9L6,6M18,6L21,9L18,12L15,9L18,6M12,12L15,15L12,18L9,15L12,12Z");
            BrandDeezerGeom = CreateFrozenGeometry("M12,21.35L10.55,20.03C5.4,15.36 2,12.27 2,8.5C2,5.41 4.42,3 7.5,3C9.24,3 10.91,3.81 12,5.08C13.09,3.81 14.76,3 16.5,3C19.58,3 22,5.41 22,8.5C22,12.27 18.6,15.36 13.45,20.03L12,21.35Z");
            BrandNetflixGeom = CreateFrozenGeometry("M6,3H9.6L14.4,15.5V3H18V21H14.4L9.6,8.5V21H6V3Z");
            BrandKickGeom = CreateFrozenGeometry("M5,3H9.5V9.5L14.5,3H19.5L13.5,11.5L20,21H14.8L9.5,13.5V21H5V3Z");
            BrandMediaPlayerGeom = CreateFrozenGeometry("M12,3V13.55C11.41,13.21 10.73,13 10,13A4,4 0 0,0 6,17A4,4 0 0,0 10,21A4,4 0 0,0 14,17V7H18V3H12Z");

            // FromRgb always sets alpha to 255, so brand colours are fully opaque, and each brand
            // gets its own brush instance that can be retuned without touching the others.
            BrandSpotifyBrush    = Freeze(new SolidColorBrush(Color.FromRgb(0x1D, 0xB9, 0x54)));
            BrandYouTubeBrush    = Freeze(new SolidColorBrush(Color.FromRgb(0xFF, 0x30, 0x30)));
            BrandSoundCloudBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xFF, 0x5A, 0x1F)));
            BrandVlcBrush        = Freeze(new SolidColorBrush(Color.FromRgb(0xFF, 0x88, 0x00)));
            BrandTwitchBrush     = Freeze(new SolidColorBrush(Color.FromRgb(0xA9, 0x70, 0xFF)));
            BrandTidalBrush      = Freeze(new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8)));
            BrandDeezerBrush     = Freeze(new SolidColorBrush(Color.FromRgb(0xC0, 0x56, 0xFF)));
            BrandNetflixBrush    = Freeze(new SolidColorBrush(Color.FromRgb(0xE5, 0x09, 0x14)));
            BrandKickBrush       = Freeze(new SolidColorBrush(Color.FromRgb(0x53, 0xFC, 0x18)));
            // The badge backgrounds for the two themes are opaque like the brand colours, so a
            // brand icon drawn on them is never tinted by whatever lies behind the badge.
            DarkBrandBadgeBg     = Freeze(new SolidColorBrush(Color.FromRgb(0x18, 0x19, 0x20)));
            LightBrandBadgeBg    = Freeze(new SolidColorBrush(Color.FromRgb(0xF6, 0xF6, 0xFC)));


            // --- ICONS ---
            SpeakerIconGeom = CreateFrozenGeometry("M3,9V15H7L12,20V4L7,9H3M16.5,12C16.5,10.23 15.5,8.71 14,7.97V16.02C15.5,15.29 16.5,13.77 16.5,12Z");
            SpeakerMutedGeom = CreateFrozenGeometry("M16.5,12C16.5,10.23 15.5,8.71 14,7.97V10.18L16.45,12.63C16.5,12.43 16.5,12.21 16.5,12M19,12C19,12.94 18.8,13.82 18.46,14.64L19.97,16.15C20.62,14.91 21,13.5 21,12C21,7.72 18,4.14 14,3.23V5.29C16.89,6.15 19,8.83 19,12M4.27,3L3,4.27L7.73,9H3V15H7L12,20V13.27L16.25,17.53C15.58,18.04 14.83,18.46 14,18.7V20.77C15.38,20.45 16.63,19.82 17.68,18.96L19.73,21L21,19.73L12,10.73L4.27,3M12,4L9.91,6.09L12,8.18V4Z");
            
            HeadphonesIconGeom = CreateFrozenGeometry("M12,3A9,9 0 0,0 3,12V19A2,2 0 0,0 5,21H8V13H5V12A7,7 0 0,1 12,5A7,7 0 0,1 19,12V13H16V21H19A2,2 0 0,0 21,19V12A9,9 0 0,0 12,3Z");
            MonitorIconGeom = CreateFrozenGeometry("M21,16H3V4H21M21,2H3C1.89,2 1,2.89 1,4V16A2,2 0 0,0 3,18H10V20H8V22H16V20H14V18H21A2,2 0 0,0 23,16V4C23,2.89 22.1,2 21,2Z");
            BluetoothIconGeom = CreateFrozenGeometry("M14.88,16.29L13,18.17V14.41M13,5.83L14.88,7.71L13,9.58M17.71,7.71L12,2H11V9.58L6.41,5L5,6.41L10.59,12L5,17.58L6.41,19L11,14.41V22H12L17.71,16.29L13.41,12L17.71,7.71Z");
            MicOnGeom = CreateFrozenGeometry("M12,14A3,3 0 0,0 15,11V5A3,3 0 0,0 12,2A3,3 0 0,0 9,5V11A3,3 0 0,0 12,14M17,11A5,5 0 0,1 12,16A5,5 0 0,1 7,11H5A7,7 0 0,0 11,17.92V21H13V17.92A7,7 0 0,0 19,11H17Z");
            MicOffGeom = CreateFrozenGeometry("M19,11H17.3C17.3,11.74 17.14,12.43 16.87,13.05L18.1,14.28C18.66,13.3 19,12.19 19,11M14.98,11.17C14.98,11.11 15,11.06 15,11V5A3,3 0 0,0 12,2A3,3 0 0,0 9,5V5.18L14.98,11.17M4.27,3L3,4.27L9.01,10.28V11A3,3 0 0,0 12,14C12.22,14 12.44,13.97 12.65,13.92L14.31,15.58C13.6,15.91 12.81,16.1 12,16.1A5,5 0 0,1 7,11H5A7,7 0 0,0 11,17.92V21H13V17.92C13.91,17.79 14.77,17.47 15.54,17.02L19.73,21L21,19.73L4.27,3Z");

            // Unlike the icon brush below it, the muted background uses FromArgb with a low alpha
            // byte, so it tints rather than covers whatever is drawn beneath it.
            MicMutedBgBrush      = Freeze(new SolidColorBrush(Color.FromArgb(0x36, 0xEF, 0x44, 0x44)));
            MicMutedIconBrush    = Freeze(new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71)));
            LightDangerBrush     = Freeze(new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26)));


            // Battery warn (lavender-dusk gold tinted warn)
            BatteryWarnBrush  = Freeze(new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)));
            // The warning colour assigned just above is the same colour later given to
            // FavoriteStarBrush, but the two are separate brush objects, so retuning one leaves
            // the other unchanged.
            LightWarnBrush    = Freeze(new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09)));
            
            // Theme-agnostic stars (gold tones)
            FavoriteStarBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24))); // Radiant Amber
            LightStarBrush    = Freeze(new SolidColorBrush(Color.FromRgb(0xD9, 0x77, 0x06))); // Solid Darker Amber

            // Theme-specific dark/light colors statically cached to prevent loading freezes on theme switching
            LightEmeraldBrush    = Freeze(new SolidColorBrush(Color.FromRgb(0x05, 0x96, 0x69)));
            // Lyric colours come in past and future pairs per theme. In both palettes the past
            // brush sits closer to that theme's primary text colour than the future brush does.
            DarkLyricPastBrush   = Freeze(new SolidColorBrush(Color.FromRgb(0xBA, 0xBF, 0xCE)));
            DarkLyricFutureBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x76, 0x7C, 0x8D)));
            LightLyricPastBrush  = Freeze(new SolidColorBrush(Color.FromRgb(0x36, 0x36, 0x44)));
            LightLyricFutureBrush= Freeze(new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x98)));

            PureWhiteBrush = Freeze(new SolidColorBrush(Colors.White));
            DeepInkBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x10, 0x10, 0x18)));

            // The outline star's second figure repeats the filled star's path almost coordinate
            // for coordinate, so both icons keep the same outer shape when one replaces the other.
            StarFilledGeom  = CreateFrozenGeometry("M12,17.27L18.18,21L16.54,13.97L22,9.24L14.81,8.62L12,2L9.19,8.62L2,9.24L7.45,13.97L5.82,21L12,17.27Z");
            StarOutlineGeom = CreateFrozenGeometry("M12,15.39L8.24,17.66L9.23,13.38L5.91,10.5L10.29,10.13L12,6.09L13.71,10.13L18.09,10.5L14.77,13.38L15.76,17.66M22,9.24L14.81,8.63L12,2L9.19,8.63L2,9.24L7.45,13.97L5.82,21L12,17.27L18.18,21L16.54,13.97L22,9.24Z");

            // --- THEMES ---

            // Speakers Tabs
            DarkTabStripBg = Freeze(new SolidColorBrush(Color.FromRgb(0x1E, 0x1F, 0x28)));
            // Tab strip and active tab brushes are opaque, which the marquee masks below rely on,
            // since those masks fade the whole element including its background.
            DarkTabActiveBg = Freeze(new SolidColorBrush(Color.FromRgb(0x2C, 0x30, 0x3E)));

            LightTabStripBg = Freeze(new SolidColorBrush(Color.FromRgb(0xE4, 0xE4, 0xEE)));
            LightTabActiveBg = Freeze(new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF)));

            // Marquee fading MASK (left solid → right transparent)
            // This mask completely handles transparency, so background strips MUST be opaque
            var rightFadeStops = new GradientStopCollection();
            // An opacity mask uses only each stop's alpha, so Black means fully shown and
            // Transparent means hidden; the colour channels play no part.
            rightFadeStops.Add(new GradientStop(Colors.Black, 0.0));
            // With stops at 0.88 and 1.0, a 200 px wide marquee stays fully visible up to 176 px
            // and fades out over its last 24 px.
            rightFadeStops.Add(new GradientStop(Colors.Black, 0.88));
            rightFadeStops.Add(new GradientStop(Colors.Transparent, 1.0));
            // By default the start (0,0.5) and end (1,0.5) points are relative to the masked
            // element's bounds, so the fade is horizontal and scales with the element's width.
            MarqueeRightFadeMask = Freeze(new LinearGradientBrush(rightFadeStops, new Point(0, 0.5), new Point(1, 0.5)));

            var edgeFadeStops = new GradientStopCollection();
            // This mask fades both ends but not evenly. For a 200 px strip the text fades in over
            // the first 12 px (offset 0.06) and out over the last 20 px (from offset 0.90).
            edgeFadeStops.Add(new GradientStop(Colors.Transparent, 0.0));
            edgeFadeStops.Add(new GradientStop(Colors.Black, 0.06));
            edgeFadeStops.Add(new GradientStop(Colors.Black, 0.90));
            edgeFadeStops.Add(new GradientStop(Colors.Transparent, 1.00));
            MarqueeFadeMask = Freeze(new LinearGradientBrush(edgeFadeStops, new Point(0, 0.5), new Point(1, 0.5)));

            // Drawer Transition Mask (opaque top 72% → transparent bottom)
            var drawerGs = new GradientStopCollection();
            drawerGs.Add(new GradientStop(Colors.Black, 0.0));
            drawerGs.Add(new GradientStop(Colors.Black, 0.72));
            // This extra stop has alpha 0x66, about 40 percent, which gives the fade a knee. In a
            // 300 px tall drawer, rows stay fully opaque to 216 px, are about 40 percent visible
            // at 270 px and vanish at the bottom edge.
            drawerGs.Add(new GradientStop(Color.FromArgb(0x66, 0, 0, 0), 0.90));
            drawerGs.Add(new GradientStop(Colors.Transparent, 1.00));
            // The points run from (0.5,0) to (0.5,1), so unlike the marquee masks this gradient is
            // vertical.
            DrawerAnimFadeMask = Freeze(new LinearGradientBrush(drawerGs, new Point(0.5, 0), new Point(0.5, 1)));

            // Playback pills
            DarkPillBg = Freeze(new SolidColorBrush(Color.FromRgb(0x2A, 0x2B, 0x35)));
            // Pill, drawer and row-state brushes are opaque solids defined separately per theme,
            // so either palette can be adjusted without affecting the other.
            DarkPillActiveBg = Freeze(new SolidColorBrush(Color.FromRgb(0x32, 0x3A, 0x4E)));
            DarkPillBorder = Freeze(new SolidColorBrush(Color.FromRgb(0x3B, 0x3D, 0x4B)));

            DarkDrawerBg = Freeze(new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x1C)));
            DarkRowSelectedBg = Freeze(new SolidColorBrush(Color.FromRgb(0x2B, 0x35, 0x4B)));
            DarkRowHoverBg = Freeze(new SolidColorBrush(Color.FromRgb(0x24, 0x25, 0x30)));

            LightPillBg = Freeze(new SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xF0)));
            LightPillActiveBg = Freeze(new SolidColorBrush(Color.FromRgb(0xD8, 0xE2, 0xF6))); 
            LightPillBorder = Freeze(new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xDC)));
            LightDrawerBg = Freeze(new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF8))); 
            LightRowSelectedBg = Freeze(new SolidColorBrush(Color.FromRgb(0xDC, 0xE6, 0xFA))); 
            LightRowHoverBg = Freeze(new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xF0)));

            // Main window card
            DarkCardBg = Freeze(new LinearGradientBrush(
                Color.FromRgb(0x26, 0x26, 0x2E),
                Color.FromRgb(0x1A, 0x1A, 0x20),
                90));
            // The three-argument LinearGradientBrush constructor takes an angle in degrees, and 90
            // runs the gradient from top to bottom. The card border therefore goes from a brighter
            // white edge at the top (alpha 0x52) to a fainter one at the bottom (alpha 0x18).
            DarkCardBorder = Freeze(new LinearGradientBrush(
                Color.FromArgb(0x52, 0xFF, 0xFF, 0xFF),
                Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF),
                90));

            // The dark shadow base uses the same colour as DarkDrawerBg but is a separate brush.
            DarkShadowBase = Freeze(new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x1C)));

            // The text brushes step down from primary to secondary to muted. DarkPureFill, a few
            // lines below, uses the same colour as DarkPrimaryText.
            DarkPrimaryText  = Freeze(new SolidColorBrush(Color.FromRgb(0xF6, 0xF6, 0xFA)));
            DarkSecondaryText= Freeze(new SolidColorBrush(Color.FromRgb(0xA8, 0xA8, 0xB4)));
            DarkMutedText    = Freeze(new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x96)));
            DarkTrackBg      = Freeze(new SolidColorBrush(Color.FromRgb(0x3B, 0x3B, 0x46)));

            DarkPureFill     = Freeze(new SolidColorBrush(Color.FromRgb(0xF6, 0xF6, 0xFA)));
            DarkMutedFill    = Freeze(new SolidColorBrush(Color.FromRgb(0x6E, 0x6E, 0x7A)));
            DarkDividerBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x3B)));
            DarkArtBg        = Freeze(new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x3A)));

            // Light main window card
            LightCardBg = Freeze(new LinearGradientBrush(
                Color.FromRgb(0xFB, 0xFB, 0xFE),
                Color.FromRgb(0xEE, 0xEE, 0xF4),
                90));
            // The light border blends from mostly opaque white at the top to faint black at the
            // bottom, so it darkens toward the lower edge instead of only fading.
            LightCardBorder = Freeze(new LinearGradientBrush(
                Color.FromArgb(0xDD, 0xFF, 0xFF, 0xFF),
                Color.FromArgb(0x28, 0x00, 0x00, 0x00),
                90));

            // LightShadowBase matches the bottom colour of LightCardBg, mirroring how the dark
            // shadow base matches the dark drawer colour.
            LightShadowBase    = Freeze(new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xF4)));

            LightPrimaryText   = Freeze(new SolidColorBrush(Color.FromRgb(0x18, 0x18, 0x1E)));
            LightSecondaryText = Freeze(new SolidColorBrush(Color.FromRgb(0x56, 0x56, 0x64)));
            LightMutedText     = Freeze(new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x86)));
            LightTrackBg       = Freeze(new SolidColorBrush(Color.FromRgb(0xD4, 0xD4, 0xDD)));

            // In the light palette the pure fill is near-black, the inverse of the dark palette's
            // near-white fill, so each palette's fill contrasts with its own card background.
            LightPureFill     = Freeze(new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x24)));
            LightMutedFill    = Freeze(new SolidColorBrush(Color.FromRgb(0x98, 0x98, 0xA4)));
            LightDividerBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xE5)));
            LightArtBg        = Freeze(new SolidColorBrush(Color.FromRgb(0xE2, 0xE2, 0xEB)));
            
            // Static Accent Colors
            SapphireBrush    = Freeze(new SolidColorBrush(Color.FromRgb(0x4C, 0xA6, 0xFF)));
            // Sapphire, Violet and Emerald carry no theme prefix. LightEmeraldBrush, set earlier,
            // is the only light-theme counterpart defined for these accents here.
            VioletBrush      = Freeze(new SolidColorBrush(Color.FromRgb(0xA7, 0x7B, 0xFF)));
            EmeraldBrush     = Freeze(new SolidColorBrush(Color.FromRgb(0x34, 0xD3, 0x99)));
            // Both glows fade from translucent white at the top to fully transparent at the
            // bottom. The light-theme glow uses exactly double the alpha (0x38 against 0x1C).
            DarkPureGlow     = Freeze(new LinearGradientBrush(Color.FromArgb(0x1C, 0xFF, 0xFF, 0xFF), Colors.Transparent, 90));
            LightPureGlow    = Freeze(new LinearGradientBrush(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF), Colors.Transparent, 90));
        }
    }
}
