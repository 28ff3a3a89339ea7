/*
 * Code-behind for a WPF heads-up window driven by a host: volume, media, lyric, microphone and
 * audio-device data comes in, and user actions go back out. A large set of frozen static brushes
 * and path geometries, mostly in dark and light pairs, is shared by every instance, while
 * per-instance fields hold animation, hover, drag, drawer and timeline state. The constructor
 * builds four dispatcher timers (auto-hide, drawer auto-close, outside-click polling and per-frame
 * rendering), subscribes to display-setting changes and applies the dark theme. OnHudClosed stops
 * those timers, drops the static subscription and removes the message hook. Once the native handle
 * exists, OnSourceInitialized calls the NativeMethods helpers on it and installs WndProc, which
 * keeps mouse clicks from activating the window.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AirFlyout.Services;
using DrawingColor = System.Drawing.Color;
using DrawingSize = System.Drawing.Size;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using SystemColors = System.Windows.SystemColors;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfPoint = System.Windows.Point;
using WpfCursors = System.Windows.Input.Cursors;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace AirFlyout;

public partial class HudWindow : Window
{
    #region Cached frozen brushes
    /// <summary>
    /// Every icon is parsed once from path markup by CreateFrozenGeometry and frozen. Because the
    /// fields are static readonly, all HudWindow instances share them. A frozen Geometry cannot be
    /// modified, so code that needs a different shape must assign another geometry instead of
    /// editing one.
    /// </summary>
    private static readonly Geometry PlayGeometry = CreateFrozenGeometry("M 8,5 L 19,12 L 8,19 Z");
    private static readonly Geometry PauseGeometry = CreateFrozenGeometry("M 7,5 L 10,5 L 10,19 L 7,19 Z M 14,5 L 17,5 L 17,19 L 14,19 Z");
    private static readonly Geometry RepeatAllGeom = CreateFrozenGeometry("M 17 1 L 21 5 L 17 9 M 3 11 V 9 a 4 4 0 0 1 4 -4 h 14 M 7 23 L 3 19 L 7 15 M 21 13 v 2 a 4 4 0 0 1 -4 4 H 3");
    private static readonly Geometry RepeatOnceGeom = CreateFrozenGeometry("M 17 1 L 21 5 L 17 9 M 3 11 V 9 a 4 4 0 0 1 4 -4 h 14 M 7 23 L 3 19 L 7 15 M 21 13 v 2 a 4 4 0 0 1 -4 4 H 3 M 11 10 v 4 M 10 10 h 2");

    /// <summary>
    /// The brand glyph geometries use the same parse-and-freeze path as the playback icons. Each is
    /// a single geometry that a Path can draw with any brush, which lets the brand-colour brushes
    /// below be paired with them.
    /// </summary>
    private static readonly Geometry BrandSpotifyGeom = CreateFrozenGeometry("M12 2.011c-5.518 0-9.99 4.472-9.99 9.99 0 5.518 4.472 9.99 9.99 9.99s9.99-4.472 9.99-9.99c0-5.518-4.472-9.99-9.99-9.99zm4.295 14.385a.599.599 0 0 1-.822.199c-2.25-1.375-5.08-1.687-8.416-.926a.599.599 0 0 1-.28-1.167c3.633-.87 6.753-.51 9.285 1.038a.599.599 0 0 1 .233.856zm1.172-2.613a.749.749 0 0 1-1.024.252c-2.58-1.584-6.518-2.046-9.569-1.121a.749.749 0 0 1-.438-1.433c3.484-1.058 7.827-.54 10.789 1.282a.748.748 0 0 1 .242 1.02zm.102-2.728C14.622 8.65 9.32 8.478 6.286 9.398a.899.899 0 1 1-.52-1.723c3.474-1.05 9.33-.847 13.003 1.336a.899.899 0 1 1-.922 1.541z");
    private static readonly Geometry BrandYouTubeGeom = CreateFrozenGeometry("M21.582,7.186c-0.23-0.86-0.908-1.538-1.768-1.768C18.254,5,12,5,12,5S5.746,5,4.186,5.418 c-0.86,0.23-1.538,0.908-1.768,1.768C2,8.746,2,12,2,12s0,3.254,0.418,4.814c0.23,0.86,0.908,1.538,1.768,1.768 C5.746,19,12,19,12,19s6.254,0,7.814-0.418c0.861-0.23,1.538-0.908,1.768-1.768C22,15.254,22,12,22,12S22,8.746,21.582,7.186z M10,15V9l5.207,3L10,15z");
    private static readonly Geometry BrandYtMusicGeom = CreateFrozenGeometry("M12 2.011c-5.518 0-9.99 4.472-9.99 9.99s4.472 9.99 9.99 9.99 9.99-4.472 9.99-9.99S17.518 2.011 12 2.011zm-1 14.5v-9l6 4.5-6 4.5z");
    private static readonly Geometry BrandSoundCloudGeom = CreateFrozenGeometry("M1 13a1 1 0 101.9 0 1 1 0 00-1.9 0zm1.9-2.5a1.66 1.66 0 00-1.27.6A4.13 4.13 0 000 13a4.13 4.13 0 001.63 2.9 1.66 1.66 0 001.27.6h15.2A2.5 2.5 0 0020 14c0-1.1-.8-2-1.9-2.5A4.5 4.5 0 0013.5 7c-.12 0-.23.01-.34.02A5.5 5.5 0 002.9 9.9V11H2.8zM6 13a2 2 0 114 0 2 2 0 01-4 0zm6.5-6a4.5 4.5 0 00-4.26 3.06A4 4 0 016 11a2 2 0 110-4 2 2 0 00.19.88A6.5 6.5 0 018.5 7h4z");
    private static readonly Geometry BrandVlcGeom = CreateFrozenGeometry("M11.981 0C5.351 0 0 5.351 0 11.981c0 6.629 5.351 11.981 11.981 11.981 6.629 0 11.981-5.352 11.981-11.981C23.962 5.351 18.61 0 11.981 0zm-1.28 17.129L6.091 7.25h2.469l3.21 5.451 3.331-5.451h2.439l-6.81 9.879z");
    private static readonly Geometry BrandTwitchGeom = CreateFrozenGeometry("M11.57 4.714h1.715v5.143H11.57V4.714zm4.715 0H18v5.143h-1.715V4.714zM6 0L1.714 4.286v15.428h5.143V24l4.286-4.286h3.428L22.286 12V0H6zm14.571 11.143l-3.428 3.428h-3.429l-3 3v-3H6.857V1.714h13.714v9.429z");
    private static readonly Geometry BrandTidalGeom = CreateFrozenGeometry("M12 4l-4 4 4 4 4-4-4-4zM4 12l4 4 4-4-4-4-4 4zm8 0l4 4 4-4-4-4-4 4zm-4 4l4 4 4-4-4-4-4 4z");
    private static readonly Geometry BrandDeezerGeom = CreateFrozenGeometry("M18.81 4.16v3.03H24V4.16h-5.19zM6.27 8.38v3.027h5.189V8.38h-5.19zm12.54 0v3.027H24V8.38h-5.19zM6.27 12.594v3.027h5.189v-3.027h-5.19zm6.271 0v3.027h5.19v-3.027h-5.19zm6.27 0v3.027H24v-3.027h-5.19zM0 16.81v3.029h5.19v-3.03H0zm6.27 0v3.029h5.189v-3.03h-5.19zm6.271 0v3.029h5.19v-3.03h-5.19zm6.27 0v3.029H24v-3.03h-5.19z");
    private static readonly Geometry BrandNetflixGeom = CreateFrozenGeometry("M5.398 0v.006c3.028 8.556 5.37 15.175 8.348 23.596 2.344.058 4.85.398 4.854.398-2.8-7.924-5.923-16.747-8.487-24zm8.489 0v9.63L18.6 22.951c-.043-7.860-.004-15.913.002-22.95zM5.398 1.05V24c1.873-.225 2.81-.312 4.715-.398v-9.22z");
    private static readonly Geometry BrandKickGeom = CreateFrozenGeometry("M12 2.011c-5.518 0-9.99 4.472-9.99 9.99s4.472 9.99 9.99 9.99H18V15h-2.45l-3.55-5.3L15 6H11.5l-1.85 4.65-1.85-4.65H4.1v13.2h3V12.9l1.05 1.57 1.05-1.57v6.3h4l.9-2.25L15 23h3.5l-1.95-3.05c2.4-1.05 3.95-3.4 3.95-6 0-3.9-3.2-7-7.1-7H12z");
    private static readonly Geometry BrandMediaPlayerGeom = CreateFrozenGeometry("M8 5v14l11-7z");

    /// <summary>
    /// FromRgb always yields alpha 255, so every brand brush is fully opaque. Freeze returns the
    /// same instance it froze, so each field holds the frozen brush directly.
    /// </summary>
    private static readonly SolidColorBrush BrandSpotifyBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x1D, 0xB9, 0x54)));
    private static readonly SolidColorBrush BrandYouTubeBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xeb, 0x14, 0x3f)));
    private static readonly SolidColorBrush BrandSoundCloudBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xFF, 0x55, 0x00)));
    private static readonly SolidColorBrush BrandVlcBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xF6, 0x74, 0x00)));
    private static readonly SolidColorBrush BrandTwitchBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x91, 0x46, 0xff)));
    private static readonly SolidColorBrush BrandTidalBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x00, 0x00, 0x00)));
    private static readonly SolidColorBrush BrandDeezerBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xa1, 0x4b, 0xe5)));
    private static readonly SolidColorBrush BrandNetflixBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xe5, 0x09, 0x14)));
    private static readonly SolidColorBrush BrandKickBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x53, 0xfc, 0x18)));

    /// <summary>
    /// These are the badge backgrounds for dark and light themes. Like the other Dark/Light pairs
    /// in this region, the theme code picks one member of the pair rather than recolouring a shared
    /// brush, which frozen brushes would not allow.
    /// </summary>
    private static readonly SolidColorBrush DarkBrandBadgeBg = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x2a, 0x2b, 0x2d)));
    private static readonly SolidColorBrush LightBrandBadgeBg = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xe9,0xea,0xed)));

    private static readonly Geometry SpeakerIconGeom = CreateFrozenGeometry("M10.8 2.2L5.6 6.8H1.2V17.2H5.6L10.8 21.8V2.2Z");
    private static readonly Geometry SpeakerMutedGeom = CreateFrozenGeometry("M10.18,4.42V19.58L5.81,15.21H1V8.79H5.81ZM19.97,10.4L17.38,13L19.97,15.6L18.61,16.96L16.02,14.36L13.42,16.96L12.06,15.6L14.66,13L12.06,10.4L13.42,9.04L16.02,11.64L18.61,9.04ZV14.36L17.35,12.1L19.97,9.48Z");
    private static readonly Geometry HeadphonesIconGeom = CreateFrozenGeometry("M12 3a9 9 0 0 0-9 9v3.5a4.5 4.5 0 0 0 4.5 4.5H18M4.5 12H2.25M4.5 12v-1.5M4.5 12v4.5m15-4.5h-2.25m2.25 0v-1.5m0 1.5v4.5m-3-10.5H15A2.25 2.25 0 0 0 12.75 7.5V12A2.25 2.25 0 0 0 15 14.25h1.5A2.25 2.25 0 0 0 18.75 12V7.5A2.25 2.25 0 0 0 16.5 5.25Zm0 9H15m1.5 0v-1.5m0 1.5v1.5");
    private static readonly Geometry MonitorIconGeom = CreateFrozenGeometry("M3.9,3.1H24.1A3.1,3.1 0 0 1 27.2,6.2V19.8A3.1,3.1 0 0 1 24.1,22.9H3.9A3.1,3.1 0 0 1 0.8,19.8V6.2A3.1,3.1 0 0 1 3.9,3.1ZM4.7,6.7A1.5,1.5 0 0 0 3.2,8.2V17.8A1.5,1.5 0 0 0 4.7,19.3H23.3A1.5,1.5 0 0 0 24.8,17.8V8.2A1.5,1.5 0 0 0 23.3,6.7ZM13.5,15.95A2.05,2.05 0 1 0 13.5,19.85A2.05,2.05 0 0 0 13.5,15.95Z");
    private static readonly Geometry BluetoothIconGeom = CreateFrozenGeometry("M12 2L17 7L13.5 10.5L17 14L12 19V13L9 16L7.5 14.5L11.5 10.5L7.5 6.5L9 5L12 8V2Z");

    private static readonly Geometry MicOnGeom = CreateFrozenGeometry("M 12,2 C 10.34,2 9,3.34 9,5 v 6 c 0,1.66 1.34,3 3,3 1.66,0 3,-1.34 3,-3 V 5 C 15,3.34 13.66,2 12,2 Z M 19,11 c 0,3.53 -2.61,6.43 -6,6.92 V 21 h 2 v 2 h -4 v -2 h 2 v -3.08 C 7.61,17.43 5,14.53 5,11 h 2 c 0,2.76 2.24,5 5,5 s 5,-2.24 5,-5 z");
    private static readonly Geometry MicOffGeom = CreateFrozenGeometry("m2 4.27 2.28 2.28.46.46A6.98 6.98 0 0 0 5 11v1c0 3.53 2.61 6.43 6 6.92V21h-2v2h8v-2h-2v-2.08c.71-.1 1.38-.31 2.01-.6l3.73 3.73L21 19.73 3.27 2z M7 5v7c0 .98.22 1.9.6 2.74L6.14 13.2A4.95 4.95 0 0 1 5 11h2c0 1.1.34 2.12.93 2.96l1.46-1.46A2.95 2.95 0 0 1 9 11V5a3 3 0 0 1 5.79-1.1l-1.55 1.55c-.15.95-.9 1.69-1.86 1.83L10.34 9.97C10.78 10 11 10.46 11 11h.3l3.35-3.35C15.11 5.51 14.6 5 14 5v.3l-2.28-2.28z");

    /// <summary>
    /// An alpha of 23 is 23/255, about 9% opacity, so the muted background is only a faint tint
    /// over the card. The icon brush beside it is opaque white.
    /// </summary>
    private static readonly SolidColorBrush MicMutedBgBrush = Freeze(new SolidColorBrush(WpfColor.FromArgb(23, 255, 59, 48)));
    private static readonly SolidColorBrush MicMutedIconBrush = Freeze(new SolidColorBrush(WpfColors.White));
    private static readonly SolidColorBrush LightDangerBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xFF, 0x3B, 0x30)));

    private static readonly SolidColorBrush BatteryWarnBrush = Freeze(new SolidColorBrush(WpfColors.Red));
    private static readonly SolidColorBrush LightWarnBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xFF, 0x9F, 0x0A)));
    private static readonly SolidColorBrush FavoriteStarBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xFF, 0xCC, 0x5F)));
    private static readonly SolidColorBrush LightStarBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xFF, 0xC5, 0x2E)));
    private static readonly SolidColorBrush LightEmeraldBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x34, 0xC7, 0x59)));

    /// <summary>
    /// The past-lyric grey is the same in both themes. Only the future-lyric colour flips between
    /// white and black.
    /// </summary>
    private static readonly SolidColorBrush DarkLyricPastBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x8E, 0x8E, 0x93)));
    private static readonly SolidColorBrush DarkLyricFutureBrush = Freeze(new SolidColorBrush(WpfColors.White));
    private static readonly SolidColorBrush LightLyricPastBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x8E, 0x8E, 0x93)));
    private static readonly SolidColorBrush LightLyricFutureBrush = Freeze(new SolidColorBrush(WpfColors.Black));
    private static readonly SolidColorBrush PureWhiteBrush = Freeze(new SolidColorBrush(WpfColors.White));
    private static readonly SolidColorBrush DeepInkBrush = Freeze(new SolidColorBrush(WpfColors.Black));

    private static readonly Geometry StarFilledGeom = CreateFrozenGeometry("M 12,2 L 14.7,8.1 L 21.4,8.7 L 16.1,13.3 L 17.5,20.2 L 12,17 L 6.5,20.2 L 7.9,13.3 L 2.6,8.7 L 9.3,8.1 Z");
    private static readonly Geometry StarOutlineGeom = CreateFrozenGeometry("M 12,2 L 14.7,8.1 L 21.4,8.7 L 16.1,13.3 L 17.5,20.2 L 12,17 L 6.5,20.2 L 7.9,13.3 L 2.6,8.7 L 9.3,8.1 Z");

    /// <summary>
    /// The tab strip alpha 0x10 is 16/255, about 6%, and the active tab 0x28 is 40/255, about 16%.
    /// The dark pair tints with white and the light pair with black, so the same alphas lighten in
    /// one theme and darken in the other.
    /// </summary>
    private static readonly SolidColorBrush DarkTabStripBg =  Freeze(new SolidColorBrush(WpfColor.FromArgb(0x10, 0xFF, 0xFF, 0xFF)));
    private static readonly SolidColorBrush DarkTabActiveBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x28, 0xFF, 0xFF, 0xFF)));
    private static readonly SolidColorBrush LightTabStripBg =  Freeze(new SolidColorBrush(WpfColor.FromArgb(0x10, 0x00, 0x00, 0x00)));
    private static readonly SolidColorBrush LightTabActiveBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x28, 0x00, 0x00, 0x00)));

    /// <summary>
    /// The gradient runs horizontally from (0,0.5) to (1,0.5). Used as an opacity mask, where only
    /// alpha counts, content is fully visible up to 82% of the width and fades to nothing at the
    /// right edge, so only the last 18% is softened.
    /// </summary>
    private static readonly LinearGradientBrush MarqueeRightFadeMask = Freeze(new LinearGradientBrush(new GradientStopCollection
    {
        new GradientStop(WpfColors.White, 0.0),
        new GradientStop(WpfColors.White, 0.82),
        new GradientStop(WpfColors.Transparent, 1.0)
    }, new WpfPoint(0.0, 0.5), new WpfPoint(1.0, 0.5)));
    /// <summary>
    /// This mask fades both edges: alpha rises from 0 to full over the first 6% of the width and
    /// falls back to 0 over the last 6%, leaving the middle 88% fully visible.
    /// </summary>
    private static readonly LinearGradientBrush MarqueeFadeMask = Freeze(new LinearGradientBrush(new GradientStopCollection
    {
        new GradientStop(WpfColors.Transparent, 0.0),
        new GradientStop(WpfColors.White, 0.06),
        new GradientStop(WpfColors.White, 0.94),
        new GradientStop(WpfColors.Transparent, 1.0)
    }, new WpfPoint(0.0, 0.5), new WpfPoint(1.0, 0.5)));
    /// <summary>
    /// The start point (0,1) and end point (0,0) make this gradient run bottom to top in relative
    /// coordinates, unlike the left-to-right marquee masks.
    /// </summary>
    private static readonly LinearGradientBrush DrawerAnimFadeMask = Freeze(new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(WpfColors.Black, 0.0),
            new GradientStop(WpfColors.Black, 0.6)
        }, new WpfPoint(0, 1), new WpfPoint(0, 0)));

    /// <summary>
    /// This group holds the dark-theme pill and drawer tints. Most are white with low alpha, for
    /// example 0x28 = 40/255 ≈ 16% for the pill and 0x3A = 58/255 ≈ 23% when active. The drawer
    /// background has alpha 0 and so paints fully transparent.
    /// </summary>
    private static readonly SolidColorBrush DarkPillBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x28, 0xFF, 0xFF, 0xFF)));
    private static readonly SolidColorBrush DarkPillActiveBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x3A, 0xFF, 0xFF, 0xFF)));
    private static readonly SolidColorBrush DarkPillBorder = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x14, 0xFF, 0xFF, 0xFF)));
    private static readonly SolidColorBrush DarkDrawerBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x00, 0,0,0)));
    private static readonly SolidColorBrush DarkRowSelectedBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x2a, 0xFF, 0xFF, 0xFF)));
    private static readonly SolidColorBrush DarkRowHoverBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x1a, 0xFF, 0xFF, 0xFF)));

    /// <summary>
    /// The light-theme counterparts use black tints, except for the pill border, which is an opaque
    /// grey from FromRgb.
    /// </summary>
    private static readonly SolidColorBrush LightPillBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x16, 0x00, 0x00, 0x00)));
    private static readonly SolidColorBrush LightPillActiveBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x26, 0x00, 0x00, 0x00)));
    private static readonly SolidColorBrush LightPillBorder = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xe2, 0xe4, 0xe8)));
    private static readonly SolidColorBrush LightDrawerBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x00, 0xFF, 0xFF, 0xFF)));
    private static readonly SolidColorBrush LightRowSelectedBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x14, 0x00, 0x00, 0x00)));
    private static readonly SolidColorBrush LightRowHoverBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x0c, 0x00, 0x00, 0x00)));

    private static readonly LinearGradientBrush DarkCardBg = Freeze(new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(WpfColors.Transparent, 0.0),
            new GradientStop(WpfColors.Transparent, 1.0)
        }, new WpfPoint(0, 0), new WpfPoint(1, 1)));
    /// <summary>
    /// The card border runs diagonally from the top-left (0,0) to the bottom-right (1,1). Its white
    /// alpha falls from 0x42 (66/255 ≈ 26%) to 0x18 (≈ 9%) at 0.45 and to 0x06 (≈ 2%) at the far
    /// corner, so the top-left edge reads brightest.
    /// </summary>
    private static readonly LinearGradientBrush DarkCardBorder = Freeze(new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(WpfColor.FromArgb(0x42, 0xFF, 0xFF, 0xFF), 0.0),
            new GradientStop(WpfColor.FromArgb(0x18, 0xFF, 0xFF, 0xFF), 0.45),
            new GradientStop(WpfColor.FromArgb(0x06, 0xFF, 0xFF, 0xFF), 1.0)
        }, new WpfPoint(0, 0), new WpfPoint(1, 1)));
    private static readonly SolidColorBrush DarkShadowBase = Freeze(new SolidColorBrush(WpfColors.Transparent));
    private static readonly SolidColorBrush DarkPrimaryText = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xF5, 0xF5, 0xF7)));
    private static readonly SolidColorBrush DarkSecondaryText = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xAE, 0xAE, 0xB2)));
    private static readonly SolidColorBrush DarkMutedText = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x8E, 0x8E, 0x93)));
    private static readonly SolidColorBrush DarkTrackBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x2a, 0xFF, 0xFF, 0xFF)));
    private static readonly SolidColorBrush DarkPureFill = Freeze(new SolidColorBrush(WpfColors.White));
    private static readonly SolidColorBrush DarkMutedFill = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x99, 0xFF, 0xFF, 0xFF)));
    private static readonly SolidColorBrush DarkMutedHover = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x82, 0x82, 0x8E)));
    private static readonly SolidColorBrush HoverFill = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x74, 0xBA, 0xFF)));
    private static readonly SolidColorBrush DarkDividerBrush = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x14, 0xFF, 0xFF, 0xFF)));
    private static readonly SolidColorBrush DarkArtBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x2a, 0xFF, 0xFF, 0xFF)));

    private static readonly LinearGradientBrush LightCardBg = Freeze(new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(WpfColors.Transparent, 0.0),
            new GradientStop(WpfColors.Transparent, 1.0)
        }, new WpfPoint(0, 0), new WpfPoint(1, 1)));

    /// <summary>
    /// This uses the same diagonal layout as the dark border but higher alphas, 0x60 (96/255 ≈
    /// 38%), 0x34 (≈ 20%) and 0x1A (≈ 10%), so the edge stays visible against a lighter background.
    /// </summary>
    private static readonly LinearGradientBrush LightCardBorder = Freeze(new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(WpfColor.FromArgb(0x60, 0xFF, 0xFF, 0xFF), 0.0),
            new GradientStop(WpfColor.FromArgb(0x34, 0xFF, 0xFF, 0xFF), 0.45),
            new GradientStop(WpfColor.FromArgb(0x1A, 0xFF, 0xFF, 0xFF), 1.0)
        }, new WpfPoint(0, 0), new WpfPoint(1, 1)));
    private static readonly SolidColorBrush LightShadowBase = Freeze(new SolidColorBrush(WpfColors.Transparent));
    private static readonly SolidColorBrush LightPrimaryText = Freeze(new SolidColorBrush(WpfColors.Black));
    private static readonly SolidColorBrush LightSecondaryText = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x63, 0x63, 0x66)));
    private static readonly SolidColorBrush LightMutedText = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x8E, 0x8E, 0x93)));
    private static readonly SolidColorBrush LightTrackBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x26, 0x00, 0x00, 0x00)));
    private static readonly SolidColorBrush LightPureFill = Freeze(new SolidColorBrush(WpfColors.Black));
    private static readonly SolidColorBrush LightMutedFill = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x99, 0x00, 0x00, 0x00)));
    private static readonly SolidColorBrush LightMutedHover = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x84, 0x84, 0x90)));
    private static readonly SolidColorBrush LightDividerBrush = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x14, 0x00, 0x00, 0x00)));
    private static readonly SolidColorBrush LightArtBg = Freeze(new SolidColorBrush(WpfColor.FromArgb(0x26, 0x00, 0x00, 0x00)));

    /// <summary>
    /// These accent brushes have no Dark/Light variant, so both themes share them.
    /// </summary>
    private static readonly SolidColorBrush SapphireBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x0A, 0x84, 0xFF)));
    private static readonly SolidColorBrush VioletBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0xAF, 0x52, 0xDE)));
    private static readonly SolidColorBrush EmeraldBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x30, 0xD1, 0x58)));
    /// <summary>
    /// The angle constructor with 90 degrees makes a vertical gradient from top to bottom. It
    /// starts at alpha 0x66 (102/255 = 40%) and ends fully transparent. The light variant below
    /// uses black at the same alpha.
    /// </summary>
    private static readonly LinearGradientBrush DarkPureGlow = Freeze(new LinearGradientBrush(WpfColor.FromArgb(0x66, 0xFF, 0xFF, 0xFF), WpfColors.Transparent, 90.0));
    private static readonly LinearGradientBrush LightPureGlow = Freeze(new LinearGradientBrush(WpfColor.FromArgb(0x66, 0x00, 0x00, 0x00), WpfColors.Transparent, 90.0));
    #endregion

    private readonly Stopwatch _frameClock = new();

    /// <summary>
    /// All four are DispatcherTimers, so their Tick handlers run on the window's UI thread and may
    /// touch elements directly. The constructor creates them and OnHudClosed stops every one of
    /// them.
    /// </summary>
    private readonly DispatcherTimer _hideTimer;
    private readonly DispatcherTimer _drawerAutoCloseTimer;
    private readonly DispatcherTimer _outsideClickTimer;
    private readonly DispatcherTimer _renderTimer;

    private AppSettings _settings = new();
    /// <summary>
    /// Field initializers run before the constructor body, so this power query and profile
    /// resolution happen once, even before InitializeComponent. Auto mode is the starting choice.
    /// </summary>
    private FrameBudgetProfile _powerBudget = PowerProfileService.ResolveProfile(HudPerformanceMode.Auto, PowerProfileService.QuerySystemPower());
    private FullscreenAppRule _cachedFullscreenRule = FullscreenAppRule.AlwaysShow;
    private long _lastFullscreenCheckTick64;
    /// <summary>
    /// The cached accent and glow start as the dark-theme white brushes, which matches _isDark
    /// starting true and the ApplyTheme(true) call at the end of the constructor.
    /// </summary>
    private SolidColorBrush _cachedAccentBrush = DarkPureFill;
    private LinearGradientBrush _cachedGlowBrush = DarkPureGlow;
    private bool _isDark = true;
    private long _lastThemeCheckTick64;
    /// <summary>
    /// Tuple equality compares all three members, including a null album accent. A change in any one
    /// of theme, accent mode or album accent colour therefore gives a different key.
    /// </summary>
    private (bool isDark, HudAccentMode mode, WpfColor? albumAccent) _cachedGlowKey;

    private IReadOnlyList<AudioDeviceInfo>? _cachedDrawerDevices;
    private long _cachedDrawerDevicesTick64;
    private IReadOnlyList<AppAudioSessionInfo>? _cachedDrawerApps;
    private long _cachedDrawerAppsTick64;
    private long _drawerAsyncFetchSeq;

    /// <summary>
    /// All of these flags start false. The HUD therefore begins hidden, with no hover, no slider
    /// drag and the device drawer closed. The hide and drawer timers read these flags to decide
    /// whether to act.
    /// </summary>
    private bool _isRenderingHooked;
    private bool _isVisibleHud;
    private bool _isHovering;
    private bool _isHoveringSlider;
    private bool _isDraggingSlider;
    private bool _isDraggingAppSlider;
    private bool _isHoveringAlbumArt;
    private bool _isDeviceDrawerOpen;
    private bool _isHoveringDrawer;
    private bool _drawerCloseArmed;
    private MediaSnapshot? _latestMedia;
    private WinFormsScreen? _activeScreen;
    private long _lastRevealTick64;
    private bool _wasMouseBtnDown;
    private HwndSource? _hwndSource;

    private System.Collections.Generic.List<string>? _drawerDeviceOrderSnapshot;
    private string? _optimisticSelectedDeviceId;

    private bool _drawerTabIsApps;

    private bool _isMuted;
    private MicState _micState = new(false, false);
    private byte? _bluetoothBatteryPercent;
    private System.Guid _activeDeviceContainerId = System.Guid.Empty;
    private SyncedLyrics? _activeLyrics;
    private string _lyricsTrackId = string.Empty;
    private string _lastRenderedLyric = string.Empty;
    private int _lastRenderedLyricWordIdx = -2;
    private int _peekCard1SessionIdx = -1;
    private int _peekCard2SessionIdx = -1;
    private double _albumArtSize = 44.0;

    private const double LyricsVisualLeadSec = 0.34;
    private bool _isMiniPillMode;
    private bool _spectrumActiveSent;
    private bool _pendingBindAppVolumeOnNextMedia;
    private string _volumeTargetAppLabel = string.Empty;
    private string? _volumeTargetAppKey;
    private int _masterPercentCache = 50;
    private bool _masterMutedCache;

    private DateTimeOffset _timelineAnchorUtc = DateTimeOffset.MinValue;
    private double _timelinePosSec;
    private double _timelineDurSec;
    private double _timelineAnchorPosSec;
    private int _lastTimelinePosInt = -1;
    private int _lastTimelineDurInt = -1;
    private double _lastTimelineFillW = -1.0;
    private double _timelineHoverProgress;
    private double _lastAppliedOpacity = -1.0;
    private double _pendingSeekRatio = -1.0;
    private double _seasonAccumDt;
    private bool _isHoveringTimeline;
    private bool _isDraggingTimeline;
    private bool _marqueeActive;
    private double _marqueeOffset;
    private double _marqueeSpan;
    private double _marqueePauseSec;
    private long _lastMemoryTrimTick;

    private int _lastWaveTier = -1;
    private string _deviceName = string.Empty;
    private string _lastTrackId = string.Empty;
    private int _trackSlideDir = 1;
    private bool _hasInitialVolume;
    private double _targetVolume = 50.0;
    private double _displayedVolume = 50.0;
    private double _lastRenderedVol = -1.0;
    private double _currentOpacity;
    private double _targetOpacity;
    private double _scaleVel;
    /// <summary>
    /// Scale and slide start away from their targets, 0.94 against 1.0 and 14 against 0. Each has a
    /// velocity field beside it that starts at zero.
    /// </summary>
    private double _currentScale = 0.94;
    private double _targetScale = 1.0;
    private double _targetSlide;
    private double _slideVel;
    private double _currentSlide = 14.0;

    private double _eqPhase;
    private double _baseTrackHeight = 7.0;
    private double _currentTrackHeight = 7.0;
    private bool _eqWasPlaying;

    private double _eqH1 = 3.0;
    private double _eqH2 = 3.0;
    private double _eqH3 = 3.0;
    private double _eqDecayTime = -1.0;
    private double _eqDecayStart1 = 3.0;
    private double _eqDecayStart2 = 3.0;
    private double _eqDecayStart3 = 3.0;

    private double _drawerProgress;
    private double _drawerTarget;
    private double _drawerFullHeight = 136.0;

    private double _trackTransProgress = 1.0;
    private double _artScale = 1.0;
    private double _artScaleVel;
    private double _muteShakeTime = -1.0;
    private double _speakerScale = 1.0;
    private double _speakerScaleVel;
    private double _trackStretchX = 1.0;
    private double _trackStretchVel;
    private double _pctPopScale = 1.0;
    private double _pctPopVel;
    private double _glowBoost;

    /// <summary>
    /// The Func members are how the window pulls data from the host, and they stay null until the
    /// host assigns them. If several handlers were combined into one Func, only the last handler's
    /// return value would be used.
    /// </summary>
    public Func<IReadOnlyList<AudioDeviceInfo>>? RequestOutputDevices;
    public Func<IReadOnlyList<AppAudioSessionInfo>>? RequestAppAudioSessions;
    public event System.Action<bool>? SpectrumActiveChanged;
    public Func<MicState>? RequestMicState;
    public Func<MicState>? UserToggleMicMute;
    public Func<Guid, byte?>? RequestCachedBattery;
    public Func<(bool hasBands, double low, double mid, double high)>? RequestAudioSpectrum;
    /// <summary>
    /// Events in this block and the next carry user actions out to the host. None of them changes
    /// audio or playback state inside this class; the host decides what to do with each one.
    /// </summary>
    public event System.Action<string>? UserToggleFavoriteOutput;
    public event System.Action<string>? UserSelectOutputDevice;
    public Func<string, bool>? UserToggleAppMute;
    public event System.Action<string, int, bool>? UserSetAppVolume;
    public event System.Action<int>? UserCycleMediaSession;
    public event System.Action<int>? UserSelectMediaSession;
    public event System.Action? UserToggleShuffle;
    public event System.Action? UserCycleRepeat;
    public event System.Action<double>? UserSeekMedia;
    public event System.Action? UserFocusMediaApp;
    public event System.Action? UserOpenSettings;

    public event System.Action<int>? UserSetVolume;
    public event System.Action<int>? UserStepVolume;
    public event System.Action? UserToggleMute;
    public event System.Action? UserPlayPause;
    public event System.Action? UserNextTrack;
    public event System.Action? UserPrevTrack;
    public event System.Action? HudRevealedFromHidden;

    public HudWindow()
    {
        // InitializeComponent loads the XAML and connects the named elements, so it must run
        // before any step that touches them.
        InitializeComponent();
        // The hide delay is 2.4 seconds.
        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.4) };
        _hideTimer.Tick += (_, _) =>
        {
            // The tick never stops the timer itself. While a hover or any of the three drags
            // blocks the hide, the check simply repeats every 2.4 seconds until the block ends.
            if (!_isHovering && !_isDraggingSlider && !_isDraggingTimeline && !_isDraggingAppSlider)
                HideHudAnimated();
        };
        // The auto-close delay is 750 ms, and the timer acts as one-shot.
        _drawerAutoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
        _drawerAutoCloseTimer.Tick += (_, _) =>
        {
            // The timer stops itself first, so every path through this handler leaves it stopped
            // until something starts it again.
            _drawerAutoCloseTimer.Stop();
            // A closed drawer or an app-volume drag in progress means there is nothing to do.
            // Closing during a drag would pull the drawer out from under the slider.
            if (!_isDeviceDrawerOpen || _isDraggingAppSlider)
                return;
            // When the cursor is still over the drawer or the pill, the handler records hover and
            // returns without restarting the timer, so a later event has to start the close
            // countdown again.
            if (IsCursorOverDrawerOrPill())
            {
                _isHoveringDrawer = true;
                return;
            }
            // The armed flag is cleared before closing so that a stale arm does not carry into the
            // next time the drawer opens.
            _drawerCloseArmed = false;
            SetDeviceDrawerOpen(false, true);
            // After the drawer closes, the HUD's own auto-hide resumes, but only when the HUD is
            // on screen and not hovered.
            if (!_isHovering && _isVisibleHud)
                _hideTimer.Start();
        };
        // At 35 ms this handler polls CheckOutsideClickDismiss about 28 times a second.
        _outsideClickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(35) };
        _outsideClickTimer.Tick += (_, _) => CheckOutsideClickDismiss();
        // Render priority, together with a 16 ms interval (about 62.5 Hz), keeps frame ticks in
        // step with layout and rendering. DispatcherTimer intervals are minimums, so actual ticks
        // can arrive later.
        _renderTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _renderTimer.Tick += OnFrameRender;
        // A size change moves the window's anchor point, so the window is repositioned, but only
        // while it is showing.
        SizeChanged += (_, _) =>
        {
            if (_isVisibleHud)
                PositionHud();
        };
        // SystemEvents is static and keeps a reference to this handler, which would keep the
        // window alive. For that reason OnHudClosed removes the subscription.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        Closed += OnHudClosed;
        // The theme is applied last, after the XAML and all timers exist.
        ApplyTheme(true);
    }

    private void OnHudClosed(object? sender, EventArgs e)
    {
        // Spectrum capture is switched off first so the host gets its notification while the
        // window is still intact.
        SetSpectrumActive(false);
        StopRenderLoop();
        _hideTimer.Stop();
        _drawerAutoCloseTimer.Stop();
        _outsideClickTimer.Stop();
        // Removing the static subscription releases the reference that SystemEvents holds to this
        // window.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        if (_hwndSource != null)
        {
            // The hook is removed and the source reference dropped, so WndProc is no longer called
            // for this handle.
            _hwndSource.RemoveHook(WndProc);
            _hwndSource = null;
        }
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // SystemEvents can raise this event on a thread other than the UI thread. BeginInvoke
        // queues the work onto the window's dispatcher, where elements can be touched.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The screen is resolved again because monitors may have been added, removed or
            // resized. The new screen's metrics are applied before layout is forced, so the volume
            // fill width is measured against the new sizes.
            _activeScreen = ResolveTargetScreen();
            ApplyResponsiveMetrics(_activeScreen);
            UpdateLayout();
            UpdateVolumeFillWidth();
            if (_isVisibleHud)
                PositionHud();
        }));
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // This uses the cached screen when one exists and falls back to resolving it only when
        // none has been chosen yet.
        var screen = _activeScreen ?? ResolveTargetScreen();
        ApplyResponsiveMetrics(screen);
        UpdateLayout();
        UpdateVolumeFillWidth();
        if (_isVisibleHud)
            PositionHud();
    }

    /// <summary>
    /// Because the method returns the same instance it froze, it can wrap a constructor call inside
    /// a static field initializer. Freeze throws if the object cannot be frozen.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : System.Windows.Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    private static Geometry CreateFrozenGeometry(string data)
    {
        // Geometry.Parse accepts the path markup syntax and throws on malformed data. A bad string
        // would fail while the static fields are initialised.
        var g = Geometry.Parse(data);
        g.Freeze();
        return g;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle first exists at this point, so the window-style calls have to happen
        // here and cannot happen in the constructor.
        var hwnd = new WindowInteropHelper(this).Handle;
        NativeMethods.ApplyNoActivateTopmost(hwnd);
        // Click-through follows the mini-pill mode as it stands at handle creation.
        NativeMethods.SetClickThrough(hwnd, _isMiniPillMode);
        _hwndSource = HwndSource.FromHwnd(hwnd);
        // The null-conditional call skips hooking if no HwndSource is found for the handle.
        _hwndSource?.AddHook(WndProc);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // WM_MOUSEACTIVATE is 0x0021 and MA_NOACTIVATE is 3, both from the Win32 API.
        const int WmMouseActivate = 0x0021;
        const int MaNoActivate = 3;
        // Answering WM_MOUSEACTIVATE with MA_NOACTIVATE lets a click reach the window without
        // activating it, so keyboard focus stays with the foreground application.
        if (msg == WmMouseActivate)
        {
            handled = true;
            return MaNoActivate;
        }
        // Every other message returns zero with handled left false, so WPF processes it normally.
        return IntPtr.Zero;
    }

    /// <summary>
    /// The direction is reduced to a sign, with zero counting as forward. For example, 5 becomes 1,
    /// 0 becomes 1 and -3 becomes -1.
    /// </summary>
    public void SetNextTrackSlideDirection(int dir) => _trackSlideDir = dir >= 0 ? 1 : -1;
}
