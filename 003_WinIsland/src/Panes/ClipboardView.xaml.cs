/*
 * Code-behind for the clipboard history. Clicking an item copies it back and the delete button
 * removes one entry. Clear empties the history, and pause flips the view model's RecordClipboard
 * flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinIsland.Models;

namespace WinIsland.Panes;

/// <summary>
/// 剪贴板面板：展示最近复制的文本，点击条目复制回剪贴板。
/// </summary>
public partial class ClipboardView : UserControl
{
    public ClipboardView()
    {
        InitializeComponent();
    }

    private void Item_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ClipboardItem item })
        {
            App.Services.Clipboard.Copy(item);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Handled so the delete press doesn't keep routing up to the item under it.
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: ClipboardItem item })
        {
            App.Services.Clipboard.Remove(item);
        }
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the DataContext is not a MainViewModel.
        if (DataContext is MainViewModel vm) vm.RecordClipboard = !vm.RecordClipboard;
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => App.Services.Clipboard.Clear();
}
