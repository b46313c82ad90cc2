/*
 * Captures whatever is playing through NAudio's WASAPI loopback and downmixes each frame to mono
 * in a ring buffer. On each 25 ms UI tick it copies the newest 1024 samples, runs a Hann-windowed
 * FFT and folds the bins into 40 log-spaced bands with smoothing before raising SpectrumChanged.
 * The capture callback and the timer share ring state only under _sync. Capture failures and stops
 * back off and are retried from Poll, and AudioService.DevicesChanged restarts capture on the new
 * default device. Dispose unhooks everything and marks the instance so late callbacks do nothing.
 */
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;

namespace WinIsland.Services;

/// <summary>
/// Publishes a 40-band loopback spectrum at a 25 ms frame cadence. A WASAPI
/// callback writes mono samples into a small ring buffer; the UI timer copies and
/// analyzes the newest window, so FFT work stays off the WASAPI callback.
/// </summary>
public sealed class AudioSpectrumService : IDisposable
{
    public const int BandCount = 40;
    private const int FftLength = 1024;
    /// <summary>
    /// 2^10 equals FftLength, so the two must change together.
    /// </summary>
    private const int FftPower = 10;
    /// <summary>
    /// At 48 kHz the ring holds about 0.34 s of audio, and only its newest 1024 samples are
    /// analyzed.
    /// </summary>
    private const int RingLength = 16_384;

