/*
 * The usage cards: each provider's balance or quota, a summary line, a manual refresh, and the
 * usage display settings of the view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace WinIsland.Panes;

/// <summary>
/// 用量面板：各平台的余额与额度。
/// </summary>
public partial class UsageView : UserControl
{
    public UsageView()
    {
        InitializeComponent();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await App.Services.Usage.RefreshNowAsync();

    private void Manage_Click(object sender, RoutedEventArgs e) => UsageSettingsWindow.ShowWindow();
}
