/*
 * Encodes and decodes this brand's framed Bluetooth serial messages and parses their
 * type-length-value payloads. A frame is a 0x5A start byte, a big-endian length, a fragment byte,
 * a big-endian command word, the payload and a big-endian CRC-16 over everything before it.
 * Encoding builds the header, copies the payload and lets Finish write the CRC. Each codec's Feed
 * keeps unconsumed bytes between calls, resynchronises on the start byte, checks length and CRC,
 * and returns every complete frame found so far. Payload fields are then read either leniently or
 * strictly, and an optional result-code field marks an acknowledgement as success or error.
 */
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Huawei;

/// <summary>A decoded HUAWEI frame: the command word is <c>service &lt;&lt; 8 | commandId</c>.</summary>
public readonly record struct HuaweiFrame(ushort Command, byte[] Payload)
{
    /// <summary>
    /// The command word splits into two bytes. Example: 0x0107 gives Service 1 and CommandId 7.
    /// </summary>
    public byte Service => (byte)(Command >> 8);
    public byte CommandId => (byte)Command;
}

/// <summary>
/// HUAWEI wire helpers shared by the two frame transports: the CRC-16 (poly 0x1021, initial
/// value 0) and the TLV payload parsing.
/// </summary>
public static class HuaweiWire
{
    /// <summary>
    /// Both codecs refuse to encode a larger payload and treat a header declaring one as corrupt.
    /// </summary>
    public const int MaxPayload = 4096;

    /// <summary>CRC-16 with polynomial 0x1021 and initial value 0, MSB first.</summary>
    public static ushort Crc16(ReadOnlySpan<byte> bytes)
    {
        ushort calc = 0;
        foreach (var b in bytes)
        {
            // Each byte enters the top of the register, then eight shifts apply the polynomial
            // whenever the bit shifted out was set.
            calc ^= (ushort)(b << 8);
            for (var i = 0; i < 8; i++)
                calc = (calc & 0x8000) != 0 ? (ushort)((calc << 1) ^ 0x1021) : (ushort)(calc << 1);
        }
        return calc;
    }

    /// <summary>Lenient TLV parse: stops at the first truncated field; a repeated type keeps its last value.</summary>
    public static Dictionary<byte, byte[]> ParseTlv(ReadOnlySpan<byte> payload)
    {
        var fields = new Dictionary<byte, byte[]>();
        var i = 0;
        // Needs at least a type and a length byte. Example: 01 02 AA BB 03 01 CC gives type 1 = AA
        // BB and type 3 = CC, while 01 05 AA stops at once and returns an empty dictionary.
        while (i + 2 <= payload.Length)
        {
            var type = payload[i];
            var length = payload[i + 1];
            var next = i + 2 + length;
            if (next > payload.Length)
                break;
            fields[type] = payload[(i + 2)..next].ToArray();
            i = next;
        }
        return fields;
    }

    /// <summary>
    /// Parse a complete Huawei TLV payload. Every declared length must fit and no tag may repeat; a
    /// malformed or duplicate field rejects the whole update so cached device state cannot change
    /// from partial bytes.
    /// </summary>
    internal static bool TryParseTlv(ReadOnlySpan<byte> payload, out Dictionary<byte, byte[]> fields)
    {
        fields = new();
        // Each step consumes one whole field, so the loop ends only when the payload is used up
        // exactly.
        while (!payload.IsEmpty)
        {
            // A lone trailing byte or a length past the end rejects the entire payload instead of
            // keeping the fields read so far.
            if (payload.Length < 2 || payload.Length < payload[1] + 2)
                return false;
            var length = payload[1];
            if (!fields.TryAdd(payload[0], payload[2..(2 + length)].ToArray()))
                return false;
            payload = payload[(2 + length)..];
        }
        // An empty payload also returns false, because it yields no fields.
        return fields.Count > 0;
    }

