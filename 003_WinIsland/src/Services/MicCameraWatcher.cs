/*
 * Polls the current user's capability consent registry and the Caps Lock toggle every two seconds.
 * It raises Changed only when the microphone, camera or Caps Lock flag flips. Start takes one
 * reading at once, then a DispatcherTimer repeats Poll, so Changed fires on the dispatcher of the
 * thread that built the watcher. IsCapabilityInUse walks the per-app subkeys, and IsActive judges
 * each one from its start and stop timestamps.
 */
using System.Windows.Threading;
using Microsoft.Win32;
using WinIsland.Interop;

namespace WinIsland.Services;

public sealed class MicCameraWatcher : IDisposable
{
    private const string ConsentRoot = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";

    // 麦克风/摄像头偶尔有一瞬间占用, 2s 足够且不抢 CPU
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };

    private bool _mic;
    private bool _camera;
    private bool _caps;

    public bool MicrophoneInUse => _mic;
    public bool CameraInUse => _camera;
    public bool CapsLockOn => _caps;

    public event Action? Changed;

    public void Start()
    {
        Poll();
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    private void Poll()
    {
        var mic = IsCapabilityInUse("microphone");
        var camera = IsCapabilityInUse("camera");
        // The low bit of GetKeyState is the toggle state, so this reads whether Caps Lock is
        // latched on, not whether the key is being held.
        var caps = (Native.GetKeyState(Native.VK_CAPITAL) & 1) != 0;
        // All three fields are stored together and one event covers any change, so listeners read
        // the properties to learn which one moved.
        if (mic != _mic || camera != _camera || caps != _caps)
        {
            _mic = mic;
            _camera = camera;
            _caps = caps;
            Changed?.Invoke();
        }
    }

    // 规则: LastUsedTimeStart!=0 且 LastUsedTimeStop==0 表示进行中. 某些版本值为非
    // 数字, 转换失败时安全地视作未占用. NonPackaged 桌面应用有额外一层进程
    // 子项需要递归进去.
    private static bool IsCapabilityInUse(string capability)
    {
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(ConsentRoot + "\\" + capability);
            if (root == null) return false;

            // The first app key that reports active ends the search with true; a registry
            // exception such as denied access falls through to false.
            foreach (var name in root.GetSubKeyNames())
            {
                if (name.Equals("NonPackaged", StringComparison.OrdinalIgnoreCase))
                {
                    using var nonPackaged = root.OpenSubKey(name);
                    if (nonPackaged == null) continue;
                    foreach (var app in nonPackaged.GetSubKeyNames())
                    {
                        using var key = nonPackaged.OpenSubKey(app);
                        if (IsActive(key)) return true;
                    }
                }
                else
                {
                    using var key = root.OpenSubKey(name);
                    if (IsActive(key)) return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    private static bool IsActive(RegistryKey? key)
    {
        if (key == null) return false;
        try
        {
            var start = key.GetValue("LastUsedTimeStart");
            var stop = key.GetValue("LastUsedTimeStop");
            // Both values must come back as 64-bit integers; a missing value or another registry
            // type leaves that app counted as idle.
            if (start is long s && stop is long e)
                return e == 0 && s != 0; // 已开始且未结束
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Stopping the timer only ends polling; the Tick handler and the Changed subscribers stay
    /// attached.
    /// </summary>
    public void Dispose() => _timer.Stop();
}
