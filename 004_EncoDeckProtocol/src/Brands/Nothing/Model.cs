/*
 * Describes each supported model and converts between its messages and plain values. The static
 * catalogue serves lookup by name and by identity code. Per-model properties choose the request
 * commands, payload forms and preset sets. The frame decoder calls Accepts, IsCrcFreeEvent and
 * PayloadOnlyCrc to decide which bytes form a frame. Parsers return null for any payload of the
 * wrong shape, and firmware text from ParseFirmware feeds AllowsEq.
 */
using EncoDeck.Core.State;
using System.Text;

namespace EncoDeck.Protocol.Brands.Nothing;

public sealed class NothingModel
{
    public static readonly Guid ServiceId = new("AEAC4A03-DFF5-498F-843A-34487CF133EB");
    /// <summary>
    /// Both lists are indexed by preset id; PresetLabel uses the genre list for EarA and Headphone1
    /// and this one for the other models.
    /// </summary>
    private static readonly string[] VoiceLabels = ["Balanced", "Voice", "More Treble", "More Bass"];
    private static readonly string[] GenreLabels = ["Balanced", "Rock", "Electronic", "Pop", "Enhance Vocals", "Classical"];
    public static IReadOnlyList<NothingModel> All { get; } =
    [
        new(NothingModelKind.EarA, "nothing-ear-a", "B162", "Nothing Ear (a)", ["Nothing Ear (a)", "Nothing Ear(a)", "Nothing Ear a", "Ear (a)"]),
        new(NothingModelKind.Headphone1, "nothing-headphone-1", "B170", "Nothing Headphone (1)", ["Nothing Headphone (1)", "Nothing Headphone(1)", "Nothing Headphone 1", "Headphone (1)"]),
        new(NothingModelKind.CmfBuds2, "nothing-cmf-buds-2", "B179", "CMF Buds 2", ["CMF Buds 2", "CMF Buds2"]),
        new(NothingModelKind.CmfBudsPro2, "nothing-cmf-buds-pro-2", "B172", "CMF Buds Pro 2", ["CMF Buds Pro 2", "CMF Buds Pro2"])
    ];

    private NothingModel(NothingModelKind kind, string modelId, string modelCode, string displayName, string[] aliases)
    {
        Kind = kind; ModelId = modelId; ModelCode = modelCode; DisplayName = displayName; Aliases = aliases;
    }

    public NothingModelKind Kind { get; }
    public string ModelId { get; }
    public string ModelCode { get; }
    public string DisplayName { get; }
    public IReadOnlyList<string> Aliases { get; }
    public bool SingleBattery => Kind == NothingModelKind.Headphone1;
    public bool PayloadOnlyCrc => Kind == NothingModelKind.CmfBudsPro2;
    private bool GenrePresets => Kind is NothingModelKind.EarA or NothingModelKind.Headphone1;

    /// <summary>
    /// Input is trimmed and compared with every alias, ignoring case, so " cmf buds2 " finds
    /// CmfBuds2. Null or blank input matches no alias and gives null.
    /// </summary>
    public static NothingModel? Named(string name)
    {
        var candidate = (name ?? "").Trim();
        return All.FirstOrDefault(m => m.Aliases.Any(a => string.Equals(a, candidate, StringComparison.OrdinalIgnoreCase)));
    }

    public NothingRequest IdentityRead
        => Kind == NothingModelKind.CmfBudsPro2 ? new(0xC01C, 0x401C) : new(0xC006, 0x4006);
    public NothingRequest FirmwareRead { get; } = new(0xC042, 0x4042);
    public NothingRequest BatteryRead { get; } = new(0xC007, 0x4007);
    public NothingRequest NoiseRead => new(0xC01E, Kind == NothingModelKind.CmfBudsPro2 ? [0x03] : [], 0x401E);
    public NothingRequest EqRead => GenrePresets ? new(0xC050, 0x4050) : new(0xC01F, 0x401F);
    public NothingRequest? AdvancedEqRead => Kind == NothingModelKind.Headphone1 ? new(0xC04C, 0x404C) : null;
    public IReadOnlyList<byte> PresetIds => GenrePresets ? [0, 1, 2, 3, 4, 5] : [0, 1, 2, 3];
    /// <summary>
    /// The list pattern always matches an array and only binds it. Ids past the end give null, so
    /// id 4 is "Enhance Vocals" on EarA but null on CmfBuds2.
    /// </summary>
    public string? PresetLabel(byte id) => (GenrePresets ? GenreLabels : VoiceLabels) is [.. var labels] && id < labels.Length ? labels[id] : null;

    /// <summary>
    /// Accepts the same modes that ParseNoise returns, 1 to 5 and 7.
    /// </summary>
    public static NothingRequest? NoiseWrite(byte mode) => mode is >= 1 and <= 5 or 7
        ? new(0xF00F, [1, mode, 0], null)
        : null;
    public NothingRequest? EqWrite(byte id) => PresetIds.Contains(id)
        ? new(GenrePresets ? (ushort)0xF01D : (ushort)0xF010, [id, 0], null)
        : null;

