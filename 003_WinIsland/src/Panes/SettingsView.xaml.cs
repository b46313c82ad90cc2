/*
 * Drives the update card and the settings buttons. Loaded subscribes to the update service's
 * StateChanged and Unloaded unsubscribes. RefreshUpdate turns the service's current state into
 * title, status, progress and button text. The action button picks its step from that same state.
 * A failure from restart-and-install is held in _actionError and shown in place of the normal
 * status until the next click.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinIsland.Services;

namespace WinIsland.Panes;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Non-null only between Loaded and Unloaded, so it also serves as the "subscribed" flag for
    /// attach and detach.
    /// </summary>
    UpdateService? _updates;
    /// <summary>
    /// Cleared at the start of every click and set only when restart-and-install fails; in the
    /// Available, Downloaded, Failed and default states it replaces the usual status line.
    /// </summary>
    string? _actionError;
    /// <summary>每次打开设置页只自动滚动一次，之后由用户掌控滚动位置。</summary>
    bool _autoScrolled;

    public SettingsView()
    {
        InitializeComponent();
        Loaded += (_, _) => AttachUpdates();
        Unloaded += (_, _) => DetachUpdates();
    }

    void AttachUpdates()
    {
        // Loaded can fire again without an Unloaded in between; this guard keeps the handler from
        // being subscribed twice.
        if (_updates is not null) return;
        _updates = App.Services.Update;
        _updates.StateChanged += RefreshUpdate;
        // Reset on every attach, so each reopening of the page may auto-scroll once more.
        _autoScrolled = false;
        // Paints the current state at once instead of waiting for the next StateChanged.
        RefreshUpdate();
    }

    void DetachUpdates()
    {
        if (_updates is null) return;
        // The service holds a delegate to this view, so without unsubscribing it would keep the
        // unloaded view alive and keep updating it.
        _updates.StateChanged -= RefreshUpdate;
        _updates = null;
    }

    /// <summary>把更新服务的状态映射到卡片外观与按钮文案。</summary>
    void RefreshUpdate()
    {
        // StateChanged may be raised off the UI thread; the call is reposted to the dispatcher and
        // this invocation returns.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RefreshUpdate);
            return;
        }
        // By the time a reposted call runs, the view may already be detached.
        if (_updates is not { } svc) return;

        var info = svc.Latest;
        var latest = info?.Tag ?? "新版本";
        var current = svc.CurrentVersionText;

        // Resets the shared defaults first, so each case below sets only what differs from them.
        UpdateBar.Visibility = Visibility.Collapsed;
        UpdateActionButton.IsEnabled = true;
        UpdatePageLink.Visibility = Visibility.Visible;

        switch (svc.State)
        {
            case UpdateState.Checking:
                UpdateTitle.Text = "版本更新";
                UpdateStatus.Text = "正在检查新版本…";
                UpdateActionButton.Content = "检查中";
                UpdateActionButton.IsEnabled = false;
                break;
            case UpdateState.UpToDate:
                UpdateTitle.Text = "已是最新版本";
                UpdateStatus.Text = svc.LastChecked is { } checkedAt
                    ? $"当前 {current} · 上次检查 {checkedAt:HH:mm}"
                    : $"当前 {current}";
                UpdateActionButton.Content = "检查更新";
                break;
            case UpdateState.Available:
                UpdateTitle.Text = $"发现新版本 {latest}";
                UpdateStatus.Text = _actionError ?? $"当前 {current} · 安装包约 {info?.SizeText}";
                UpdateActionButton.Content = "下载更新";
                break;
            case UpdateState.Downloading:
                UpdateTitle.Text = $"正在下载 {latest}";
                // Progress is read as a fraction: 0.437 × 100 = 43.7, rounded to 44, which also
                // fits the bar's 0–100 range.
                var percent = (int)System.Math.Round(svc.Progress * 100);
                var via = string.IsNullOrEmpty(svc.SourceText) ? string.Empty : $" · {svc.SourceText}";
                UpdateStatus.Text = $"{percent}% · 共 {info?.SizeText}{via}";
                UpdateActionButton.Content = $"{percent}%";
                UpdateActionButton.IsEnabled = false;
                UpdateBar.Visibility = Visibility.Visible;
                UpdateBar.Value = percent;
                break;
            case UpdateState.Downloaded:
                UpdateTitle.Text = $"新版本 {latest} 已下载";
                UpdateStatus.Text = _actionError ?? "点击「重启并更新」完成安装";
                UpdateActionButton.Content = "重启并更新";
                break;
            case UpdateState.Installing:
                UpdateTitle.Text = "正在更新";
                UpdateStatus.Text = "程序即将重启…";
                UpdateActionButton.Content = "更新中";
                UpdateActionButton.IsEnabled = false;
                break;
            case UpdateState.Failed:
                UpdateTitle.Text = "更新失败";
                UpdateStatus.Text = _actionError ?? svc.Message ?? "请稍后重试";
                UpdateActionButton.Content = "重试";
                break;
            default:
                UpdateTitle.Text = "版本更新";
                UpdateStatus.Text = _actionError ?? $"当前 {current}";
                UpdateActionButton.Content = "检查更新";
                break;
        }

        // 有可用/下载/就绪状态时把更新卡片滚入视野，用户不必自己找；之后不再干预。
        if (!_autoScrolled && svc.State is UpdateState.Available or UpdateState.Downloading or UpdateState.Downloaded)
        {
            // Set before queueing, so further state changes don't queue more scrolls.
            _autoScrolled = true;
            // Background priority runs after layout has set ActualWidth and ActualHeight; the
            // extra 80 below the card scrolls some space under it into view as well.
            Dispatcher.BeginInvoke(() => UpdateCard.BringIntoView(new Rect(0, 0,
                UpdateCard.ActualWidth, UpdateCard.ActualHeight + 80)),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    async void UpdateAction_Click(object sender, RoutedEventArgs e)
    {
        if (_updates is not { } svc) return;
        _actionError = null;
        switch (svc.State)
        {
            case UpdateState.Available:
                await svc.DownloadAsync();
                break;
            case UpdateState.Downloaded:
                // On success the app exits and the refresh below is skipped; on failure the
                // message stays in _actionError.
                if (svc.RestartAndInstall(out var error)) { App.ExitApp(); return; }
                else _actionError = error;
                break;
            case UpdateState.Failed:
                // A failure with a known release retries the download; without one the check
                // itself is rerun.
                if (svc.Latest is not null) await svc.DownloadAsync();
                else await svc.CheckAsync();
                break;
            // Busy states ignore clicks, though the button is also disabled for them.
            case UpdateState.Checking or UpdateState.Downloading or UpdateState.Installing:
                break;
            default:
                await svc.CheckAsync();
                break;
        }
        // Needed because a failed restart-and-install may leave the state unchanged, so no
        // StateChanged would show _actionError.
        RefreshUpdate();
    }

    void UpdatePage_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OpenUpdatePage();
    }

    static void OpenUpdatePage()
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser; launch failures
            // are ignored.
            Process.Start(new ProcessStartInfo(App.Services.Update.PageUrl) { UseShellExecute = true });
        }
        catch { }
    }

    void Test_Click(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.ShowTestNotification();
    }

    void ManageUsage_Click(object sender, RoutedEventArgs e) => UsageSettingsWindow.ShowWindow();

    void OpenData_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first lets Explorer open it even before anything has been
            // written there.
            Directory.CreateDirectory(App.Services.Settings.DataDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", App.Services.Settings.DataDirectory)
            { UseShellExecute = true });
        }
        catch { }
    }

    void Exit_Click(object sender, RoutedEventArgs e) => App.ExitApp();
}
