/*
 * Keeps a history of what was copied (text and file lists, newest first, at most 50 entries).
 * The window registers itself as a clipboard format listener through Attach and calls
 * OnClipboardUpdate on WM_CLIPBOARDUPDATE. A copy made from the history itself is not recorded
 * again. While Enabled is false nothing is recorded.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using WinIsland.Models;

namespace WinIsland.Services;

public sealed class ClipboardWatcher : IDisposable
{
    private const int MaxItems = 50;

    private IntPtr _hwnd;
    private bool _ignoreNext;

    public ObservableCollection<ClipboardItem> Items { get; } = new();
    public bool Enabled { get; set; } = true;

    public event Action<ClipboardItem>? ItemAdded;

    public void Attach(IntPtr hwnd)
    {
        _hwnd = hwnd;
        if (hwnd != IntPtr.Zero) AddClipboardFormatListener(hwnd);
    }

    public void OnClipboardUpdate()
    {
        if (_ignoreNext) { _ignoreNext = false; return; }
        if (!Enabled) return;
        ClipboardItem? item = null;
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList().Cast<string>().ToArray();
                if (files.Length > 0) item = new ClipboardItem { Files = files };
            }
            else if (Clipboard.ContainsText())
            {
                var text = Clipboard.GetText();
                if (!string.IsNullOrWhiteSpace(text)) item = new ClipboardItem { Text = text };
            }
        }
        catch (ExternalException) { return; }
        if (item is null) return;

        // The same text copied again moves to the top instead of standing twice.
        var same = Items.FirstOrDefault(i => i.Text is not null && i.Text == item.Text);
        if (same is not null) Items.Remove(same);
        Items.Insert(0, item);
        while (Items.Count > MaxItems) Items.RemoveAt(Items.Count - 1);
        ItemAdded?.Invoke(item);
    }

    public void Copy(ClipboardItem item)
    {
        try
        {
            _ignoreNext = true;
            if (item.Files is { Count: > 0 } files)
            {
                var list = new System.Collections.Specialized.StringCollection();
                list.AddRange([.. files]);
                Clipboard.SetFileDropList(list);
            }
            else
            {
                Clipboard.SetText(item.Text ?? string.Empty);
            }
        }
        catch (ExternalException) { _ignoreNext = false; }
    }

    public void Remove(ClipboardItem item) => Items.Remove(item);

    public void Clear() => Items.Clear();

    public void Dispose()
    {
        if (_hwnd != IntPtr.Zero) RemoveClipboardFormatListener(_hwnd);
        _hwnd = IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
}
