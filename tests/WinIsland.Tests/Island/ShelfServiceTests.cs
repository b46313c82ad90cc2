/*
 * ShelfService keeps dropped paths newest first in shelf.json, skips duplicates and missing paths,
 * and holds at most 40 entries.
 */
using WinIsland.Services;

namespace WinIsland.Tests.Island;

/// <summary>
/// Shares the serial collection because DataDirectory changes a process-wide variable.
/// </summary>
[Collection(DataDirectoryCollection.Name)]
public sealed class ShelfServiceTests : IDisposable
{
    private readonly DataDirectory _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void AddAndRemove_PersistAcrossARestart()
    {
        var (a, b, c) = (_data.NewFile("a.txt"), _data.NewFile("b.txt"), _data.NewFile("c.txt"));
        var shelf = new ShelfService(new SettingsService());

        // Add returns how many paths it added. Here a and b count, while the second a, the empty
        // string and the missing file are skipped, giving 2. In the next call b is already held,
        // so only c counts.
        Assert.Equal(2, shelf.Add([a, b, a, "", Path.Combine(_data.DataFolder, "missing.txt")]));
        Assert.Equal(1, shelf.Add([c, b]));
        shelf.Remove(shelf.Items.Single(i => i.Path == b));
        // Deleting a after it was saved makes the restarted Load drop it, so only c remains.
        File.Delete(a);

        var restarted = new ShelfService(new SettingsService());
        restarted.Load();

        Assert.Equal([c], restarted.Items.Select(i => i.Path));
        Assert.Equal(Path.Combine(_data.DataFolder, "shelf.json"), restarted.ShelfPath);
    }

    [Fact]
    public void Add_KeepsTheNewestFortyAndSavesThem()
    {
        var files = Enumerable.Range(0, 41).Select(i => _data.NewFile($"f{i}.txt")).ToArray();
        var shelf = new ShelfService(new SettingsService());

        shelf.Add(files);
        var restarted = new ShelfService(new SettingsService());
        restarted.Load();

        // 41 files are added and the list is kept newest first, so the first file, f0, is the one
        // dropped at the cap of 40.
        Assert.Equal(files.Skip(1).Reverse(), shelf.Items.Select(i => i.Path));
        Assert.Equal(files.Skip(1).Reverse(), restarted.Items.Select(i => i.Path));
    }
}
