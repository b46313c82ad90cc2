/*
 * Reads and builds the brand's protocol messages. Noise mode, equalizer bands, firmware strings
 * and battery readings are taken from nested fields parsed by ProtoFields, and write commands are
 * built with ProtoFields.Encode. Every reader returns null on a parse failure, a missing parent
 * message or an out-of-range value instead of throwing, while the writers throw on input they
 * cannot encode. All members are stateless, so call order does not matter.
 */
#pragma warning disable CA1515
using System.Text;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Google;

/// <summary>Pure Maestro protocol helpers ported from the HeyBuds protocol layer.</summary>
public static class GoogleMaestro
{
    public const int NoiseSetting = 13, EqualizerSetting = 16;
    public static readonly Guid ServiceUuid = new("25E97FF7-24CE-4C4C-8951-F764A708F7B5");
    public static readonly uint[] Candidates = [19U, 24U, 21U, 26U];
    public static readonly uint ServiceId = Hash("maestro_pw.Maestro");
    /// <summary>
    /// Row 0 is all zeros, and the row order matches GoogleProfile.PresetNames.
    /// </summary>
    public static readonly float[][] Presets =
    [
        new float[5],
        [4, 3, 1, 0, 0],
        [-1, 0, 2, 3, 1],
        [0, 0, 1, 3, 4],
        [-4, -2, 0, 0, 0]
    ];

    /// <summary>Maestro name hash: length seed plus bytes weighted by powers of 65599.</summary>
    public static uint Hash(string name)
    {
        var bytes = Encoding.UTF8.GetBytes(name);
        // The byte length seeds the result and the n-th byte is weighted by 65599 to the power n,
        // with arithmetic wrapping modulo 2^32 in the default unchecked context. Example: "a"
        // gives 1 + 65599 × 97 = 6363104.
        uint result = (uint)bytes.Length, multiplier = 65599;
        foreach (var value in bytes) { result += multiplier * value; multiplier *= 65599; }
        return result;
    }

    /// <summary>
    /// Reads setting 13 inside field 4 and maps 1 to 4 onto Off, NoiseCancellation, Transparency
    /// and Adaptive; a missing value or any other number gives null.
    /// </summary>
    public static NoiseControlMode? Noise(ReadOnlySpan<byte> bytes) => ProtoFields.TryParse(bytes)?.Message(4)?
        .UInt(NoiseSetting) switch
    { 1UL => NoiseControlMode.Off, 2UL => NoiseControlMode.NoiseCancellation,
        3UL => NoiseControlMode.Transparency, 4UL => NoiseControlMode.Adaptive, _ => null };
    /// <summary>
    /// Uses the same nesting that Noise reads, so a written mode parses back to itself; a mode with
    /// no number throws.
    /// </summary>
    public static byte[] NoiseWrite(NoiseControlMode mode) => ProtoFields.Encode(4, new ProtoValue.Bytes(ProtoFields.Encode(NoiseSetting,
        new ProtoValue.UInt(mode switch { NoiseControlMode.Off => 1UL, NoiseControlMode.NoiseCancellation => 2UL,
            NoiseControlMode.Transparency => 3UL, NoiseControlMode.Adaptive => 4UL,
            _ => throw new ArgumentOutOfRangeException(nameof(mode)) }))));

    public static float[]? Equalizer(ReadOnlySpan<byte> bytes)
    {
        var eq = ProtoFields.TryParse(bytes)?.Message(4)?.Message(EqualizerSetting);
        if (eq is null) return null;
        var result = new float[5];
        for (var i = 1; i <= 5; i++)
        {
            // A band that is present with a non-fixed32 wire type rejects the whole message, while
            // an absent band reads as zero bits, which is 0 dB.
            if (eq.Present(i) && eq.Fixed(i) is null) return null;
            var value = BitConverter.UInt32BitsToSingle(eq.Fixed(i) ?? 0);
            // A band that is not finite or lies outside ±6 dB rejects the whole curve rather than
            // being clamped.
            if (!float.IsFinite(value) || value is < -6 or > 6) return null;
            result[i - 1] = value;
        }
        return result;
    }
    public static byte[] EqualizerWrite(IReadOnlyList<float> bands)
    {
        if (bands.Count != 5 || bands.Any(b => !float.IsFinite(b) || b is < -6 or > 6))
            throw new ArgumentException("Five finite bands within ±6 dB are required.", nameof(bands));
        // Band i becomes fixed32 field i + 1 holding its float bits, the exact mirror of what
        // Equalizer parses.
        var bandMessage = bands.SelectMany((b, i) => ProtoFields.Encode(i + 1,
            new ProtoValue.Fixed32(BitConverter.SingleToUInt32Bits(b)))).ToArray();
        return ProtoFields.Encode(4, new ProtoValue.Bytes(ProtoFields.Encode(EqualizerSetting,
            new ProtoValue.Bytes(bandMessage))));
    }
    /// <summary>Identifies one of the five HeyBuds band presets only within the established ±0.05 dB tolerance.</summary>
    public static int? Preset(IReadOnlyList<float> bands) => bands.Count == 5
        ? Array.FindIndex(Presets, p => p.Zip(bands).All(x => Math.Abs(x.First - x.Second) < .05f)) is var i && i >= 0
            ? i : null : null;

    public static string? Firmware(ReadOnlySpan<byte> bytes)
    {
        var devices = ProtoFields.TryParse(bytes)?.Message(4);
        if (devices is null) return null;
        // Ordinal sorting with de-duplication means components reporting "1.2", "1.2" and "1.0"
        // give "1.0 / 1.2".
        var versions = new SortedSet<string>(StringComparer.Ordinal);
        for (var field = 1; field <= 3; field++)
        {
            var value = devices.Message(field)?.Bytes(2);
            // Only 1 to 64 bytes of printable ASCII are kept; any other value is skipped without
            // failing the whole read.
            if (value is { Length: > 0 and <= 64 } && !value.Any(b => b is < 32 or > 126))
                versions.Add(Encoding.ASCII.GetString(value));
        }
        return versions.Count == 0 ? null : string.Join(" / ", versions);
    }

    public static (BatteryReading? Case, BatteryReading? Left, BatteryReading? Right)? Runtime(ReadOnlySpan<byte> bytes)
    {
        var info = ProtoFields.TryParse(bytes)?.Message(6);
        if (info is null) return null;
        BatteryReading?[] readings = new BatteryReading?[3];
        var present = false;
        for (var field = 1; field <= 3; field++)
        {
            if (!info.Present(field)) continue;
            var component = info.Message(field);
            // A level or charge field with the wrong wire type voids the whole result, but a level
            // over 100 or a charge other than 1 or 2 only drops that one reading.
            if (component is null || (component.Present(1) && component.UInt(1) is null)
                || (component.Present(2) && component.UInt(2) is null)) return null;
            var level = component.UInt(1) ?? 0;
            var charge = component.UInt(2) ?? 0;
            // Example: level 80 with charge 2 gives 80 percent and charging; a missing charge
            // field reads as 0 and yields no reading.
            readings[field - 1] = level <= 100 && charge is 1 or 2 ? new((int)level, charge == 2) : null;
            present = true;
        }
        // Fields 1, 2 and 3 fill the case, left and right slots in that order; null means none of
        // them was present.
        return present ? (readings[0], readings[1], readings[2]) : null;
    }
}
