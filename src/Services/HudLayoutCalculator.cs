/*
 * Turns screen height, DPI scale and the chosen size and position modes into flyout dimensions and
 * a window position, using only arithmetic. ComputeResolutionTier sorts the screen into one of
 * three tiers by its DPI-independent height. ComputeMetrics adds per-tier bonuses to fixed
 * per-scale base values. ComputePhysicalPosition treats its DIP size as including the shadow
 * margins, converts it to physical pixels, places the controller inside the work area and then
 * shifts the window out by the shadow.
 */
namespace AirFlyout.Services;

/// <summary>
/// Pure layout math — no WPF, no Win32, no logging. Same inputs always produce the same outputs.
/// </summary>
internal static class HudLayoutCalculator
{
    public static int ComputeResolutionTier(int screenBoundsHeight, double dpiScale)
    {
        // A scale below 1.0, including zero or a negative value, is treated as 1.0, so the
        // division cannot enlarge the height or divide by zero.
        double scale = dpiScale >= 1.0 ? dpiScale : 1.0;
        double effectiveHeight = screenBoundsHeight / scale;
        // For example, 2160 pixels at 1.5 gives 1440 effective lines, which is tier 1; the same
        // height at 1.0 gives tier 2.
        if (effectiveHeight >= 1800.0) return 2;
        if (effectiveHeight >= 1300.0) return 1;
        return 0;
    }

    /// <summary>
    /// Computes DIP metrics for the flyout controller. Width target: scale (352/394/434 base)
    /// plus a small resolution bonus for higher resolution tiers, unchanged on the standard tier.
    /// </summary>
    public static HudMetrics ComputeMetrics(HudScaleMode scale, int screenBoundsHeight, double dpiScale)
    {
        int tier = ComputeResolutionTier(screenBoundsHeight, dpiScale);

        // Any mode other than Compact or Large uses the middle width.
        int baseWidth = scale switch
        {
            HudScaleMode.Compact => 352,
            HudScaleMode.Large   => 434,
            _                    => 394,
        };

        // The bonuses step up together with the tier. For example, Large at tier 2 gives a width
        // of 434 + 72 = 506 and art of 48 + 8 = 56.
        int widthBonus = tier == 2 ? 72 : tier == 1 ? 36 : 0;
        int fontBonus  = tier == 2 ? 2  : tier == 1 ? 1  : 0;
        int artBonus   = tier == 2 ? 8  : tier == 1 ? 4  : 0;

        return scale switch
        {
            HudScaleMode.Compact => new HudMetrics(
                ResTier:          tier,
                Width:            baseWidth + widthBonus,
                PaddingH:         15 + tier * 2,
                PaddingV:         12 + tier,
                AlbumArtSize:     38 + artBonus,
                TitleFontSize:    13 + fontBonus,
                ArtistFontSize:   12 + fontBonus,
                DeviceFontSize:   11 + fontBonus,
                VolumeFontSize:   13 + fontBonus,
                BaseTrackHeight:  6  + tier),
            HudScaleMode.Large => new HudMetrics(
                ResTier:          tier,
                Width:            baseWidth + widthBonus,
                PaddingH:         19 + tier * 2,
                PaddingV:         16 + tier,
                AlbumArtSize:     48 + artBonus,
                TitleFontSize:    15 + fontBonus,
                ArtistFontSize:   13 + fontBonus,
                DeviceFontSize:   12 + fontBonus,
                VolumeFontSize:   15 + fontBonus,
                BaseTrackHeight:  8  + tier),
            _ => new HudMetrics(
                ResTier:          tier,
                Width:            baseWidth + widthBonus,
                PaddingH:         17 + tier * 2,
                PaddingV:         14 + tier,
                AlbumArtSize:     44 + artBonus,
                TitleFontSize:    14 + fontBonus,
                ArtistFontSize:   13 + fontBonus,
                DeviceFontSize:   12 + fontBonus,
                VolumeFontSize:   14 + fontBonus,
                BaseTrackHeight:  7  + tier),
        };
    }

