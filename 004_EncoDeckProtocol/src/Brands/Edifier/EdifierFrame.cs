/*
 * Builds and parses the two frame layouts of the device link. EdifierFrameCodec turns a command
 * byte and payload into a complete v1 or v2 frame with a trailing checksum. The decoder reuses its
 * Checksum, so both directions compute the same sum. EdifierFrameDecoder keeps a byte buffer
 * across Feed calls and scans it for a head byte. It checks the length and checksum of each
 * candidate and returns every good frame as an EdifierFrame, dropping one byte whenever a
 * candidate fails. Each decoder instance handles only the layout chosen at construction.
 */
using System.Buffers;

namespace EncoDeck.Protocol.Brands.Edifier;

/// <summary>One parsed EDIFIER frame: a command byte and its payload.</summary>
public sealed record EdifierFrame(byte Command, byte[] Payload);

/// <summary>
/// Encoding of the EDIFIER on-wire frames in the v1 and v2 layouts. v1 frames are
/// [head][length][command][payload][checksum hi][checksum lo], where length = 1 + payload
/// size and the checksum covers every byte before it.
/// </summary>
public static class EdifierFrameCodec
{
    /// <summary>Largest payload a frame carries (length byte max 0xFF minus the command).</summary>
    public const int MaxPayload = 254;

    /// <summary>Encode a v1 frame with the 0xAA head.</summary>
    public static byte[] Encode(byte command, ReadOnlySpan<byte> payload)
        => Encode(EdifierConstants.RequestHead, command, payload);

    /// <summary>
    /// Encode a v2 frame: [head][marker 0xEC][command][payload length hi][payload length
    /// lo][payload][crc8], where the CRC is the byte sum of everything before it.
    /// <paramref name="xor"/> XORs the payload bytes with 0xA5 before the CRC is taken.
    /// </summary>
    public static byte[] EncodeV2(byte command, ReadOnlySpan<byte> payload, byte head = EdifierConstants.RequestHead, bool xor = false)
    {
        // The 4096 cap keeps the length within the two length bytes and equals the limit the
        // decoder accepts.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(payload.Length, 4096);
        // Five header bytes plus one CRC byte, so a two-byte payload makes an 8-byte frame.
        var frame = new byte[payload.Length + 6];
        frame[0] = head;
        frame[1] = 0xEC;
        frame[2] = command;
        // The length is stored high byte first: 300 gives 0x01 then 0x2C.
        frame[3] = (byte)(payload.Length >> 8);
        frame[4] = (byte)payload.Length;
        payload.CopyTo(frame.AsSpan(5));
        // XOR runs before the sum, so the CRC covers the bytes as they go on the wire. Example:
        // head 0xAA, command 0x05, payload 01 02 sums 170+236+5+0+2+1+2 = 416, so the CRC is 0xA0.
        // With xor the payload becomes A4 A7, the sum is 744 and the CRC is 0xE8.
        if (xor)
        {
            Xor(frame.AsSpan(5, payload.Length));
        }

        var crc = 0;
        foreach (var b in frame.AsSpan(0, frame.Length - 1))
        {
            crc += b;
        }

        // Only the low byte of the int sum is kept, the same wrap-around the decoder gets from its
        // unchecked byte addition.
        frame[^1] = (byte)crc;
        return frame;
    }

    /// <summary>XOR every byte of the payload with the 0xA5 frame key (encode = decode).</summary>
    public static void Xor(Span<byte> payload)
    {
        // The XOR works in place on the caller's span, and applying it twice restores the input.
        for (var i = 0; i < payload.Length; i++)
        {
            payload[i] ^= EdifierConstants.PayloadXor;
        }
    }

    /// <summary>Encode a v1 frame with an explicit head byte.</summary>
    public static byte[] Encode(byte head, byte command, ReadOnlySpan<byte> payload)
    {
        // 254 payload bytes plus the command give 255, the most the single length byte can hold.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(payload.Length, MaxPayload);
        var length = 1 + payload.Length;
        // Head, length and two checksum bytes surround command and payload. Example: head 0xAA,
        // command 0x01, payload 02 gives AA 02 01 02. The checksum is 8217+170+2+1+2 = 8392 =
        // 0x20C8, so the frame ends 20 C8.
        var frame = new byte[length + 4];
        frame[0] = head;
        frame[1] = (byte)length;
        frame[2] = command;
        payload.CopyTo(frame.AsSpan(3));
        // The checksum covers the first length + 2 bytes: head, length, command and payload.
        var checksum = Checksum(frame.AsSpan(0, length + 2));
        frame[length + 2] = (byte)(checksum >> 8);
        frame[length + 3] = (byte)checksum;
        return frame;
    }

    /// <summary>The device's checksum scheme: the byte sum of all frame bytes plus 0x2019.</summary>
    internal static ushort Checksum(ReadOnlySpan<byte> bytes)
    {
        // The sum starts at 8217 (0x2019), not zero. The ushort cast keeps only the low 16 bits.
        int sum = EdifierConstants.ChecksumSeed;
        foreach (var b in bytes)
        {
            sum += b;
        }

        return (ushort)sum;
    }
}