    /// <summary>
    /// The low seven bits are the level and the top bit becomes the boolean: 0xD5 gives 85 with the
    /// flag set, while 0x65 gives 101 and is rejected.
    /// </summary>
    internal static BatteryReading? Reading(byte raw) => (raw & 0x7F) <= 100 ? new BatteryReading(raw & 0x7F, (raw & 0x80) != 0) : null;

    public IReadOnlyDictionary<BatteryComponent, BatteryReading>? ParseBattery(ReadOnlySpan<byte> payload)
    {
        var result = new Dictionary<BatteryComponent, BatteryReading>();
        if (SingleBattery)
        {
            // A single-battery payload must be exactly three bytes starting 00 00 or 01 06. An
            // out-of-range level yields an empty map, not null.
            if (payload.Length != 3 || (payload[0] != 0 || payload[1] != 0) && (payload[0] != 1 || payload[1] != 6)) return null;
            if (Reading(payload[2]) is { } single) result[BatteryComponent.Left] = single;
            return result;
        }
        // Other models send a count from 0 to 3, then that many id and level pairs. For example,
        // [2, 2, 0x50, 3, 0xE4] gives Left 80 and Right 100 with the flag set. A repeated or
        // unknown id rejects the whole payload.
        if (payload.Length == 0 || payload[0] > 3 || payload.Length != 1 + payload[0] * 2) return null;
        var ids = new HashSet<byte>();
        for (var i = 1; i < payload.Length; i += 2)
        {
            var id = payload[i];
            if (!ids.Add(id)) return null;
            // For CmfBudsPro2, ids 4 and 5 are skipped, so that model never reports Case.
            if (Kind == NothingModelKind.CmfBudsPro2 && id is 0x04 or 0x05) continue;
            var c = id switch { 0x02 => BatteryComponent.Left, 0x03 => BatteryComponent.Right, 0x04 => BatteryComponent.Case, _ => (BatteryComponent?)null };
            if (c is null) return null;
            if (Reading(payload[i + 1]) is { } b) result[c.Value] = b;
        }
        return result;
    }

    public byte? ParseNoise(ReadOnlySpan<byte> payload)
    {
        byte mode;
        // Every model except CmfBudsPro2 uses the two-byte form [0, mode]; CmfBudsPro2 payloads
        // always take the triple path.
        if (payload.Length == 2 && Kind != NothingModelKind.CmfBudsPro2)
        {
            if (payload[0] != 0) return null;
            mode = payload[1];
        }
        else
        {
            // Triples are id, value, 0. Id 1 supplies the mode and id 2 must hold 1 to 4, so [1,
            // 3, 0, 2, 2, 0] gives 3. A payload without id 1 gives null.
            if (Kind == NothingModelKind.Headphone1 || payload.Length is not (3 or 6)) return null;
            byte? reportedMode = null;
            var ids = new HashSet<byte>();
            for (var i = 0; i < payload.Length; i += 3)
            {
                if (payload[i + 2] != 0 || !ids.Add(payload[i])) return null;
                if (payload[i] == 1) reportedMode = payload[i + 1];
                else if (payload[i] == 2 && payload[i + 1] is < 1 or > 4) return null;
            }
            if (reportedMode is null) return null;
            mode = reportedMode.Value;
        }
        return mode is >= 1 and <= 5 or 7 ? mode : null;
    }

    public byte? ParseEq(ReadOnlySpan<byte> payload)
        => payload.Length == 1 && PresetIds.Contains(payload[0]) ? payload[0] : null;

    public bool? ParseAdvancedEq(ReadOnlySpan<byte> payload)
        => AdvancedEqRead is not null && payload.Length == 1 && payload[0] <= 1 ? payload[0] == 1 : null;

