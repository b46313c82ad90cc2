/*
 * Builds and parses control packets whose four-byte header ends in a 16-bit big-endian word
 * packing a 7-bit feature, a 2-bit type and a 7-bit command. Over RFCOMM, packets are wrapped in
 * an outer frame that carries a length and an optional XOR checksum. GaiaFrameCodec handles single
 * packets; GaiaFrameDecoder buffers RFCOMM chunks across calls, splits them into packets and
 * passes each to GaiaFrameCodec.Decode. Without RFCOMM, each chunk is treated as exactly one
 * packet.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace EncoDeck.Protocol.Brands.Moondrop;

/// <summary>
/// Type holds the two bits between feature and command; Feature -1 marks the fixed eight-byte reply
/// that Decode special-cases.
/// </summary>
public sealed record GaiaFrame(int Feature, int Type, int Command, byte[] Payload);

public static class GaiaFrameCodec
{
    public static byte[] Encode(int feature, int command, ReadOnlySpan<byte> payload, bool rfcomm)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan((uint)feature, 0x7Fu); ArgumentOutOfRangeException.ThrowIfGreaterThan((uint)command, 0x7Fu); ArgumentOutOfRangeException.ThrowIfGreaterThan(payload.Length, ushort.MaxValue);
        // A fifth prefix byte is needed only when the length no longer fits one byte: a 255-byte
        // payload gets a 4-byte prefix, while 256 gets 5, with flag 0x02 and a big-endian length.
        int prefix = rfcomm ? (payload.Length > byte.MaxValue ? 5 : 4) : 0;
        var data = new byte[prefix + 4 + payload.Length];
        if (rfcomm)
        {
            data[0] = 0xFF; data[1] = 0x04; data[2] = prefix == 5 ? (byte)0x02 : (byte)0x00;
            if (prefix == 5) BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(3), (ushort)payload.Length); else data[3] = (byte)payload.Length;
        }
        data[prefix + 1] = 0x1D;
        // Feature 1 with command 2 packs to (1<<9)|2 = 0x0202. The type bits stay zero because
        // both inputs are capped at 0x7F, and the packet's first byte stays zero from the array
        // allocation.
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(prefix + 2), (ushort)((feature << 9) | command));
        payload.CopyTo(data.AsSpan(prefix + 4));
        return data;
    }

    public static byte[] EncodeVersionProbe(bool rfcomm) => rfcomm ? [0xFF, 0x04, 0, 0, 0x00, 0x0A, 0x03, 0x00] : [0x00, 0x0A, 0x03, 0x00];

    public static GaiaFrame? Decode(ReadOnlySpan<byte> pdu)
    {
        // This exact eight-byte pattern is returned as a frame of its own, with its last four
        // bytes as payload, before the general header check.
        if (pdu.Length == 8 && pdu[0] == 0 && pdu[1] == 0x0A && pdu[2] == 0x83 && pdu[3] == 0 && pdu[4] == 0) return new(-1, 2, 0, pdu[4..].ToArray());
        if (pdu.Length < 4 || pdu[0] != 0 || pdu[1] != 0x1D) return null;
        ushort header = BinaryPrimitives.ReadUInt16BigEndian(pdu[2..]);
        // Reverses Encode: the top seven bits give the feature, bits 7–8 the type and the low
        // seven bits the command.
        return new(header >> 9, (header >> 7) & 0x03, header & 0x7F, pdu[4..].ToArray());
    }
}

public sealed class GaiaFrameDecoder
{
    /// <summary>
    /// Holds unconsumed bytes between Feed calls; Reset discards a partial frame so it cannot
    /// prefix the next stream.
    /// </summary>
    private readonly List<byte> _buffer = new();
    public void Reset() => _buffer.Clear();
    public IReadOnlyList<GaiaFrame> Feed(ReadOnlySpan<byte> data, bool rfcomm, bool burstEnd = true)
    {
        // This path never touches the buffer, so RFCOMM leftovers survive a non-RFCOMM call.
        if (!rfcomm)
        {
            var single = GaiaFrameCodec.Decode(data);
            return single is null ? [] : [single];
        }
        foreach (var byteValue in data) _buffer.Add(byteValue);
        var frames = new List<GaiaFrame>();
        int offset = 0;
        while (_buffer.Count - offset >= 4)
        {
            if (_buffer[offset] == 0 && (_buffer[offset + 1] == 0x0A || _buffer[offset + 1] == 0x1D))
            {
                int command = _buffer[offset + 2] >> 1, status = _buffer[offset + 3] & 0x7F;
                bool hasError = ((_buffer[offset + 2] & 1) != 0 && (_buffer[offset + 3] & 0x80) != 0);
                // The payload length is 4 for 0x0A packets, otherwise taken from
                // known command/status pairs. Byte 2 = 0x1C gives command 14, and status 1 then
                // gives 3 bytes, so end is 7. If both type bits are set, the length is treated as
                // unknown.
                int payloadLength = _buffer[offset + 1] == 0x0A ? 4 : hasError ? -1 : command switch
                {
                    14 when status == 1 => 3,
                    22 when status == 2 => 5,
                    8 or 32 when status == 3 => 1,
                    2 or 15 or 19 or 20 when status == 1 => 1,
                    16 when status == 5 => 1,
                    5 when status is 0 or 2 or 4 => 1,
                    _ => -1,
                };
                // An unknown length swallows the rest of the buffer only when burstEnd says no
                // more bytes follow; otherwise it waits for more data.
                int end = payloadLength < 0 ? burstEnd ? _buffer.Count - offset : -1 : 4 + payloadLength;
                if (end < 0 || _buffer.Count - offset < end) break;
                // The span stays valid because the list is not modified until RemoveRange, and
                // Decode copies its slice.
                var bufferSpan = CollectionsMarshal.AsSpan(_buffer);
                var candidate = GaiaFrameCodec.Decode(bufferSpan.Slice(offset, end));
                if (candidate is not null) frames.Add(candidate);
                offset += end;
            }
            else if (_buffer[offset] == 0xFF && _buffer[offset + 1] is 3 or 4)
            {
                int flags = _buffer[offset + 2];
                int headerLength = _buffer[offset + 1] >= 4 && (flags & 2) != 0 ? 5 : 4;
                if (_buffer.Count - offset < headerLength) break;
                int payloadLength = headerLength == 5 ? (_buffer[offset + 3] << 8) | _buffer[offset + 4] : _buffer[offset + 3];
                // With bytes FF 04 01 02, a two-byte payload gives 4 + 4 + 2 + 1 checksum = 11
                // bytes.
                int end = headerLength + 4 + payloadLength + (flags & 1);
                if (_buffer.Count - offset < end) break;
                byte check = 0;
                // XOR over the whole frame, checksum byte included, must be zero. When flag bit 1
                // is clear, check stays 0 and the frame passes.
                if ((flags & 1) != 0) for (int i = 0; i < end; i++) check ^= _buffer[offset + i];
                if (check == 0)
                {
                    var bufferSpan = CollectionsMarshal.AsSpan(_buffer);
                    var candidate = GaiaFrameCodec.Decode(bufferSpan.Slice(offset + headerLength, 4 + payloadLength));
                    if (candidate is not null) frames.Add(candidate);
                }
                // Frames with a bad checksum are still consumed, so they are dropped rather than
                // retried.
                offset += end;
            }
            else offset++;
        }
        // Only consumed bytes are removed; an incomplete frame stays at the front for the next
        // call.
        if (offset > 0) _buffer.RemoveRange(0, offset);
        return frames;
    }
}
