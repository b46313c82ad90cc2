/*
 * Keeps the shelf of dropped files and folders as an observable list and mirrors it to shelf.json
 * as a list of full paths. Every collection change triggers Save through the CollectionChanged
 * handler, except while Load is filling the list. Add puts new paths at the front, skips
 * duplicates and caps the list at 40, so the oldest entries fall off the end.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using WinIsland.Models;

namespace WinIsland.Services;

public sealed class ShelfService
{
    private readonly SettingsService _settings;
    private readonly object _gate = new();
    private bool _loading;

    public ObservableCollection<ShelfItem> Items { get; } = new();
    public string ShelfPath => Path.Combine(_settings.DataDirectory, "shelf.json");

    public ShelfService(SettingsService settings)
    {
        _settings = settings;
        // Remove and Clear are persisted only through this handler.
        Items.CollectionChanged += (_, _) => { if (!_loading) Save(); };
    }

    public void Load()
    {
        try
        {
            if (!File.Exists(ShelfPath)) return;
            var paths = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(ShelfPath)) ?? new List<string>();
            // Set just before filling so the per-item adds below do not rewrite the file; the
            // finally clears it even when reading fails.
            _loading = true;
            foreach (var path in paths)
            {
                // Paths that no longer exist are left out of the list, but the file keeps them
                // until the next save.
                if (File.Exists(path) || Directory.Exists(path))
                    Items.Add(ShelfItem.FromPath(path));
            }
        }
        catch
        {
        }
        finally
        {
            _loading = false;
        }
    }

    public int Add(IEnumerable<string> paths)
    {
        int added = 0;
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            try
            {
                if (!File.Exists(path) && !Directory.Exists(path)) continue;
                var full = Path.GetFullPath(path);
                // Duplicates are compared by full path ignoring case. This also catches repeats
                // within one batch, because each path is inserted before the next is checked.
                if (Items.Any(i => string.Equals(i.Path, full, StringComparison.OrdinalIgnoreCase))) continue;
                Items.Insert(0, ShelfItem.FromPath(full));
                added++;
            }
            catch
            {
            }
        }
        while (Items.Count > 40) Items.RemoveAt(Items.Count - 1);
        // The cap above removes from the end, so with 40 items one new drop evicts the oldest
        // entry.
        if (added > 0) Save();
        return added;
    }

    public void Remove(ShelfItem item) => Items.Remove(item);
    public void Clear() => Items.Clear();

    private void Save()
    {
        try
        {
            lock (_gate)
            {
                var dir = Path.GetDirectoryName(ShelfPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Only paths are stored, and Load rebuilds each ShelfItem from its path.
                File.WriteAllText(ShelfPath, JsonSerializer.Serialize(Items.Select(i => i.Path).ToList()));
            }
        }
        catch
        {
        }
    }
}