    public static string? ParseFirmware(ReadOnlySpan<byte> payload)
    {
        // The text runs to the first zero and everything after it must be zero. A full 32 bytes
        // with no zero fails because VersionParts caps the length at 31.
        if (payload.Length is > 32 or 0) return null;
        var end = payload.IndexOf((byte)0); if (end < 0) end = payload.Length;
        if (payload[end..].ContainsAnyExcept((byte)0)) return null;
        if (payload[..end].ToArray().Any(static b => b > 127)) return null;
        var version = Encoding.ASCII.GetString(payload[..end]);
        return VersionParts(version) is not null ? version : null;
    }
    private static ushort[]? VersionParts(string? version)
    {
        // Needs two to four dot-separated parts, each of one to five ASCII digits that fit a
        // ushort, so "1.65536" fails at TryParse.
        if (version is null || version.Length > 31) return null;
        var parts = version.Split('.');
        if (parts.Length is < 2 or > 4) return null;
        var numbers = new ushort[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            if (part.Length is 0 or > 5 || !part.All(char.IsAsciiDigit) || !ushort.TryParse(part, out numbers[i])) return null;
        }
        return numbers;
    }
    // Exact match and above.
    public bool AllowsEq(string? firmware)
    {
        if (Kind != NothingModelKind.CmfBuds2)
            return true;
        var current = VersionParts(firmware);
        if (current is null || current.Length != 4)
            return false;

        ushort[] threshold = [1, 0, 1, 50];
        for (var i = 0; i < threshold.Length; i++)
            if (current[i] != threshold[i]) return current[i] > threshold[i];
        return true;
    }
    public string? IdentityCode(ReadOnlySpan<byte> payload)
    {
        if (payload.Length is 0 or > 1024) return null;
        // CmfBudsPro2 replies with exactly four non-zero bytes, then zero padding, and they must
        // equal some catalogue ModelCode.
        if (Kind == NothingModelKind.CmfBudsPro2)
        {
            var end = payload.IndexOf((byte)0); if (end < 0) end = payload.Length;
            if (end != 4 || payload[4..].ContainsAnyExcept((byte)0)) return null;
            var text = Encoding.ASCII.GetString(payload[..4]);
            return All.Any(m => m.ModelCode == text) ? text : null;
        }
        var data = payload;
        // For other models, a leading byte from 1 to 16 (but not 10 or 13) and one trailing zero
        // are dropped before the printable-ASCII and CR/LF check.
        if (data[0] is >= 1 and <= 16 && data[0] is not 10 and not 13) data = data[1..];
        if (data.Length > 0 && data[^1] == 0) data = data[..^1];
        if (data.Length == 0 || data.ToArray().Any(static b => b is not (10 or 13) and (< 32 or > 126))) return null;
        string? code = null;
        foreach (var line in Encoding.ASCII.GetString(data).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = (line.EndsWith('\r') ? line[..^1] : line).Split(',');
            // A malformed line makes the whole reply null. Only rows whose second field is "4"
            // count, and they must all map to the same code. With no such row the result is null,
            // and the code may belong to any catalogue model.
            if (fields.Length != 3 || fields[0].Length == 0 || fields[1].Length == 0 || !fields[0].All(char.IsAsciiDigit) || !fields[1].All(char.IsAsciiDigit)) return null;
            if (fields[1] != "4") continue;
            if (CodeFromSku(fields[2]) is not { } current) return null;
            if (code is not null && code != current) return null;
            code = current;
        }
        return code;
    }

    private static string? CodeFromSku(string value)
    {
        // An "M3" SKU maps to B170 when characters 3 to 5 are 603 or 606, as in "M3X603AB".
        if (value.Length is < 8 or > 64 || !value.All(static c => char.IsAsciiDigit(c) || c is >= 'A' and <= 'Z')) return null;
        if (value.StartsWith("M3", StringComparison.Ordinal))
        {
            var id = value.Substring(3, 3);
            return id is "603" or "606" ? "B170" : null;
        }
        if (!value.StartsWith("SH", StringComparison.Ordinal) && !value.StartsWith("13", StringComparison.Ordinal)) return null;
        // Other SKUs must start with SH or 13, and the two digits at offset 4 pick the code:
        // "SH0098AB" gives 98 and so B179.
        var color = value.Substring(4, 2);
        if (!color.All(char.IsAsciiDigit)) return null;
        var n = int.Parse(color);
        return n is >= 63 and <= 68 or >= 71 and <= 73 ? "B162" : n is >= 76 and <= 83 ? "B172" : n is 98 or 99 ? "B179" : null;
    }

    /// <summary>
    /// The decoder drops any frame whose command is not listed, so a new reply type needs its
    /// response command added here.
    /// </summary>
    public bool Accepts(ushort command)
        => command == IdentityRead.ResponseCommand || command == FirmwareRead.ResponseCommand || command == BatteryRead.ResponseCommand
           || command == NoiseRead.ResponseCommand || command == EqRead.ResponseCommand || command == AdvancedEqRead?.ResponseCommand
           || command is 0x700F or 0xE001 or 0xE003 || command == (GenrePresets ? 0x701D : 0x7010);

    /// <summary>
    /// The decoder also requires header bytes 00 01 before treating a frame as checksum-free.
    /// </summary>
    public bool IsCrcFreeEvent(ushort command, byte sequence)
        => Kind == NothingModelKind.CmfBudsPro2 && sequence == 0 && command is 0xE001 or 0xE003;
    public override string ToString() => ModelId;
}

/// <summary>
/// Wraps each catalogue model in a NothingProfile, keeping the order of All.
/// </summary>
public static class NothingProfiles
{
    public static IReadOnlyList<EncoDeck.Core.Profiles.IDeviceProfile> CreateBuiltIn()
        => NothingModel.All.Select(m => new NothingProfile(m)).ToArray();
}

/// <summary>
/// The catalogue's models, one per entry in NothingModel.All.
/// </summary>
public enum NothingModelKind { EarA, Headphone1, CmfBuds2, CmfBudsPro2 }
