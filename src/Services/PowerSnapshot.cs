namespace AirFlyout.Services;

/// <summary>The system power state the frame budget and the settings window's power label read.</summary>
/// <param name="BatteryPercent">Charge left, 0–100; null when Windows does not know it.</param>
public readonly record struct PowerSnapshot(
    bool IsOnBattery,
    int? BatteryPercent,
    bool IsBatterySaverOn);
