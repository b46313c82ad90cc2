/*
 * Packs and unpacks Sony MDR frames: a start byte 62, an escaped body, an end byte 60. Encode is
 * static, while Feed keeps a partial frame across calls, so one instance must serve a single byte
 * stream.
 */
using System.Buffers.Binary;

namespace EncoDeck.Protocol.Brands.Sony;

public sealed record SonyFrame(byte Type, byte Sequence, byte[] Payload);

/// <summary>Sony Wire MDR framing with `<` / `>` escaping and checksum validation.</summary>
public sealed class SonyFrameCodec
{
    public static byte[] Encode(byte type, byte sequence, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > 4096) throw new ArgumentOutOfRangeException(nameof(payload));
        // Raw layout is type, sequence, four-byte big-endian payload length, payload and one
        // checksum byte, hence 7 extra bytes.
        var raw = new byte[payload.Length + 7];
        raw[0] = type; raw[1] = sequence;
        BinaryPrimitives.WriteInt32BigEndian(raw.AsSpan(2), payload.Length);
        payload.CopyTo(raw.AsSpan(6));
        // The checksum is the byte sum, mod 256, of everything before it; the last slot starts at
        // zero.
        foreach (var b in raw.AsSpan(0, raw.Length - 1)) raw[^1] = (byte)(raw[^1] + b);
        var output = new List<byte> { 62 };
        foreach (var b in raw)
        {
            // Bytes 60, 61 and 62 are sent as 61 followed by the byte with bit 4 cleared, so 62
            // becomes 61, 46 and delimiters never appear inside a frame.
            if (b is 60 or 61 or 62)
            { output.Add(61); output.Add((byte)(b & ~16)); }
            else output.Add(b);
        }
        output.Add(60);
        return output.ToArray();
    }

    private readonly List<byte> _buffer = [];
    private bool _started, _escaped;

    public IReadOnlyList<SonyFrame> Feed(ReadOnlySpan<byte> bytes)
    {
        var frames = new List<SonyFrame>();
        foreach (var b in bytes)
        {
            // A start byte discards any partial frame and begins a new one.
            if (b == 62) { _buffer.Clear(); _started = true; _escaped = false; continue; }
            if (!_started) continue;
            if (b == 60)
            {
                if (!_escaped && _buffer.Count >= 7)
                {
                    var raw = _buffer.ToArray();
                    int length = BinaryPrimitives.ReadInt32BigEndian(raw.AsSpan(2));
                    byte sum = 0; foreach (var x in raw.AsSpan(0, raw.Length - 1)) sum += x;
                    // A frame is kept only when the length field matches the bytes received, the
                    // checksum matches and the sequence is 0 or 1; anything else is dropped
                    // silently.
                    if (length == raw.Length - 7 && raw[^1] == sum && raw[1] <= 1)
                        frames.Add(new SonyFrame(raw[0], raw[1], raw[6..^1]));
                }
                _started = false; _buffer.Clear();
                continue;
            }
            // Setting bit 4 again reverses the escaping done by Encode.
            if (_escaped) { _buffer.Add((byte)(b | 16)); _escaped = false; }
            else if (b == 61) _escaped = true;
            else _buffer.Add(b);
            // An oversized body abandons the frame until the next start byte.
            if (_buffer.Count > 4096 + 7) { _started = false; _buffer.Clear(); }
        }
        return frames;
    }
}
