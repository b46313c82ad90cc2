/*
 * Encodes single command frames and reassembles incoming bytes into packets for the one frame
 * shape chosen at construction. Feed appends to a buffer kept across calls, so a frame split over
 * several reads is returned once its last byte arrives. Bytes that cannot start a valid frame are
 * dropped one at a time until the next start byte.
 */
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.EarFun;

/// <summary>Both EarFun frame shapes: Gaia (0xFF, vendor 0x000A, optional XOR checksum) and
/// the legacy 0xEF frames with a sum checksum and a 0xFE trailer. Lengths over 1024 bytes
/// are treated as noise.</summary>
public sealed class EarFunFrameCodec(bool gaia)
{
    private readonly List<byte> _buffer = [];

    public static byte[] Encode(bool gaia, ushort command, ReadOnlySpan<byte> payload)
    {
        // The length travels in a single byte, so longer payloads cannot be encoded.
        if (payload.Length > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(payload));
        }

        if (gaia)
        {
            // Version 4, flags 0 (no checksum, 8-bit length), then vendor 0x000A and the
            // big-endian command.
            return [0xFF, 0x04, 0x00, (byte)payload.Length, 0x00, 0x0A, (byte)(command >> 8), (byte)command, .. payload];
        }

        // The checksum byte is the low byte of the length plus the payload bytes; a payload of 01
        // 02 gives 2 + 1 + 2 = 5.
        var sum = payload.Length;
        foreach (var b in payload)
        {
            sum += b;
        }

        return [0xEF, (byte)(command >> 8), (byte)command, (byte)payload.Length, .. payload, (byte)(sum & 0xFF), 0xFE];
    }

    public IReadOnlyList<EarFunPacket> Feed(ReadOnlySpan<byte> bytes)
    {
        var packets = new List<EarFunPacket>();
        foreach (var b in bytes)
        {
            _buffer.Add(b);
            while (_buffer.Count > 0)
            {
                if (_buffer[0] != (gaia ? 0xFF : 0xEF))
                {
                    _buffer.RemoveAt(0);
                    continue;
                }

                // Four bytes are enough to read the flags and the first length byte before
                // deciding the header size.
                if (_buffer.Count < 4)
                {
                    break;
                }

                // Flag bit 0x02 selects a two-byte big-endian length, which makes the header five
                // bytes.
                var headerLength = gaia && ((_buffer[2] & 0x02) != 0) ? 5 : 4;

                // Gaia frames carry version 3 or 4 and use only the two low flag bits.
                if (gaia && (_buffer[1] is not (3 or 4) || (_buffer[2] & 0xFC) != 0))
                {
                    _buffer.RemoveAt(0);
                    continue;
                }

                if (_buffer.Count < headerLength)
                {
                    break;
                }

                var length = headerLength == 5 ? (_buffer[3] << 8) | _buffer[4] : _buffer[3];
                if (length > 1024)
                {
                    _buffer.RemoveAt(0);
                    continue;
                }

                // Gaia frames add four bytes of vendor and command, plus one checksum byte when
                // flag bit 0x01 is set; legacy frames add start, command, length, sum and trailer.
                var total = gaia ? headerLength + 4 + length + (_buffer[2] & 0x01) : length + 6;
                if (_buffer.Count < total)
                {
                    break;
                }

                var frame = _buffer.GetRange(0, total).ToArray();
                if (gaia)
                {
                    int check = 0;
                    // Including the checksum byte in the XOR makes a correct frame total zero;
                    // without the flag, check stays 0 and the frame passes.
                    if ((frame[2] & 0x01) != 0)
                    {
                        foreach (var value in frame)
                        {
                            check ^= value;
                        }
                    }

                    if (check != 0)
                    {
                        // A Gaia frame with a bad checksum is dropped whole, while a bad legacy
                        // frame below only loses its first byte.
                        _buffer.RemoveRange(0, total);
                        continue;
                    }

                    // Only frames from vendor 0x000A with command high byte 0x03 or 0x83 become
                    // packets; both map to command 0x03xx. The first payload byte becomes the
                    // status, and length of at least 1 ensures that byte exists.
                    if (frame[headerLength] == 0x00 && frame[headerLength + 1] == 0x0A
                        && frame[headerLength + 2] is 0x03 or 0x83 && length >= 1)
                    {
                        packets.Add(new EarFunPacket((ushort)((0x300 << 0) | frame[headerLength + 3]), frame[headerLength + 4], frame[(headerLength + 5)..(headerLength + 4 + length)]));
                    }
                }
                else
                {
                    // The sum is recomputed over the length and the payload and compared to the
                    // byte before the 0xFE trailer.
                    var sum = length + frame.AsSpan(4, length).ToArray().Sum(x => (int)x);
                    if (frame[^1] != 0xFE || frame[^2] != (sum & 0xFF))
                    {
                        _buffer.RemoveAt(0);
                        continue;
                    }

                    // Legacy frames have no status byte, so status is always 0.
                    packets.Add(new EarFunPacket((ushort)((frame[1] << 8) | frame[2]), 0, frame[4..(4 + length)]));
                }

                _buffer.RemoveRange(0, total);
            }
        }

        return packets;
    }
}
