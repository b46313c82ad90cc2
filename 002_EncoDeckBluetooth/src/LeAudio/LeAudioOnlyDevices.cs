/*
 * Earbud sets that Windows knows only over LE Audio (their Classic bond was removed when they
 * switched), which the Classic paired list therefore never reports. The list is kept in a JSON
 * file set by Configure, so the sets are still offered after a restart. Every change is saved and
 * raises Changed.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace EncoDeck.Bluetooth.LeAudio;

/// <summary>One LE-only set: its primary public address and the id and name it had as a Classic device.</summary>
public sealed record LeAudioOnlyDevice(ulong Address, string DeviceId, string Name);

public static class LeAudioOnlyDevices
{
    private static readonly Lock Gate = new();
    private static ImmutableArray<LeAudioOnlyDevice> _all = [];
    private static string? _path;

    public static event EventHandler? Changed;

    public static IReadOnlyList<LeAudioOnlyDevice> All
    {
        get { lock (Gate) return _all; }
    }

    /// <summary>Sets the file the list lives in and loads it; a missing or unreadable file gives an empty list.</summary>
    public static void Configure(string path)
    {
        ImmutableArray<LeAudioOnlyDevice> loaded = [];
        try
        {
            if (File.Exists(path))
                loaded = [.. JsonSerializer.Deserialize<LeAudioOnlyDevice[]>(File.ReadAllText(path)) ?? []];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        lock (Gate)
        {
            _path = path;
            _all = loaded;
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static LeAudioOnlyDevice? Find(ulong address) => All.FirstOrDefault(d => d.Address == address);

    public static LeAudioOnlyDevice? Find(string deviceId) =>
        All.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds the set, replacing an entry with the same address.</summary>
    public static void Add(ulong address, string deviceId, string name) =>
        Update(all => all.RemoveAll(d => d.Address == address).Add(new LeAudioOnlyDevice(address, deviceId, name)));

    public static void Remove(ulong address) => Update(all => all.RemoveAll(d => d.Address == address));

    private static void Update(Func<ImmutableArray<LeAudioOnlyDevice>, ImmutableArray<LeAudioOnlyDevice>> change)
    {
        lock (Gate)
        {
            var next = change(_all);
            if (next.SequenceEqual(_all)) return;
            _all = next;
            if (_path is not null)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                    File.WriteAllText(_path, JsonSerializer.Serialize(_all));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
