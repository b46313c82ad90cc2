/*
 * Converts call records to delimited byte frames and back. To send, GoogleRpcFrame.Protobuf writes
 * the seven call fields through ProtoFields.Encode, and GoogleFrameCodec.Encode adds a route
 * address and the marker byte 3, appends a CRC of all that, then byte-stuffs the result between
 * 0x7e delimiters. To receive, Feed keeps partial-frame state across calls and unstuffs bytes
 * until a closing 0x7e. DecodeFrame then checks length, CRC, address and marker before
 * GoogleRpcFrame.Decode reads the fields via ProtoFields.TryParse. Bad input is dropped by
 * returning null rather than by throwing.
 */
namespace EncoDeck.Protocol.Brands.Google;

public abstract record ProtoValue
{
    public sealed record UInt(ulong Value) : ProtoValue;
    public sealed record Fixed32(uint Value) : ProtoValue;
    public sealed record Fixed64(ulong Value) : ProtoValue;
    public sealed record Bytes(byte[] Value) : ProtoValue;
}

public sealed class ProtoFields
{
    private readonly Dictionary<int, List<ProtoValue>> _values;
    private ProtoFields(Dictionary<int, List<ProtoValue>> values) => _values = values;

    /// <summary>
    /// Returns null on any malformed input rather than throwing: more than 16 KiB, more than 256
    /// fields, field number 0 or above 2^29-1, an unsupported wire type, or a value that runs past
    /// the end.
    /// </summary>
    public static ProtoFields? TryParse(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > 16 * 1024) return null;
        var values = new Dictionary<int, List<ProtoValue>>();
        int offset = 0, fields = 0;
        while (offset < bytes.Length)
        {
            if (!TryVarint(bytes, ref offset, out var key)) return null;
            var field = key >> 3;
            if (field == 0 || field > 0x1fffffff || ++fields > 256) return null;
            ProtoValue value;
            switch (key & 7)
            {
                // Only wire types 0, 1, 2 and 5 are accepted; fixed-width values are read with
                // BitConverter, so in host byte order.
                case 0: if (!TryVarint(bytes, ref offset, out var v)) return null; value = new ProtoValue.UInt(v); break;
                case 1: if (bytes.Length - offset < 8) return null; value = new ProtoValue.Fixed64(BitConverter.ToUInt64(bytes.Slice(offset, 8))); offset += 8; break;
                case 5: if (bytes.Length - offset < 4) return null; value = new ProtoValue.Fixed32(BitConverter.ToUInt32(bytes.Slice(offset, 4))); offset += 4; break;
                case 2: if (!TryVarint(bytes, ref offset, out var l) || l > (ulong)(bytes.Length - offset)) return null; value = new ProtoValue.Bytes(bytes.Slice(offset, (int)l).ToArray()); offset += (int)l; break;
                default: return null;
            }
            // Repeated field numbers are all kept in order, but One later treats a repeated field
            // as absent.
            if (!values.TryGetValue((int)field, out var list)) values[(int)field] = list = [];
            list.Add(value);
        }
        return new(values);
    }
    /// <summary>
    /// Yields null both when the field is missing and when it occurs more than once, so every typed
    /// accessor rejects duplicates.
    /// </summary>
    public ProtoValue? One(int field) => _values.TryGetValue(field, out var v) && v.Count == 1 ? v[0] : null;
    public ulong? UInt(int field)
        => One(field) is ProtoValue.UInt value ? value.Value : null;
    public uint? Fixed(int field)
        => One(field) is ProtoValue.Fixed32 value ? value.Value : null;
    public byte[]? Bytes(int field) => One(field) is ProtoValue.Bytes value ? value.Value : null;
    public ProtoFields? Message(int field)
        { var bytes = Bytes(field); return bytes is null ? null : TryParse(bytes); }
    public bool Present(int field) => _values.ContainsKey(field);
    private static bool TryVarint(ReadOnlySpan<byte> bytes, ref int offset, out ulong result)
    {
        result = 0;
        // A 64-bit value needs at most ten 7-bit groups; the tenth can hold only one bit, so any
        // larger tenth byte is treated as overflow.
        for (int i = 0; i < 10; i++)
        {
            if (offset >= bytes.Length) return false;
            var b = bytes[offset++];
            if (i == 9 && b > 1) return false;
            result |= (ulong)(b & 0x7f) << (i * 7);
            if ((b & 0x80) == 0) return true;
        }
        return false;
    }
    public static byte[] Varint(ulong value)
        { List<byte> o = []; do { byte b = (byte)(value & 0x7f); value >>= 7; o.Add((byte)(value == 0 ? b : b | 0x80)); } while (value != 0); return [.. o]; }
    public static byte[] Encode(int field, ProtoValue value)
    {
        var (wire, bytes) = value switch
        {
            ProtoValue.UInt v => (0ul, Varint(v.Value)),
            ProtoValue.Fixed32 v => (5ul, BitConverter.GetBytes(v.Value)),
            ProtoValue.Fixed64 v => (1ul, BitConverter.GetBytes(v.Value)),
            ProtoValue.Bytes v => (2ul, Varint((ulong)v.Value.Length).Concat(v.Value).ToArray()),
            _ => throw new ArgumentOutOfRangeException(nameof(value))
        };
        // The key packs the field number above the 3-bit wire type, e.g. field 5 with wire type 2
        // gives key 42.
        return Varint((ulong)field << 3 | wire).Concat(bytes).ToArray();
    }
}