    /// <summary>The grouped-service ack TLV (type 0x7F, 4-byte code); 100000 == success.</summary>
    public static bool TryGetResultCode(Dictionary<byte, byte[]> fields, out uint code)
    {
        code = 0;
        if (!fields.TryGetValue(HuaweiCommands.ErrorTlv, out var v))
            return false;
        // A result field that is not exactly four bytes long becomes 0xFFFFFFFF, so IsError treats
        // it as a failure rather than a success.
        code = v.Length == 4
            ? (uint)((v[0] << 24) | (v[1] << 16) | (v[2] << 8) | v[3])
            : 0xFFFF_FFFF;
        return true;
    }

    /// <summary>
    /// Both checks return false when there is no result field, so a payload without one counts as
    /// neither success nor error.
    /// </summary>
    public static bool IsSuccessAck(Dictionary<byte, byte[]> fields)
        => TryGetResultCode(fields, out var code) && code == HuaweiCommands.ResultSuccess;

    public static bool IsError(Dictionary<byte, byte[]> fields)
        => TryGetResultCode(fields, out var code) && code != HuaweiCommands.ResultSuccess;

    /// <summary>The stream codec a model's transport needs (cached per connection).</summary>
    public static IHuaweiFrameCodec CreateCodec(HuaweiProtocol protocol)
        => protocol == HuaweiProtocol.Mbb
            ? new MbbFrameCodec()
            : new LegacyHuaweiFrameCodec();

    /// <summary>
    /// The caller must size the frame with two spare trailing bytes; the CRC covers all earlier
    /// bytes and is stored high byte first.
    /// </summary>
    internal static byte[] Finish(byte[] frame)
    {
        var crc = Crc16(frame.AsSpan(0, frame.Length - 2));
        frame[^2] = (byte)(crc >> 8);
        frame[^1] = (byte)crc;
        return frame;
    }

    internal static bool CrcMatches(List<byte> buffer, int total)
    {
        // The span reads the list's backing storage without copying it, so total must not exceed
        // the buffer's count and the buffer must not change while the span is in use.
        var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(buffer)[..total];
        var crc = Crc16(span[..^2]);
        return span[^2] == (byte)(crc >> 8) && span[^1] == (byte)crc;
    }
}

/// <summary>
/// The legacy transport: 6-byte header <c>0x5A | len16 BE | 0x00 | cmd16 BE</c>, length is the
/// payload length + 3; CRC over everything before the CRC bytes.
/// </summary>
public sealed class LegacyHuaweiFrameCodec : IHuaweiFrameCodec
{
    private const int HeaderSize = 6;

    public HuaweiProtocol Protocol => HuaweiProtocol.Legacy;

    public byte[] Encode(ushort command, ReadOnlySpan<byte> payload)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(payload.Length, HuaweiWire.MaxPayload);
        // Example: a 2-byte payload gives a 10-byte frame whose length field is 5, covering the
        // fragment byte, the two command bytes and the payload.
        var total = payload.Length + HeaderSize + 2;
        var frame = new byte[total];
        frame[0] = 0x5A;
        var length = payload.Length + 3;
        frame[1] = (byte)(length >> 8);
        frame[2] = (byte)length;
        frame[3] = 0x00;
        frame[4] = (byte)(command >> 8);
        frame[5] = (byte)command;
        payload.CopyTo(frame.AsSpan(6));
        return HuaweiWire.Finish(frame);
    }

    private readonly List<byte> _buffer = new();

    /// <summary>
    /// Bytes before the first start byte are discarded; an incomplete frame stays buffered until a
    /// later call supplies the rest.
    /// </summary>
    public IReadOnlyList<HuaweiFrame> Feed(ReadOnlySpan<byte> data)
    {
        _buffer.AddRange(data);
        var frames = new List<HuaweiFrame>();
        while (_buffer.Count > 0)
        {
            var sync = _buffer.IndexOf(0x5A);
            if (sync < 0)
            {
                _buffer.Clear();
                break;
            }
            if (sync > 0)
                _buffer.RemoveRange(0, sync);
            if (_buffer.Count < 4)
                break;
            var length = (_buffer[1] << 8) | _buffer[2];
            var fragmentByte = _buffer[3];
            // This transport never fragments, so a non-zero fragment byte means a false start
            // byte. Dropping just that byte and rescanning lets a real frame that follows still be
            // found.
            if (fragmentByte != 0 || length < 3 || length > HuaweiWire.MaxPayload + 3)
            {
                _buffer.RemoveAt(0);
                continue;
            }
            // The length field counts three bytes after itself plus the payload, so start byte,
            // two length bytes and two CRC bytes add five for the whole frame.
            var total = length + 5;
            if (_buffer.Count < total)
                break;
            // A CRC mismatch also drops only the leading byte, because the start byte may have
            // been data inside a corrupted stretch.
            if (!HuaweiWire.CrcMatches(_buffer, total))
            {
                _buffer.RemoveAt(0);
                continue;
            }
            var command = (ushort)((_buffer[4] << 8) | _buffer[5]);
            frames.Add(new HuaweiFrame(command, _buffer.GetRange(6, length - 3).ToArray()));
            _buffer.RemoveRange(0, total);
        }
        if (_buffer.Count > 2 * (HuaweiWire.MaxPayload + 16))
            _buffer.Clear();
        return frames;
    }
}

