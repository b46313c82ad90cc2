/*
 * Builds and splits Airoha RACE frames laid out as 05, a type byte, a little-endian length that
 * counts the command id and the payload, the little-endian command id, then the payload. Feed
 * keeps a partial frame in _buffer between calls and skips bytes that cannot start a frame.
 */
namespace EncoDeck.Protocol.Brands.Akg;

/// <summary>Parser for the RACE stream: 0x5A request, 0x5B response, 0x5D indication.</summary>
public sealed class RaceFrameCodec
{
    private const byte StartMarker = 0x05;
    /// <summary>Largest length field accepted; a larger one is taken for garbage.</summary>
    private const int MaxLength = 1024;

    private readonly List<byte> _buffer = [];

    public static byte[] Encode(ushort id, byte[]? payload, byte type)
    {
        payload ??= [];
        // The length field covers the two id bytes as well as the payload.
        if (payload.Length > MaxLength - 2) throw new ArgumentOutOfRangeException(nameof(payload));
        var length = payload.Length + 2;
        var frame = new byte[4 + length];
        frame[0] = StartMarker;
        frame[1] = type;
        frame[2] = (byte)length;
        frame[3] = (byte)(length >> 8);
        frame[4] = (byte)id;
        frame[5] = (byte)(id >> 8);
        payload.CopyTo(frame, 6);
        return frame;
    }

    public IReadOnlyList<BrandPacket> Feed(ReadOnlySpan<byte> data)
    {
        List<BrandPacket> packets = [];
        foreach (var b in data)
            _buffer.Add(b);
        while (_buffer.Count > 0)
        {
            // A byte that cannot start a frame (wrong marker, unknown type, or a length below the
            // two id bytes or above MaxLength) is dropped and the scan restarts at the next byte.
            if (_buffer[0] != StartMarker
                || (_buffer.Count >= 2 && _buffer[1] is not (0x5A or 0x5B or 0x5D))
                || (_buffer.Count >= 4 && (_buffer[2] | _buffer[3] << 8) is < 2 or > MaxLength))
            {
                _buffer.RemoveAt(0);
                continue;
            }
            if (_buffer.Count < 4)
                break;
            var length = _buffer[2] | _buffer[3] << 8;
            if (_buffer.Count < 4 + length)
                break;
            // For example, 05 5D 05 00 D6 0C 00 01 50 is command 0x0CD6 with payload 00 01 50.
            packets.Add(new BrandPacket(
                (ushort)(_buffer[4] | _buffer[5] << 8),
                _buffer[1],
                _buffer.GetRange(6, length - 2).ToArray()));
            _buffer.RemoveRange(0, 4 + length);
        }
        return packets;
    }
}
