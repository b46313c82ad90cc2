/*
 * Holds the user settings as one AppSettings object, read from and written to settings.json in a
 * folder under the roaming application data path. Load uses defaults when the file is missing,
 * unreadable or null. Otherwise it upgrades an older file one version step at a time and saves
 * once if a step ran. Save rewrites the whole file from Current under a lock, and callers change
 * Current in place and then call Save themselves.
 */
using System.IO;
using System.Text.Json;
using WinIsland.Models;

namespace WinIsland.Services;

public sealed class AppSettings
{
    /// <summary>
    /// Schema number of the loaded file; a file without it deserializes as 0 and runs every
    /// migration.
    /// </summary>
    public int Version { get; set; }
    public bool StartWithWindows { get; set; }
    public bool PlaySound { get; set; }
    public bool EdgeAutoHide { get; set; }
    public bool SmartAvoidWindows { get; set; }
    public bool ShowAppSwitches { get; set; }
    public string? PreferredBudsDeviceId { get; set; }
    public UsageIslandMode UsageIslandMode { get; set; }
    public decimal DeepSeekBudget { get; set; }

    /// <summary>是否记录剪贴板文本. 默认开启.</summary>
    public bool RecordClipboard { get; set; } = true;
    /// <summary>全屏时自动隐藏灵动岛.</summary>
    public bool HideInFullscreen { get; set; } = true;
    /// <summary>保持灵动岛窗口位于所有其他窗口之上.</summary>
    public bool AlwaysOnTop { get; set; } = true;
    /// <summary>是否显示 Windows 系统通知, 启动时同步到
    /// <see cref="SystemNotificationWatcher.Enabled"/>.</summary>
    public bool ShowSystemNotifications { get; set; } = true;
    /// <summary>是否自动检查更新.</summary>
    public bool AutoCheckUpdates { get; set; } = true;
    public bool AutoConnectBuds { get; set; } = true;
    public List<string> BudsDisconnectedDeviceIds { get; set; } = new();
    /// <summary>UI 字体大小 (0=小, 1=中, 2=大).</summary>
    public int UiFontSizeMode { get; set; } = 1;

    // Usage monitoring
    public bool UsageEnabled { get; set; } = true;
    public int UsageWarnPercent { get; set; } = 80;
    public decimal DeepSeekLowBalance { get; set; } = 5m;
    public Dictionary<string, bool> UsageProviders { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> UsageProviderOrder { get; set; } = new();
    public int UsageRefreshMinutes { get; set; } = 2;

    public bool DeepSeekEnabled { get; set; } = true;
    public bool OpenCodeGoEnabled { get; set; } = true;
}

public sealed class SettingsService
{
    /// <summary>
    /// Goes up together with a new migration block in Load; files already at this number skip every
    /// step.
    /// </summary>
    private const int CurrentVersion = 7;
    /// <summary>
    /// Case-insensitive names let files whose property casing differs still bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public string DataDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinIsland");
    public string SettingsPath => Path.Combine(DataDirectory, "settings.json");
    public AppSettings Current { get; private set; } = new();

    public void Load()
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            // A missing file gives defaults in memory only; nothing is written until Save is
            // called.
            if (!File.Exists(SettingsPath))
            {
                Current = CreateDefault();
                return;
            }
            var raw = File.ReadAllText(SettingsPath);
            // Properties absent from the JSON keep their initializer values, so a new setting that
            // has a default needs no migration.
            Current = JsonSerializer.Deserialize<AppSettings>(raw, JsonOptions) ?? CreateDefault();
            // A file with a higher version than this build knows is loaded as it is and never
            // rewritten to a lower number.
            if (Current.Version < CurrentVersion)
            {
                var migrated = false;
                // This step sets neither the version nor the migrated flag; the next step always
                // follows because anything below 2 is also below 3. Example: a version 1 file with
                // EdgeAutoHide true ends with SmartAvoidWindows true, EdgeAutoHide false and
                // Version 7, and is saved.
                if (Current.Version < 2)
                {
                    Current.SmartAvoidWindows = Current.EdgeAutoHide;
                    Current.EdgeAutoHide = false;
                }
                if (Current.Version < 3)
                {
                    Current.Version = 3;
                    migrated = true;
                }
                if (Current.Version < 4)
                {
                    // Migrate settings from v3: provider checkboxes should reflect the old single toggles
                    if (!Current.DeepSeekEnabled) Current.UsageProviders["deepseek"] = false;
                    if (!Current.OpenCodeGoEnabled) Current.UsageProviders["opencode-go"] = false;
                    Current.Version = 4;
                    migrated = true;
                }
                if (Current.Version < 5)
                {
                    // UsageRefreshMinutes is new in v5; fix up an absent or zero value.
                    if (Current.UsageRefreshMinutes <= 0) Current.UsageRefreshMinutes = 2;
                    Current.Version = 5;
                    migrated = true;
                }
                if (Current.Version < 6)
                {
                    // Out-of-range values move to the nearest size, so 5 becomes 2 and -1 becomes
                    // 0.
                    Current.UiFontSizeMode = Math.Clamp(Current.UiFontSizeMode, 0, 2);
                    Current.Version = 6;
                    migrated = true;
                }
                if (Current.Version < 7)
                {
                    // An explicit null in the JSON would otherwise leave the list null.
                    Current.BudsDisconnectedDeviceIds ??= new List<string>();
                    Current.Version = 7;
                    migrated = true;
                }
                if (migrated)
                    Save();
            }
        }
        catch
        {
            // Any read or parse error falls back to defaults without rewriting the file, so the
            // bad file stays until the next Save replaces it.
            Current = CreateDefault();
        }
    }

    /// <summary>
    /// Only Version and SmartAvoidWindows differ from a new AppSettings; every other default comes
    /// from the property initializers.
    /// </summary>
    private static AppSettings CreateDefault() => new()
    {
        Version = CurrentVersion,
        SmartAvoidWindows = true
    };

    private readonly object _saveGate = new();

    public void Save()
    {
        // Serializes concurrent saves so two writers never interleave on the same file.
        lock (_saveGate)
        {
            try
            {
                Directory.CreateDirectory(DataDirectory);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Current, JsonOptions));
            }
            catch
            {
                // The application continues to work if the settings file is not writable.
            }
        }
    }
}
