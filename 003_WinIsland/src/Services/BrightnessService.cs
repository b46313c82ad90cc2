/*
 * Tracks and sets the brightness of the first physical monitor behind the monitor at screen point
 * (0, 0) and reports it as a 0–100 percentage. Start runs setup at once, retries it on a 600 ms UI
 * timer, and polls the monitor every 1.5 s on a thread-pool timer. Setup fills in the handle and
 * range and sets the availability flag. Poll and SetPercent read those values, and Dispose clears
 * them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WinIsland.Interop;
using static WinIsland.Interop.Native;

namespace WinIsland.Services;

public sealed class BrightnessService : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Held by background writes and by Dispose, so handles are not destroyed mid-write while
    /// SetPercent on the UI thread never waits for a write to finish.
    /// </summary>
    private readonly object _writeGate = new();
    private readonly DispatcherTimer _uiTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private Timer? _pollTimer;
    /// <summary>
    /// The whole array is kept so Dispose can release every handle, even though only the first one
    /// is used.
    /// </summary>
    private PHYSICAL_MONITOR[]? _monitors;
    private nint _handle;
    private uint _minimum;
    private uint _maximum;
    private int _percent;
    private int _lastReported = -1;
    /// <summary>
    /// Set by SetPercent so that readings taken right after a write are skipped.
    /// </summary>
    private DateTime _ignorePollUntil = DateTime.MinValue;
    private DateTime _nextRetry = DateTime.MinValue;
    private int _zeroStreak; // consecutive 0% samples
    private bool _polling;
    private volatile bool _available;
    private volatile bool _disposed;

    public bool IsAvailable => _available;
    public int Percent => _percent;
    public event Action<int>? Changed;

    public void Start()
    {
        TryInitialize();

        // UI-thread timer that retries initialization until a monitor responds.
        _uiTimer.Tick += (_, _) => TryInitialize();
        _uiTimer.Start();

        _pollTimer = new Timer(_ => Poll(), null, dueTime: 1500, period: 1500);
    }

    private void TryInitialize()
    {
        // Skipping during a backoff keeps the 600 ms timer from probing every tick after a
        // failure.
        if (_disposed || _available || DateTime.Now < _nextRetry)
        {
            return;
        }

        try
        {
            var monitor = Native.MonitorFromPoint(new POINT(0, 0), 1);
            if (monitor == nint.Zero
                || !Native.GetNumberOfPhysicalMonitorsFromHMONITOR(monitor, out uint count)
                || count == 0)
            {
                _nextRetry = DateTime.Now.AddSeconds(10);
                return;
            }

            var monitors = new PHYSICAL_MONITOR[(int)count];
            if (!Native.GetPhysicalMonitorsFromHMONITOR(monitor, count, monitors))
            {
                _nextRetry = DateTime.Now.AddSeconds(10);
                return;
            }

            // Only the first physical monitor is controlled.
            var handle = monitors[0].hPhysicalMonitor;
            if (!Native.GetMonitorBrightness(handle, out uint min, out uint current, out uint max)
                || max <= min)
            {
                Native.DestroyPhysicalMonitors(count, monitors);
                _nextRetry = DateTime.Now.AddSeconds(10);
                return;
            }

            lock (_gate)
            {
                _monitors = monitors;
                _handle = handle;
                _minimum = min;
                _maximum = max;
                // The percentage is relative to the device's range. With min 10, max 110 and
                // current 60, this gives 50.
                _percent = Math.Clamp((int)Math.Round((Math.Max(current, min) - min) * 100d / (max - min)), 0, 100);
                _lastReported = _percent;
                _available = true;
            }

            // Once a monitor answers, only Poll can call setup again, and it does so only while
            // the service is unavailable.
            _uiTimer.Stop();
            Changed?.Invoke(_percent);
        }
        catch
        {
            _nextRetry = DateTime.Now.AddSeconds(15);
        }
    }

    private void Poll()
    {
        if (!_available || _polling)
        {
            // Poll runs on a thread-pool thread, so setup is sent to the UI dispatcher instead of
            // being run here.
            Application.Current?.Dispatcher.BeginInvoke(TryInitialize);
            return;
        }

        _polling = true;
        System.Threading.Monitor.Enter(_gate);
        try
        {
            // Checked under the lock, so a Dispose or SetPercent that got in first is seen. The
            // ignore window keeps a reading taken before the device applies a SetPercent write
            // from undoing the value just reported.
            if (!_available || DateTime.UtcNow < _ignorePollUntil)
            {
                return;
            }

            if (!Native.GetMonitorBrightness(_handle, out _, out uint value, out _))
            {
                return;
            }

            // Raising readings below the minimum to the minimum keeps the unsigned subtraction
            // below from wrapping.
            if (value <= _minimum)
            {
                value = _minimum;
            }

            uint range = _maximum - _minimum;
            if (range == 0)
            {
                return;
            }

            int percent = (int)Math.Round((value - _minimum) * 100d / range);
            percent = Math.Clamp(percent, 0, 100);

            // A 0 reading after a clearly non-zero value must be seen on two
            // consecutive polls before it is reported.
            if (percent == 0 && _lastReported > 5 && ++_zeroStreak < 2)
            {
                return;
            }
            _zeroStreak = 0;

            if (Math.Abs(percent - _lastReported) >= 1)
            {
                _lastReported = percent;
                _percent = percent;
                Application.Current?.Dispatcher.BeginInvoke(() => { if (_lastReported == percent) Changed?.Invoke(percent); });
            }
        }
        catch
        {
        }
        finally
        {
            System.Threading.Monitor.Exit(_gate);
            _polling = false;
        }
    }

    public void SetPercent(int percent)
    {
        if (!_available)
        {
            return;
        }

        lock (_gate)
        {
            percent = Math.Clamp(percent, 0, 100);
            _percent = percent;
            _lastReported = percent;
            _zeroStreak = 0;
            _ignorePollUntil = DateTime.UtcNow.AddMilliseconds(1200);
        }

        // The values are copied so the background write uses the range that was in effect when it
        // was called.
        var handle = _handle;
        var min = _minimum;
        var max = _maximum;
        // With min 20, max 80 and 50%, the target is 20 + 30 = 50.
        uint target = min + (uint)Math.Round(percent / 100d * (max - min));
        _ = Task.Run(() =>
        {
            try
            {
                lock (_writeGate)
                {
                    if (_available)
                    {
                        Native.SetMonitorBrightness(handle, target);
                    }
                }
            }
            catch
            {
            }
        });

        // This is raised on the caller's thread before the device write completes.
        Changed?.Invoke(percent);
    }

    public void Dispose()
    {
        _uiTimer.Stop();
        _pollTimer?.Dispose();
        lock (_gate)
        lock (_writeGate)
        {
            if (_monitors != null)
            {
                try
                {
                    Native.DestroyPhysicalMonitors((uint)_monitors.Length, _monitors);
                }
                catch
                {
                }
                _monitors = null;
            }

            _handle = nint.Zero;
            // Clearing this makes later SetPercent calls do nothing.
            _available = false;
            _disposed = true;
        }
    }
}
