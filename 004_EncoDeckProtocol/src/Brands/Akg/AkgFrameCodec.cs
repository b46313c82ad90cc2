/*
 * Builds and splits frames laid out as AA, a command byte, a payload length, then the payload.
 * Feed keeps a partial frame in _buffer between calls.
 */
namespace EncoDeck.Protocol.Brands.Akg;

/// <summary>Parser for the AKG <c>AA</c> command stream.</summary>
public sealed class AkgFrameCodec
{
    private const byte StartMarker = 0xAA;

    private readonly List<byte> _buffer = [];

    public static byte[] Encode(byte command, ReadOnlySpan<byte> payload)
    {
        // The length must fit in the single length byte.
        if (payload.Length > 255) throw new ArgumentOutOfRangeException(nameof(payload));
        var frame = new byte[3 + payload.Length];
        frame[0] = StartMarker;
        frame[1] = command;
        frame[2] = (byte)payload.Length;
        payload.CopyTo(frame.AsSpan(3));
        return frame;
    }

    public IReadOnlyList<byte[]> Feed(ReadOnlySpan<byte> data)
    {
        List<byte[]> frames = [];
        foreach (var b in data)
        {
            // Bytes that arrive before a start marker are dropped.
            if (_buffer.Count == 0 && b != StartMarker)
                continue;
            _buffer.Add(b);
            // A frame is complete when the count reaches length + 3. For example, AA 22 02 31 01
            // completes at its fifth byte.
            if (_buffer.Count >= 3 && _buffer.Count == _buffer[2] + 3)
            {
                frames.Add([.. _buffer]);
                _buffer.Clear();
            }
        }
        return frames;
    }
}
