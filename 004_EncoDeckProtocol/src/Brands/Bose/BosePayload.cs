/*
 * Turns raw response payloads into typed values and returns null whenever a length, range or
 * encoding check fails, instead of guessing. Mode parses one mode slot into a record. Noise maps a
 * selected slot index to a noise mode, using a table of those records keyed by index.
 */
using System.Text;
using System.Text.Json.Nodes;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Bose;

public sealed record BoseBatteryComponent(byte Id, int? Percent);

public sealed record BoseModeConfig(
    byte Index,
    ushort Prompt,
    string Name,
    bool Editable,
    bool Configured,
    byte Cnc,
    byte[] Raw);

/// <summary>
/// Pure decoders for verified Bose BMAP response payloads. Never infers missing fields.
/// </summary>
public static class BosePayload
{
    // Firmware versions are printable ASCII containing at least one dot; anything else is rejected.
    public static string? Firmware(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length is 0 or > 128)
        {
            return null;
        }
        foreach (var value in bytes)
        {
            if (value is < 0x20 or >= 0x7f)
            {
                return null;
            }
        }
        var version = Encoding.ASCII.GetString(bytes);
        return version.Contains('.', StringComparison.Ordinal) ? version : null;
    }

    public static IReadOnlyList<BoseBatteryComponent>? Battery(ReadOnlySpan<byte> bytes)
    {
        // Each battery entry is four bytes, so at most eight entries are allowed. The percent is
        // in the entry's first byte and the component id in its last.
        if (bytes.Length is 0 or > 32 || bytes.Length % 4 != 0)
        {
            return null;
        }
        var ids = new HashSet<byte>();
        var result = new List<BoseBatteryComponent>();
        for (var offset = 0; offset < bytes.Length; offset += 4)
        {
            var id = bytes[offset + 3];
            var percent = bytes[offset];
            // A duplicate id voids the whole payload, while a percent above 100 nulls only that
            // entry.
            if (!ids.Add(id))
            {
                return null;
            }
            result.Add(new BoseBatteryComponent(id, percent <= 100 ? percent : null));
        }
        return result;
    }

    public static int? ModeCount(ReadOnlySpan<byte> bytes, BoseModel model)
    {
        if (bytes.Length != 3)
        {
            return null;
        }
        var count = bytes[0];
        if (count < 2 || count > model.MaximumModeCount())
        {
            return null;
        }
        var flags = (bytes[1] << 8) | bytes[2];
        // The two flag bytes form a 16-bit mask in which only the low count bits may be set. For
        // example, count 4 passes with flags 0x000F and fails with 0x0010.
        return flags >> count == 0 ? count : null;
    }

    public static BoseModeConfig? Mode(ReadOnlySpan<byte> bytes, BoseModel model)
    {
        if (bytes.Length != model.ModeStatusLength() || bytes[0] >= model.MaximumModeCount() || bytes[3] > 1 || bytes[4] > 1 || bytes[42] > 10)
        {
            return null;
        }
        // The name field is 32 bytes long from offset 6 and is cut at the first NUL. Invalid UTF-8
        // makes the strict encoder throw, which yields null.
        var nameBytes = bytes.Slice(6, 32);
        var nul = nameBytes.IndexOf((byte)0);
        string name;
        try
        {
            name = StrictUtf8.GetString(nul < 0 ? nameBytes : nameBytes[..nul]);
        }
        catch (ArgumentException)
        {
            return null;
        }
        return new BoseModeConfig(bytes[0], (ushort)((bytes[1] << 8) | bytes[2]), name, bytes[3] == 1, bytes[4] == 1, bytes[42], bytes.ToArray());
    }

    public static NoiseControlMode? Noise(byte? index, IReadOnlyDictionary<byte, BoseModeConfig> modes)
    {
        if (index is not byte value || !modes.TryGetValue(value, out var mode) || mode.Editable)
        {
            return null;
        }
        // Only a non-editable slot 0 with prompt 1 maps to NoiseCancellation (Quiet), and only
        // slot 1 with prompt 2 maps to Transparency (Aware).
        return value == 0 && mode.Prompt == 1
            ? NoiseControlMode.NoiseCancellation
            : value == 1 && mode.Prompt == 2
                ? NoiseControlMode.Transparency
                : null;
    }

    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
}