    private readonly AudioService _audio;
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(25) };
    private readonly object _sync = new();
    private readonly float[] _ring = new float[RingLength];
    private readonly double[] _hann = new double[FftLength];
    private readonly Complex[] _fft = new Complex[FftLength];
    private readonly float[] _smoothed = new float[BandCount];
    private readonly float[] _window = new float[FftLength];
    private readonly float[] _published = new float[BandCount];
    private WasapiLoopbackCapture? _capture;
    /// <summary>
    /// Index of the next write, which wraps to 0.
    /// </summary>
    private int _ringWrite;
    /// <summary>
    /// Number of samples held, capped at RingLength. Poll waits until it reaches FftLength.
    /// </summary>
    private int _ringCount;
    /// <summary>
    /// A fallback used until a capture starts. It is set under _sync.
    /// </summary>
    private int _sampleRate = 48_000;
    private DateTime _retryAfter = DateTime.MinValue;
    private bool _disposed;

    public AudioSpectrumService(AudioService audio)
    {
        _audio = audio;
        for (var i = 0; i < FftLength; i++)
        {
            // A symmetric Hann window, exactly 0 at both ends, that tapers each block before the
            // FFT.
            _hann[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FftLength - 1));
        }
    }

    public event Action<float[]>? SpectrumChanged;

    public void Start()
    {
        if (_disposed) return;
        // A default-device change stops the current capture and starts a new one at once.
        _audio.DevicesChanged += Restart;
        _poll.Tick += (_, _) => Poll();
        _poll.Start();
        TryStartCapture();
    }

    private void Restart()
    {
        if (_disposed) return;
        StopCapture();
        _retryAfter = DateTime.MinValue;
        TryStartCapture();
    }

    private void TryStartCapture()
    {
        // Does nothing after Dispose, while a capture is running, or during a back-off.
        if (_disposed || _capture != null || DateTime.Now < _retryAfter) return;

        WasapiLoopbackCapture? capture = null;
        try
        {
            capture = new WasapiLoopbackCapture();
            capture.DataAvailable += Capture_DataAvailable;
            capture.RecordingStopped += Capture_RecordingStopped;
            // The ring is reset and the rate taken before StartRecording, so no callback mixes old
            // samples with the new format. The rate is at least 8000.
            lock (_sync)
            {
                _ringWrite = 0;
                _ringCount = 0;
                _sampleRate = Math.Max(8_000, capture.WaveFormat.SampleRate);
            }
            _capture = capture;
            capture.StartRecording();
        }
        catch
        {
            // On failure the handlers are detached and the capture disposed. Poll tries again
            // after 3 s.
            if (capture != null)
            {
                capture.DataAvailable -= Capture_DataAvailable;
                capture.RecordingStopped -= Capture_RecordingStopped;
                capture.Dispose();
            }
            _capture = null;
            _retryAfter = DateTime.Now.AddSeconds(3);
        }
    }

    private void Capture_DataAvailable(object? sender, WaveInEventArgs e)
    {
        // The format comes from the sender, so samples are decoded with the format of the capture
        // that produced them.
        if (e.BytesRecorded <= 0 || sender is not WasapiLoopbackCapture capture) return;
        var format = capture.WaveFormat;
        var channels = Math.Max(1, format.Channels);
        var bytesPerSample = format.BitsPerSample / 8;
        // For example, 32-bit stereo float gives 4 bytes per sample and 8 per frame.
        var bytesPerFrame = bytesPerSample * channels;
        if (bytesPerSample <= 0 || bytesPerFrame <= 0) return;

        lock (_sync)
        {
            // Only whole frames are read, and a trailing partial frame is dropped. Channels are
            // averaged: for example, stereo values 0.5 and -0.1 give 0.2.
            for (var offset = 0; offset + bytesPerFrame <= e.BytesRecorded; offset += bytesPerFrame)
            {
                var mono = 0f;
                for (var channel = 0; channel < channels; channel++)
                {
                    mono += ReadSample(e.Buffer, offset + channel * bytesPerSample, format);
                }
                _ring[_ringWrite] = mono / channels;
                _ringWrite = (_ringWrite + 1) % RingLength;
                // Once the ring is full, each write overwrites the oldest sample.
                if (_ringCount < RingLength) _ringCount++;
            }
        }
    }

    private void Capture_RecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (_disposed) return;
        // The callback may run on an arbitrary thread; timer state is owned by the UI thread.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Checked again because Dispose may run before the queued action does.
            if (_disposed) return;
            StopCapture();
            // Waits 1 s before Poll starts a new capture.
            _retryAfter = DateTime.Now.AddSeconds(1);
        }));
    }

    private void Poll()
    {
        if (_disposed) return;
        if (_capture == null) TryStartCapture();

        lock (_sync)
        {
            // Nothing is published until 1024 samples have arrived, about 21 ms at 48 kHz.
            if (_ringCount < FftLength) return;
            // Adding RingLength keeps the index non-negative. For example, _ringWrite 100 gives
            // (100 - 1024 + 16384) % 16384 = 15460.
            var start = (_ringWrite - FftLength + RingLength) % RingLength;
            for (var i = 0; i < FftLength; i++)
            {
                _window[i] = _ring[(start + i) % RingLength];
            }
        }

        // Analysis runs after the lock is released, so the callback waits only for the copy.
        Analyze(_window, _sampleRate);
    }

    private void Analyze(float[] samples, int sampleRate)
    {
        for (var i = 0; i < FftLength; i++)
        {
            _fft[i].X = (float)(samples[i] * _hann[i]);
            _fft[i].Y = 0;
        }
        // Forward transform in place over 2^FftPower points.
        FastFourierTransform.FFT(true, FftPower, _fft);

        const double fMin = 55;
        // Bands span 55 Hz up to 16 kHz, or just under Nyquist at low rates. For example, at 22050
        // Hz the top is 11024 Hz.
        var fMax = Math.Min(16_000, sampleRate * 0.5 - 1);
        var ratio = fMax / fMin;
        // At 48 kHz each bin is 46.875 Hz wide.
        var binHz = (double)sampleRate / FftLength;
        for (var band = 0; band < BandCount; band++)
        {
            // Band edges are geometric. At 48 kHz the ratio is about 291, so band 0 spans about 55
            // to 63.4 Hz.
            var lowHz = fMin * Math.Pow(ratio, band / (double)BandCount);
            var highHz = fMin * Math.Pow(ratio, (band + 1) / (double)BandCount);
            // DC is excluded; keeping the Nyquist bin preserves the highest band.
            var first = Math.Clamp((int)Math.Floor(lowHz / binHz), 1, FftLength / 2 - 1);
            // last is at least first + 1, so every band reads at least one bin. At 48 kHz band 0
            // reads bin 1 alone (first 1, last 2), and low bands can share a bin.
            var last = Math.Clamp((int)Math.Ceiling(highHz / binHz), first + 1, FftLength / 2);

            double power = 0;
            for (var i = first; i < last; i++)
            {
                var mag = Math.Sqrt(_fft[i].X * _fft[i].X + _fft[i].Y * _fft[i].Y);
                power += mag * mag;
            }
            var rms = Math.Sqrt(power / Math.Max(1, last - first));
            // Maps -72 dB to 0 and -38 dB to 1, clamped. The 1e-7 keeps Log10 finite on silence.
            var normalized = Math.Clamp((20 * Math.Log10(rms + 1e-7) + 72) / 34, 0, 1);
            normalized = Math.Pow(normalized, 1.25);
            // The 1.25 power deepens quieter bands. The tilt then boosts higher bands, up to 1 +
            // 39/40 × 0.45 ≈ 1.44 for band 39, before the clamp below.
            normalized *= 1 + band / (double)BandCount * 0.45;
            var previous = _smoothed[band];
            // Bars rise fast and fall slowly. For example, falling from 0.5 toward 0 gives 0.42
            // after one frame, while rising covers 62% of the gap.
            var response = normalized > previous ? 0.62f : 0.16f;
            _smoothed[band] = (float)Math.Clamp(previous + (normalized - previous) * response, 0, 1);
        }

        Array.Copy(_smoothed, _published, BandCount);
        // A fresh clone is sent each time, so listeners can keep the array while the buffers keep
        // changing.
        SpectrumChanged?.Invoke((float[])_published.Clone());
    }

    private static float ReadSample(byte[] buffer, int offset, WaveFormat format)
    {
        // 32-bit float is checked first because 32-bit integer PCM has the same depth. Integer
        // samples are scaled by their range to about -1..1, and other depths read as 0.
        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            return BitConverter.ToSingle(buffer, offset);
        }
        return format.BitsPerSample switch
        {
            16 => BitConverter.ToInt16(buffer, offset) / 32768f,
            24 => Read24Bit(buffer, offset) / 8388608f,
            32 => BitConverter.ToInt32(buffer, offset) / 2147483648f,
            _ => 0,
        };
    }

    private static int Read24Bit(byte[] buffer, int offset)
    {
        var value = buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16);
        // Sign-extends the 24-bit value by filling the top byte with ones when bit 23 is set.
        return (value & 0x0080_0000) != 0 ? value | unchecked((int)0xff00_0000) : value;
    }

    private void StopCapture()
    {
        var capture = _capture;
        _capture = null;
        if (capture == null) return;
        // Handlers are detached before stopping, so a RecordingStopped raised by this stop doesn't
        // queue another stop and retry.
        capture.DataAvailable -= Capture_DataAvailable;
        capture.RecordingStopped -= Capture_RecordingStopped;
        try { capture.StopRecording(); }
        catch { /* Already stopped after an endpoint state change */ }
        capture.Dispose();
        lock (_sync)
        {
            _ringWrite = 0;
            _ringCount = 0;
        }
        // Smoothing history and output are cleared, and an all-zero spectrum is published so the
        // display drops to empty.
        Array.Clear(_smoothed, 0, _smoothed.Length);
        Array.Clear(_published);
        SpectrumChanged?.Invoke((float[])_published.Clone());
    }

    public void Dispose()
    {
        // Repeat calls return at once, and the flag also stops any callbacks still queued.
        if (_disposed) return;
        _disposed = true;
        _poll.Stop();
        _audio.DevicesChanged -= Restart;
        StopCapture();
    }
}
