/*
 * Builds and parses the framed messages exchanged with the earbuds. A frame is laid out as three
 * header bytes, kind, opcode, a big-endian 16-bit length, a sequence byte, the payload and a
 * footer byte. The length counts the sequence byte plus the payload. XiaomiFrame.Encode writes
 * that layout. XiaomiFrameDecoder accepts bytes in arbitrary chunks, keeps them across calls and
 * returns every complete frame, resynchronising on the next header whenever a length or footer is
 * wrong.
 */
using System.Buffers.Binary;

namespace EncoDeck.Protocol.Brands.Xiaomi;

public sealed record XiaomiFrame(byte Kind, byte OpCode, byte Sequence, byte[] Payload)
{
    public const byte Header0 = 0xFE;
    public const byte Header1 = 0xDC;
    public const byte Header2 = 0xBA;
    public const byte Footer = 0xEF;
    /// <summary>
    /// Nine fixed bytes: three header bytes, kind, opcode, two length bytes, sequence and footer.
    /// </summary>
    public const int Overhead = 9;
    public const int MaxPayload = 4096;

    public byte Status { get; init; }
    /// <summary>
    /// A clear bit 7 marks a response; NeedsReply requires bits 7 and 6 both set.
    /// </summary>
    public bool IsResponse => (Kind & 0x80) == 0;
    public bool NeedsReply => (Kind & 0xC0) == 0xC0;

    // A response carries the status in the sequence slot; the payload starts with the request's sequence.
    public static XiaomiFrame Response(byte kind, byte opCode, byte sequence, byte[] data, byte status = 0) =>
        new(kind, opCode, status, [sequence, .. data]);

    public byte[] Encode()
    {
        var bytes = new byte[Overhead + Payload.Length];
        bytes[0] = Header0;
        bytes[1] = Header1;
        bytes[2] = Header2;
        bytes[3] = Kind;
        bytes[4] = OpCode;
        // The length field includes the sequence byte, so a 2-byte payload gives 3 and an 11-byte
        // frame.
        var dataLength = 1 + Payload.Length;
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(5, 2), (ushort)dataLength);
        bytes[7] = Sequence;
        Payload.CopyTo(bytes, 8);
        bytes[^1] = Footer;
        return bytes;
    }

    public override string ToString() =>
        $"kind=0x{Kind:X2} op=0x{OpCode:X2} seq=0x{Sequence:X2} status=0x{Status:X2} payload={Convert.ToHexString(Payload)}";
}

public sealed class XiaomiFrameDecoder
{
    private readonly List<byte> _buffer = [];

    public IReadOnlyList<XiaomiFrame> Feed(ReadOnlySpan<byte> data)
    {
        _buffer.AddRange(data);
        var frames = new List<XiaomiFrame>();

        while (true)
        {
            var start = FindHeader();
            if (start < 0)
            {
                // Keep only a possible partial header.
                var keep = Math.Min(_buffer.Count, 2);
                _buffer.RemoveRange(0, _buffer.Count - keep);
                // Drop a leading byte that cannot start a header.
                if (keep > 0 && _buffer[0] != XiaomiFrame.Header0)
                    _buffer.RemoveAt(0);
                break;
            }

            if (start > 0)
                _buffer.RemoveRange(0, start);
            // Eight bytes reach through the sequence byte, which is enough to read the length
            // field.
            if (_buffer.Count < XiaomiFrame.Overhead - 1)
                break;

            var dataLength = (_buffer[5] << 8) | _buffer[6];
            // A zero length, or one whose payload would exceed MaxPayload, cannot start a frame,
            // so one byte is dropped and the header search restarts.
            if (dataLength < 1 || dataLength - 1 > XiaomiFrame.MaxPayload)
            {
                _buffer.RemoveAt(0);
                continue;
            }

            // Example: a length of 3 gives an 11-byte frame, with the payload at bytes 8..9 and
            // the footer at byte 10.
            var frameLength = dataLength + XiaomiFrame.Overhead - 1;
            if (_buffer.Count < frameLength)
                break;

            if (_buffer[frameLength - 1] != XiaomiFrame.Footer)
            {
                _buffer.RemoveAt(0);
                continue;
            }

            var payload = _buffer.GetRange(8, dataLength - 1).ToArray();
            frames.Add(new XiaomiFrame(_buffer[3], _buffer[4], _buffer[7], payload));
            _buffer.RemoveRange(0, frameLength);
        }

        return frames;
    }

    private int FindHeader()
    {
        for (var i = 0; i + 2 < _buffer.Count; i++)
            if (_buffer[i] == XiaomiFrame.Header0 &&
                _buffer[i + 1] == XiaomiFrame.Header1 &&
                _buffer[i + 2] == XiaomiFrame.Header2)
                return i;
        return -1;
    }

}