public sealed record GoogleRpcFrame(uint Type, uint Channel, uint Service, uint Method, uint Call, uint Status, byte[] Payload)
{
    public GoogleRpcFrame(uint channel, uint method, uint call, byte[]? payload = null, uint type = 0, uint status = 0)
        : this(type, channel, GoogleMaestro.ServiceId, method, call, status, payload ?? []) { }
    /// <summary>
    /// Always emits all seven fields in number order, zero values and an empty payload included.
    /// </summary>
    public byte[] Protobuf
        => [.. ProtoFields.Encode(1, new ProtoValue.UInt(Type)), .. ProtoFields.Encode(2, new ProtoValue.UInt(Channel)), .. ProtoFields.Encode(3, new ProtoValue.Fixed32(Service)), .. ProtoFields.Encode(4, new ProtoValue.Fixed32(Method)), .. ProtoFields.Encode(5, new ProtoValue.Bytes(Payload)), .. ProtoFields.Encode(6, new ProtoValue.UInt(Status)), .. ProtoFields.Encode(7, new ProtoValue.UInt(Call))];

    public static GoogleRpcFrame? Decode(ReadOnlySpan<byte> bytes)
    {
        var fields = ProtoFields.TryParse(bytes);
        // Fields 2, 7, 3 and 4 are required; 1, 5 and 6 are optional and default to 0 or an empty
        // payload, and unknown field numbers are ignored.
        if (fields?.UInt(2) is not { } channel ||
            fields.UInt(7) is not { } call ||
            fields.Fixed(3) is not { } service ||
            fields.Fixed(4) is not { } method ||
            channel > uint.MaxValue || call > uint.MaxValue) return null;
        foreach (var field in new[] { 1, 5, 6 })
            if (fields.Present(field) && fields.One(field) is null) return null;
        if (fields.Present(1) && fields.UInt(1) is null || fields.Present(5) && fields.Bytes(5) is null || fields.Present(6) && fields.UInt(6) is null) return null;
        // A type above 8 makes the whole frame invalid.
        if (fields.UInt(1).GetValueOrDefault() > 8 || fields.UInt(6).GetValueOrDefault() > uint.MaxValue) return null;
        return new((uint)fields.UInt(1).GetValueOrDefault(), (uint)channel, service, method, (uint)call, (uint)fields.UInt(6).GetValueOrDefault(), fields.Bytes(5) ?? []);
    }

    public bool Equals(GoogleRpcFrame? other)
        => other is not null && Type == other.Type && Channel == other.Channel && Service == other.Service && Method == other.Method && Call == other.Call && Status == other.Status && Payload.AsSpan().SequenceEqual(other.Payload);

