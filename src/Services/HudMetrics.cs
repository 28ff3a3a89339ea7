namespace AirFlyout.Services;

/// <param name="ResTier">0 = standard, 1 = high-res (≥1300 effective lines), 2 = very high-res (≥1800).</param>
/// <param name="Width">Controller width in DIPs.</param>
/// <param name="BaseTrackHeight">Base track-row height in DIPs.</param>
internal readonly record struct HudMetrics(
    int    ResTier,
    double Width,
    double PaddingH,
    double PaddingV,
    double AlbumArtSize,
    double TitleFontSize,
    double ArtistFontSize,
    double DeviceFontSize,
    double VolumeFontSize,
    double BaseTrackHeight);
