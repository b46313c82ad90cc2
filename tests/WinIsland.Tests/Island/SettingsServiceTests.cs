/*
 * SettingsService reads settings.json (defaults when it is missing or unreadable), upgrades an
 * older schema step by step and saves it once, and writes Current back on Save.
 */
using WinIsland.Services;

namespace WinIsland.Tests.Island;

/// <summary>
/// Each test changes the process-wide XDG_CONFIG_HOME, so this class joins the collection that
/// never runs in parallel.
/// </summary>
[Collection(DataDirectoryCollection.Name)]
public sealed class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so every test gets its own empty root folder.
    /// </summary>
    private readonly DataDirectory _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void SaveThenLoad_RoundTripsTheSettings()
    {
        // A second service reads what the first one wrote, so each value below must survive the
        // JSON round trip. Version comes back as 7 without being set here.
        var first = new SettingsService();
        first.Load();
        first.Current.PlaySound = true;
        first.Current.UiFontSizeMode = 2;
        first.Current.DeepSeekBudget = 42.5m;
        first.Current.UsageProviders["opencode-go"] = false;
        first.Current.BudsDisconnectedDeviceIds.Add("buds-1");
        first.Save();

        var second = new SettingsService();
        second.Load();

        // DataDirectory resolves under the XDG_CONFIG_HOME folder that _data set.
        Assert.Equal(_data.DataFolder, second.DataDirectory);
        Assert.Equal((true, 2, 42.5m, 7), (second.Current.PlaySound, second.Current.UiFontSizeMode, second.Current.DeepSeekBudget, second.Current.Version));
        Assert.False(second.Current.UsageProviders["opencode-go"]);
        Assert.Equal(["buds-1"], second.Current.BudsDisconnectedDeviceIds);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void Load_MissingOrUnreadableFileGivesDefaultsAndLeavesTheFile(string? content)
    {
        var settings = new SettingsService();
        // The folder is created here because the test writes the raw file itself before Load runs.
        Directory.CreateDirectory(settings.DataDirectory);
        if (content is not null) File.WriteAllText(settings.SettingsPath, content);

        settings.Load();

        // A missing file, broken JSON and the literal "null" all yield the defaults: Version 7,
        // SmartAvoidWindows and RecordClipboard true. The second assert compares the file's
        // content to the input, null meaning still missing, so Load does not create or rewrite the
        // file.
        Assert.Equal((7, true, true), (settings.Current.Version, settings.Current.SmartAvoidWindows, settings.Current.RecordClipboard));
        Assert.Equal(content, File.Exists(settings.SettingsPath) ? File.ReadAllText(settings.SettingsPath) : null);
    }

    [Fact]
    public void Load_OldSchemaRunsEveryMigrationAndSavesOnce()
    {
        var settings = new SettingsService();
        Directory.CreateDirectory(settings.DataDirectory);
        // This file has no Version. Through the upgrade, the DeepSeekEnabled and OpenCodeGoEnabled
        // flags become UsageProviders entries, UsageRefreshMinutes 0 becomes 2, UiFontSizeMode 5
        // becomes 2 and a null device list becomes empty. EdgeAutoHide ends false although true
        // was written, and SmartAvoidWindows ends true.
        File.WriteAllText(settings.SettingsPath,
            """{"edgeAutoHide":true,"DeepSeekEnabled":false,"OpenCodeGoEnabled":false,"UsageRefreshMinutes":0,"UiFontSizeMode":5,"BudsDisconnectedDeviceIds":null}""");

        settings.Load();

        var s = settings.Current;
        Assert.Equal((7, true, false, 2, 2), (s.Version, s.SmartAvoidWindows, s.EdgeAutoHide, s.UsageRefreshMinutes, s.UiFontSizeMode));
        Assert.False(s.UsageProviders["deepseek"]);
        Assert.False(s.UsageProviders["opencode-go"]);
        Assert.Empty(s.BudsDisconnectedDeviceIds);
        // Load rewrites the file, which now carries Version 7 in indented form.
        Assert.Contains("\"Version\": 7", File.ReadAllText(settings.SettingsPath));
    }

    [Theory]
    [InlineData(7)]
    [InlineData(9)]
    public void Load_CurrentOrNewerSchemaIsNotMigrated(int version)
    {
        var settings = new SettingsService();
        Directory.CreateDirectory(settings.DataDirectory);
        // These values differ from what an upgrade produces (UiFontSizeMode 5 would become 2), so
        // keeping them shows that no migration ran.
        var json = $$"""{"Version":{{version}},"EdgeAutoHide":true,"SmartAvoidWindows":false,"UiFontSizeMode":5}""";
        File.WriteAllText(settings.SettingsPath, json);

        settings.Load();

        var s = settings.Current;
        Assert.Equal((version, true, false, 5), (s.Version, s.EdgeAutoHide, s.SmartAvoidWindows, s.UiFontSizeMode));
        // The file is compared exactly, so Load must not rewrite a file at Version 7 or higher.
        Assert.Equal(json, File.ReadAllText(settings.SettingsPath));
    }
}