/// <summary>
/// Reassembles EDIFIER frames out of a byte stream. Frames start at a 0xBB or 0xCC head.
/// v1: byte 1 is the length (command + payload, minimum 1) followed by a two-byte
/// checksum. v2 (<see cref="EdifierFrameCodec.EncodeV2"/>): 0xEC marker, command,
/// two-byte payload length and a CRC8 (byte sum) at the end. A head that does not start a
/// valid frame is dropped. One chunk can carry several frames and one frame can arrive
/// over several chunks.
/// </summary>
public sealed class EdifierFrameDecoder
{
    /// <summary>Bytes kept for an incomplete frame; beyond that the stream is assumed desynced.</summary>
    private const int MaxBuffered = 8192;

    /// <summary>
    /// Carries unconsumed bytes from one Feed call to the next. After each call it is either empty
    /// or begins at a 0xBB or 0xCC byte.
    /// </summary>
    private readonly List<byte> _buffer = [];
    private readonly bool _version2;

    /// <param name="version2">
    /// <see langword="true"/> for the v2 framing, <see langword="false"/> for the v1
    /// framing.
    /// </param>
    public EdifierFrameDecoder(bool version2 = false)
    {
        // The layout is fixed for the decoder's life, so a stream in the other layout needs its
        // own instance.
        _version2 = version2;
    }

    /// <summary>Feed incoming bytes, returns every frame completed by this chunk.</summary>
    public IReadOnlyList<EdifierFrame> Feed(ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
        {
            // New bytes go after any partial frame left by the previous call, which is how a frame
            // split across chunks is joined.
            _buffer.Add(b);
        }

        var frames = new List<EdifierFrame>();
        while (_buffer.Count > 0)
        {
            // Only 0xBB and 0xCC start a frame. 0xAA, the codec's default head, is treated like
            // any other leading byte and skipped.
            var start = _buffer.FindIndex(b => b is EdifierConstants.ResponseHeadBb or EdifierConstants.ResponseHeadCc);
            if (start < 0)
            {
                // With no head anywhere, none of the bytes can begin a frame, so the whole buffer
                // is discarded.
                _buffer.Clear();
                break;
            }

            if (start > 0)
            {
                _buffer.RemoveRange(0, start);
            }

            if (_version2)
            {
                // Five bytes are needed before the length bytes at index 3 and 4 can be read.
                if (_buffer.Count < 5)
                {
                    break;
                }

                var length = (_buffer[3] << 8) | _buffer[4];
                // A wrong marker or an oversized length marks this head as a stray byte. Dropping
                // only that byte lets the next scan find a head further on, even inside the
                // rejected bytes.
                if (_buffer[1] != 0xEC || length > 4096)
                {
                    _buffer.RemoveAt(0);
                    continue;
                }

                // Example: length bytes 00 02 give length 2 and a total of 8 bytes.
                var total = length + 6;
                if (_buffer.Count < total)
                {
                    break;
                }

                // The sum wraps at 256 like the encoder's byte cast, so an EncodeV2 frame with a
                // 0xBB or 0xCC head passes the check.
                byte crc = 0;
                for (var i = 0; i < total - 1; i++)
                {
                    crc = unchecked((byte)(crc + _buffer[i]));
                }

                if (_buffer[total - 1] != crc)
                {
                    _buffer.RemoveAt(0);
                    continue;
                }

                // The payload is copied out exactly as received, so XOR framing is not undone
                // here.
                frames.Add(new EdifierFrame(_buffer[2], [.. _buffer.GetRange(5, length)]));
                _buffer.RemoveRange(0, total);
                // Loops back to look for another frame in the same buffer.
                continue;
            }

            if (_buffer.Count < 2)
            {
                break;
            }

            // The v1 length counts the command plus the payload, so zero cannot be a real frame.
            var len = _buffer[1];
            if (len < 1)
            {
                _buffer.RemoveAt(0);
                continue;
            }

            // Adds the head, length byte and two checksum bytes: len 2 gives 6 bytes, and the
            // largest len of 255 gives 259.
            var frameLength = len + 4;
            if (_buffer.Count < frameLength)
            {
                break;
            }

            // Copied to an array so Checksum can read it as a span.
            var frame = _buffer.GetRange(0, frameLength).ToArray();
            var checksum = EdifierFrameCodec.Checksum(frame.AsSpan(0, frameLength - 2));
            // The high byte is compared first, matching the order Encode writes.
            if (frame[frameLength - 2] != (byte)(checksum >> 8) || frame[frameLength - 1] != (byte)checksum)
            {
                _buffer.RemoveAt(0);
                continue;
            }

            // The payload is everything between the command and the checksum, so len 1 yields an
            // empty payload.
            frames.Add(new EdifierFrame(frame[2], [.. frame[3..(frameLength - 2)]]));
            _buffer.RemoveRange(0, frameLength);
        }

        if (_buffer.Count > MaxBuffered)
        {
            _buffer.Clear();
        }

        return frames;
    }
}
