/*
 * Keeps a cached reading of the default output device's master volume, mute state and normalized
 * peak level. It uses three UI-thread timers: 300 ms for volume and mute, 25 ms for the peak
 * meter, and 2 s for default-device changes. TryInitialize creates the endpoint and meter COM
 * objects on demand, each with its own retry time, so a failure backs off for seconds instead of
 * retrying on every tick. Repeated failed reads or a device switch release the objects and rebuild
 * them. Readings pass through ApplyReading and PublishPeak, which filter spurious zeros and jitter
 * before raising events. Nothing polls until Start is called.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;
using WinIsland.Interop;
using static WinIsland.Interop.CoreAudio;

namespace WinIsland.Services;

/// <summary>
/// System master volume and mute backed by the default render endpoint. Polled at
/// 300 ms; writes go straight to the endpoint and raise <see cref="Changed"/> so the
/// pill tracks changes made anywhere.
/// </summary>
public sealed class AudioService : IDisposable
{
    private readonly DispatcherTimer _poll = new()
    {
        Interval = TimeSpan.FromMilliseconds(300),
    };

    private readonly DispatcherTimer _meterPoll = new()
    {
        Interval = TimeSpan.FromMilliseconds(25),
    };

    private readonly DispatcherTimer _devicePoll = new()
    {
        Interval = TimeSpan.FromSeconds(2),
    };

    private IAudioEndpointVolume? _endpoint;
    /// <summary>
    /// Earliest time another endpoint creation is tried. MinValue means try at the next chance.
    /// </summary>
    private DateTime _nextRetry = DateTime.MinValue;
    private IAudioMeterInformation? _meter;
    private DateTime _meterNextRetry = DateTime.MinValue;
    /// <summary>
    /// Id of the device the cached objects belong to. It stays empty until the first successful
    /// creation, and while it is empty PollDefaultDevice does nothing.
    /// </summary>
    private string _deviceId = string.Empty;
    private bool _muted;
    private float _volume;
    private float _peak;
    /// <summary>
    /// Stays false until the first accepted reading. So the first reading always counts as a
    /// change, and the zero filter can't reject it.
    /// </summary>
    private bool _hasReading;
    /// <summary>
    /// Counts consecutive suspicious zero-volume reads in ApplyReading.
    /// </summary>
    private int _zeroStreak;
    /// <summary>
    /// Counts consecutive failed volume or mute reads. Five in a row rebuild the endpoint.
    /// </summary>
    private int _readFailures;
    private int _meterFailures;

    /// <summary>
    /// False while the endpoint is missing, for example during a retry back-off.
    /// </summary>
    public bool IsAvailable => _endpoint != null;
    public float Volume => _volume;
    public bool IsMuted => _muted;
    public float Peak => _peak;

    /// <summary>Raised on the UI thread whenever volume or mute changes, by us or by other apps.</summary>
    public event Action<float, bool>? Changed;

    /// <summary>High-rate peak level for visualization, independent of <see cref="Changed"/> throttling.</summary>
    public event Action<float>? PeakChanged;

    public event Action? DevicesChanged;

    public void Start()
    {
        // Runs before the timers start, so the cached values can be filled before the first tick.
        TryInitialize();
        _poll.Tick += (_, _) => Poll();
        _poll.Start();
        _meterPoll.Tick += (_, _) => PollMeter();
        _meterPoll.Start();
        _devicePoll.Tick += (_, _) => PollDefaultDevice();
        _devicePoll.Start();
    }

    internal IReadOnlyList<AudioEndpoint> GetOutputDevices() => CoreAudio.GetRenderEndpoints();

    internal bool SetDefaultDevice(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        // Picking the device already in use counts as success and changes nothing in Windows. The
        // id comparison ignores case.
        if (string.Equals(deviceId, _deviceId, StringComparison.OrdinalIgnoreCase)) return true;
        if (!CoreAudio.SetDefaultRenderDevice(deviceId)) return false;

        // The selected endpoint stays authoritative. The device polling below
        // only reconciles changes made by Windows or another mixer.
        _deviceId = deviceId;
        // Rebuilding right away and raising DevicesChanged lets listeners such as the spectrum
        // capture switch devices without waiting up to 2 s for PollDefaultDevice.
        ReinitializeEndpoint();
        DevicesChanged?.Invoke();
        return true;
    }

    private void TryInitialize()
    {
        if (_endpoint == null && DateTime.Now >= _nextRetry)
        {
            try
            {
                _endpoint = CoreAudio.CreateEndpointVolume();
                if (_endpoint != null)
                {
                    // The device id is captured together with the endpoint, and PollDefaultDevice
                    // compares against it.
                    _deviceId = CoreAudio.GetDefaultRenderDeviceId() ?? string.Empty;
                    var volumeHr = _endpoint.GetMasterVolumeLevelScalar(out var volume);
                    var muteHr = _endpoint.GetMute(out var muted);
                    // A reading is applied only when both calls return a non-negative HRESULT.
                    // Otherwise the endpoint is kept, and Poll tries the reads again.
                    if (volumeHr >= 0 && muteHr >= 0)
                    {
                        _readFailures = 0;
                        if (ApplyReading(volume, muted)) Changed?.Invoke(_volume, _muted);
                    }
                }
            }
            catch
            {
                _endpoint = null;
            }

            // Both a null result and an exception set a 5 s back-off.
            if (_endpoint == null) _nextRetry = DateTime.Now.AddSeconds(5);
        }

        // The meter is created on its own retry schedule, so either object can exist without the
        // other.
        if (_meter == null && DateTime.Now >= _meterNextRetry)
        {
            try
            {
                _meter = CoreAudio.CreateAudioMeterInformation();
                _meterFailures = 0;
            }
            catch
            {
                _meter = null;
            }

            if (_meter == null) _meterNextRetry = DateTime.Now.AddSeconds(5);
        }
    }

    private void Poll()
    {
        if (_endpoint == null)
        {
            // Poll and PollMeter both call TryInitialize, which tries only the missing object and
            // returns quickly while its retry time hasn't passed.
            TryInitialize();
            return;
        }
        try
        {
            var volumeHr = _endpoint.GetMasterVolumeLevelScalar(out var volume);
            var muteHr = _endpoint.GetMute(out var muted);
            if (volumeHr < 0 || muteHr < 0)
            {
                // A read can transiently fail for a bad-device error during a
                // render-format change. Recreate the endpoint only after it persists.
                if (++_readFailures >= 5)
                {
                    _readFailures = 0;
                    ReinitializeEndpoint();
                }
                return;
            }

            _readFailures = 0;
            if (ApplyReading(volume, muted)) Changed?.Invoke(_volume, _muted);
        }
        catch
        {
            // The endpoint can vanish when the audio device changes; retry later.
            _endpoint = null;
            // An exception drops the endpoint with a 3 s back-off instead of rebuilding at once.
            _nextRetry = DateTime.Now.AddSeconds(3);
        }
    }

    private void PollMeter()
    {
        if (_meter == null)
        {
            TryInitialize();
            return;
        }

        try
        {
            if (_meter.GetPeakValue(out var peak) < 0)
            {
                // The meter uses the same five-strike rule, which is about 125 ms at its 25 ms
                // tick.
                if (++_meterFailures >= 5)
                {
                    _meterFailures = 0;
                    ReinitializeMeter();
                }
                return;
            }

            _meterFailures = 0;
            PublishPeak(peak);
        }
        catch
        {
            // An exception rebuilds the meter at once. ReinitializeMeter clears its retry time.
            ReinitializeMeter();
        }
    }

    private void PublishPeak(float peak)
    {
        var visualValue = NormalizePeak(peak);
        // Changes of 0.006 or less are dropped, except that a fall from above 0.0001 down to near
        // zero is always published. For example, 0.004 to 0 is published, but 0.500 to 0.505 is
        // not.
        if (Math.Abs(visualValue - _peak) <= 0.006f && (visualValue > 0.0001f || _peak <= 0.0001f)) return;
        _peak = visualValue;
        PeakChanged?.Invoke(_peak);
    }

    private static float NormalizePeak(float peak)
    {
        if (!float.IsFinite(peak) || peak <= 0) return 0;
        // Raising to the 0.55 power lifts quiet levels while 1 stays 1. For example, a raw peak of
        // 0.1 becomes about 0.28. NaN, infinity and non-positive values read as 0.
        return MathF.Pow(Math.Clamp(peak, 0, 1), 0.55f);
    }

    private bool ApplyReading(float volume, bool muted)
    {
        volume = Math.Clamp(volume, 0f, 1f);
        // A single zero read with mute off can be WASAPI coughing up a bogus value;
        // two in a row is genuinely silence. Mute deliberately reads as zero.
        if (volume <= 0.001f && !muted && _hasReading && _volume > 0.02f && ++_zeroStreak < 2) return false;
        _zeroStreak = 0;

        // A change is reported for the first reading, for a mute flip, or for a volume move over
        // 0.004. Smaller drifts are stored without raising Changed.
        var changed = !_hasReading || Math.Abs(volume - _volume) > 0.004f || muted != _muted;
        _volume = volume;
        _muted = muted;
        _hasReading = true;
        return changed;
    }

    /// <summary>
    /// Values are clamped to 0..1. On success the cache updates at once instead of waiting for a
    /// poll, and a muted endpoint is also unmuted, so raising the volume makes it audible.
    /// </summary>
    public void SetVolume(double scalar)
    {
        if (_endpoint == null) return;
        scalar = Math.Clamp(scalar, 0, 1);
        try
        {
            var context = Guid.Empty;
            var hr = _endpoint.SetMasterVolumeLevelScalar((float)scalar, ref context);
            if (hr < 0) return;
            _volume = (float)scalar;
            _hasReading = true;
            _zeroStreak = 0;
            if (_muted && _endpoint.SetMute(false, ref context) >= 0)
            {
                _muted = false;
            }
            Changed?.Invoke(_volume, _muted);
        }
        catch
        {
            // Endpoint went away mid-drag; the next poll re-initializes.
        }
    }

    public void ToggleMute()
    {
        if (_endpoint == null) return;
        try
        {
            var context = Guid.Empty;
            // The new state is the opposite of the cached _muted. Poll keeps that cache in step
            // with changes made by other apps within about 300 ms.
            if (_endpoint.SetMute(!_muted, ref context) < 0) return;
            _muted = !_muted;
            Changed?.Invoke(_volume, _muted);
        }
        catch
        {
            // Endpoint went away mid-toggle; the next poll re-initializes.
        }
    }

    private void PollDefaultDevice()
    {
        var current = CoreAudio.GetDefaultRenderDeviceId();
        // Nothing happens if no device is known yet, if the current default can't be read, or if
        // it matches (ignoring case). Only a real switch rebuilds.
        if (string.IsNullOrEmpty(_deviceId) || string.IsNullOrEmpty(current)
            || string.Equals(current, _deviceId, StringComparison.OrdinalIgnoreCase)) return;
        _deviceId = current;
        ReinitializeEndpoint();
        DevicesChanged?.Invoke();
    }

    private void ReinitializeEndpoint()
    {
        if (_endpoint != null)
        {
            try { Marshal.ReleaseComObject(_endpoint); }
            catch { /* Already released */ }
            _endpoint = null;
        }
        // The meter is released along with the endpoint, and ReleaseMeter also publishes a zero
        // peak.
        ReleaseMeter();
        _zeroStreak = 0;
        // The retry time is cleared so TryInitialize creates the new endpoint right away.
        _nextRetry = DateTime.MinValue;
        TryInitialize();
    }

    private void ReinitializeMeter()
    {
        ReleaseMeter();
        _meterNextRetry = DateTime.MinValue;
        TryInitialize();
    }

    private void ReleaseMeter()
    {
        if (_meter != null)
        {
            try { Marshal.ReleaseComObject(_meter); }
            catch { /* Already released */ }
            _meter = null;
        }

        // A nonzero peak is pushed to zero once, so visuals don't stay at the last level.
        if (_peak > 0)
        {
            _peak = 0;
            PeakChanged?.Invoke(_peak);
        }
    }

    public void Dispose()
    {
        // The timers stop first, so no tick can recreate objects after they are released.
        _poll.Stop();
        _meterPoll.Stop();
        _devicePoll.Stop();
        if (_endpoint != null)
        {
            try { Marshal.ReleaseComObject(_endpoint); }
            catch { /* Already released */ }
            _endpoint = null;
        }
        ReleaseMeter();
    }
}
