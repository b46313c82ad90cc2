/*
 * Samples CPU, memory, the system disk and network throughput once a second on the UI thread and
 * keeps the last 60 samples of each for the sparklines. CPU comes from GetSystemTimes, memory
 * from GlobalMemoryStatusEx, network from the byte counters of the active adapters.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace WinIsland.Services;

public sealed class SystemMonitor : IDisposable
{
    private const int HistoryLength = 60;

    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher thread it was created on, which keeps
    /// sampling and the Updated handlers on the UI thread.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Queue<double> _cpu = new(), _ram = new(), _net = new();
    /// <summary>
    /// Cumulative counters from the previous call; a _lastKernel of zero means no baseline yet.
    /// </summary>
    private ulong _lastIdle, _lastKernel, _lastUser;
    /// <summary>
    /// The value -1 marks that no network baseline has been taken.
    /// </summary>
    private long _lastReceived = -1, _lastSent = -1;
    private DateTime _lastNetSample;

    public event Action? Updated;

    public TimeSpan Uptime => TimeSpan.FromMilliseconds(Environment.TickCount64);
    public double CpuPercent { get; private set; }
    public double RamPercent { get; private set; }
    public double DownBytesPerSecond { get; private set; }
    public double UpBytesPerSecond { get; private set; }
    /// <summary>
    /// Each read builds a new array, oldest sample first, so callers can hold it while the queue
    /// keeps changing.
    /// </summary>
    public double[] CpuSamples => [.. _cpu];
    public double[] RamSamples => [.. _ram];
    public double[] NetSamples => [.. _net];
    public string RamUsedText { get; private set; } = string.Empty;
    public string DiskText { get; private set; } = string.Empty;
    public string AdapterText { get; private set; } = string.Empty;

    public void Start()
    {
        _timer.Tick += (_, _) => Sample();
        // Sampling once before the timer starts gives memory and disk at once. CPU and network
        // only set their baselines here, so their histories begin on the first tick.
        Sample();
        _timer.Start();
    }

    private void Sample()
    {
        SampleCpu();
        SampleMemory();
        SampleDisk();
        SampleNetwork();
        Updated?.Invoke();
    }

    private void SampleCpu()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return;
        if (_lastKernel != 0)
        {
            // Kernel time includes idle time.
            var total = (kernel - _lastKernel) + (user - _lastUser);
            // Worked example between two calls: kernel +400, user +100 and idle +300 give a total
            // of 500 and busy time of 200, which is 40%.
            var busy = total - (idle - _lastIdle);
            // A zero interval gives 0 instead of dividing by zero. The clamp keeps counter jitter
            // inside 0–100.
            CpuPercent = total == 0 ? 0 : Math.Clamp(busy * 100.0 / total, 0, 100);
            Push(_cpu, CpuPercent);
        }
        (_lastIdle, _lastKernel, _lastUser) = (idle, kernel, user);
    }

    private void SampleMemory()
    {
        // GlobalMemoryStatusEx requires dwLength to hold the structure size before the call.
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (!GlobalMemoryStatusEx(ref status) || status.ullTotalPhys == 0) return;
        var used = status.ullTotalPhys - status.ullAvailPhys;
        RamPercent = used * 100.0 / status.ullTotalPhys;
        // Dividing by 2^30 gives binary gigabytes, so 8589934592 bytes used prints as 8.0.
        RamUsedText = $"{used / 1073741824.0:0.0} / {status.ullTotalPhys / 1073741824.0:0.0} GB";
        Push(_ram, RamPercent);
    }

    private void SampleDisk()
    {
        try
        {
            // The root of the system directory is used, so C:\Windows\system32 gives C:\. If no
            // root is found, C:\ is used.
            var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            var drive = new DriveInfo(root);
            var used = drive.TotalSize - drive.AvailableFreeSpace;
            // The trailing backslash is trimmed, so the text reads like "C: 120 / 476 GB", in
            // whole gigabytes.
            DiskText = $"{root.TrimEnd('\\')} {used / 1073741824.0:0} / {drive.TotalSize / 1073741824.0:0} GB";
        }
        catch (Exception) { DiskText = string.Empty; }
    }

    private void SampleNetwork()
    {
        long received = 0, sent = 0;
        var names = new List<string>();
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only adapters that are up count, and loopback and tunnel adapters are skipped.
                if (adapter.OperationalStatus != OperationalStatus.Up
                    || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var stats = adapter.GetIPStatistics();
                received += stats.BytesReceived;
                sent += stats.BytesSent;
                names.Add(adapter.Name);
            }
        }
        catch (NetworkInformationException) { return; }

        var now = DateTime.UtcNow;
        if (_lastReceived >= 0)
        {
            // A floor of 1 ms keeps a near-zero interval from dividing by zero.
            var seconds = Math.Max((now - _lastNetSample).TotalSeconds, 0.001);
            // The counters are summed over whichever adapters are up, so the total can fall when
            // one drops out; such a drop counts as zero rather than a negative rate. Going from
            // 2,000,000 to 3,000,000 bytes in one second gives 1,000,000 B/s.
            DownBytesPerSecond = Math.Max(received - _lastReceived, 0) / seconds;
            UpBytesPerSecond = Math.Max(sent - _lastSent, 0) / seconds;
            // The network history holds download plus upload combined as one line.
            Push(_net, DownBytesPerSecond + UpBytesPerSecond);
        }
        (_lastReceived, _lastSent, _lastNetSample) = (received, sent, now);
        AdapterText = string.Join(" · ", names);
    }

    private static void Push(Queue<double> history, double value)
    {
        history.Enqueue(value);
        while (history.Count > HistoryLength) history.Dequeue();
    }

    public void Dispose() => _timer.Stop();

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);
}
