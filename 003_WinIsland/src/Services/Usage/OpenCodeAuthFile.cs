/*
 * Reads the key of a local opencode login: auth.json under opencode's data folder
 * (%USERPROFILE%\.local\share\opencode, or XDG_DATA_HOME\opencode), entry "opencode", field "key".
 * Returns null when there is no such file or entry.
 */
using System.IO;
using System.Text.Json;

namespace WinIsland.Services.Usage;

public static class OpenCodeAuthFile
{
    public static string? TryRead()
    {
        try
        {
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrWhiteSpace(dataHome))
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            var path = Path.Combine(dataHome, "opencode", "auth.json");
            if (!File.Exists(path)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty("opencode", out var entry)
                   && entry.ValueKind == JsonValueKind.Object
                   && entry.TryGetProperty("key", out var key)
                   && key.ValueKind == JsonValueKind.String
                   && !string.IsNullOrWhiteSpace(key.GetString())
                ? key.GetString()
                : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
