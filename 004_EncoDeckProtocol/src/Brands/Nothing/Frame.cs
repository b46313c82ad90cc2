/*
 * Builds outgoing frames and splits an incoming byte stream back into frames. A request is encoded
 * with a sequence byte chosen by the caller. Matches then pairs a decoded frame with that request
 * by response command and sequence. NothingFrameDecoder keeps unconsumed bytes between Feed calls.
 * It asks its NothingModel which commands to accept, which events carry no checksum, and which
 * bytes the checksum covers.
 */
namespace EncoDeck.Protocol.Brands.Nothing;

public sealed record NothingRequest(ushort Command, byte[] Payload, ushort? ResponseCommand)
{
    public NothingRequest(ushort command, ushort? responseCommand = null) : this(command, [], responseCommand) { }

    /// <summary>
    /// A request built without a response command, such as a write, never matches any frame.
    /// </summary>
    public bool Matches(NothingFrame frame, byte sequence)
        => ResponseCommand is { } response && frame.Command == response && frame.Sequence == sequence;
}

public static class NothingFrameCodec
{
    public const int MaxPayload = 1024;

    /// <summary>
    /// Reflected 16-bit CRC that starts at 0xFFFF and has no final inversion, so an empty span
    /// returns 0xFFFF.
    /// </summary>
    public static ushort Checksum(ReadOnlySpan<byte> bytes)
    {
        ushort crc = 0xFFFF;
        foreach (var value in bytes)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) == 0 ? (ushort)(crc >> 1) : (ushort)((crc >> 1) ^ 0xA001);
        }
        return crc;
    }

    public static byte[] Encode(ushort command, byte sequence, ReadOnlySpan<byte> payload, int maxPayload = MaxPayload)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(payload.Length, Math.Min(maxPayload, MaxPayload));
        // The layout is 8 header bytes, then the payload, then the checksum of everything before
        // it. All 16-bit fields are low byte first, so a 2-byte payload gives a 12-byte frame.
        var frame = new byte[payload.Length + 10];
        frame[0] = 0x55; frame[1] = 0x60; frame[2] = 1;
        frame[3] = (byte)command; frame[4] = (byte)(command >> 8);
        frame[5] = (byte)payload.Length; frame[6] = (byte)(payload.Length >> 8);
        frame[7] = sequence; payload.CopyTo(frame.AsSpan(8));
        var crc = Checksum(frame.AsSpan(0, payload.Length + 8));
        frame[^2] = (byte)crc; frame[^1] = (byte)(crc >> 8);
        return frame;
    }

    public static byte[] Encode(NothingRequest request, byte sequence) => Encode(request.Command, sequence, request.Payload, MaxPayload);
}

public sealed class NothingFrameDecoder
{
    private readonly NothingModel _model;
    private readonly int _maxPayload;
    private readonly List<byte> _buffer = [];
    public int BufferedCount => _buffer.Count;
    public NothingFrameDecoder(NothingModel model, int maxPayload = NothingFrameCodec.MaxPayload)
    {
        _model = model;
        _maxPayload = Math.Clamp(maxPayload, 0, NothingFrameCodec.MaxPayload);
    }
    public void Reset() => _buffer.Clear();

    public IReadOnlyList<NothingFrame> Feed(ReadOnlySpan<byte> data)
    {
        var frames = new List<NothingFrame>();
        foreach (var value in data) _buffer.Add(value);
        while (_buffer.Count > 0)
        {
            // Every rejection drops only the first byte and rescans, so a valid frame that starts
            // inside the dropped bytes is still found. Too few bytes breaks the loop and keeps
            // them for the next Feed.
            if (_buffer[0] != 0x55) { _buffer.RemoveAt(0); continue; }
            if (_buffer.Count < 8) break;
            var command = (ushort)(_buffer[3] | (_buffer[4] << 8));
            var length = _buffer[5] | (_buffer[6] << 8);
            var crcFree = _buffer[1] == 0 && _buffer[2] == 1 && _model.IsCrcFreeEvent(command, _buffer[7]);
            if (length > _maxPayload || !_model.Accepts(command) || (!crcFree && (_buffer[1] != 0x60 || _buffer[2] != 1))) { _buffer.RemoveAt(0); continue; }
            // Checksum-free events have no trailer: a length of 3 gives 13 bytes normally and 11
            // for such an event.
            var total = 8 + length + (crcFree ? 0 : 2);
            if (_buffer.Count < total) break;
            var bytes = _buffer.GetRange(0, total).ToArray();
            if (!crcFree)
            {
                // For PayloadOnlyCrc models the checksum covers the payload bytes only, not the
                // header.
                var protectedOffset = _model.PayloadOnlyCrc ? 8 : 0;
                var actual = (ushort)(bytes[8 + length] | (bytes[9 + length] << 8));
                if (NothingFrameCodec.Checksum(bytes.AsSpan(protectedOffset, 8 + length - protectedOffset)) != actual) { _buffer.RemoveAt(0); continue; }
            }
            frames.Add(new NothingFrame(command, bytes[7], bytes[8..^((crcFree ? 0 : 2))]));
            _buffer.RemoveRange(0, total);
        }
        return frames;
    }
}
