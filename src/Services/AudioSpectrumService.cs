using NAudio.Dsp;
using NAudio.Wave;

namespace AirFlyout.Services;

/// <summary>
/// Loopback capture of the default output while active, reduced to bass, mid and high levels
/// (0..1) by an FFT of the latest 2048 samples. WASAPI loopback delivers no packets while
/// nothing plays, so IsLive turns false half a second after the output falls silent.
/// </summary>
public sealed class AudioSpectrumService : IDisposable
{
    private const int FftExponent = 11;
    private const int FftSize = 1 << FftExponent;

    /// <summary>Start and stop; never taken by the capture thread, which Dispose joins.</summary>
    private readonly object _stateLock = new();
    private readonly object _dataLock = new();
    private readonly float[] _samples = new float[FftSize];
    private readonly Complex[] _fft = new Complex[FftSize];
    private int _write;
    private long _lastDataTick = int.MinValue;
    private long _lastFftTick;
    private double _bass, _mid, _high;
    private WasapiLoopbackCapture? _capture;
    private bool _active;

    public int MinFftIntervalMs { get; set; } = 33;

    public bool IsLive => Environment.TickCount64 - Interlocked.Read(ref _lastDataTick) < 500;

    /// <summary>The levels of the last FFT: bass 20-250 Hz, mid 250-4000 Hz, high 4-16 kHz.</summary>
    public (double, double, double) GetBands()
    {
        lock (_dataLock)
        {
            return (_bass, _mid, _high);
        }
    }

    public void SetActive(bool active)
    {
        lock (_stateLock)
        {
            if (_active == active)
            {
                return;
            }

            _active = active;
            if (active) Start(); else Stop();
        }
    }

    /// <summary>A running capture moves to the new default output.</summary>
    public void NotifyAudioDeviceChanged()
    {
        lock (_stateLock)
        {
            if (_active)
            {
                Stop();
                Start();
            }
        }
    }

    public void Dispose() => SetActive(false);

    private void Start()
    {
        try
        {
            var capture = new WasapiLoopbackCapture();
            var format = capture.WaveFormat;
            capture.DataAvailable += (_, e) => OnData(e.Buffer, e.BytesRecorded, format);
            capture.StartRecording();
            _capture = capture;
        }
        catch
        {
            _capture = null;
        }
    }

    private void Stop()
    {
        var capture = _capture;
        _capture = null;
        try { capture?.Dispose(); } catch { }
    }

    /// <summary>
    /// The shared-mode mix format is 32-bit float; 16-bit PCM is read too. Channels are averaged
    /// into one ring of samples.
    /// </summary>
    internal void OnData(byte[] buffer, int bytes, WaveFormat format)
    {
        var bytesPerSample = format.BitsPerSample / 8;
        var frameBytes = bytesPerSample * format.Channels;
        // WasapiCapture raises an empty call after every poll that found no packet.
        if (frameBytes == 0 || bytes < frameBytes || bytesPerSample is not (2 or 4))
        {
            return;
        }

        lock (_dataLock)
        {
            for (var offset = 0; offset + frameBytes <= bytes; offset += frameBytes)
            {
                float sum = 0;
                for (var at = offset; at < offset + frameBytes; at += bytesPerSample)
                {
                    sum += bytesPerSample == 4 ? BitConverter.ToSingle(buffer, at) : BitConverter.ToInt16(buffer, at) / 32768f;
                }
                _samples[_write] = sum / format.Channels;
                _write = (_write + 1) % FftSize;
            }

            var now = Environment.TickCount64;
            Interlocked.Exchange(ref _lastDataTick, now);
            if (now - _lastFftTick >= MinFftIntervalMs)
            {
                _lastFftTick = now;
                Analyse(format.SampleRate);
            }
        }
    }

    private void Analyse(int sampleRate)
    {
        for (var i = 0; i < FftSize; i++)
        {
            _fft[i].X = (float)(_samples[(_write + i) % FftSize] * FastFourierTransform.HannWindow(i, FftSize));
            _fft[i].Y = 0;
        }
        FastFourierTransform.FFT(true, FftExponent, _fft);

        var hzPerBin = (double)sampleRate / FftSize;
        _bass = Level(20, 250);
        _mid = Level(250, 4000);
        _high = Level(4000, 16000);

        double Level(double fromHz, double toHz)
        {
            double peak = 0;
            var last = Math.Min(FftSize / 2, (int)(toHz / hzPerBin));
            for (var bin = Math.Max(1, (int)(fromHz / hzPerBin)); bin < last; bin++)
            {
                peak = Math.Max(peak, Math.Sqrt(_fft[bin].X * _fft[bin].X + _fft[bin].Y * _fft[bin].Y));
            }
            // The forward FFT divides by its length, so a full-scale sine under the Hann window
            // peaks at 0.25 (-12 dB). -72 dB to -12 dB maps to 0..1.
            return Math.Clamp((20 * Math.Log10(peak + 1e-9) + 72) / 60, 0, 1);
        }
    }
}
