/*
 * Turns raw serial bytes into checked frames and builds outgoing frames for the earbuds. The codec
 * and decoder share the frame layout and its CRC: start byte, 16-bit little-endian size word,
 * command, payload, CRC, end byte. The decoder keeps bytes between Feed calls, so a frame split
 * across reads is still recovered. The profile helpers match a paired name to a model, check a
 * status payload's length against the model and revision before reading fixed offsets, and build
 * touch-lock and noise-mode payloads.
 */
using System.Collections.Immutable;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Samsung;

public sealed record SamsungFrame(byte Command, byte[] Payload, bool Response = false)
{
    /// <summary>
    /// Payload bytes are compared by content, and the hash uses only their length, so equal frames
    /// always hash equally.
    /// </summary>
    public bool Equals(SamsungFrame? other) =>
        other is not null && Command == other.Command && Response == other.Response && Payload.AsSpan().SequenceEqual(other.Payload);

    public override int GetHashCode() => HashCode.Combine(Command, Response, Payload.Length);
}

public static class SamsungFrameCodec
{
    public const byte Start = 0xfd;
    public const byte End = 0xdd;
    /// <summary>
    /// The largest payload that keeps the size field within 10 bits: 0x3fc plus 3 is 0x3ff.
    /// </summary>
    public const int MaxPayload = 0x3fc;
    public static byte[] Encode(SamsungFrame frame) => Encode(frame.Command, frame.Payload, frame.Response);
    public static byte[] Encode(byte command, ReadOnlySpan<byte> payload, bool response = false)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(payload.Length, MaxPayload);
        // The size counts the command, the payload and the two CRC bytes, and bit 12 flags a
        // response. An empty payload gives size 3 and a 7-byte frame.
        var size = payload.Length + 3 | (response ? 0x1000 : 0);
        var result = new byte[payload.Length + 7];
        result[0] = Start; result[1] = (byte)size; result[2] = (byte)(size >> 8); result[3] = command;
        payload.CopyTo(result.AsSpan(4));
        // The CRC covers only the command and payload, never the size word.
        var crc = Checksum(result.AsSpan(3, payload.Length + 1));
        result[^3] = (byte)crc; result[^2] = (byte)(crc >> 8); result[^1] = End; return result;
    }
    public static ushort Checksum(ReadOnlySpan<byte> bytes)
    {
        // CRC-16 with polynomial 0x1021, zero start value, most significant bit first.
        ushort crc = 0;
        foreach (var value in bytes)
        {
            crc ^= (ushort)(value << 8);
            for (var i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }
}

public sealed class SamsungFrameDecoder
{
    private const int MaxBuffered = 2048;
    private readonly List<byte> _buffer = [];

    public void Reset() => _buffer.Clear();

    public IReadOnlyList<SamsungFrame> Feed(ReadOnlySpan<byte> data)
    {
        foreach (var value in data) _buffer.Add(value);
        var frames = new List<SamsungFrame>();
        while (_buffer.Count > 0)
        {
            // A failed check drops just one byte, so a real start byte inside rejected data can
            // still begin the next frame.
            if (_buffer[0] != SamsungFrameCodec.Start) { _buffer.RemoveAt(0); continue; }
            if (_buffer.Count < 3) break;
            var encodedSize = _buffer[1] | (_buffer[2] << 8);
            var size = encodedSize & 0x3ff;
            // Bit 12 is the response flag, and any other bit above the 10-bit size marks a bad
            // header.
            if (size < 3 || (encodedSize & 0xec00) != 0) { _buffer.RemoveAt(0); continue; }
            var total = size + 4;
            if (_buffer.Count < total) break;
            // The body is the command plus the payload, so size minus 2 drops the CRC bytes.
            var body = _buffer.GetRange(3, size - 2).ToArray();
            var crc = (ushort)(_buffer[total - 3] | (_buffer[total - 2] << 8));
            if (_buffer[total - 1] != SamsungFrameCodec.End || SamsungFrameCodec.Checksum(body) != crc) { _buffer.RemoveAt(0); continue; }
            frames.Add(new SamsungFrame(body[0], body[1..], (encodedSize & 0x1000) != 0));
            _buffer.RemoveRange(0, total);
        }
        if (_buffer.Count > MaxBuffered) _buffer.Clear();
        return frames;
    }
}

/// <summary>
/// The Galaxy Buds generations this profile set covers; CreateBuiltIn and Named walk every value.
/// </summary>
public enum SamsungModel { Buds2, Buds2Pro, Buds4Pro }

public sealed record SamsungStatus(
    byte Revision,
    byte Left,
    byte Right,
    byte Case,
    (bool Left, bool Right, bool Case)? Charging,
    NoiseControlMode Noise,
    byte? Equalizer,
    byte TouchFlags,
    byte? AncLevel)
{
    /// <summary>
    /// Clear bit 7 means locked.
    /// </summary>
    public bool TouchLocked => (TouchFlags & 0x80) == 0;
}

public static partial class SamsungProfiles
{
    public static readonly Guid ServiceId = new("2E73A4AD-332D-41FC-90E2-16BEF06523F2");
    public static IReadOnlyList<EncoDeck.Core.Profiles.IDeviceProfile> CreateBuiltIn() => [.. Enum.GetValues<SamsungModel>().Select(m => new SamsungProfile(m)) ];
    public static string DisplayName(SamsungModel model) => model switch { SamsungModel.Buds2 => "Galaxy Buds2", SamsungModel.Buds2Pro => "Galaxy Buds2 Pro", _ => "Galaxy Buds4 Pro" };
    public static SamsungModel? Named(string name)
    {
        // A trailing four-hex-digit suffix in parentheses is removed before normalising. "Samsung
        // Galaxy Buds2 Pro (1A2B)" becomes "samsunggalaxybuds2pro" and matches the second form
        // below.
        var normalized = Normalize(PairingSuffix().Replace((name ?? string.Empty).Trim(), string.Empty));
        foreach (var model in Enum.GetValues<SamsungModel>())
        {
            var candidate = Normalize(DisplayName(model));
            if (normalized == candidate || normalized == "samsung" + candidate) return model;
        }
        return null;
    }
    /// <summary>
    /// Each length covers every offset ParseStatus reads for that revision, for example index 36
    /// needs 37 bytes.
    /// </summary>
    public static int MinimumStatusLength(SamsungModel model, byte revision) => model switch
    {
        SamsungModel.Buds2 => revision >= 10 ? 37 : revision >= 8 ? 36 : revision >= 7 ? 35 : revision >= 6 ? 34 : revision >= 5 ? 33 : revision >= 3 ? 29 : revision >= 2 ? 28 : 27,
        SamsungModel.Buds2Pro => revision >= 13 ? 45 : revision >= 11 ? 44 : revision >= 8 ? 43 : revision >= 3 ? 42 : revision >= 1 ? 41 : 34,
        _ => 25
    };
    public static SamsungStatus? ParseStatus(SamsungModel model, ReadOnlySpan<byte> p)
    {
        if (p.Length == 0) return null;
        var revision = p[0];
        // Reading index 12 is always in bounds here, because every minimum length is at least 25.
        if (p.Length < MinimumStatusLength(model, revision) || p[12] > (model == SamsungModel.Buds4Pro ? 3 : 2)) return null;
        var charging = model switch
        {
            SamsungModel.Buds2 when revision >= 10 => (byte?)p[36],
            SamsungModel.Buds2Pro when revision >= 11 => (byte?)p[43],
            _ => null
        };
        var noise = p[12] switch { 0 => NoiseControlMode.Off, 1 => NoiseControlMode.NoiseCancellation, 2 => NoiseControlMode.Transparency, _ => NoiseControlMode.Adaptive };
        // In the charging byte, bit 0x10 is left, 0x04 is right and 0x01 is the case. An
        // out-of-range equalizer or ANC level gives null, and the whole status is not rejected.
        return new SamsungStatus(revision, p[2], p[3], p[7], charging is { } c ? (0 != (c & 0x10), 0 != (c & 0x04), 0 != (c & 0x01)) : null,
            noise, p[9] <= 5 ? p[9] : null, p[10], model == SamsungModel.Buds4Pro && p[24] <= 4 ? p[24] : null);
    }
    public static byte[]? TouchLockPayload(SamsungModel model, bool locked, SamsungStatus current)
    {
        if (model == SamsungModel.Buds4Pro) return null;
        int[] bits = model == SamsungModel.Buds2 && current.Revision >= 7 || model == SamsungModel.Buds2Pro && current.Revision >= 1 ? [3, 2, 1, 0, 4, 5] : [3, 2, 1, 0];
        // The first byte is 0 to lock and 1 to unlock, followed by single TouchFlags bits in the
        // listed order. TouchFlags 0x0A on an older Buds2 with locked false gives [1,1,0,1,0].
        return [.. new[] { (byte)(locked ? 0 : 1) }, .. bits.Select(b => (byte)((current.TouchFlags >> b) & 1))];
    }
    /// <summary>
    /// This is the inverse of the mapping in ParseStatus. Adaptive is offered only on Buds4Pro, and
    /// null means the model cannot take that mode.
    /// </summary>
    public static byte? NoiseByte(SamsungModel model, NoiseControlMode mode) => mode switch
    {
        NoiseControlMode.Off => 0,
        NoiseControlMode.NoiseCancellation => 1,
        NoiseControlMode.Transparency => 2,
        NoiseControlMode.Adaptive when model == SamsungModel.Buds4Pro => 3,
        _ => null
    };
    internal static string Normalize(string value) => new((value ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    [System.Text.RegularExpressions.GeneratedRegex(@"\s*\([0-9a-fA-F]{4}\)$")]
    private static partial System.Text.RegularExpressions.Regex PairingSuffix();
}
