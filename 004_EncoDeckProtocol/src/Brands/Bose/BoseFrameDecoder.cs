/*
 * Collects stream bytes into frames whose fourth byte gives the payload length, and carries a
 * partial frame over from one Feed call to the next. An oversized chunk or a bad operation nibble
 * stops all output until Reset is called.
 */
namespace EncoDeck.Protocol.Brands.Bose;

/// <summary>Buffers stream bytes and returns complete BMAP frames.</summary>
public sealed class BoseFrameDecoder
{
    private const int MaxChunk = 16 * 1024;
    private readonly List<byte> _buffer = [];

    /// <summary>
    /// This flag stays set until Reset, and while it is set Feed ignores its input.
    /// </summary>
    public bool Failed { get; private set; }

    public void Reset()
    {
        _buffer.Clear();
        Failed = false;
    }

    public IReadOnlyList<BoseFrame> Feed(ReadOnlySpan<byte> data)
    {
        if (Failed)
        {
            return Array.Empty<BoseFrame>();
        }
        if (data.Length > MaxChunk)
        {
            _buffer.Clear();
            Failed = true;
            return Array.Empty<BoseFrame>();
        }

        var frames = new List<BoseFrame>();
        foreach (var value in data)
        {
            _buffer.Add(value);
            if (_buffer.Count < 4)
            {
                continue;
            }

            // The low nibble of the third byte is the operation. Values 8 to 15 fail the decoder
            // and drop the buffered bytes.
            var operation = _buffer[2] & 0x0f;
            if (operation > 7)
            {
                _buffer.Clear();
                Failed = true;
                return Array.Empty<BoseFrame>();
            }
            // The header is four bytes, so a length byte of 3 completes the frame at 7 bytes and a
            // length of 0 completes it at the header. The high nibble of byte 2 is kept as flags.
            if (_buffer.Count == 4 + _buffer[3])
            {
                frames.Add(new BoseFrame(
                    _buffer[0],
                    _buffer[1],
                    (BoseOperation)operation,
                    _buffer.GetRange(4, _buffer[3]).ToArray(),
                    (byte)(_buffer[2] & 0xf0)));
                _buffer.Clear();
            }
        }

        return frames;
    }
}
