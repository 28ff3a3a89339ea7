using System.Collections.Concurrent;
using Windows.Devices.Enumeration.Pnp;

namespace AirFlyout.Services;

/// <summary>
/// Reads the battery level Windows keeps for a Bluetooth device (DEVPKEY_Bluetooth_Battery on
/// the device nodes of the output's container) and caches it per container. A cached value is
/// reused for a minute unless a refresh is forced.
/// </summary>
public sealed class BluetoothBatteryService
{
    private const string BatteryKey = "{104EA319-6EE2-4701-BD47-8DDBF425BBE5} 2";
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);
    private readonly ConcurrentDictionary<Guid, (byte? Percent, DateTime ReadUtc)> _cache = new();

    public byte? TryGetCachedBattery(Guid containerId) =>
        _cache.TryGetValue(containerId, out var entry) ? entry.Percent : null;

    /// <summary>Null when no device of the container reports a level, or the query fails.</summary>
    public async Task<byte?> QueryBatteryAsync(Guid containerId, bool forceRefresh)
    {
        if (!forceRefresh && _cache.TryGetValue(containerId, out var cached) && DateTime.UtcNow - cached.ReadUtc < MaxAge)
        {
            return cached.Percent;
        }

        try
        {
            var devices = await PnpObject.FindAllAsync(
                PnpObjectType.Device,
                new[] { BatteryKey },
                $"System.Devices.ContainerId:=\"{{{containerId}}}\"");
            byte? percent = null;
            foreach (var device in devices)
            {
                if (device.Properties.TryGetValue(BatteryKey, out var value) && value is byte level)
                {
                    percent = level;
                    break;
                }
            }
            _cache[containerId] = (percent, DateTime.UtcNow);
            return percent;
        }
        catch
        {
            return null;
        }
    }
}
