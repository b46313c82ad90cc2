/*
 * Payloads of the RACE noise-control exchange on AKG Hybrid bands: the chip-name read (0x0A00),
 * the ANC status read of module 5 (0x0901) and the ANC change (0x0E06). The chip name selects the
 * filter numbering; a status that names a pass-through filter also tells the numbering. Replies
 * carry a status byte, and zero means success.
 */
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Akg;

/// <summary>
/// Filter numbering of the Airoha chip. The default, Unknown, has no known pass-through filter.
/// </summary>
public enum AirohaAncLayout
{
    Unknown,
    Ab155x,
    Ab156x,
}

internal static class AkgRace
{
    /// <summary>ANC module 5 as a little-endian id; the status reply echoes it.</summary>
    private const byte Module = 0x05;
    private const byte OffFilter = 0;
    /// <summary>Filters 1 to 4 are the ANC filters in both numberings; changes select the first.</summary>
    private const byte FirstAncFilter = 1, LastAncFilter = 4;

    /// <summary>The chip-name read carries no parameters.</summary>
    public static byte[] ChipNameRequest { get; } = [];

    public static byte[] AncStatusRequest { get; } = [Module, 0x00];

    /// <summary>
    /// The reply is a status byte and the chip name in ASCII, possibly NUL-padded; for example
    /// 00 41 42 31 35 36 32 gives "AB1562".
    /// </summary>
    public static bool TryParseChipName(byte[] payload, out string name)
    {
        name = "";
        if (payload is not [0x00, _, ..])
            return false;
        var text = payload.AsSpan(1).TrimEnd((byte)0);
        if (text.IsEmpty)
            return false;
        foreach (var c in text)
            if (c is < 0x20 or > 0x7E)
                return false;
        name = System.Text.Encoding.ASCII.GetString(text).Trim();
        return name.Length > 0;
    }

    public static AirohaAncLayout Classify(string chipName)
    {
        var name = chipName.ToUpperInvariant();
        return name.StartsWith("AB155", StringComparison.Ordinal) ? AirohaAncLayout.Ab155x
            : name.StartsWith("AB156", StringComparison.Ordinal) ? AirohaAncLayout.Ab156x
            : AirohaAncLayout.Unknown;
    }

    /// <summary>A status reply echoes the module id: 05 00, a status byte, then the filter.</summary>
    public static bool IsAncStatusReply(byte[] payload) => payload is [Module, 0x00, _, ..];

    public static bool TryParseAncStatus(byte[] payload, out byte filter)
    {
        filter = 0;
        if (payload is not [Module, 0x00, 0x00, var f, ..])
            return false;
        filter = f;
        return true;
    }

    /// <summary>
    /// Filter 0 is off and 1 to 4 are ANC. A pass-through filter gives Transparency; when the
    /// numbering is still unknown, the filter that matched sets it.
    /// </summary>
    public static NoiseControlMode? ModeOf(byte filter, ref AirohaAncLayout layout)
    {
        if (filter == OffFilter)
            return NoiseControlMode.Off;
        if (filter is >= FirstAncFilter and <= LastAncFilter)
            return NoiseControlMode.NoiseCancellation;
        if (layout == AirohaAncLayout.Unknown)
        {
            var found = filter == PassThroughFilter(AirohaAncLayout.Ab155x) ? AirohaAncLayout.Ab155x
                : filter == PassThroughFilter(AirohaAncLayout.Ab156x) ? AirohaAncLayout.Ab156x
                : AirohaAncLayout.Unknown;
            if (found == AirohaAncLayout.Unknown)
                return null;
            layout = found;
            return NoiseControlMode.Transparency;
        }
        return filter == PassThroughFilter(layout) ? NoiseControlMode.Transparency : null;
    }

    private static byte? PassThroughFilter(AirohaAncLayout layout) => layout switch
    {
        AirohaAncLayout.Ab155x => 9,
        AirohaAncLayout.Ab156x => 5,
        _ => null,
    };

    /// <summary>
    /// The change is the module id and the filter to run, e.g. 05 00 01 for ANC. Null for
    /// Transparency while the numbering is unknown, and for any other mode.
    /// </summary>
    public static byte[]? AncPayload(NoiseControlMode mode, AirohaAncLayout layout)
    {
        byte? filter = mode switch
        {
            NoiseControlMode.Off => OffFilter,
            NoiseControlMode.NoiseCancellation => FirstAncFilter,
            NoiseControlMode.Transparency => PassThroughFilter(layout),
            _ => null,
        };
        return filter is { } f ? [Module, 0x00, f] : null;
    }

    /// <summary>The change is answered with a status byte followed by the request it applies to.</summary>
    public static bool IsAncReply(byte[] sent, byte[] reply) =>
        reply.Length == 1 + sent.Length && reply.AsSpan(1).SequenceEqual(sent);
}
