/*
 * SettingsService keeps its files under the roaming application data folder, which .NET on Linux
 * takes from XDG_CONFIG_HOME. Each test points that variable at a fresh temporary folder before it
 * builds the service; the tests that do so share one collection that runs alone.
 */
namespace WinIsland.Tests.Island;

[CollectionDefinition(Name, DisableParallelization = true)]
public class DataDirectoryCollection
{
    public const string Name = "Island data directory";
}

public sealed class DataDirectory : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "winisland-tests-" + Guid.NewGuid().ToString("N"));

    public DataDirectory()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
    }

    /// <summary>The folder SettingsService.DataDirectory resolves to.</summary>
    public string DataFolder => Path.Combine(_root, "WinIsland");

    /// <summary>Creates an empty file outside the data folder, for the shelf to hold.</summary>
    public string NewFile(string name)
    {
        var dir = Path.Combine(_root, "files");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, string.Empty);
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.Delete(_root, recursive: true);
    }
}
