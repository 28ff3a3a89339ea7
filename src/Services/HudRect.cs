namespace AirFlyout.Services;

/// <summary>A rectangle in physical pixels, such as a monitor's working area.</summary>
internal readonly record struct HudRect(
    int Left,
    int Top,
    int Width,
    int Height)
{
    public int Right => Left + Width;
    public int Bottom => Top + Height;
}
