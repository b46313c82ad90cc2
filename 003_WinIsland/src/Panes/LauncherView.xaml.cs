/*
 * Turns a button's string Tag into a pane number and asks the host MainWindow to navigate to it.
 */
using System.Windows;
using System.Windows.Controls;

namespace WinIsland.Panes;

/// <summary>
/// 空闲状态下的快捷入口页，点击时委托给窗口的导航逻辑。
/// </summary>
public partial class LauncherView : UserControl
{
    public LauncherView()
    {
        InitializeComponent();
    }

    private void Launch_Click(object sender, RoutedEventArgs e)
    {
        // A non-numeric Tag, or a host window that isn't a MainWindow, makes the click do nothing.
        if (sender is FrameworkElement { Tag: string tag }
            && int.TryParse(tag, out int pane)
            && Window.GetWindow(this) is MainWindow window)
        {
            window.NavigateToPane(pane);
        }
    }
}
