/*
 * Start with Windows: a value named WinIsland under the current user's Run key that starts this
 * executable.
 */
using Microsoft.Win32;

namespace WinIsland.Services;

public sealed class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "WinIsland";

    public bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Any non-empty string counts as enabled; it is not compared with the current
            // executable's path. Read errors report false.
            return key?.GetValue(ValueName) is string { Length: > 0 };
        }
        catch (Exception) { return false; }
    }

    public void SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so spaces in it survive. If ProcessPath is null, enabling deletes
            // the value instead. All failures are swallowed, so callers should re-read IsEnabled.
            if (enabled && Environment.ProcessPath is { } path)
                key.SetValue(ValueName, $"\"{path}\"");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception) { }
    }
}
