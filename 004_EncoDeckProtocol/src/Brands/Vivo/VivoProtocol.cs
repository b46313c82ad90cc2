/*
 * Encodes single command frames for the stream and GATT transports, decodes GATT messages back,
 * and splits a byte stream into frames. VivoFrame handles one frame at a time. VivoFrameDecoder
 * keeps unconsumed bytes between Feed calls, so frames split across reads are joined.
 */
using System.Buffers.Binary;

namespace EncoDeck.Protocol.Brands.Vivo;

/// <summary>
/// One vivo frame: an <c>FF</c> sync byte, a version byte, a zero byte, the payload length
/// (at most 254), two bytes of flags and two bytes of command, then the payload.
/// </summary>
public sealed record VivoFrame(ushort Command, byte[] Payload)
{
    /// <summary>Push frames (0x0300) and commands 0x0207 and 0x8207 always carry version 4.</summary>
    public byte[] Encode(int gaiaVersion)
    {
        // The payload length must fit the one-byte length field, and both decoders reject a length
        // of 255.
        if (Payload.Length > VivoConstants.MaxPayload)
        {
            throw new ArgumentException("Payload too long.", nameof(Payload));
        }

        // Example: command 0x0207 with payload AA BB and gaiaVersion 3 encodes as FF 04 00 02 00
        // 1B 02 07 AA BB. Only a handshake frame gets flags 000A.
        bool handshake = Command == VivoCommands.Handshake;
        bool cleartext = Command is VivoCommands.QueryBattery or VivoCommands.ReportBattery;

        byte[] frame = new byte[VivoConstants.HeaderLength + Payload.Length];
        frame[0] = VivoConstants.Preamble;
        frame[1] = handshake || cleartext ? VivoConstants.HandshakeVersion : (byte)gaiaVersion;
        frame[2] = 0;
        frame[3] = (byte)Payload.Length;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), handshake ? VivoConstants.GaiaVendor : VivoConstants.VivoVendor);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(6), Command);
        Payload.CopyTo(frame.AsSpan(VivoConstants.HeaderLength));
        return frame;
    }

    /// <summary>
    /// The same frame as GATT carries it: without its first four bytes, so one
    /// characteristic write holds the flags, the command and the payload.
    /// </summary>
    public byte[] EncodeGatt(int gaiaVersion)
    {
        byte[] frame = Encode(gaiaVersion);
        return frame[4..];
    }

    /// <summary>Parses the characteristic message back; null when it is not one of ours.</summary>
    public static VivoFrame? DecodeGatt(ReadOnlySpan<byte> message)
    {
        // The first four bytes are the flags and the command, and the rest is the payload. Its
        // length comes from the message size itself, not from a prefix.
        if (message.Length < 4 || message.Length - 4 > VivoConstants.MaxPayload)
        {
            return null;
        }

        // This reads the flags field that Encode writes, so only the two flag values Encode
        // produces are accepted.
        ushort vendor = BinaryPrimitives.ReadUInt16BigEndian(message);
        if (vendor is not (VivoConstants.GaiaVendor or VivoConstants.VivoVendor))
        {
            return null;
        }

        return new VivoFrame(BinaryPrimitives.ReadUInt16BigEndian(message[2..]),
            message[4..].ToArray());
    }

    public override string ToString() => $"0x{Command:X4} [{Convert.ToHexString(Payload)}]";
}

/// <summary>
/// Splits a stream into frames. The payload is binary, so length-prefix framing is
/// mandatory and the sync byte can appear inside payloads — garbage can only be
/// recognised by a header that is not a header.
/// </summary>
public sealed class VivoFrameDecoder
{
    /// <summary>
    /// Holds bytes not yet consumed. It persists across Feed calls, so a frame cut across reads
    /// completes on a later call.
    /// </summary>
    private readonly List<byte> _buffer = new();

    public IReadOnlyList<VivoFrame> Feed(ReadOnlySpan<byte> data)
    {
        foreach (byte b in data)
        {
            _buffer.Add(b);
        }

        var frames = new List<VivoFrame>();
        while (_buffer.Count > 0)
        {
            // Jumps to the next sync byte. With none, everything buffered is garbage and is
            // cleared.
            if (_buffer[0] != VivoConstants.Preamble)
            {
                int next = _buffer.IndexOf(VivoConstants.Preamble);
                if (next < 0)
                {
                    _buffer.Clear();
                    break;
                }

                _buffer.RemoveRange(0, next);
            }

            // Eight bytes are needed before the header can be judged.
            if (_buffer.Count < VivoConstants.HeaderLength)
            {
                break;
            }

            // These two bytes are the flags field. The check accepts version 3 or 4, a zero byte,
            // a length up to 254 and the two known flag values.
            ushort vendor = (ushort)(_buffer[4] << 8 | _buffer[5]);
            bool looksLikeHeader = _buffer[1] is 3 or 4
                && _buffer[2] == 0
                && _buffer[3] <= VivoConstants.MaxPayload
                && vendor is VivoConstants.GaiaVendor or VivoConstants.VivoVendor;
            if (!looksLikeHeader)
            {
                // A real frame can contain the sync byte inside its payload; dropping one
                // byte at a time re-synchronises within a header's length.
                _buffer.RemoveAt(0);
                continue;
            }

            // Example: FF 04 00 01 00 1B 02 07 AA gives a total of 9 and yields 0x0207 [AA]. With
            // only 8 of those bytes buffered, the loop waits for more.
            int total = VivoConstants.HeaderLength + _buffer[3];
            if (_buffer.Count < total)
            {
                break;
            }

            ushort command = (ushort)(_buffer[6] << 8 | _buffer[7]);
            byte[] payload = _buffer.GetRange(VivoConstants.HeaderLength, _buffer[3]).ToArray();
            _buffer.RemoveRange(0, total);
            frames.Add(new VivoFrame(command, payload));
        }

        return frames;
    }
}
