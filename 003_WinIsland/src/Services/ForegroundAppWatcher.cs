/*
 * Reports when the user switches to another app's window: a WinEvent hook on foreground changes,
 * which runs on the thread that called Start. The first time a process is seen in this run it
 * counts as newly opened. Switches within the same process, to this program or to shell windows
 * are not reported.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinIsland.Models;

namespace WinIsland.Services;

public sealed class ForegroundAppWatcher : IDisposable
{
    private const uint EVENT_SYSTEM_FOREGROUND = 3;
    private const uint WINEVENT_OUTOFCONTEXT = 0;

    private delegate void WinEventProc(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint thread, uint time);

    /// <summary>
    /// The callback delegate is held in a field so the garbage collector cannot collect it while
    /// native code still holds it for the hook.
    /// </summary>
    private readonly WinEventProc _proc;
    /// <summary>
    /// Filled with every process id running at Start, so only processes started afterwards are
    /// reported as newly opened.
    /// </summary>
    private readonly HashSet<int> _seen = [];
    private IntPtr _hook;
    /// <summary>
    /// Holds the process of the last foreground window. It is set before the shell-name check, so
    /// switching from an app to Explorer and back reports the app a second time.
    /// </summary>
    private int _lastProcessId;

    public ForegroundAppWatcher()
    {
        _proc = OnForeground;
    }

    public event Action<AppSwitchInfo>? Changed;

    public void Start()
    {
        foreach (var process in Process.GetProcesses())
        {
            _seen.Add(process.Id);
            process.Dispose();
        }
        // Event range is the foreground event only, and process and thread ids of 0 cover every
        // process. Out-of-context callbacks arrive through the message loop of the thread that
        // calls Start. A zero handle means no events arrive and Dispose has nothing to unhook.
        _hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, _proc, 0, 0, WINEVENT_OUTOFCONTEXT);
    }

    private void OnForeground(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        if (hwnd == IntPtr.Zero) return;
        GetWindowThreadProcessId(hwnd, out var processId);
        var pid = (int)processId;
        // A pid of 0 means the window was gone or the lookup failed; this program's own windows
        // and repeats within one process stop here too.
        if (pid == 0 || pid == Environment.ProcessId || pid == _lastProcessId) return;
        _lastProcessId = pid;
        try
        {
            using var process = Process.GetProcessById(pid);
            // Shell processes are dropped by name, so the Start menu, search and desktop clicks do
            // not show as app switches.
            if (process.ProcessName is "explorer" or "ShellExperienceHost" or "StartMenuExperienceHost" or "SearchHost") return;
            var title = new StringBuilder(256);
            GetWindowText(hwnd, title, title.Capacity);
            string? path = null;
            // Reading MainModule can throw for processes this one may not inspect. Then there is
            // no path, so the name falls back to the process name and there is no icon.
            try { path = process.MainModule?.FileName; } catch (Exception) { }
            var name = path is not null ? FileVersionInfo.GetVersionInfo(path).FileDescription : null;
            // HashSet.Add returns true only the first time a pid is seen, which is what makes the
            // first switch to a new process count as newly opened.
            Changed?.Invoke(new AppSwitchInfo
            {
                IsNewlyOpened = _seen.Add(pid),
                DisplayName = string.IsNullOrWhiteSpace(name) ? process.ProcessName : name,
                WindowTitle = title.ToString(),
                ProcessName = process.ProcessName,
                Icon = path is not null ? LoadIcon(path) : null,
            });
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }

    private static ImageSource? LoadIcon(string path)
    {
        var icon = ExtractIcon(IntPtr.Zero, path, 0);
        // ExtractIcon returns 0 when the file has no icon and 1 when the file is not an
        // executable, DLL or icon file; neither is a real handle.
        if (icon == IntPtr.Zero || icon == (IntPtr)1) return null;
        try
        {
            var source = Imaging.CreateBitmapSourceFromHIcon(icon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing lets the bitmap be read from threads other than the hook thread. The
            // finally block frees the native icon handle whether or not the conversion succeeds.
            source.Freeze();
            return source;
        }
        finally { DestroyIcon(icon); }
    }

    public void Dispose()
    {
        // Unhooking stops all further callbacks. Zeroing the field makes a second Dispose do
        // nothing.
        if (_hook != IntPtr.Zero) UnhookWinEvent(_hook);
        _hook = IntPtr.Zero;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr module, WinEventProc proc, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ExtractIcon(IntPtr instance, string path, int index);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);
}
