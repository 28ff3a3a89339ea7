using AirFlyout.Services;
using NAudio.Wave;
using Xunit;

namespace AirFlyout.Tests;

public class AudioSpectrumServiceTests
{
    /// <summary>
    /// A packet of a 100 Hz sine lights the bass band; the empty calls WASAPI loopback makes while
    /// nothing plays leave the levels as they were and let IsLive fall after half a second.
    /// </summary>
    [Fact]
    public void PacketLightsTheBassAndEmptyCallsLetTheSpectrumGoQuiet()
    {
        var service = new AudioSpectrumService();
        var format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        var packet = new byte[2048 * 8];
        for (var frame = 0; frame < 2048; frame++)
        {
            var sample = BitConverter.GetBytes((float)Math.Sin(2 * Math.PI * 100 * frame / 48000));
            sample.CopyTo(packet, frame * 8);
            sample.CopyTo(packet, frame * 8 + 4);
        }

        service.OnData(packet, packet.Length, format);
        var (live, bands) = (service.IsLive, service.GetBands());
        Thread.Sleep(550);
        service.OnData(packet, 0, format);

        Assert.True(live);
        Assert.True(bands.Item1 > 0.8 && bands.Item2 < 0.1 && bands.Item3 < 0.1, bands.ToString());
        Assert.False(service.IsLive);
        Assert.Equal(bands, service.GetBands());
    }
}
