/*
 * Keeps each provider's key (and its extra setting, under "<id>:extra") in secrets.json in the
 * data folder. Values are encrypted for the current Windows user with DPAPI and stored as base64;
 * a value that cannot be decrypted reads as missing. Set with null deletes the entry.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WinIsland.Services.Usage;

/// <summary>
/// Holds base64 ciphertexts in memory and decrypts only inside Get, so plain values are kept
/// neither in the dictionary nor on disk. Load replaces the map from the file, while Set changes
/// one entry and rewrites the whole file. _gate guards the map; decryption in Get runs outside it.
/// </summary>
public sealed class UsageSecretStore
{
    /// <summary>
    /// A blob protected without these same bytes fails to decrypt here and reads as missing.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WinIsland.Usage");

    private readonly string _path;
    private readonly Dictionary<string, string> _protected = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    public UsageSecretStore(string directory)
    {
        _path = Path.Combine(directory, "secrets.json");
    }

    public void Load()
    {
        lock (_gate)
        {
            // Clearing first means a missing or unreadable file leaves the store empty rather than
            // keeping old entries.
            _protected.Clear();
            try
            {
                if (!File.Exists(_path)) return;
                var data = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path));
                if (data is null) return;
                foreach (var (key, value) in data) _protected[key] = value;
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Has goes through decryption, so an entry whose blob no longer decrypts counts as absent.
    /// </summary>
    public bool Has(string key) => Get(key) is not null;

    public string? Get(string key)
    {
        string? stored;
        // Only the lookup is locked; the decryption below works on the string already taken out.
        lock (_gate) _protected.TryGetValue(key, out stored);
        if (stored is null) return null;
        try
        {
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is CryptographicException or FormatException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    public void Set(string key, string? value)
    {
        lock (_gate)
        {
            if (value is null)
            {
                _protected.Remove(key);
            }
            else
            {
                // If Protect throws, the exception leaves Set before the map changes, and the file
                // is not rewritten.
                var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
                _protected[key] = Convert.ToBase64String(cipher);
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Write errors are swallowed, so the in-memory change stands even when the file
                // keeps its old content.
                File.WriteAllText(_path, JsonSerializer.Serialize(_protected));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
