/*
 * Handles the shelf list. A press on an item records the item and the pointer position. The first
 * move beyond the threshold starts a file drag of that path, and a double press opens the item
 * instead. The buttons open, remove or clear items through the shelf service.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinIsland.Models;

namespace WinIsland.Panes;

public partial class ShelfView : UserControl
{
    Point _dragStart;
    /// <summary>
    /// Set by a press and cleared by a double press or by the first drag, so one press starts at
    /// most one drag.
    /// </summary>
    ShelfItem? _dragItem;
    public ShelfView()
    {
        InitializeComponent();
    }

    void Item_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ShelfItem item })
        {
            _dragStart = e.GetPosition(this);
            _dragItem = item;
            if (e.ClickCount == 2)
            {
                // Cleared so the second press of a double-click can't turn into a drag.
                _dragItem = null;
                Open(item);
            }
        }
    }

    void Item_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _dragItem is null) return;
        var position = e.GetPosition(this);
        // Drag starts only once the pointer moves 6 or more on either axis: moving (5, 3) does
        // nothing, while (7, 0) starts a drag.
        if (Math.Abs(position.X - _dragStart.X) < 6 && Math.Abs(position.Y - _dragStart.Y) < 6) return;
        var item = _dragItem;
        _dragItem = null;
        // Items whose path no longer exists on disk are not dragged.
        if (File.Exists(item.Path) || Directory.Exists(item.Path))
        {
            var data = new DataObject(DataFormats.FileDrop, new[] { item.Path });
            DragDrop.DoDragDrop(this, data, DragDropEffects.Copy);
        }
    }

    void Open_Click(object sender, RoutedEventArgs e)
    {
        // Handled stops the click from bubbling further up to the item's parents.
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: ShelfItem item }) Open(item);
    }

    static void Open(ShelfItem item)
    {
        try
        {
            Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true });
        }
        catch { }
    }

    void Remove_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: ShelfItem item })
            App.Services.Shelf.Remove(item);
    }

    void Clear_Click(object sender, RoutedEventArgs e) => App.Services.Shelf.Clear();
}