/// <summary>
/// The MBB transport: 6-byte header <c>0x5A | len16 BE | fragment(0..3) | cmd16 BE</c>; CRC over
/// everything before the CRC bytes; fragmented frames are counted and dropped.
/// </summary>
public sealed class MbbFrameCodec : IHuaweiFrameCodec
{
    private const int HeaderSize = 6;

    public HuaweiProtocol Protocol => HuaweiProtocol.Mbb;

    /// <summary>
    /// Counts fragments that passed the CRC check but were discarded, since reassembly is not done.
    /// </summary>
    public int DroppedFragments { get; private set; }

    public byte[] Encode(ushort command, ReadOnlySpan<byte> payload)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(payload.Length, HuaweiWire.MaxPayload);
        var total = payload.Length + HeaderSize + 2;
        var frame = new byte[total];
        frame[0] = 0x5A;
        var length = payload.Length + 3;
        frame[1] = (byte)(length >> 8);
        frame[2] = (byte)length;
        frame[3] = 0x00; // unfragmented
        frame[4] = (byte)(command >> 8);
        frame[5] = (byte)command;
        payload.CopyTo(frame.AsSpan(6));
        return HuaweiWire.Finish(frame);
    }

    private readonly List<byte> _buffer = new();

    public IReadOnlyList<HuaweiFrame> Feed(ReadOnlySpan<byte> data)
    {
        _buffer.AddRange(data);
        var frames = new List<HuaweiFrame>();
        while (_buffer.Count > 0)
        {
            var sync = _buffer.IndexOf(0x5A);
            if (sync < 0)
            {
                _buffer.Clear();
                break;
            }
            if (sync > 0)
                _buffer.RemoveRange(0, sync);
            if (_buffer.Count < 4)
                break;
            var length = (_buffer[1] << 8) | _buffer[2];
            var fragmentByte = _buffer[3];
            // Fragment values up to 3 pass as valid here, unlike the legacy codec, which accepts
            // only 0.
            if (length < 3 || length > HuaweiWire.MaxPayload + 3 || fragmentByte > 3)
            {
                _buffer.RemoveAt(0);
                continue;
            }
            // Same frame size as the legacy codec: length plus the six header bytes, minus the
            // header bytes already included in length, plus two CRC bytes comes to length plus
            // five.
            var total = length + 6 - 1;
            if (_buffer.Count < total)
                break;
            if (!HuaweiWire.CrcMatches(_buffer, total))
            {
                _buffer.RemoveAt(0);
                continue;
            }
            // Only unfragmented frames are returned. A valid fragment is still removed from the
            // buffer so decoding continues with the next frame.
            if (fragmentByte == 0)
            {
                var command = (ushort)((_buffer[4] << 8) | _buffer[5]);
                frames.Add(new HuaweiFrame(command, _buffer.GetRange(6, length - 3).ToArray()));
            }
            else
            {
                DroppedFragments++;
            }
            _buffer.RemoveRange(0, total);
        }
        if (_buffer.Count > 2 * (HuaweiWire.MaxPayload + 16))
            _buffer.Clear();
        return frames;
    }
}
