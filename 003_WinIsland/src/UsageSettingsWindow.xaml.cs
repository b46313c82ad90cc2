/*
 * Shows one window with a row per usage provider and writes each user action straight back to
 * shared settings and the usage service. The constructor builds the rows from the provider list,
 * filling in each row's enabled state, key status and extra setting. It then wires row callbacks
 * that save settings and notify the usage service. Buttons inside the row template reach their row
 * through DataContext, so each click handler first recovers the row and ignores any other sender.
 * A reorder rewrites the whole saved order from the collection before the service is asked to
 * apply it.
 */
using System.Windows;
using System.Windows.Input;
using WinIsland.Infrastructure;
using WinIsland.Models;
using WinIsland.Services.Usage;
using System.Collections.ObjectModel;
using System.Linq;

namespace WinIsland;

public partial class UsageSettingsWindow : Window
{
    /// <summary>
    /// Bound by the ItemsControl in the XAML. Its order is the displayed order, and it becomes the
    /// saved provider order whenever a row moves.
    /// </summary>
    public ObservableCollection<UsageProviderSettingRow> Rows { get; } = new();

    private readonly WinIsland.Services.ServiceHub _s = App.Services;

    public MainViewModel ViewModel { get; }

    /// <summary>
    /// The single open instance, which lets ShowWindow reuse it. The Closed handler attached in
    /// ShowWindow clears it.
    /// </summary>
    private static UsageSettingsWindow? _open;

    public UsageSettingsWindow()
    {
        ViewModel = App.Island.Vm;
        InitializeComponent();
        // The window is its own DataContext, so the template binds to Rows and to this ViewModel
        // property.
        DataContext = this;

        Topmost = _s.Settings.Current.AlwaysOnTop;
        var work = SystemParameters.WorkArea;
        // Size is capped at 620 by 700 but keeps 20 px spare on each side of the work area. For
        // example, a work area 600 wide gives a window 560 wide.
        Width = Math.Min(620, work.Width - 40);
        Height = Math.Min(700, work.Height - 40);

        // Font sizes are applied on Loaded, once the visual tree exists.
        Loaded += (_, _) => UiFontSize.ApplyAll();

        BuildRows();
    }

    public static void ShowWindow()
    {
        // A visible window is restored and focused instead of opening a second one. A closed
        // window has already cleared _open, so a new one is built.
        if (_open is { IsVisible: true })
        {
            if (_open.WindowState == WindowState.Minimized)
                _open.WindowState = WindowState.Normal;
            _open.Activate();
            return;
        }
        var w = new UsageSettingsWindow();
        w.Closed += (_, _) => _open = null;
        _open = w;
        App.Island?.Collapse();
        w.Show();
    }

    private void BuildRows()
    {
        foreach (var info in _s.Usage.ProviderInfos)
        {
            // The enabled state is passed to the constructor, and the callbacks are attached only
            // after the row exists.
            var row = new UsageProviderSettingRow(UsageProviderSettings.IsEnabled(_s.Settings.Current, info.Id))
            {
                ProviderId = info.Id,
                Name = info.Name,
                Glyph = info.Glyph,
                EnvironmentKey = info.EnvironmentKey,
                Description = info.Description,
                HasBalanceSettings = info.HasBalanceSettings,
                KeyStatus = _s.Usage.GetKeyStatus(info.Id),
                KeyPlaceholder = info.KeyPlaceholder,
                HasExtraSetting = info.ExtraLabel != null,
                ExtraLabel = info.ExtraLabel ?? string.Empty,
                ExtraHint = info.ExtraHint ?? string.Empty,
                ExtraInput = info.ExtraLabel != null ? _s.Usage.GetExtraSetting(info.Id) ?? string.Empty : string.Empty
            };

            // Each callback saves settings to disk and then tells the usage service that settings
            // changed, so edits take effect at once.
            row.EnabledChanged = enabled =>
            {
                UsageProviderSettings.SetEnabled(_s.Settings.Current, info.Id, enabled);
                _s.Settings.Save();
                _s.Usage.OnSettingsChanged();
            };
            row.BudgetChanged = value =>
            {
                _s.Settings.Current.DeepSeekBudget = value;
                _s.Settings.Save();
                _s.Usage.OnSettingsChanged();
            };
            row.LowBalanceChanged = value =>
            {
                _s.Settings.Current.DeepSeekLowBalance = value;
                _s.Settings.Save();
                _s.Usage.OnSettingsChanged();
            };

            // Stored budget values are loaded only into the row whose id is deepseek and that
            // declares balance settings.
            if (info.HasBalanceSettings && info.Id == "deepseek")
            {
                row.Budget = _s.Settings.Current.DeepSeekBudget;
                row.LowBalance = _s.Settings.Current.DeepSeekLowBalance;
            }

            Rows.Add(row);
        }
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveRow(sender, -1);

    private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveRow(sender, 1);

    /// <summary>
    /// delta is -1 or +1. A row that isn't found, moving the first row up, or moving the last row
    /// down does nothing. For example, with 4 rows, moving index 3 down gives to = 4, which is
    /// rejected.
    /// </summary>
    private void MoveRow(object sender, int delta)
    {
        if (sender is not FrameworkElement { DataContext: UsageProviderSettingRow row }) return;
        var from = Rows.IndexOf(row);
        var to = from + delta;
        if (from < 0 || to < 0 || to >= Rows.Count) return;
        Rows.Move(from, to);

        // The full order list is rebuilt from Rows after every move, so the saved order always
        // matches what is shown.
        _s.Settings.Current.UsageProviderOrder = Rows.Select(r => r.ProviderId).ToList();
        _s.Settings.Save();
        _s.Usage.ApplyProviderOrder();
    }

    private void SaveKey_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: UsageProviderSettingRow row }) return;
        // Input is trimmed, and blank or whitespace-only input returns without touching the stored
        // key. Clearing goes through ClearKey_Click.
        var key = row.KeyInput.Trim();
        if (key.Length == 0) return;

        _s.Usage.SetKey(row.ProviderId, key);
        // The box is emptied and the status is read back from the service rather than built here.
        row.KeyInput = string.Empty;
        row.KeyStatus = _s.Usage.GetKeyStatus(row.ProviderId);
    }

    private void ClearKey_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: UsageProviderSettingRow row }) return;

        // null is passed to SetKey as the clear request.
        _s.Usage.SetKey(row.ProviderId, null);
        row.KeyInput = string.Empty;
        row.KeyStatus = _s.Usage.GetKeyStatus(row.ProviderId);
    }

    private void SaveExtra_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: UsageProviderSettingRow row }) return;
        _s.Usage.SetExtraSetting(row.ProviderId, row.ExtraInput);
        // The box is refilled with what the service returns after storing, so it shows the stored
        // form of the value.
        row.ExtraInput = _s.Usage.GetExtraSetting(row.ProviderId) ?? string.Empty;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging the header moves the borderless window.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }
}
