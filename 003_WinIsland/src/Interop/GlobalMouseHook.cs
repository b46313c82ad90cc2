/*
 * A low-level mouse hook (WH_MOUSE_LL) that reports every left or right button press anywhere on
 * the screen, in physical screen coordinates. It installs itself when created, so it must be
 * created on a thread with a message loop (the UI thread), and removes itself on Dispose.
 */
using System.Runtime.InteropServices;

namespace WinIsland.Interop;

public sealed class GlobalMouseHook : IDisposable
{
    private const int WH_MOUSE_LL = 14;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;

    private delegate IntPtr LowLevelMouseProc(int code, IntPtr wParam, IntPtr lParam);

    // Held in a field so the collector never frees the delegate Windows calls.
    private readonly LowLevelMouseProc _proc;
    private IntPtr _hook;

    public GlobalMouseHook()
    {
        _proc = HookProc;
        try
        {
            _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(null), 0);
        }
        catch (DllNotFoundException)
        {
            _hook = IntPtr.Zero;
        }
        catch (EntryPointNotFoundException)
        {
            _hook = IntPtr.Zero;
        }
    }

    public event Action<Native.POINT>? Clicked;

    public bool IsActive => _hook != IntPtr.Zero;

    private IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && (wParam == WM_LBUTTONDOWN || wParam == WM_RBUTTONDOWN))
        {
            var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            Clicked?.Invoke(info.pt);
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        public Native.POINT pt;
        public uint mouseData;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);
}
