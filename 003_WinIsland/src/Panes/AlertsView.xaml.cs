/*
 * Code-behind for the notification list. Clear and remove go to App.Island and do nothing when it
 * is null. Clicking any item marks all alerts read through the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinIsland.Models;

namespace WinIsland.Panes;

/// <summary>
/// 告警面板：最近的应用通知，可单条移除或清空。
/// </summary>
public partial class AlertsView : UserControl
{
    public AlertsView()
    {
        InitializeComponent();
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => App.Island?.ClearAlerts();

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click stops routing to the elements that hold the button.
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: IslandAlert alert })
        {
            App.Island?.RemoveAlert(alert);
        }
    }

    private void Item_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.MarkAllRead();
    }
}
