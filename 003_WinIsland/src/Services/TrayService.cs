/*
 * The notification-area icon, through Shell_NotifyIcon (Windows Forms stays off). A left click
 * toggles the island; a right click opens a menu with show/hide, settings, a test notification
 * and exit. Messages reach a hidden HwndSource window on the UI thread.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace WinIsland.Services;

/// <summary>
/// Owns one notification-area icon whose callback messages arrive at a zero-size HwndSource window.
/// WndProc filters those messages and turns clicks into the four events: a left click raises its
/// event directly, and a right click goes through a modal popup menu. The constructor creates the
/// window before the icon, because the icon data carries the window handle. Dispose removes the
/// icon before destroying that window. Event handlers run synchronously inside the window
/// procedure.
/// </summary>
public sealed class TrayService : IDisposable
{
    /// <summary>
    /// WM_APP (0x8000) plus one, a private message id. The shell posts it to the window with the
    /// mouse message in lParam, and WndProc switches on that value.
    /// </summary>
    private const int WM_APP_TRAY = 0x8000 + 1;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONUP = 0x0205;
    private const int NIM_ADD = 0, NIM_DELETE = 2;
    private const int NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;
    private const uint MF_STRING = 0, MF_SEPARATOR = 0x800;
    private const uint TPM_RETURNCMD = 0x100, TPM_RIGHTBUTTON = 0x2;
    /// <summary>
    /// TrackPopupMenu with TPM_RETURNCMD returns the chosen id, or 0 when the menu is dismissed,
    /// and 0 matches no case below.
    /// </summary>
    private const int CmdToggle = 1, CmdSettings = 2, CmdTest = 3, CmdExit = 4;

    private readonly HwndSource _window;
    private NOTIFYICONDATA _data;
    /// <summary>
    /// Set only when NIM_ADD succeeded, so Dispose asks the shell to delete an icon it actually
    /// added, and a second Dispose skips the delete.
    /// </summary>
    private bool _added;

    public TrayService()
    {
        // Zero size and style 0 keep the window invisible; it only owns the icon and receives its
        // messages.
        _window = new HwndSource(new HwndSourceParameters("WinIslandTray") { Width = 0, Height = 0, WindowStyle = 0 });
        _window.AddHook(WndProc);
        // hWnd together with uID 1 identifies the icon, so the NIM_DELETE call in Dispose reuses
        // this same struct; cbSize tells the shell which struct layout it was given.
        _data = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = _window.Handle,
            uID = 1,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_APP_TRAY,
            hIcon = LoadIcon(IntPtr.Zero, new IntPtr(32512)),  // IDI_APPLICATION
            szTip = "WinIsland",
        };
        _added = Shell_NotifyIcon(NIM_ADD, ref _data);
    }

    public event Action? ToggleRequested;
    public event Action? SettingsRequested;
    public event Action? TestNotificationRequested;
    public event Action? ExitRequested;

    /// <summary>
    /// Returning zero with handled left false lets every other message continue through default
    /// processing; only the two click notifications are marked handled.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_APP_TRAY) return IntPtr.Zero;
        // Without NIM_SETVERSION the icon keeps the default callback form, where lParam is the
        // mouse message itself; button-down and move notifications fall through unhandled.
        switch ((int)lParam)
        {
            case WM_LBUTTONUP:
                ToggleRequested?.Invoke();
                handled = true;
                break;
            case WM_RBUTTONUP:
                ShowMenu();
                handled = true;
                break;
        }
        return IntPtr.Zero;
    }

    private void ShowMenu()
    {
        // A new menu is built on every right click and destroyed before the method returns, so no
        // menu handle outlives the call.
        var menu = CreatePopupMenu();
        AppendMenu(menu, MF_STRING, CmdToggle, "显示/隐藏");
        AppendMenu(menu, MF_STRING, CmdSettings, "设置");
        AppendMenu(menu, MF_STRING, CmdTest, "测试通知");
        AppendMenu(menu, MF_SEPARATOR, 0, null);
        AppendMenu(menu, MF_STRING, CmdExit, "退出");
        WinIsland.Interop.Native.GetCursorPos(out var point);
        // The menu closes when the user clicks elsewhere only if the owner is foreground.
        SetForegroundWindow(_window.Handle);
        // Blocks in a modal loop until an item is picked or the menu is dismissed; TPM_RETURNCMD
        // makes it return the item id instead of posting WM_COMMAND.
        var command = TrackPopupMenu(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, point.X, point.Y, 0, _window.Handle, IntPtr.Zero);
        // The command id is already in hand, so the menu can be destroyed before any event runs.
        DestroyMenu(menu);
        switch (command)
        {
            case CmdToggle: ToggleRequested?.Invoke(); break;
            case CmdSettings: SettingsRequested?.Invoke(); break;
            case CmdTest: TestNotificationRequested?.Invoke(); break;
            case CmdExit: ExitRequested?.Invoke(); break;
        }
    }

    public void Dispose()
    {
        // The icon is deleted while its owner window still exists; the window is disposed last.
        if (_added) Shell_NotifyIcon(NIM_DELETE, ref _data);
        _added = false;
        _window.Dispose();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr instance, IntPtr iconName);

    [DllImport("user32.dll")]
    private static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(IntPtr menu, uint flags, int id, string? text);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenu(IntPtr menu, uint flags, int x, int y, int reserved, IntPtr hwnd, IntPtr rect);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(IntPtr menu);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
}
