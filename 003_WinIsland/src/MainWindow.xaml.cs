/*
 * Drives one black border through five surfaces (idle pill, compact banner, expanded panel,
 * file-drop target and a thin sliver), fading the matching face in and animating the border's size
 * frame by frame. Service events from media, audio, brightness, power, clipboard, timers,
 * reminders, app switches and notifications are moved onto the UI thread and turned into
 * LiveActivity records. ResolveActivity ranks them: sticky reminder first, then an unexpired
 * transient banner, then a running countdown, then media. Present shows the result as compact, or
 * as idle when nothing resolves. Three dispatcher timers poll for presentation, full-screen hiding
 * and edge/avoid hiding, and a shared _animationId counter stops late animation callbacks from
 * undoing a newer transition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using WinIsland.Interop;
using WinIsland.Models;
using WinIsland.Panes;
using WinIsland.Services;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace WinIsland;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sizes are in device-independent units, and each corner radius used later is half the height,
    /// so the shape stays a pill: 52 → 26, 66 → 33.
    /// </summary>
    private const double IdleBaseWidth = 372; private const double IdleHeight = 52; private const double CompactWidth = 500; private const double CompactHeight = 66, ExpandedWidth = 760, ExpandedHeight = 440, DropWidth = 480, DropHeight = 140;
    // 边缘贴合：窗口先伸到悬浮态内容大小（留出动画与边框空间），再以分帧路径缩小到刀口。
    private const double SliverWidth = 140, SliverHeight = 5;
    /// <summary>
    /// _surface holds the current value, and SetInteraction uses it to choose which face takes
    /// mouse input.
    /// </summary>
    private enum Surface { Idle, Compact, Expanded, Drop, Sliver }
    public MainViewModel Vm { get; }
    private readonly ServiceHub _s = App.Services;
    /// <summary>
    /// Every 400 ms Present runs, which drops expired transients and swaps between compact and
    /// idle.
    /// </summary>
    private readonly Timer _presentTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Every 1.5 s CheckFullscreen decides whether the window hides behind a full-screen foreground
    /// window.
    /// </summary>
    private readonly Timer _fullscreenTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    /// <summary>
    /// Every 100 ms EdgeTick advances the hover-reveal and auto-hide deadlines while edge or smart
    /// mode is on.
    /// </summary>
    private readonly Timer _edgeTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Clicks outside the expanded window collapse it through OnGlobalClick; while the hook is
    /// active, Window_Deactivated leaves collapsing to it.
    /// </summary>
    private readonly GlobalMouseHook _mouseHook = new();
    /// <summary>
    /// Maps a reminder id to its alert row, so a reminder that comes due twice adds only one alert,
    /// and RemoveAlert can map an alert back to the reminder to dismiss.
    /// </summary>
    private readonly Dictionary<Guid, IslandAlert> _reminderAlerts = new();
    private Surface _surface = Surface.Idle;
    /// <summary>
    /// _currentActivity is what the compact face last rendered (the seek and play handlers read its
    /// Kind). _transient is a timed banner that expires at _transientUntil. _stickyActivity is a
    /// fired reminder that outranks everything until it is dismissed.
    /// </summary>
    private LiveActivity? _currentActivity, _transient, _stickyActivity;
    /// <summary>
    /// DateTime.MaxValue while media plays, now + 7 s right after it pauses, and MinValue when no
    /// session exists; media counts as showable while now is earlier than this.
    /// </summary>
    private DateTime _mediaHoldUntil = DateTime.MinValue;
    private DateTime _transientUntil = DateTime.MinValue;
    /// <summary>
    /// Throttles plain app-switch banners to one per 4 seconds.
    /// </summary>
    private DateTime _lastAppSwitchShown = DateTime.MinValue;
    private Guid _stickyReminderId = Guid.Empty;
    private IslandAlert? _stickyAlert;
    private Storyboard? _reminderAttention;
    private bool _lastMediaPlaying;
    /// <summary>
    /// _compactSeeking is true between press and release on the compact progress bar, and
    /// _compactSeekFraction holds the dragged position in 0..1.
    /// </summary>
    private bool _fullscreenHidden, _initialized, _compactSeeking;
    private double _compactSeekFraction;
    /// <summary>
    /// At most one is true: smart mode is only taken when edge auto-hide is off.
    /// </summary>
    private bool _edgeMode, _smartMode;
    /// <summary>
    /// The usage chip adds 120, so the idle pill is 372 wide without it and 492 with it.
    /// </summary>
    private double IdleWidth => IdleBaseWidth + (_s.Usage.HasChip ? 120 : 0);
    private UserControl? _activePane;
    /// <summary>
    /// -1 means no pane is mounted; ShowPane compares against it to keep the current pane's state.
    /// </summary>
    private int _activePaneIndex = -1;
    /// <summary>
    /// 8 DIPs below the work-area top normally, and 0 in edge or smart mode so the sliver sits
    /// flush with the top.
    /// </summary>
    private double _topInset = 8;
    /// <summary>
    /// These deadlines use DateTime.MinValue for "not armed"; ShowStickyReminder sets the hide
    /// deadlines to MaxValue so they never come due.
    /// </summary>
    private DateTime _edgeHideAt = DateTime.MinValue;
    private DateTime _edgeHoverSince = DateTime.MinValue;
    private DateTime _smartHideAt = DateTime.MinValue;
    private DateTime _smartRevealAt = DateTime.MinValue;
    private HwndSource? _source;
    private IntPtr _hwnd;
    /// <summary>
    /// Expand sets this 700 ms ahead, so a Deactivated that arrives while the window is being
    /// activated does not collapse it at once.
    /// </summary>
    private DateTime _suppressDeactivateUntil = DateTime.MinValue;
    /// <summary>
    /// Shared state of the single frame-driven size animation; a new AnimateTo call overwrites it
    /// and continues from the border's current size.
    /// </summary>
    private DateTime _animationStart;
    private double _fromIslandWidth, _fromIslandHeight, _fromIslandRadius;
    private double _toIslandWidth, _toIslandHeight, _toIslandRadius;
    private int _animationMs;
    /// <summary>
    /// Transitions increment this before calling AnimateTo, and their completion callbacks compare
    /// the captured value against it, so only the newest transition tidies up faces.
    /// </summary>
    private int _animationId;
    private bool _isAnimating;
    private Action? _animationDone;
    /// <summary>
    /// Limits the forced garbage collection in ScheduleMemoryTrim to once every 30 seconds.
    /// </summary>
    private DateTime _lastMemoryTrim = DateTime.MinValue;
    /// <summary>
    /// Root window classes that IsAppWindow never counts as covering the island, so the desktop,
    /// taskbar, task switcher, IME and tooltip windows do not trigger smart hiding.
    /// </summary>
    private static readonly HashSet<string> NonAppWindowClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "NotifyIconOverflowWindow",
        "TopLevelWindowForOverflowXamlIsland", "Windows.UI.Core.CoreWindow", "ApplicationManager_DesktopShellWindow",
        "TaskSwitcherWnd", "MultitaskingViewFrame", "ForegroundStaging", "XamlExplorerHostIslandWindow",
        "SysShadow", "MsgrIMEWindowClass", "IME", "MSCTFIME UI", "tooltips_class32", "#32768",
    };
    /// <summary>
    /// Settings are read once here and re-read by ApplyVisibilityMode. Window and border start at
    /// sliver size in edge mode and at idle size otherwise, with the radius at half the height: 52
    /// / 2 = 26 for idle.
    /// </summary>
    public MainWindow()
    {
        // InitializeComponent must run first, because every line below touches named XAML
        // elements.
        InitializeComponent();
        Vm = new MainViewModel(_s);
        DataContext = Vm;
        Topmost = _s.Settings.Current.AlwaysOnTop;
        _edgeMode = _s.Settings.Current.EdgeAutoHide;
        _smartMode = !_edgeMode && _s.Settings.Current.SmartAvoidWindows;
        _topInset = _edgeMode || _smartMode ? 0 : 8;
        SetWindowSize(_edgeMode ? SliverWidth : IdleWidth, _edgeMode ? SliverHeight : IdleHeight);
        SetIslandSize(_edgeMode ? SliverWidth : IdleWidth, _edgeMode ? SliverHeight : IdleHeight,
            _edgeMode ? SliverHeight / 2 : IdleHeight / 2);
        IdleFace.Width = IdleWidth;
        // In edge mode the window opens straight into the sliver, with the idle face hidden and
        // the sliver face shown.
        if (_edgeMode)
        {
            _surface = Surface.Sliver;
            IdleFace.Visibility = Visibility.Collapsed; IdleFace.Opacity = 0;
            SliverFace.Visibility = Visibility.Visible; SliverFace.Opacity = 1;
            SetInteraction(Surface.Sliver);
        }
        // Every subscription here is undone in OnClosed; handlers raised off the UI thread re-post
        // themselves through Dispatcher.CheckAccess.
        _s.Media.Updated += OnMediaUpdated;
        _s.Audio.Changed += OnAudioChanged;
        _s.Brightness.Changed += OnBrightnessChanged;
        _s.Power.AcChanged += OnAcChanged;
        _s.Power.LowBattery += OnLowBattery;
        _s.Clipboard.ItemAdded += OnClipboardItemAdded;
        _s.Timers.Updated += OnTimersUpdated;
        _s.Timers.CountdownCompleted += OnCountdownCompleted;
        _s.Apps.Changed += OnForegroundAppChanged;
        _s.Buds.ConnectionChanged += OnBudsConnectionChanged;
        _s.Buds.LowBattery += OnBudsLowBattery;
        _s.Usage.AlertRequested += OnUsageAlert;
        _s.Usage.PropertyChanged += OnUsagePropertyChanged;
        _s.Reminders.Due += OnReminderDue;
        _s.Reminders.Dismissed += OnReminderDismissed;
        _s.Update.UpdateAvailable += OnUpdateAvailable;
        _s.SystemNotifications.Received += OnSystemNotification;
        _presentTimer.Tick += (_, _) => OnPresentTimer(); _fullscreenTimer.Tick += (_, _) => CheckFullscreen();
        _edgeTimer.Tick += (_, _) => EdgeTick();
        _mouseHook.Clicked += OnGlobalClick;
        Loaded += OnLoaded; SourceInitialized += OnSourceInitialized;
        // A DPI change alters the DIP-to-pixel mapping, so the window is recentred against the
        // work area.
        DpiChanged += (_, _) => RepositionWindow();
        Closed += OnClosed;
    }
    /// <summary>
    /// Loaded can fire again if the window is re-shown, so the _initialized flag keeps timers and
    /// startup work to a single run.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true; RepositionWindow(); SetInteraction(_surface);
        _presentTimer.Start(); _fullscreenTimer.Start();
        if (_surface == Surface.Sliver) SliverFace.Visibility = Visibility.Visible;
        else IdleFace.Visibility = Visibility.Visible;
        _edgeTimer.Start();
        // Selecting index 0 goes through Nav_SelectionChanged into ShowPane, so the overview pane
        // is the default selection.
        Nav.SelectedIndex = 0;
        // Posted at Background priority, so reminders that fired before the window existed appear
        // once loading has finished.
        Dispatcher.BeginInvoke(ShowNextFiredReminder, System.Windows.Threading.DispatcherPriority.Background);
        // A command handed over at startup is consumed once and cleared before it is parsed and
        // run.
        if (App.PendingCommand is { } commandText)
        { App.PendingCommand = null; if (IslandCommand.Parse(commandText) is { } command) Dispatcher.BeginInvoke(() => HandleCommand(command)); }
    }
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The native handle exists only from this event on, and the message hook, clipboard
        // listener and global hotkey all need it.
        _hwnd = new WindowInteropHelper(this).Handle; _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc); _s.Clipboard.Attach(_hwnd);
        Native.RegisterHotKey(_hwnd, 1, 0x4003, 0x49);  // MOD_ALT | MOD_CONTROL | MOD_NOREPEAT + I
    }
    /// <summary>
    /// Returns zero for every message and marks only the hotkey with id 1 as handled, so all other
    /// messages still reach WPF.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 0x031D) _s.Clipboard.OnClipboardUpdate();  // WM_CLIPBOARDUPDATE
        else if (msg == 0x0312 && wParam.ToInt32() == 1) { ToggleFromTray(); handled = true; }  // WM_HOTKEY
        else if (msg == 0x007E) Dispatcher.BeginInvoke(RepositionWindow);  // WM_DISPLAYCHANGE
        return IntPtr.Zero;
    }
    private void OnClosed(object? sender, EventArgs e)
    {
        // The Rendering handler is removed in case the window closes mid-animation, and the hotkey
        // is released only if a handle was ever obtained.
        _presentTimer.Stop(); _fullscreenTimer.Stop(); _edgeTimer.Stop(); CompositionTarget.Rendering -= OnRendering; _mouseHook.Dispose();
        if (_hwnd != IntPtr.Zero) Native.UnregisterHotKey(_hwnd, 1);
        _source?.RemoveHook(WndProc); _source = null;
        _s.Media.Updated -= OnMediaUpdated;
        _s.Audio.Changed -= OnAudioChanged;
        _s.Brightness.Changed -= OnBrightnessChanged;
        _s.Power.AcChanged -= OnAcChanged;
        _s.Power.LowBattery -= OnLowBattery;
        _s.Clipboard.ItemAdded -= OnClipboardItemAdded;
        _s.Timers.Updated -= OnTimersUpdated;
        _s.Timers.CountdownCompleted -= OnCountdownCompleted;
        _s.Apps.Changed -= OnForegroundAppChanged;
        _s.Buds.ConnectionChanged -= OnBudsConnectionChanged;
        _s.Buds.LowBattery -= OnBudsLowBattery;
        _s.Usage.AlertRequested -= OnUsageAlert;
        _s.Usage.PropertyChanged -= OnUsagePropertyChanged;
        _s.Reminders.Due -= OnReminderDue;
        _s.Reminders.Dismissed -= OnReminderDismissed;
        _s.Update.UpdateAvailable -= OnUpdateAvailable;
        _s.SystemNotifications.Received -= OnSystemNotification;
        Vm.Dispose();
    }
    /// <summary>
    /// The window is restored from full-screen hiding first, so the expand or collapse happens on a
    /// visible window.
    /// </summary>
    public void ToggleFromTray()
    {
        if (_fullscreenHidden) RestoreFromFullscreen();
        if (_surface == Surface.Expanded) Collapse(); else Expand();
    }
    public void ShowSettings() => Expand(SettingsPaneIndex);
    public void ShowTestNotification() => PushAlert("灵动岛已就绪", "这是一条来自 WinIsland 的测试通知。", "WinIsland", "success", 5);
    /// <summary>
    /// Reminder ids are copied into an array before the view model is cleared, which fixes the set
    /// of reminders to dismiss before any Dismiss call runs.
    /// </summary>
    public void ClearAlerts()
    {
        var reminderIds = _s.Reminders.FiredPending.Select(r => r.Id).ToArray();
        Vm.ClearAlerts();
        foreach (var id in reminderIds) _s.Reminders.Dismiss(id);
    }
    /// <summary>
    /// Searches the reminder map by reference. A match dismisses the reminder as well as removing
    /// the row; any other alert is only removed from the list.
    /// </summary>
    public void RemoveAlert(IslandAlert alert)
    {
        Guid reminderId = default;
        bool found = false;
        foreach (var pair in _reminderAlerts)
        {
            if (ReferenceEquals(pair.Value, alert)) { reminderId = pair.Key; found = true; break; }
        }
        Vm.RemoveAlert(alert);
        if (found) _s.Reminders.Dismiss(reminderId);
    }

    public void ApplyTopmost(bool topmost) => Topmost = topmost;
    /// <summary>
    /// Only undoes an active full-screen hide when the setting has been turned off; hiding again is
    /// left to CheckFullscreen.
    /// </summary>
    public void ApplyFullscreenSetting()
    {
        if (!_s.Settings.Current.HideInFullscreen && _fullscreenHidden) RestoreFromFullscreen();
    }
    /// <summary>
    /// Re-reads the mode settings, clears every edge and smart deadline and recentres the window,
    /// then moves to the surface the new mode requires. Expanded and drop only get resized in place
    /// with the new inset; edge mode collapses to the sliver; a smart-mode sliver over a covered
    /// area stays as it is; any other sliver opens to compact or idle.
    /// </summary>
    public void ApplyVisibilityMode()
    {
        bool edge = _s.Settings.Current.EdgeAutoHide;
        bool smart = !edge && _s.Settings.Current.SmartAvoidWindows;
        _edgeMode = edge; _smartMode = smart;
        _topInset = edge || smart ? 0 : 8;
        _edgeHideAt = DateTime.MinValue; _edgeHoverSince = DateTime.MinValue;
        _smartHideAt = DateTime.MinValue; _smartRevealAt = DateTime.MinValue;
        RepositionWindow();
        // Resizing to the current size runs the native resize path, which keeps the physical
        // window in step with the new top inset.
        if (_surface is Surface.Expanded or Surface.Drop) { SetWindowSizeAtomic(Width, Height); return; }
        if (edge)
        {
            if (_surface != Surface.Sliver) ShowSliver(true);
        }
        else if (smart && _surface == Surface.Sliver && IsIslandAreaCovered())
        {
            // 保持刀口状态，等待自动显示条件
        }
        else if (_surface == Surface.Sliver)
        {
            var activity = ResolveActivity(); if (activity is null) ShowIdle(true); else ShowCompact(activity);
        }
        else SetWindowSizeAtomic(Width, Height);
    }
    /// <summary>
    /// Runs one parsed IslandCommand. Usage pushes go to the usage service, and show and collapse
    /// drive the surfaces directly. Timer, shelf and progress commands report back through a banner
    /// or a pane, and any other action becomes a notification through PushAlert.
    /// </summary>
    public void HandleCommand(IslandCommand command)
    {
        switch (command.Action)
        {
            case IslandCommandAction.Usage: _s.Usage.ApplyPush(command); break;
            case IslandCommandAction.Show: Expand(); if (command.Pane is { } i) SelectPane(i); break;
            case IslandCommandAction.Collapse: Collapse(); break;
            case IslandCommandAction.Timer:
                // Clamped to 0.1–600 minutes, so 0 starts a 6-second countdown and 1000 becomes 10
                // hours.
                var minutes = Math.Clamp(command.Minutes, 0.1, 600);
                _s.Timers.StartCountdown(TimeSpan.FromMinutes(minutes), string.IsNullOrWhiteSpace(command.Title) ? "计时" : command.Title);
                // Pane 2 is the timer pane. In the sliver the banner is forced through
                // ShowTransient so the island opens; elsewhere Present shows the countdown as the
                // compact activity.
                if (_surface == Surface.Expanded) SelectPane(2); else if (_surface == Surface.Sliver) ShowTransient(BuildTimerActivity(), 4); else Present();
                break;
            case IslandCommandAction.Shelf:
                var added = _s.Shelf.Add(command.Files);
                // Pane 7 is the shelf; the banner appears only when at least one file was actually
                // added.
                if (added > 0) { if (_surface == Surface.Expanded) SelectPane(7); else ShowTransient(BuildShelfActivity(added), 3.5); }
                break;
            case IslandCommandAction.Progress:
                // Progress is clamped to 0..1. With message "Copying" and progress 0.42 the
                // subtitle reads "Copying · 42%", without a message it reads "42%", and at 0 the
                // message stands alone with no bar.
                var progress = Math.Clamp(command.Progress, 0, 1); var label = string.IsNullOrWhiteSpace(command.Title) ? "进度" : command.Title;
                var text = command.Message;
                if (string.IsNullOrWhiteSpace(text)) text = $"{progress * 100:0}%";
                else if (progress > 0) text = $"{text} · {progress * 100:0}%";
                ShowTransient(new LiveActivity { Kind = ActivityKind.Info, Glyph = "\uE896", Title = label, Subtitle = text,
                    Progress = progress, ShowProgress = progress > 0, Accent = AccentBrush }, Math.Clamp(command.Seconds, 1.5, 30)); break;
            default:
                PushAlert(string.IsNullOrWhiteSpace(command.Title) ? "通知" : command.Title, command.Message,
                    string.IsNullOrWhiteSpace(command.App) ? "外部应用" : command.App, command.Kind, Math.Clamp(command.Seconds, 1.5, 30)); break;
        }
    }
    /// <summary>
    /// Clamps to at least 1 DIP and centres horizontally in the primary work area: on a work area
    /// 1920 wide starting at 0, a 500-wide window gets Left = 710.
    /// </summary>
    private void SetWindowSize(double width, double height)
    {
        var wa = SystemParameters.WorkArea; Width = Math.Max(1, width); Height = Math.Max(1, height);
        Left = wa.Left + (wa.Width - Width) / 2; Top = wa.Top + _topInset;
    }
    /// <summary>
    /// Clamps each value to 1, so an in-between frame never sets a zero or negative size.
    /// </summary>
    private void SetIslandSize(double width, double height, double radius)
    { IslandBorder.Width = Math.Max(1, width); IslandBorder.Height = Math.Max(1, height); IslandBorder.CornerRadius = new CornerRadius(Math.Max(1, radius)); }
    /// <summary>
    /// Resizes the native window with one SetWindowPos in physical pixels, keeping its horizontal
    /// centre and top. It then sets the WPF properties so later reads of Width and Height see the
    /// new size. Before a handle exists, or when the rect cannot be read, it falls back to
    /// SetWindowSize.
    /// </summary>
    private void SetWindowSizeAtomic(double width, double height)
    {
        if (_hwnd == IntPtr.Zero || Width < 1 || Height < 1 || !Native.GetWindowRect(_hwnd, out var r) || r.Width <= 0 || r.Height <= 0)
        { SetWindowSize(width, height); return; }
        // The pixels-per-DIP scale comes from the live window: a 750-pixel rect for Width 500
        // gives sx = 1.5, so a 760-DIP target becomes 1140 pixels.
        var sx = r.Width / Width; var sy = r.Height / Height;
        // A non-finite or non-positive ratio falls back to 1, so the pixel math never gets NaN.
        if (!double.IsFinite(sx) || sx <= 0) sx = 1; if (!double.IsFinite(sy) || sy <= 0) sy = 1;
        int physicalWidth = Math.Max(1, (int)Math.Round(width * sx)), physicalHeight = Math.Max(1, (int)Math.Round(height * sy));
        // Keeps the centre: with r.Left 0 and r.Width 750, a 1140-pixel target gets left = 0 + 375
        // − 570 = −195.
        int left = (int)Math.Round(r.Left + r.Width / 2.0 - physicalWidth / 2.0);
        Native.SetWindowPos(_hwnd, IntPtr.Zero, left, r.Top, physicalWidth, physicalHeight, 0x0014);  // SWP_NOZORDER | SWP_NOACTIVATE
        var wa = SystemParameters.WorkArea; Left = wa.Left + (wa.Width - width) / 2; Top = wa.Top + _topInset; Width = width; Height = height;
    }
    /// <summary>
    /// Moves the window without changing its size, centring it in the current work area below
    /// _topInset.
    /// </summary>
    private void RepositionWindow()
    { var wa = SystemParameters.WorkArea; Left = wa.Left + (wa.Width - Width) / 2; Top = wa.Top + _topInset; }
    /// <summary>
    /// Captures _animationId at call time; callers that start a transition increment it first.
    /// Growth is applied to the window immediately, while shrinking waits for the end, so the
    /// border never draws outside the window. A duration of 0 or less applies the target size,
    /// shrinks the window and runs the callback at once.
    /// </summary>
    private void AnimateTo(double contentWidth, double contentHeight, double radius, int milliseconds, Action? completed = null)
    {
        int id = _animationId;
        // 窗口先伸到目标大小，岛体动画才能丝滑（扩大）；缩小改在动画结束后完成
        if (contentWidth > Width + 0.5 || contentHeight > Height + 0.5) SetWindowSizeAtomic(Math.Max(Width, contentWidth), Math.Max(Height, contentHeight));
        if (milliseconds <= 0)
        {
            SetIslandSize(contentWidth, contentHeight, radius);
            if (contentWidth < Width - 0.5 || contentHeight < Height - 0.5) SetWindowSizeAtomic(contentWidth, contentHeight);
            completed?.Invoke(); return;
        }
        // Subscribes to Rendering only when no animation is running, so retargeting mid-flight
        // does not add the handler twice; the new start values are the border's current size.
        if (!_isAnimating) CompositionTarget.Rendering += OnRendering;
        _isAnimating = true;
        _fromIslandWidth = IslandBorder.Width;
        _fromIslandHeight = IslandBorder.Height;
        _fromIslandRadius = IslandBorder.CornerRadius.TopLeft;
        _toIslandWidth = contentWidth; _toIslandHeight = contentHeight; _toIslandRadius = radius;
        _animationMs = milliseconds;
        _animationStart = DateTime.UtcNow;
        // The wrapper drops the callback when another transition has incremented _animationId in
        // the meantime.
        _animationDone = () => { if (id == _animationId) completed?.Invoke(); };
    }
    /// <summary>
    /// Interpolates width, height and radius with an ease-out cubic, 1 − (1 − t)³. At t = 0.5 that
    /// gives 0.875, so halfway through the 320 ms expand from 372 to 760 the width is 372 + 388 ×
    /// 0.875 = 711.5.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        if (!_isAnimating) return;
        int milliseconds = Math.Max(1, _animationMs);
        double t = Math.Clamp((DateTime.UtcNow - _animationStart).TotalMilliseconds / milliseconds, 0, 1);
        double eased = 1 - Math.Pow(1 - t, 3);
        SetIslandSize(_fromIslandWidth + (_toIslandWidth - _fromIslandWidth) * eased,
            _fromIslandHeight + (_toIslandHeight - _fromIslandHeight) * eased,
            _fromIslandRadius + (_toIslandRadius - _fromIslandRadius) * eased);
        if (t < 1) return;
        SetIslandSize(_toIslandWidth, _toIslandHeight, _toIslandRadius);
        // The final frame snaps to the exact target, then shrinks the window to the island if it
        // is now larger than the island.
        if (_toIslandWidth < Width - 0.5 || _toIslandHeight < Height - 0.5) SetWindowSizeAtomic(_toIslandWidth, _toIslandHeight);
        _isAnimating = false;
        CompositionTarget.Rendering -= OnRendering;
        // The callback is cleared before it runs, so it can start a new animation without being
        // overwritten or called again.
        var done = _animationDone; _animationDone = null; done?.Invoke();
    }
    /// <summary>
    /// Removing the running opacity animation first is needed, because an active animation would
    /// keep overriding the local value.
    /// </summary>
    private static void SetOpacity(UIElement element, double value)
    { element.BeginAnimation(OpacityProperty, null); element.Opacity = value; }
    private static void Fade(UIElement element, double to, int milliseconds, int delay = 0)
    { var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(milliseconds)) { BeginTime = TimeSpan.FromMilliseconds(delay), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } }; element.BeginAnimation(OpacityProperty, animation); }
    /// <summary>
    /// Stops any fade, then collapses the face and turns off hit testing, removing it from layout
    /// and input entirely.
    /// </summary>
    private static void HideFace(FrameworkElement face)
    { face.BeginAnimation(OpacityProperty, null); face.Opacity = 0; face.Visibility = Visibility.Collapsed; face.IsHitTestVisible = false; }
    /// <summary>
    /// Only the face for the given surface takes mouse input; for Sliver all four are off.
    /// </summary>
    private void SetInteraction(Surface surface)
    { IdleFace.IsHitTestVisible = surface == Surface.Idle; CompactFace.IsHitTestVisible = surface == Surface.Compact; ExpandedFace.IsHitTestVisible = surface == Surface.Expanded; DropFace.IsHitTestVisible = surface == Surface.Drop; }
    /// <summary>
    /// Shows the window if it was hidden, leaves the sliver and ends any full-screen hide. It then
    /// picks a pane and cross-fades into the expanded face while the border grows to 760×440. The
    /// window is activated last, so keyboard input such as Escape reaches it.
    /// </summary>
    public void Expand(int? pane = null)
    {
        if (!IsVisible) { Show(); RepositionWindow(); }  // 刀口状态窗口会隐藏
        HideSliverFace();
        DebugLog($"Expand({pane?.ToString() ?? "null"})\n{Environment.StackTrace}");
        if (_fullscreenHidden) RestoreFromFullscreen();
        // When already expanded, only the pane changes and the window is re-activated; no
        // animation restarts.
        if (_surface == Surface.Expanded) { if (pane is { } p) SelectPane(p); Activate(); return; }
        _surface = Surface.Expanded; SetInteraction(Surface.Expanded);
        // An explicit pane wins; with no selection the overview is chosen; otherwise the previous
        // selection is shown again, which remounts it if the sliver unloaded it.
        if (pane is { } requested) SelectPane(requested);
        else if (Nav.SelectedIndex < 0) SelectPane(0);
        else ShowPane(Nav.SelectedIndex);
        DropFace.Visibility = Visibility.Collapsed; ExpandedFace.Visibility = Visibility.Visible;
        SetOpacity(ExpandedFace, 0.25); Fade(ExpandedFace, 1, 160); Fade(CompactFace, 0, 90); Fade(IdleFace, 0, 90); Fade(DropFace, 0, 90);
        int id = ++_animationId;
        // The callback hides the other faces only if this is still the newest transition and the
        // surface is still Expanded.
        AnimateTo(ExpandedWidth, ExpandedHeight, 28, 320, () => { if (id == _animationId && _surface == Surface.Expanded) { HideFace(CompactFace); HideFace(IdleFace); HideFace(DropFace); } });
        Activate();
        _suppressDeactivateUntil = DateTime.Now.AddMilliseconds(700);
    }
    /// <summary>
    /// Does nothing unless expanded. Goes to compact when an activity resolves and to idle
    /// otherwise, fading the expanded face out while the border shrinks.
    /// </summary>
    public void Collapse()
    {
        if (_surface != Surface.Expanded) return;
        Fade(ExpandedFace, 0, 130);
        var activity = ResolveActivity();
        int id = ++_animationId;
        if (activity is not null)
        {
            _surface = Surface.Compact; SetInteraction(Surface.Compact); UpdateCompact(activity); CompactFace.Visibility = Visibility.Visible;
            SetOpacity(CompactFace, 0.2); Fade(CompactFace, 1, 150); Fade(IdleFace, 0, 90);
            AnimateTo(CompactWidth, CompactHeight, CompactHeight / 2, 280, () => { if (id == _animationId && _surface == Surface.Compact) { HideFace(ExpandedFace); HideFace(IdleFace); } });
        }
        else
        {
            _surface = Surface.Idle; SetInteraction(Surface.Idle); IdleFace.Visibility = Visibility.Visible;
            SetOpacity(IdleFace, 0.2); Fade(IdleFace, 1, 150); Fade(CompactFace, 0, 90);
            AnimateTo(IdleWidth, IdleHeight, IdleHeight / 2, 280, () => { if (id == _animationId && _surface == Surface.Idle) { HideFace(ExpandedFace); HideFace(CompactFace); } });
        }
    }
    /// <summary>
    /// A sticky reminder turns the call into ShowCompact. force re-runs the transition when
    /// _surface already says Idle, as ExitDropMode needs after setting it.
    /// </summary>
    private void ShowIdle(bool force = false)
    {
        if (_stickyActivity is not null) { ShowCompact(_stickyActivity); return; }
        if (!force && _surface == Surface.Idle) return;
        HideSliverFace(); _surface = Surface.Idle; SetInteraction(Surface.Idle);
        int id = ++_animationId; IdleFace.Visibility = Visibility.Visible; SetOpacity(IdleFace, 0.2); Fade(IdleFace, 1, 150);
        Fade(CompactFace, 0, 100); Fade(ExpandedFace, 0, 110);
        AnimateTo(IdleWidth, IdleHeight, IdleHeight / 2, 260, () => { if (id == _animationId && _surface == Surface.Idle) { HideFace(CompactFace); HideFace(ExpandedFace); HideFace(DropFace); } });
    }
    /// <summary>
    /// Refused while expanded or in drop mode. When already compact, only the content is refreshed
    /// and opacity is snapped to 1, with no size animation.
    /// </summary>
    private void ShowCompact(LiveActivity activity)
    {
        if (_surface is Surface.Expanded or Surface.Drop) return;
        if (_stickyActivity is not null && !ReferenceEquals(activity, _stickyActivity)) return;  // 低电等常规提醒不覆盖计划提醒
        HideSliverFace();
        var wasCompact = _surface == Surface.Compact; _surface = Surface.Compact; SetInteraction(Surface.Compact); UpdateCompact(activity);
        CompactFace.Visibility = Visibility.Visible;
        if (wasCompact) { SetOpacity(CompactFace, 1); return; }
        SetOpacity(CompactFace, 0.2); Fade(CompactFace, 1, 160); Fade(IdleFace, 0, 120);
        int id = ++_animationId;
        AnimateTo(CompactWidth, CompactHeight, CompactHeight / 2, 260, () => { if (id == _animationId && _surface == Surface.Compact) HideFace(IdleFace); });
    }
    /// <summary>
    /// Skipped during an animation or in the expanded, drop and sliver surfaces; the 400 ms timer
    /// calls it again, so a skipped refresh is retried soon. An expired transient is dropped first,
    /// so it is not shown again.
    /// </summary>
    private void Present()
    {
        if (_isAnimating || _surface is Surface.Expanded or Surface.Drop or Surface.Sliver) return;
        if (_transient is not null && DateTime.Now >= _transientUntil) _transient = null;
        var activity = ResolveActivity();
        if (activity is null) ShowIdle(false); else ShowCompact(activity);
    }
    /// <summary>
    /// Refused while a sticky reminder is showing or outside edge and smart mode. It clears the
    /// transient and every deadline, then shrinks to 140×5. Once the animation completes it unloads
    /// the expanded pane and schedules a memory trim, since nothing else is visible.
    /// </summary>
    private void ShowSliver(bool animate = true)
    {
        if (_stickyActivity is not null) return;
        if ((!_edgeMode && !_smartMode) || _surface is Surface.Expanded or Surface.Drop or Surface.Sliver) return;
        _surface = Surface.Sliver; SetInteraction(Surface.Sliver);
        _transient = null; _edgeHideAt = DateTime.MinValue; _edgeHoverSince = DateTime.MinValue;
        _smartHideAt = DateTime.MinValue; _smartRevealAt = DateTime.MinValue;
        SliverFace.Visibility = Visibility.Visible; SetOpacity(SliverFace, 0);
        Fade(SliverFace, 1, 140, 40); Fade(IdleFace, 0, 80); Fade(CompactFace, 0, 80); Fade(DropFace, 0, 80);
        int id = ++_animationId;
        AnimateTo(SliverWidth, SliverHeight, SliverHeight / 2, animate ? 220 : 0, () =>
        {
            if (id != _animationId || _surface != Surface.Sliver) return;
            HideFace(IdleFace); HideFace(CompactFace); HideFace(DropFace);
            UnloadActivePane(); ScheduleMemoryTrim();
        });
    }
    /// <summary>
    /// Works only from the sliver in edge or smart mode. Deadlines are cleared so the reveal is not
    /// reversed on the next tick, and the island opens to whatever ResolveActivity ranks first.
    /// </summary>
    private void RevealFromSliver()
    {
        if ((!_edgeMode && !_smartMode) || _surface != Surface.Sliver) return;
        HideSliverFace();
        _edgeHideAt = DateTime.MinValue; _edgeHoverSince = DateTime.MinValue;
        _smartHideAt = DateTime.MinValue; _smartRevealAt = DateTime.MinValue;
        var activity = ResolveActivity(); if (activity is null) ShowIdle(false); else ShowCompact(activity);
    }
    private void HideSliverFace()
    { SliverFace.Visibility = Visibility.Collapsed; SliverFace.Opacity = 0; }
    /// <summary>
    /// Runs every 100 ms. In the sliver, a cursor held in the hot zone for 250 ms reveals the
    /// island, which takes about three ticks, since the first tick only stamps the time. Smart mode
    /// also reveals 700 ms after the area stops being covered. From idle or compact, edge mode
    /// hides 1.1 s after the cursor leaves, and smart mode hides 350 ms after a window covers the
    /// island.
    /// </summary>
    private void EdgeTick()
    {
        // Nothing is timed mid-animation, while hidden for full screen, or while the window is not
        // visible.
        if ((!_edgeMode && !_smartMode) || _isAnimating || _fullscreenHidden || !IsVisible) return;
        if (_surface == Surface.Sliver)
        {
            if (IsCursorInEdgeHotZone())
            {
                if (_edgeHoverSince == DateTime.MinValue) _edgeHoverSince = DateTime.Now;
                else if ((DateTime.Now - _edgeHoverSince).TotalMilliseconds >= 250)
                { _edgeHoverSince = DateTime.MinValue; RevealFromSliver(); }
                return;
            }
            _edgeHoverSince = DateTime.MinValue;
            if (!_smartMode) return;
            if (IsIslandAreaCovered()) { _smartRevealAt = DateTime.MinValue; return; }
            if (_smartRevealAt == DateTime.MinValue) { _smartRevealAt = DateTime.Now.AddMilliseconds(700); return; }
            if (DateTime.Now >= _smartRevealAt) { _smartRevealAt = DateTime.MinValue; RevealFromSliver(); }
            return;
        }
        if (_surface is Surface.Expanded or Surface.Drop) { _edgeHideAt = DateTime.MinValue; _smartHideAt = DateTime.MinValue; return; }
        if (_surface is not (Surface.Idle or Surface.Compact)) return;
        if (_compactSeeking) { _edgeHideAt = DateTime.MinValue; _smartHideAt = DateTime.MinValue; return; }  // 键盘/触屏拖拽进度条时光标不必在窗口内
        if (_transient is not null && DateTime.Now >= _transientUntil) _transient = null;
        // A cursor over the window, a live banner or a sticky reminder all cancel pending hides,
        // so each of them holds the island open.
        if (IsCursorOverWindow() || _transient is not null || _stickyActivity is not null)
        { _edgeHideAt = DateTime.MinValue; _smartHideAt = DateTime.MinValue; return; }
        if (_edgeMode)
        {
            // The first tick without cause to stay open only arms the deadline; a later tick that
            // is past it hides.
            if (_edgeHideAt == DateTime.MinValue) { _edgeHideAt = DateTime.Now.AddSeconds(1.1); return; }
            if (DateTime.Now >= _edgeHideAt) { _edgeHideAt = DateTime.MinValue; ShowSliver(); }
            return;
        }
        if (!IsIslandAreaCovered()) { _smartHideAt = DateTime.MinValue; return; }
        if (_smartHideAt == DateTime.MinValue) { _smartHideAt = DateTime.Now.AddMilliseconds(350); return; }
        if (DateTime.Now >= _smartHideAt) { _smartHideAt = DateTime.MinValue; ShowSliver(); }
    }
    /// <summary>
    /// Builds a test region in physical pixels, centred on the window: half the content width plus
    /// 6 DIPs to each side, and down to the content height plus 2 DIPs. In the sliver it uses the
    /// size the island would open to. At scale 1.5 with compact content, halfWidth = round(256 ×
    /// 1.5) = 384 and the bottom is round(68 × 1.5) = 102 pixels below the top.
    /// </summary>
    private bool IsIslandAreaCovered()
    {
        if (_hwnd == IntPtr.Zero || !Native.GetWindowRect(_hwnd, out var r)) return false;
        var dpi = VisualTreeHelper.GetDpi(this);
        int centerX = r.Left + (r.Right - r.Left) / 2;
        bool compactExpected = _surface == Surface.Sliver ? IsCompactContentExpected() : _surface == Surface.Compact;
        double contentWidth = _surface == Surface.Sliver ? compactExpected ? CompactWidth : IdleWidth : IslandBorder.Width > 1 ? IslandBorder.Width : IdleWidth;
        double contentHeight = _surface == Surface.Sliver ? compactExpected ? CompactHeight : IdleHeight : IslandBorder.Height > 1 ? IslandBorder.Height : IdleHeight;
        int halfWidth = (int)Math.Round((contentWidth / 2 + 6) * dpi.DpiScaleX);
        int bottom = r.Top + (int)Math.Round((contentHeight + 2) * dpi.DpiScaleY);
        int middle = r.Top + (bottom - r.Top) / 2;
        var region = new Native.RECT { Left = centerX - halfWidth, Top = r.Top, Right = centerX + halfWidth, Bottom = bottom };
        IntPtr foreground = Native.GetForegroundWindow();
        // An app foreground window whose rect overlaps the region counts as covering, even when no
        // probe point lands on it.
        if (foreground != _hwnd && Native.GetWindowRect(foreground, out var fr) && Intersects(fr, region) && IsAppWindow(foreground)) return true;
        // 省略刀口，避免全屏/最大化窗口的顶部边界与灵动岛外框“共边”而被误判为遮挡。
        ReadOnlySpan<Native.POINT> probes =
        [
            new() { X = centerX, Y = middle }, new() { X = centerX, Y = bottom },
            new() { X = region.Left, Y = middle }, new() { X = region.Right, Y = middle },
            new() { X = region.Left, Y = bottom }, new() { X = region.Right, Y = bottom }
        ];
        // Probe points with negative coordinates are skipped and not tested.
        foreach (var point in probes)
        {
            if (point.X < 0 || point.Y < 0) continue;
            var hit = Native.WindowFromPoint(point);
            if (IsAppWindow(hit)) return true;
        }
        return false;
    }
    /// <summary>
    /// Strict comparisons, so rectangles that only share an edge do not intersect.
    /// </summary>
    private static bool Intersects(Native.RECT a, Native.RECT b) =>
        a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;
    /// <summary>
    /// Walks up to the root window and rejects this window, invisible roots and shell classes; any
    /// other visible root counts as an application window. The class name is read into a
    /// 128-character buffer.
    /// </summary>
    private bool IsAppWindow(IntPtr window)
    {
        if (window == IntPtr.Zero || window == _hwnd) return false;
        var root = Native.GetAncestor(window, 2); if (root == IntPtr.Zero) root = window;  // GA_ROOT
        if (root == _hwnd || !Native.IsWindowVisible(root)) return false;
        var className = new StringBuilder(128);
        Native.GetClassName(root, className, className.Capacity);
        return !NonAppWindowClasses.Contains(className.ToString());
    }
    /// <summary>
    /// Compares in physical pixels against a half-open rectangle, so the right and bottom edges are
    /// outside.
    /// </summary>
    private bool IsCursorOverWindow()
    {
        if (_hwnd == IntPtr.Zero || !Native.GetWindowRect(_hwnd, out var r) || !Native.GetCursorPos(out var cursor)) return false;
        return cursor.X >= r.Left && cursor.X < r.Right && cursor.Y >= r.Top && cursor.Y < r.Bottom;
    }
    /// <summary>
    /// Widens the window rect by 30 DIPs on each side, 2 above and 8 below, scaled by DPI. A
    /// 140-wide sliver at scale 1 gives a zone 200 pixels wide.
    /// </summary>
    private bool IsCursorInEdgeHotZone()
    {
        if (_hwnd == IntPtr.Zero || !Native.GetWindowRect(_hwnd, out var r) || !Native.GetCursorPos(out var cursor)) return false;
        var dpi = VisualTreeHelper.GetDpi(this);
        double horizontalSlop = 30 * dpi.DpiScaleX;
        double bottomSlop = 8 * dpi.DpiScaleY;
        return cursor.X >= r.Left - horizontalSlop && cursor.X <= r.Right + horizontalSlop
            && cursor.Y >= r.Top - 2 * dpi.DpiScaleY && cursor.Y <= r.Bottom + bottomSlop;
    }
    /// <summary>
    /// Follows ResolveActivity's ranking without building an activity. Like it, this clears an
    /// expired transient as a side effect.
    /// </summary>
    private bool IsCompactContentExpected()
    {
        if (_stickyActivity is not null) return true;
        if (_transient is not null)
        {
            if (DateTime.Now < _transientUntil) return true;
            _transient = null;
        }
        if (_s.Timers.CountdownActive) return true;
        var media = _s.Media.Current;
        return media.HasSession && (media.IsPlaying || DateTime.Now < _mediaHoldUntil);
    }
    /// <summary>
    /// Ranks sticky reminder, unexpired transient, running countdown, then media that is playing or
    /// inside its post-pause hold. Timer and media activities are rebuilt on each call, so they
    /// carry the latest values.
    /// </summary>
    private LiveActivity? ResolveActivity()
    {
        if (_stickyActivity is not null) return _stickyActivity;
        if (_transient is not null) { if (DateTime.Now < _transientUntil) return _transient; _transient = null; }
        if (_s.Timers.CountdownActive) return BuildTimerActivity();
        var media = _s.Media.Current;
        if (media.HasSession && (media.IsPlaying || DateTime.Now < _mediaHoldUntil)) return BuildMediaActivity(media);
        return null;
    }
    /// <summary>
    /// While expanded it only drops an expired transient, so Collapse does not bring back a stale
    /// banner.
    /// </summary>
    private void OnPresentTimer()
    {
        if (_isAnimating) return;
        if (_surface == Surface.Expanded)
        {
            if (_transient is not null && DateTime.Now >= _transientUntil) _transient = null;  // 展开态优先级最低，切走前收掉过期的瞬时通知
            return;
        }
        Present();
    }
    /// <summary>
    /// Refreshes compact text in place on each timer update without re-running a transition.
    /// </summary>
    private void OnTimersUpdated() { if (!_isAnimating && _surface == Surface.Compact && ResolveActivity() is { } a) UpdateCompact(a); }
    /// <summary>
    /// Renders one activity onto the compact face and records it in _currentActivity. Album or app
    /// art replaces the glyph tile. While a drag is in progress, the subtitle and bar show the
    /// dragged position, not the live one. The attention animation runs exactly while a dismiss
    /// button is shown.
    /// </summary>
    private void UpdateCompact(LiveActivity activity)
    {
        _currentActivity = activity;
        if (activity.Art is { } art) { CompactArtBrush.ImageSource = art; CompactArtHost.Visibility = Visibility.Visible; CompactArtTile.Visibility = Visibility.Collapsed; }
        else { CompactArtBrush.ImageSource = null; CompactArtHost.Visibility = Visibility.Collapsed; CompactArtTile.Visibility = Visibility.Visible; CompactGlyph.Text = activity.Glyph; CompactGlyph.Foreground = activity.Accent ?? TextPrimary; CompactArtTile.Background = MakeTileBrush(activity.Accent); }
        CompactTitle.Text = activity.Title;
        CompactSubtitle.Text = _compactSeeking && activity.Kind == ActivityKind.Media
            ? FormatCountdown(TimeSpan.FromSeconds(_s.Media.Current.Duration.TotalSeconds * _compactSeekFraction)) : activity.Subtitle;
        CompactSubtitle.Visibility = string.IsNullOrWhiteSpace(CompactSubtitle.Text) ? Visibility.Collapsed : Visibility.Visible;
        CompactBar.Visibility = activity.ShowProgress ? Visibility.Visible : Visibility.Collapsed;
        CompactBar.Value = _compactSeeking && activity.Kind == ActivityKind.Media ? _compactSeekFraction * 100 : Math.Clamp(activity.Progress, 0, 1) * 100;
        // The seek strip appears only for media that has a known duration.
        bool seekable = activity.Kind == ActivityKind.Media && _s.Media.Current.Duration > TimeSpan.Zero;
        CompactSeekHit.Visibility = seekable ? Visibility.Visible : Visibility.Collapsed;
        CompactRing.Visibility = activity.ShowRing ? Visibility.Visible : Visibility.Collapsed;
        CompactRing.Value = Math.Clamp(activity.Progress, 0, 1); CompactRing.Foreground = activity.Accent ?? Accent;
        CompactEqualizer.Visibility = activity.Kind == ActivityKind.Media && activity.IsPlaying ? Visibility.Visible : Visibility.Collapsed;
        CompactPlayButton.Visibility = activity.ShowMediaControls ? Visibility.Visible : Visibility.Collapsed;
        CompactDismissButton.Visibility = activity.ShowDismissButton ? Visibility.Visible : Visibility.Collapsed;
        CompactPlayButton.Content = activity.IsPlaying ? "\uE769" : "\uE768";
        if (activity.ShowDismissButton) StartReminderAttention(); else StopReminderAttention();
    }
    /// <summary>
    /// Progress is position over duration, clamped: 90 s into a 240 s track gives 0.375. The
    /// subtitle is "artist · app", or the app name alone when the artist is blank.
    /// </summary>
    private LiveActivity BuildMediaActivity(MediaSnapshot media)
    {
        double progress = media.Duration > TimeSpan.Zero ? Math.Clamp(media.CurrentPosition.TotalSeconds / media.Duration.TotalSeconds, 0, 1) : 0;
        string subtitle = string.IsNullOrWhiteSpace(media.Artist) ? media.App : $"{media.Artist} · {media.App}";
        return new LiveActivity { Kind = ActivityKind.Media, Glyph = "\uE768", Title = media.Title, Subtitle = subtitle, Art = media.Art,
            Progress = progress, ShowProgress = media.Duration > TimeSpan.Zero, ShowMediaControls = true, IsPlaying = media.IsPlaying };
    }
    /// <summary>
    /// Countdowns show a ring, not the bar, and the subtitle switches wording when paused.
    /// </summary>
    private LiveActivity BuildTimerActivity()
    {
        var timers = _s.Timers; var remaining = FormatCountdown(timers.CountdownRemaining);
        var detail = timers.CountdownPaused ? $"已暂停 · {remaining}" : $"剩余 {remaining}";
        return new LiveActivity { Kind = ActivityKind.Timer, Glyph = "\uE823", Title = timers.CountdownLabel, Subtitle = detail, Progress = timers.CountdownProgress, ShowRing = true };
    }

    /// <summary>
    /// Volume arrives as 0..1 and is shown rounded: 0.634 → 63%. The accent turns red only when
    /// muted.
    /// </summary>
    private LiveActivity BuildVolumeActivity(float volume, bool muted)
    {
        int percent = (int)Math.Round(volume * 100f);
        return new LiveActivity { Kind = ActivityKind.Volume,
            Glyph = muted ? "\uE74F" : "\uE767",
            Title = muted ? "已静音" : "音量", Subtitle = muted ? $"{percent}% · 已静音" : $"{percent}%",
            Progress = volume, ShowProgress = true, Accent = muted ? Red : null };
    }
    private LiveActivity BuildBrightnessActivity(int percent) =>
        new() { Kind = ActivityKind.Brightness, Glyph = "\uE706", Title = "亮度", Subtitle = $"{percent}%", Progress = percent / 100.0, ShowProgress = true };
    /// <summary>
    /// Time remaining is appended only while discharging. Without a battery the title reports power
    /// only and the bar is hidden.
    /// </summary>
    private LiveActivity BuildBatteryActivity()
    {
        var power = _s.Power; bool hasBattery = power.HasBattery;
        string title = hasBattery ? $"电量 {power.Percent}%" : "电源已接通";
        string detail = power.StateText;
        if (!string.IsNullOrWhiteSpace(power.TimeText) && !power.IsCharging) detail = $"{detail} · {power.TimeText}";
        return new LiveActivity { Kind = ActivityKind.Battery, Glyph = "\uE83F", Title = title, Subtitle = detail,
            Progress = power.Percent / 100.0, ShowProgress = hasBattery, Accent = power.IsCharging ? Green : null };
    }
    private LiveActivity BuildClipboardActivity(ClipboardItem item) =>
        new() { Kind = ActivityKind.Clipboard, Glyph = item.KindGlyph, Title = "已复制到剪贴板", Subtitle = item.Preview, Accent = AccentBrush };
    /// <summary>
    /// The alert's kind colour applies only when there is no icon, since the icon fills the tile.
    /// </summary>
    private LiveActivity BuildAlertActivity(IslandAlert alert) =>
        new() { Kind = ActivityKind.Alert, Glyph = alert.Glyph, Title = alert.Title, Subtitle = alert.Message,
            Art = alert.Icon, Accent = alert.Icon is null ? AlertBrush(alert.Kind) : null };
    private LiveActivity BuildShelfActivity(int count) =>
        new() { Kind = ActivityKind.Info, Glyph = "\uE8B7", Title = "已加入文件架", Subtitle = $"{count} 个项目" };

    /// <summary>
    /// Updates the media hold before presenting. Playing holds indefinitely; the first update after
    /// playback stops starts a 7-second hold, so pausing at time T keeps the banner until T + 7 s;
    /// losing the session ends it. A paused update with no play before it leaves the hold
    /// unchanged.
    /// </summary>
    private void OnMediaUpdated()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(OnMediaUpdated); return; }
        var media = _s.Media.Current;
        if (media.HasSession && media.IsPlaying) { _lastMediaPlaying = true; _mediaHoldUntil = DateTime.MaxValue; }
        else if (media.HasSession && _lastMediaPlaying) { _lastMediaPlaying = false; _mediaHoldUntil = DateTime.Now.AddSeconds(7); }
        else if (!media.HasSession) { _lastMediaPlaying = false; _mediaHoldUntil = DateTime.MinValue; }
        if (_surface is not (Surface.Expanded or Surface.Drop)) Present();
    }
    /// <summary>
    /// Volume and brightness banners are skipped while expanded, so they do not interrupt the
    /// panel.
    /// </summary>
    private void OnAudioChanged(float volume, bool muted)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnAudioChanged(volume, muted)); return; }
        if (_surface == Surface.Expanded) return;
        ShowTransient(BuildVolumeActivity(volume, muted), 2.2);
    }
    private void OnBrightnessChanged(int percent)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnBrightnessChanged(percent)); return; }
        if (_surface == Surface.Expanded) return;
        ShowTransient(BuildBrightnessActivity(percent), 2.2);
    }
    /// <summary>
    /// Power-source changes show a 3.5 s battery banner, with a green accent while charging.
    /// </summary>
    private void OnAcChanged(bool onAc) { if (_surface != Surface.Expanded) ShowTransient(BuildBatteryActivity(), 3.5); }
    private void OnLowBattery(int percent) => PushAlert("电量偏低", $"剩余 {percent}%，建议连接电源。", "电源", "warning", 4);
    /// <summary>
    /// Connection banners last 3 s, disconnection banners 2.6 s.
    /// </summary>
    private void OnBudsConnectionChanged(bool connected, string name)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnBudsConnectionChanged(connected, name)); return; }
        ShowTransient(new LiveActivity { Kind = ActivityKind.App, Glyph = "\uE7F6", Title = connected ? "耳机已连接" : "耳机已断开",
            Subtitle = name, Accent = connected ? Green : Orange }, connected ? 3 : 2.6);
    }
    private void OnBudsLowBattery(string side, int percent)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnBudsLowBattery(side, percent)); return; }
        PushAlert("耳机电量偏低", $"{side}剩余 {percent}%，建议放回充电盒。", "蓝牙耳机", "warning", 5);
    }
    private void OnUsageAlert(UsageAlert alert)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnUsageAlert(alert)); return; }
        PushAlert(alert.Title, alert.Message, "AI 用量", alert.Kind, alert.Seconds);
    }
    /// <summary>
    /// The alert row is always created; the sticky banner goes up only when none is showing. Later
    /// reminders wait in FiredPending until ShowNextFiredReminder takes them.
    /// </summary>
    private void OnReminderDue(ReminderItem item)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnReminderDue(item)); return; }
        var alert = EnsureReminderAlert(item);
        if (_stickyActivity is null) ShowStickyReminder(item, alert);
    }
    /// <summary>
    /// Clears the sticky state when the dismissed reminder is the one on screen, marks its alert
    /// read and re-presents. Then it promotes the next fired reminder, if any.
    /// </summary>
    private void OnReminderDismissed(Guid id)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnReminderDismissed(id)); return; }
        _reminderAlerts.Remove(id);
        if (_stickyReminderId == id)
        {
            if (_stickyAlert is not null) Vm.MarkAlertRead(_stickyAlert);
            _stickyActivity = null; _stickyAlert = null; _stickyReminderId = Guid.Empty; StopReminderAttention(); Present();
        }
        ShowNextFiredReminder();
    }
    /// <summary>
    /// Idempotent per reminder id: the alert row is added and the sound played only the first time.
    /// </summary>
    private IslandAlert EnsureReminderAlert(ReminderItem item)
    {
        if (_reminderAlerts.TryGetValue(item.Id, out var existing)) return existing;
        var alert = new IslandAlert { Title = item.Title, Message = "计划时间 " + item.ScheduleText, App = "提醒", Kind = "reminder" };
        _reminderAlerts[item.Id] = alert; Vm.AddAlert(alert); PlayAlertSound(); return alert;
    }
    /// <summary>
    /// Installs the reminder as the sticky activity and clears any transient so it cannot linger
    /// behind it. Expanded collapses, and Collapse resolves to the sticky. Drop and a running
    /// animation return early, leaving the sticky for a later Present. From the sliver, the hide
    /// deadlines go to MaxValue before revealing.
    /// </summary>
    private void ShowStickyReminder(ReminderItem item, IslandAlert alert)
    {
        if (_stickyActivity is not null) return;
        StopReminderAttention();
        _stickyActivity = new LiveActivity { Kind = ActivityKind.Alert, Glyph = "\uEA8F",
            Title = item.Title, Subtitle = "时间到了 · " + item.ScheduleText, ShowDismissButton = true, Accent = Orange };
        _stickyReminderId = item.Id; _stickyAlert = alert;
        _transient = null; _transientUntil = DateTime.MinValue;
        if (_surface == Surface.Expanded) { Collapse(); return; }
        if (_surface == Surface.Drop || _isAnimating) return;
        if ((_edgeMode || _smartMode) && _surface == Surface.Sliver)
        { _edgeHideAt = DateTime.MaxValue; _smartHideAt = DateTime.MaxValue; RevealFromSliver(); return; }
        Present();
    }
    /// <summary>
    /// Takes the first fired reminder that is still pending, if no sticky is showing.
    /// </summary>
    private void ShowNextFiredReminder()
    {
        if (_stickyActivity is not null) return;
        var item = _s.Reminders.FiredPending.FirstOrDefault();
        if (item is not null) ShowStickyReminder(item, EnsureReminderAlert(item));
    }
    private void CompactDismiss_Click(object sender, RoutedEventArgs e)
    { if (_stickyReminderId != Guid.Empty) _s.Reminders.Dismiss(_stickyReminderId); }
    /// <summary>
    /// Any exception from playing the system sound is swallowed.
    /// </summary>
    private void PlayAlertSound()
    { if (!_s.Settings.Current.PlaySound) return; try { System.Media.SystemSounds.Asterisk.Play(); } catch { } }

    // 计划提醒的「注意」动画：外部呼吸光晕、放大脉冲环、图标短促摆动、整岛轻推。
    // 全部走合成，不驱动布局。
    private void StartReminderAttention()
    {
        // Only one attention storyboard runs at a time; a second start while one runs does
        // nothing.
        if (_reminderAttention is not null) return;
        var board = new Storyboard();
        // Auto-reverse makes each glow cycle 2.1 s, sine-eased between faint and almost opaque.
        var glow = new DoubleAnimation { From = 0.12, To = 0.95, Duration = TimeSpan.FromSeconds(1.05), AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        Storyboard.SetTarget(glow, ReminderGlow); Storyboard.SetTargetProperty(glow, new PropertyPath(OpacityProperty));
        board.Children.Add(glow);

        // The ring grows to 1.7× every 1.5 s; the same animation is cloned for ScaleY, so it grows
        // evenly.
        var ringScale = new DoubleAnimation { From = 1.0, To = 1.7, Duration = TimeSpan.FromSeconds(1.5), RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(ringScale, CompactAlertRing);
        Storyboard.SetTargetProperty(ringScale, new PropertyPath("(UIElement.RenderTransform).(ScaleTransform.ScaleX)"));
        board.Children.Add(ringScale);
        var ringScaleY = ringScale.Clone();
        Storyboard.SetTarget(ringScaleY, CompactAlertRing);
        Storyboard.SetTargetProperty(ringScaleY, new PropertyPath("(UIElement.RenderTransform).(ScaleTransform.ScaleY)"));
        board.Children.Add(ringScaleY);
        // The ring fades from 0.9 to 0.35 by 0.55 s and to 0 by 1.1 s, then stays invisible until
        // the 1.5 s loop restarts at full size.
        var ringOpacity = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(1.5), RepeatBehavior = RepeatBehavior.Forever };
        ringOpacity.KeyFrames.Add(new LinearDoubleKeyFrame(0.9, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        ringOpacity.KeyFrames.Add(new LinearDoubleKeyFrame(0.35, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.55))));
        ringOpacity.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.1))));
        ringOpacity.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.5))));
        Storyboard.SetTarget(ringOpacity, CompactAlertRing);
        Storyboard.SetTargetProperty(ringOpacity, new PropertyPath(OpacityProperty));
        board.Children.Add(ringOpacity);

        // A damped swing of −18°, 15°, −11°, 7° and back to 0 within 700 ms, then still until the
        // 3.6 s cycle repeats.
        var glyphTilt = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(3.6), RepeatBehavior = RepeatBehavior.Forever };
        glyphTilt.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        glyphTilt.KeyFrames.Add(new EasingDoubleKeyFrame(-18, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(110))));
        glyphTilt.KeyFrames.Add(new EasingDoubleKeyFrame(15, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(250))));
        glyphTilt.KeyFrames.Add(new EasingDoubleKeyFrame(-11, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(390))));
        glyphTilt.KeyFrames.Add(new EasingDoubleKeyFrame(7, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(530))));
        glyphTilt.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(700))));
        glyphTilt.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.6))));
        Storyboard.SetTarget(glyphTilt, CompactGlyph);
        Storyboard.SetTargetProperty(glyphTilt, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
        board.Children.Add(glyphTilt);

        // Moves the compact face sideways on the same timing as the glyph swing, at most 4 DIPs.
        var nudge = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(3.6), RepeatBehavior = RepeatBehavior.Forever };
        nudge.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        nudge.KeyFrames.Add(new EasingDoubleKeyFrame(-4, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(110))));
        nudge.KeyFrames.Add(new EasingDoubleKeyFrame(4, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(250))));
        nudge.KeyFrames.Add(new EasingDoubleKeyFrame(-2.5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(390))));
        nudge.KeyFrames.Add(new EasingDoubleKeyFrame(1.5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(530))));
        nudge.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(700))));
        nudge.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.6))));
        Storyboard.SetTarget(nudge, CompactFace);
        Storyboard.SetTargetProperty(nudge, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));
        board.Children.Add(nudge);

        // Runs once without repeating: the icon starts at 0.62 scale, overshoots to 1.16 at 200 ms
        // and settles at 1.0 by 520 ms.
        var pop = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(520) };
        pop.KeyFrames.Add(new EasingDoubleKeyFrame(0.62, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        pop.KeyFrames.Add(new EasingDoubleKeyFrame(1.16, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
        pop.KeyFrames.Add(new EasingDoubleKeyFrame(0.97, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(330))));
        pop.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520))));
        Storyboard.SetTarget(pop, CompactIconHost);
        Storyboard.SetTargetProperty(pop, new PropertyPath("(UIElement.RenderTransform).(ScaleTransform.ScaleX)"));
        board.Children.Add(pop);
        var popY = pop.Clone();
        Storyboard.SetTarget(popY, CompactIconHost);
        Storyboard.SetTargetProperty(popY, new PropertyPath("(UIElement.RenderTransform).(ScaleTransform.ScaleY)"));
        board.Children.Add(popY);

        _reminderAttention = board;
        // Begun as controllable so that StopReminderAttention can stop it with Stop(this).
        board.Begin(this, true);
    }
    /// <summary>
    /// After the storyboard stops, every animated target is set back explicitly to its resting
    /// value: opacity 0, scale 1, angle 0, offset 0.
    /// </summary>
    private void StopReminderAttention()
    {
        if (_reminderAttention is null) return;
        _reminderAttention.Stop(this); _reminderAttention = null;
        ReminderGlow.Opacity = 0; CompactAlertRing.Opacity = 0;
        CompactAlertRingScale.ScaleX = 1; CompactAlertRingScale.ScaleY = 1;
        CompactGlyphTilt.Angle = 0; CompactIconScale.ScaleX = 1; CompactIconScale.ScaleY = 1;
        CompactNudge.X = 0;
    }

    /// <summary>
    /// The idle face always takes the new width; the border animates only while visibly idle
    /// outside edge mode. No _animationId increment is needed, since there is no completion
    /// callback.
    /// </summary>
    public void ApplyUsageChipSetting()
    {
        double newIdle = IdleWidth;
        IdleFace.Width = newIdle;
        if (_surface == Surface.Idle && !_edgeMode && Math.Abs(IslandBorder.Width - newIdle) > 0.5)
            AnimateTo(newIdle, IdleHeight, IdleHeight / 2, 220);
    }
    /// <summary>
    /// Only chip-related property changes resize the idle pill.
    /// </summary>
    private void OnUsagePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not ("HasChip" or "ChipText")) return;
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => ApplyUsageChipSetting()); return; }
        ApplyUsageChipSetting();
    }
    private void UsageChip_Click(object sender, MouseButtonEventArgs e)
    { Expand(UsagePaneIndex); e.Handled = true; }
    /// <summary>
    /// Clipboard banners are skipped while expanded.
    /// </summary>
    private void OnClipboardItemAdded(ClipboardItem item)
    {
        if (_surface == Surface.Expanded) return;
        ShowTransient(BuildClipboardActivity(item), 3.2);
    }
    private void OnCountdownCompleted() =>
        PushAlert("计时结束", $"「{_s.Timers.CountdownLabel}」已完成。", "计时器", "timer", 6);
    /// <summary>
    /// Newly opened apps always get a banner. Plain switches need the setting on, no media playing,
    /// and at least 4 s since the last shown switch. The subtitle falls back to the process name
    /// when the window title is blank or equals the display name, ignoring case.
    /// </summary>
    private void OnForegroundAppChanged(AppSwitchInfo info)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnForegroundAppChanged(info)); return; }
        if (!info.IsNewlyOpened)
        {
            if (!_s.Settings.Current.ShowAppSwitches || _s.Media.Current.IsPlaying) return;
            if ((DateTime.Now - _lastAppSwitchShown).TotalSeconds < 4) return;
        }
        _lastAppSwitchShown = DateTime.Now;
        string title = (info.IsNewlyOpened ? "已打开 " : "已切换到 ") + info.DisplayName;
        string subtitle = info.WindowTitle;
        if (string.IsNullOrWhiteSpace(subtitle) || string.Equals(subtitle, info.DisplayName, StringComparison.OrdinalIgnoreCase)) subtitle = info.ProcessName;
        ShowTransient(new LiveActivity { Kind = ActivityKind.App, Glyph = "\uE71D", Title = title,
            Subtitle = subtitle, Art = info.Icon, Accent = info.Icon is null ? AccentBrush : null }, 2.8);
    }
    private void OnSystemNotification(SystemNotificationInfo info)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnSystemNotification(info)); return; }
        if (!_s.Settings.Current.ShowSystemNotifications) return;
        string title = string.IsNullOrWhiteSpace(info.Title) ? info.AppName : info.Title;
        PushAlert(title, info.Body, info.AppName, "system", 6, info.Icon);
    }
    /// <summary>
    /// Clamps the target to the track and skips seeks under one second away. After seeking, it
    /// waits 400 ms and checks the reported position with 4 s tolerance: a 120 s target read back
    /// as 118.5 s passes, while a player left at 30 s fails.
    /// </summary>
    public async Task<bool> SeekMediaAsync(TimeSpan target)
    {
        var media = _s.Media.Current;
        if (!media.HasSession || media.Duration <= TimeSpan.Zero) return false;
        if (target < TimeSpan.Zero) target = TimeSpan.Zero;
        else if (target > media.Duration) target = media.Duration;
        if (Math.Abs((target - media.CurrentPosition).TotalSeconds) < 1.0) return true;  // 没动就不必折腾播放器
        await _s.Media.SeekAsync(target);
        await Task.Delay(400);
        var actual = _s.Media.Current.CurrentPosition;
        return Math.Abs((target - actual).TotalSeconds) <= 4;
    }
    // 紧凑态进度条的拖拽/点击跳转：使用 Preview 事件并捕获鼠标。
    private void CompactSeek_Down(object sender, MouseButtonEventArgs e)
    {
        // Starts only on a media activity with a known duration; capturing the mouse keeps moves
        // and the release coming even when the pointer leaves the strip.
        if (_currentActivity?.Kind != ActivityKind.Media || _s.Media.Current.Duration <= TimeSpan.Zero) return;
        _compactSeeking = true; Vm.IsSeeking = true;
        CompactSeekHit.CaptureMouse();
        UpdateCompactSeek(e.GetPosition(CompactSeekHit).X);
        e.Handled = true;
    }
    private void CompactSeek_Move(object sender, MouseEventArgs e)
    {
        if (!_compactSeeking) return;
        if (e.LeftButton != MouseButtonState.Pressed) { EndCompactSeek(restore: false); CompactSeekHit.ReleaseMouseCapture(); return; }  // 兜底：松开事件漏掉（常见于触摸）
        UpdateCompactSeek(e.GetPosition(CompactSeekHit).X);
        e.Handled = true;
    }
    /// <summary>
    /// Commits the final drag position. _compactSeeking is cleared before the capture is released,
    /// so the LostMouseCapture handler does not treat the release as a cancel. Vm.IsSeeking stays
    /// true until the seek has been checked, and a failed check shows a 3-second banner.
    /// </summary>
    private async void CompactSeek_Up(object sender, MouseButtonEventArgs e)
    {
        if (!_compactSeeking) return;
        e.Handled = true;
        UpdateCompactSeek(e.GetPosition(CompactSeekHit).X);
        var duration = _s.Media.Current.Duration;
        var target = TimeSpan.FromSeconds(duration.TotalSeconds * _compactSeekFraction);
        _compactSeeking = false; CompactSeekHit.ReleaseMouseCapture();
        bool ok = await SeekMediaAsync(target);
        Vm.IsSeeking = false;
        Present();
        if (!ok) ShowTransient(new LiveActivity { Kind = ActivityKind.Alert, Glyph = "\uE7BA", Title = "无法跳转进度",
            Subtitle = "当前播放器不支持快进 / 快退", Accent = Orange }, 3);
    }
    private void CompactSeek_Lost(object sender, MouseEventArgs e)
    { if (_compactSeeking) EndCompactSeek(restore: true); }  // 鼠标被抢走（对话框等）：归还控制权，但不跳转
    /// <summary>
    /// With restore, Present repaints the real position over the dragged one.
    /// </summary>
    private void EndCompactSeek(bool restore)
    { _compactSeeking = false; Vm.IsSeeking = false; if (restore) Present(); }
    /// <summary>
    /// Maps the pointer to a fraction of the strip, so x = 150 on a 300-wide strip gives 0.5, and a
    /// 4-minute track then shows "02:00". A zero-width strip is ignored.
    /// </summary>
    private void UpdateCompactSeek(double x)
    {
        double width = CompactSeekHit.ActualWidth;
        if (width <= 0) return;
        _compactSeekFraction = Math.Clamp(x / width, 0, 1);
        CompactBar.Value = _compactSeekFraction * 100;
        var duration = _s.Media.Current.Duration;
        CompactSubtitle.Text = FormatCountdown(TimeSpan.FromSeconds(duration.TotalSeconds * _compactSeekFraction));
        CompactSubtitle.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// A sticky reminder blocks every banner. From the sliver, the banner reveals the island and
    /// edge hiding is deferred to 1.2 s after it ends. During an animation, expanded or drop, the
    /// banner is only stored for the present timer to show later.
    /// </summary>
    private void ShowTransient(LiveActivity activity, double seconds)
    {
        if (_stickyActivity is not null) return;
        _transient = activity; _transientUntil = DateTime.Now.AddSeconds(seconds);
        if ((_edgeMode || _smartMode) && _surface == Surface.Sliver)
        { _edgeHideAt = DateTime.Now.AddSeconds(seconds + 1.2); RevealFromSliver(); return; }
        if (_isAnimating || _surface is Surface.Expanded or Surface.Drop) return;
        Present();
    }
    /// <summary>
    /// Blank title, app and kind fall back to defaults. The alert joins the view model's list and,
    /// if enabled, plays a sound. The banner uses the given activity or one built from the alert,
    /// for bannerSeconds.
    /// </summary>
    public IslandAlert PushAlert(string title, string message, string app = "WinIsland", string kind = "info", double bannerSeconds = 5,
        System.Windows.Media.ImageSource? icon = null, LiveActivity? activity = null)
    {
        var alert = new IslandAlert { Title = string.IsNullOrWhiteSpace(title) ? "通知" : title, Message = message,
            App = string.IsNullOrWhiteSpace(app) ? "WinIsland" : app, Kind = string.IsNullOrWhiteSpace(kind) ? "info" : kind, Icon = icon };
        Vm.AddAlert(alert);
        if (_s.Settings.Current.PlaySound) { try { System.Media.SystemSounds.Asterisk.Play(); } catch { } }
        ShowTransient(activity ?? BuildAlertActivity(alert), bannerSeconds);
        return alert;
    }
    private void OnUpdateAvailable(UpdateInfo info)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnUpdateAvailable(info)); return; }
        // 更新横幅：点击岛体即展开到通知页
        var activity = new LiveActivity { Kind = ActivityKind.Update, Glyph = "\uE72C",
            Title = "发现新版本 " + info.Tag, Subtitle = "点击查看并更新", Accent = Green };
        PushAlert("发现新版本 " + info.Tag, "打开设置即可下载并重启更新。", "更新", "info", 8, null, activity);
    }
    /// <summary>
    /// Setting SelectedIndex to its current value raises no SelectionChanged, so ShowPane is called
    /// directly in that case.
    /// </summary>
    private void SelectPane(int index) { if (Nav.SelectedIndex == index) ShowPane(index); else Nav.SelectedIndex = index; }
    public void NavigateToPane(int index) => SelectPane(index);

    // 只挂载当前页面，收缩到岛时卸载它，避免仅隐藏 DataContext 时仍保留视图树。
    private const int LauncherPaneIndex = 10, SettingsPaneIndex = 9, UsagePaneIndex = 5;
    /// <summary>
    /// Accepts 0–10 and does nothing while in the sliver. Re-showing the mounted pane keeps its
    /// state, and the notifications pane marks all alerts read each time it is shown. Font sizes
    /// are applied once at once and again at ContextIdle, after the new view has loaded.
    /// </summary>
    private void ShowPane(int index)
    {
        if (index < 0 || index > 10) return;
        if (_surface == Surface.Sliver) return;
        if (_activePaneIndex == index && _activePane is not null)
        { if (index == 8) Vm.MarkAllRead(); return; }  // 保留页面状态
        UnloadActivePane();
        _activePane = CreatePane(index); _activePaneIndex = index;
        if (_activePane is not null)
        {
            _activePane.DataContext = DataContext;
            PaneHost.Children.Add(_activePane);
            WinIsland.Infrastructure.UiFontSize.ApplyAll();
            Dispatcher.BeginInvoke(() => WinIsland.Infrastructure.UiFontSize.ApplyAll(), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        // The overview fills the panel; every other pane gets the header with a back button and a
        // 50-DIP top margin below it.
        PageChrome.Visibility = index == 0 ? Visibility.Collapsed : Visibility.Visible;
        PaneTitleText.Text = PaneTitle(index);
        PaneHost.Margin = index == 0 ? new Thickness(0) : new Thickness(12, 50, 12, 8);
        if (index == 8) Vm.MarkAllRead();
    }
    private void Nav_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    { if (Nav.SelectedIndex >= 0) ShowPane(Nav.SelectedIndex); }
    /// <summary>
    /// A fresh view is built each time, so a pane remounted after UnloadActivePane starts from a
    /// new state.
    /// </summary>
    private static UserControl? CreatePane(int index) => index switch
    {
        0 => new OverviewView(), 1 => new NowPlayingView(), 2 => new TimerView(), 3 => new CalendarView(),
        4 => new SystemView(), 5 => new UsageView(), 6 => new ClipboardView(), 7 => new ShelfView(),
        8 => new AlertsView(), 9 => new SettingsView(),
        10 => new LauncherView(),
        _ => null
    };
    private static string PaneTitle(int index) => index switch
    {
        1 => "正在播放", 2 => "计时与提醒", 3 => "日历", 4 => "系统与耳机",
        5 => "用量", 6 => "剪贴板", 7 => "文件架", 8 => "通知",
        9 => "设置", 10 => "更多控制", _ => "WinIsland"
    };
    /// <summary>
    /// Removing the view and clearing its DataContext detaches its bindings from the view model.
    /// </summary>
    private void UnloadActivePane()
    {
        if (_activePane is null) return;
        PaneHost.Children.Remove(_activePane); _activePane.DataContext = null; _activePane = null; _activePaneIndex = -1;
    }
    /// <summary>
    /// Runs at ApplicationIdle and re-checks that the island is still a sliver in edge or smart
    /// mode, then forces a blocking compacting collection at most once every 30 s.
    /// </summary>
    private void ScheduleMemoryTrim()
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
        {
            if ((!_edgeMode && !_smartMode) || _surface != Surface.Sliver) return;
            if ((DateTime.Now - _lastMemoryTrim).TotalSeconds < 30) return;
            _lastMemoryTrim = DateTime.Now;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: true, compacting: true);
        });
    }
    /// <summary>
    /// Clicks on buttons, sliders and text boxes inside the island are left to those controls. A
    /// live update banner opens the notifications pane (8), and any other click expands.
    /// </summary>
    private void Island_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_surface is Surface.Expanded or Surface.Drop) return;
        if (IsInteractiveSource(e.OriginalSource as System.Windows.DependencyObject)) return;
        if (_transient is { Kind: ActivityKind.Update } && DateTime.Now < _transientUntil)
        { Expand(8); e.Handled = true; return; }  // 更新横幅：展开到通知页
        Expand(); e.Handled = true;
    }
    /// <summary>
    /// Walks up the visual tree, so a click on a button's inner text still counts as the button.
    /// </summary>
    private static bool IsInteractiveSource(DependencyObject? source)
    {
        for (var node = source; node is not null; node = VisualTreeHelper.GetParent(node))
            if (node is System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.Slider or System.Windows.Controls.Primitives.TextBoxBase) return true;
        return false;
    }
    /// <summary>
    /// Entering the island itself reveals at once, without the 250 ms hover EdgeTick needs in the
    /// wider hot zone.
    /// </summary>
    private void Island_MouseEnter(object sender, MouseEventArgs e)
    { if (_edgeMode || _smartMode) { if (_surface == Surface.Sliver) RevealFromSliver(); } }
    /// <summary>
    /// Right-click opens the shelf pane (7).
    /// </summary>
    private void Island_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    { Expand(7); e.Handled = true; }
    /// <summary>
    /// The play button acts only when the compact face is showing media.
    /// </summary>
    private async void CompactPlay_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true; DebugLog("CompactPlay_Click kind=" + _currentActivity?.Kind);
        if (_currentActivity?.Kind == ActivityKind.Media) await _s.Media.TogglePlayPauseAsync();
    }
    private void Collapse_Click(object sender, RoutedEventArgs e) => Collapse();
    private void Settings_Click(object sender, RoutedEventArgs e) => SelectPane(SettingsPaneIndex);
    /// <summary>
    /// From the launcher pane the back button returns to the overview; from any other pane it goes
    /// to the launcher.
    /// </summary>
    private void PaneBack_Click(object sender, RoutedEventArgs e)
        => SelectPane(Nav.SelectedIndex == LauncherPaneIndex ? 0 : LauncherPaneIndex);
    /// <summary>
    /// Click points arrive in physical pixels, so they are compared with the native window rect; a
    /// click outside the expanded window collapses it.
    /// </summary>
    private void OnGlobalClick(Native.POINT point)
    {
        if (_surface != Surface.Expanded || _hwnd == IntPtr.Zero || !Native.GetWindowRect(_hwnd, out var r)) return;
        if (point.X < r.Left || point.X >= r.Right || point.Y < r.Top || point.Y >= r.Bottom) Collapse();
    }
    /// <summary>
    /// While the mouse hook is active it handles outside clicks, so deactivation collapses only
    /// when there is no hook, and only after the post-expand grace period.
    /// </summary>
    private void Window_Deactivated(object sender, EventArgs e)
    { if (_mouseHook.IsActive || DateTime.Now < _suppressDeactivateUntil) return; if (_surface == Surface.Expanded) Collapse(); }
    private void Window_KeyDown(object sender, KeyEventArgs e)
    { if (e.Key == Key.Escape) { Collapse(); e.Handled = true; } }
    /// <summary>
    /// Closing only hides the window unless the app is exiting, so it stays available to the tray
    /// commands.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    { if (!App.IsExiting) { e.Cancel = true; Hide(); } }
    /// <summary>
    /// Drop mode opens only for file drops; other data is not claimed.
    /// </summary>
    private void Window_DragEnter(object sender, DragEventArgs e)
    { if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return; e.Effects = DragDropEffects.Copy; EnterDropMode(); e.Handled = true; }
    private void Window_DragOver(object sender, DragEventArgs e)
    { if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return; e.Effects = DragDropEffects.Copy; e.Handled = true; }
    private void Window_DragLeave(object sender, DragEventArgs e) => ExitDropMode();
    /// <summary>
    /// Adds the dropped files to the shelf and reports them in the shelf pane or a banner, then
    /// always leaves drop mode; an empty or non-file drop just leaves it.
    /// </summary>
    private void Window_Drop(object sender, DragEventArgs e)
    { if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) { ExitDropMode(); return; }
      var added = _s.Shelf.Add(files); if (added > 0) { if (_surface == Surface.Expanded) SelectPane(7); else ShowTransient(BuildShelfActivity(added), 3.5); } ExitDropMode(); e.Handled = true; }
    /// <summary>
    /// Refused while expanded or already in drop mode; the border grows to 480×140 while the drop
    /// face fades in.
    /// </summary>
    private void EnterDropMode()
    {
        if (_surface is Surface.Expanded or Surface.Drop) return; HideSliverFace();
        _surface = Surface.Drop; SetInteraction(Surface.Drop);
        DropFace.Visibility = Visibility.Visible; SetOpacity(DropFace, 0); Fade(DropFace, 1, 150); Fade(IdleFace, 0, 100); Fade(CompactFace, 0, 100);
        int id = ++_animationId; AnimateTo(DropWidth, DropHeight, 24, 210, () => { if (id == _animationId && _surface == Surface.Drop) { HideFace(IdleFace); HideFace(CompactFace); } });
    }
    /// <summary>
    /// _surface is set to Idle before resolving, because ShowCompact refuses to run while the
    /// surface is Drop; ShowIdle is forced, since the surface already reads Idle.
    /// </summary>
    private void ExitDropMode()
    { if (_surface != Surface.Drop) return; HideFace(DropFace); _surface = Surface.Idle; SetInteraction(Surface.Idle); var activity = ResolveActivity(); if (activity is null) ShowIdle(true); else ShowCompact(activity); }
    /// <summary>
    /// With the setting off, any full-screen hide is undone. The expanded and drop surfaces are
    /// never hidden. Otherwise the window hides when the foreground window fills its monitor and
    /// returns once it no longer does, dropping any transient on the way out.
    /// </summary>
    private void CheckFullscreen()
    {
        if (!_s.Settings.Current.HideInFullscreen) { if (_fullscreenHidden) RestoreFromFullscreen(); return; }
        if (_surface is Surface.Expanded or Surface.Drop) return;
        if (_fullscreenHidden) { if (!IsForegroundFullscreen()) RestoreFromFullscreen(); return; }
        if (IsForegroundFullscreen()) { _fullscreenHidden = true; _transient = null; Hide(); }
    }
    private void RestoreFromFullscreen() { _fullscreenHidden = false; Show(); RepositionWindow(); Present(); }
    /// <summary>
    /// The foreground window must cover its whole monitor (not just the work area) within 2 pixels
    /// on every edge. A window whose bottom stops at 1040 on a 1080-tall monitor does not qualify.
    /// The desktop, taskbar and a few shell classes never count.
    /// </summary>
    private bool IsForegroundFullscreen()
    {
        var foreground = Native.GetForegroundWindow(); if (foreground == IntPtr.Zero || foreground == _hwnd) return false;
        var className = new StringBuilder(128); Native.GetClassName(foreground, className, className.Capacity);
        string name = className.ToString(); if (name is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Windows.UI.Core.CoreWindow" or "ForegroundStaging") return false;
        if (!Native.GetWindowRect(foreground, out var rect) || rect.Width <= 0 || rect.Height <= 0) return false;
        var monitor = Native.MonitorFromWindow(foreground, 2);  // MONITOR_DEFAULTTONEAREST
        var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        if (!Native.GetMonitorInfo(monitor, ref info)) return false;
        return rect.Left <= info.rcMonitor.Left + 2 && rect.Top <= info.rcMonitor.Top + 2 && rect.Right >= info.rcMonitor.Right - 2 && rect.Bottom >= info.rcMonitor.Bottom - 2;
    }
    /// <summary>
    /// Negative spans show as zero. From one hour up the format is hours:minutes:seconds, e.g. 1 h
    /// 5 m 9 s → "1:05:09"; below it is minutes:seconds, e.g. "05:09".
    /// </summary>
    private static string FormatCountdown(TimeSpan time) { if (time < TimeSpan.Zero) time = TimeSpan.Zero; return time.TotalHours >= 1 ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}" : $"{time.Minutes:00}:{time.Seconds:00}"; }
    /// <summary>
    /// A solid accent becomes a frozen tile background in the same colour at alpha 48 of 255; any
    /// other brush falls back to the shared tile resource.
    /// </summary>
    private System.Windows.Media.Brush MakeTileBrush(System.Windows.Media.Brush? accent)
    { if (accent is System.Windows.Media.SolidColorBrush solid) { var bg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(48, solid.Color.R, solid.Color.G, solid.Color.B)); bg.Freeze(); return bg; } return (System.Windows.Media.Brush)FindResource("IconTileBrush"); }
    /// <summary>
    /// Each brush is looked up in resources on every access, so theme resource changes take effect
    /// the next time a face is built.
    /// </summary>
    private System.Windows.Media.Brush TextPrimary => (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
    private System.Windows.Media.Brush Accent => (System.Windows.Media.Brush)FindResource("AccentBrush");
    private System.Windows.Media.Brush AccentBrush => (System.Windows.Media.Brush)FindResource("AccentBrush");
    private System.Windows.Media.Brush Green => (System.Windows.Media.Brush)FindResource("GreenBrush");
    private System.Windows.Media.Brush Red => (System.Windows.Media.Brush)FindResource("RedBrush");
    private System.Windows.Media.Brush Orange => (System.Windows.Media.Brush)FindResource("OrangeBrush");
    /// <summary>
    /// Maps an alert kind to its accent; unknown kinds get the default accent.
    /// </summary>
    private System.Windows.Media.Brush AlertBrush(string kind) => kind switch
    { "success" => Green, "warning" => Orange, "error" => Red, "timer" => (System.Windows.Media.Brush)FindResource("PurpleBrush"), "reminder" => Orange, _ => Accent };
    internal static void DebugLog(string message)
    {
        // 诊断日志仅在设置 WINISLAND_DEBUG=1 时写入；常态运行不产生文件、不碰磁盘。
        if (Environment.GetEnvironmentVariable("WINISLAND_DEBUG") != "1") return;
        try
        {
            // Lines are appended to debug.log in a folder under the roaming application data
            // directory, each stamped with the time to the millisecond; any IO failure is
            // swallowed.
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinIsland");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "debug.log"),
                $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
        }
        catch { }
    }
}