    /// <summary>Shadow margin around the controller, in DIPs.</summary>
    public const int ShadowLeft = 26;
    /// <summary>
    /// These are scaled by the target DPI in ComputePhysicalPosition and subtracted from the window
    /// size to find the visible controller.
    /// </summary>
    public const int ShadowTop = 20;
    public const int ShadowRight = 26;
    public const int ShadowBottom = 30;

    /// <summary>
    /// Converts logical DIP dimensions to physical pixels for the target screen DPI, then
    /// resolves the window position from the monitor's working area, keeping the controller
    /// (without its shadow) inside the working area.
    /// </summary>
    public static (int Left, int Top) ComputePhysicalPosition(
        HudRect workArea,
        double dipWidth,
        double dipHeight,
        double targetDpi,
        HudPositionMode position,
        int edgeMarginDip)
    {
        double scale = targetDpi >= 1.0 ? targetDpi : 1.0;
        // The edge margin is forced into 8–80 DIPs, so a stored value of 0 becomes 8.
        int edge = System.Math.Clamp(edgeMarginDip, 8, 80);

        // For example, a width of 446 DIPs at scale 1.5 is 669 pixels, and each 26-DIP side shadow
        // is 39 pixels, leaving a 591-pixel controller.
        int physWidth  = (int)System.Math.Round(dipWidth  * scale);
        int physHeight = (int)System.Math.Round(dipHeight * scale);
        int shadowL    = (int)System.Math.Round(ShadowLeft   * scale);
        int shadowT    = (int)System.Math.Round(ShadowTop    * scale);
        int shadowR    = (int)System.Math.Round(ShadowRight  * scale);
        int shadowB    = (int)System.Math.Round(ShadowBottom * scale);
        int edgePx     = (int)System.Math.Round(edge         * scale);

        // This floor of 1 keeps the size positive when the DIP size is no larger than the shadows.
        int controlWidth  = System.Math.Max(1, physWidth  - shadowL - shadowR);
        int controlHeight = System.Math.Max(1, physHeight - shadowT - shadowB);

        int rawLeft, rawTop;
        switch (position)
        {
            case HudPositionMode.TopCenter:
                rawLeft = workArea.Left + (workArea.Width - controlWidth) / 2;
                rawTop  = workArea.Top  + edgePx;
                break;
            case HudPositionMode.BottomLeft:
                rawLeft = workArea.Left + edgePx;
                rawTop  = workArea.Bottom - controlHeight - edgePx;
                break;
            case HudPositionMode.BottomRight:
                rawLeft = workArea.Right - controlWidth - edgePx;
                rawTop  = workArea.Bottom - controlHeight - edgePx;
                break;
            case HudPositionMode.TopLeft:
                rawLeft = workArea.Left + edgePx;
                rawTop  = workArea.Top  + edgePx;
                break;
            case HudPositionMode.TopRight:
                rawLeft = workArea.Right - controlWidth - edgePx;
                rawTop  = workArea.Top + edgePx;
                break;
            // Unlisted modes fall back to bottom centre.
            default:
                rawLeft = workArea.Left + (workArea.Width - controlWidth) / 2;
                rawTop  = workArea.Bottom - controlHeight - edgePx;
                break;
        }

        // Math.Max keeps the clamp's upper bound at or above its lower bound, since Math.Clamp
        // throws when min exceeds max. A controller wider than the work area is therefore pinned
        // to its left edge.
        int clampedLeftControl = System.Math.Clamp(rawLeft, workArea.Left, System.Math.Max(workArea.Left, workArea.Right - controlWidth));
        int clampedTopControl = System.Math.Clamp(rawTop, workArea.Top, System.Math.Max(workArea.Top, workArea.Bottom - controlHeight));

        // Only the controller is kept inside the work area. Subtracting the shadow lets the shadow
        // spill past the edge of the work area.
        return (clampedLeftControl - shadowL, clampedTopControl - shadowT);
    }
}