    /// <summary>
    /// Uses only members that Equals compares and the payload length, so equal frames hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Type, Channel, Method, Call, Status, Payload.Length);
}

public sealed class GoogleFrameCodec
{
    private const int MaxFrame = 16384;
    private readonly List<byte> _buffer = [];
    private bool _reading, _escaped;
    public void Reset() { _buffer.Clear(); _reading = _escaped = false; }
    public static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        uint crc = 0xffffffff;
        foreach (var b in bytes) { crc ^= b; for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xedb88320u : crc >> 1; }
        return ~crc;
    }
    public static uint? Address(uint channel) => channel switch
    { 19 => 0xe80, 21 => 0x1280, 24 => 0xf40, 26 => 0x1340, _ => null };
    public static byte[] Encode(GoogleRpcFrame frame)
    {
        if (Address(frame.Channel) is not { } address || frame.Payload.Length > 15000) throw new ArgumentException("Unknown Maestro route or oversized payload.", nameof(frame));
        // Writes the address 7 bits per byte in bits 1 to 7, with bit 0 set on the last byte;
        // 0xe80 becomes 0x00 then 0x3b.
        List<byte> raw = []; do { byte b = (byte)((address & 0x7f) << 1); address >>= 7; raw.Add(address == 0 ? (byte)(b | 1) : b); } while (address != 0); raw.Add(3);
        // The CRC covers the address, the marker and the fields, and is taken before stuffing, so
        // the receiver checks it after unstuffing.
        raw.AddRange(frame.Protobuf); var crc = Crc32([.. raw]); raw.AddRange(BitConverter.GetBytes(crc));
        List<byte> escaped = [0x7e];
        foreach (var b in raw) if (b is 0x7d or 0x7e) escaped.AddRange([0x7d, (byte)(b ^ 0x20)]); else escaped.Add(b);
        escaped.Add(0x7e); return [.. escaped];
    }
    public IReadOnlyList<GoogleRpcFrame> Feed(ReadOnlySpan<byte> data)
    {
        List<GoogleRpcFrame> frames = [];
        foreach (var b in data)
        {
            if (b == 0x7e)
            {
                // A delimiter ends the current frame and starts the next one, so back-to-back
                // frames may share a single 0x7e; if the delimiter follows an escape byte, the
                // pending frame is discarded.
                if (_reading && !_escaped && DecodeFrame([.. _buffer]) is { } frame) frames.Add(frame);
                _buffer.Clear(); _reading = true; _escaped = false;
            }
            else if (_reading)
            {
                // An escape followed by anything but 0x5d or 0x5e calls Reset, so all bytes up to
                // the next delimiter are ignored.
                if (_escaped) { if (b is not (0x5d or 0x5e)) Reset(); else { _buffer.Add((byte)(b ^ 0x20)); _escaped = false; } }
                else if (b == 0x7d) _escaped = true; else _buffer.Add(b);
                // Bytes past MaxFrame likewise abandon the frame until the next delimiter.
                if (_buffer.Count > MaxFrame) Reset();
            }
        }
        return frames;
    }
    private static GoogleRpcFrame? DecodeFrame(byte[] bytes)
    {
        // Six bytes is the smallest frame that can hold one address byte, the marker and the four
        // CRC bytes.
        if (bytes.Length < 6) return null; int body = bytes.Length - 4;
        if (Crc32(bytes.AsSpan(0, body)) != BitConverter.ToUInt32(bytes, body)) return null;
        ulong address = 0; int end = 0;
        // Reads at most five address bytes and fails if none ends the address or if the result
        // does not fit in a uint.
        for (int i = 0; i < 5; i++)
        {
            if (i >= body) return null;
            address |= (ulong)(bytes[i] >> 1) << (i * 7);
            if ((bytes[i] & 1) == 1) { end = i + 1; break; }
        }
        // The marker byte 3 must follow the address, and everything between it and the CRC is
        // handed to the field decoder.
        if (end == 0 || address > uint.MaxValue || end >= body || bytes[end] != 3) return null;
        return GoogleRpcFrame.Decode(bytes.AsSpan(end + 1, body - end - 1));
    }
}
