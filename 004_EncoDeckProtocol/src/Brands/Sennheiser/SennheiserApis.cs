/*
 * Builds and parses binary control frames for these headphones, and converts them to and from the
 * BLE envelope. Encode writes a 4-byte header, the Version word, a command word and the payload.
 * Feed accepts bytes in chunks of any size and keeps unconsumed bytes in a per-instance buffer. It
 * resyncs one byte at a time on a bad header and returns each complete frame whose Version
 * matches. The GATT helpers cut a short-header frame down to a PDU that starts with the Version
 * bytes, and wrap a PDU back into a frame.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Sennheiser;

/// <summary>GAIA/SSCP v2 frame format used by Sennheiser app-SCP devices.</summary>
public sealed class SennheiserFrameCodec
{
    /// <summary>
    /// Big-endian word that follows the header in every frame; Feed drops frames whose word
    /// differs, and the BLE helpers check for the same two bytes.
    /// </summary>
    private const ushort Version = 0x0495;

    /// <summary>
    /// Holds the bytes carried over between Feed calls, so one instance should parse only one byte
    /// stream.
    /// </summary>
    private readonly List<byte> _buffer = [];

    public static byte[] Encode(ushort command, ReadOnlySpan<byte> payload)
    {
        // The payload length is written into the single byte at offset 3, and the flags byte stays
        // 0, which means a short header and no checksum. Example: a 3-byte payload gives an 8 + 3
        // = 11-byte frame.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(payload.Length, 254);
        var frame = new byte[8 + payload.Length];
        frame[0] = 0xFF; frame[1] = 3; frame[3] = (byte)payload.Length;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), Version);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(6), command);
        payload.CopyTo(frame.AsSpan(8));
        return frame;
    }

    public IReadOnlyList<BrandPacket> Feed(ReadOnlySpan<byte> bytes)
    {
        var packets = new List<BrandPacket>();
        foreach (var value in bytes)
        {
            _buffer.Add(value);
            while (_buffer.Count >= 4)
            {
                // The span is fetched again on every pass because RemoveAt and RemoveRange change
                // the list, which would leave an earlier span pointing at stale data.
                var buffer = CollectionsMarshal.AsSpan(_buffer);
                var vendor = buffer[1];
                var flags = buffer[2];
                // A byte that cannot start a valid header is dropped on its own until the stream
                // lines up again. Flag bits above the low two must be clear, and vendor 3 may only
                // use the short header.
                if (buffer[0] != 0xFF || vendor is not (3 or 4) || (flags & 0xfc) != 0
                    || (vendor == 3 && (flags & 2) != 0))
                { _buffer.RemoveAt(0); continue; }
                // Flag bit 1 selects a 5-byte header with a 16-bit length at offset 3 instead of a
                // 1-byte length.
                var headerLength = (flags & 2) == 0 ? 4 : 5; if (buffer.Length < headerLength) break;
                var payloadLength = headerLength == 4 ? buffer[3] : BinaryPrimitives.ReadUInt16BigEndian(buffer[3..]);
                if (payloadLength > 1024) { _buffer.RemoveAt(0); continue; }
                // Header, then Version and command (4 bytes), then the payload, then one checksum
                // byte if flag bit 0 is set. Example: long header, payload 300, checksum set gives
                // 5 + 4 + 300 + 1 = 310.
                var total = headerLength + 4 + payloadLength + (flags & 1);
                if (buffer.Length < total) break;
                byte checksum = 0;
                // An XOR over the whole frame, including the trailing checksum byte, is zero when
                // the checksum matches. Without the flag the value stays 0 and the test passes.
                if ((flags & 1) != 0) foreach (var item in buffer[..total]) checksum ^= item;
                // A frame that fails the checksum or Version test is still removed whole below,
                // rather than one byte at a time.
                if (checksum == 0 && BinaryPrimitives.ReadUInt16BigEndian(buffer[headerLength..]) == Version)
                {
                    var logical = BinaryPrimitives.ReadUInt16BigEndian(buffer[(headerLength + 2)..]);
                    // The second value holds bits 7 and 8 of the command word.
                    packets.Add(new BrandPacket(logical, (byte)((logical >> 7) & 3),
                        buffer.Slice(headerLength + 4, payloadLength).ToArray()));
                }
                _buffer.RemoveRange(0, total);
            }
        }
        return packets;
    }
}

/// <summary>GAIA v3 BLE envelope required by current Momentum earbuds.</summary>
public static class SennheiserGattFraming
{
    public static byte[] UnwrapCommand(ReadOnlySpan<byte> frame)
    {
        // Accepts only a short-header, unchecksummed vendor-3 frame whose length byte matches the
        // remaining bytes exactly and whose next two bytes equal Version. The returned PDU
        // therefore begins with those bytes, which is the form WrapNotification expects.
        if (frame.Length < 8 || frame[0] != 0xFF || frame[1] != 3 || frame[2] != 0
            || frame.Length != 8 + frame[3] || frame[4] != 0x04 || frame[5] != 0x95)
            throw new InvalidDataException("Invalid GAIA v3 BLE command envelope.");
        return frame[4..].ToArray();
    }

    public static byte[] WrapNotification(ReadOnlySpan<byte> pdu)
    {
        if (pdu.Length is < 4 or > 1028 || pdu[0] != 0x04 || pdu[1] != 0x95)
            throw new InvalidDataException("Invalid Sennheiser BLE control PDU.");
        var payload = pdu.Length - 4;
        // A payload over 254 bytes needs the vendor-4 long header with flag bit 1. The 1028-byte
        // PDU cap keeps the payload within Feed's 1024 limit. Example: a 10-byte PDU gives a
        // 6-byte payload, a 4-byte header and a 14-byte frame.
        var header = payload > 254 ? 5 : 4;
        var frame = new byte[header + pdu.Length];
        frame[0] = 0xFF; frame[1] = header == 4 ? (byte)3 : (byte)4; frame[2] = header == 4 ? (byte)0 : (byte)2;
        if (header == 4) frame[3] = (byte)payload; else BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(3), (ushort)payload);
        pdu.CopyTo(frame.AsSpan(header));
        return frame;
    }
}

public static class SennheiserGestures
{
    public static IReadOnlyList<GestureAction> Actions { get; } =
        [GestureAction.SingleSqueeze, GestureAction.DoubleSqueeze, GestureAction.TripleSqueeze, GestureAction.SqueezeAndHold];

    /// <summary>
    /// Function codes offered for each action; an action not in Actions gets an empty list.
    /// </summary>
    public static IReadOnlyList<int> Functions(GestureAction action) => action switch
    {
        GestureAction.SingleSqueeze or GestureAction.DoubleSqueeze => [0, 1, 2, 3, 6, 7, 9],
        GestureAction.TripleSqueeze => [0, 1, 2, 3, 6, 7, 9, 13],
        GestureAction.SqueezeAndHold => [0, 4, 5, 6, 7, 9, 13],
        _ => Array.Empty<int>(),
    };

    /// <summary>
    /// Maps a function code to a label key; any code not listed here returns an empty string.
    /// </summary>
    public static string LabelKey(int function) => function switch
    {
        0 => "Function_0",
        1 => "Function_1",
        2 => "Function_6",
        3 => "Function_5",
        4 => "Function_11",
        5 => "Function_12",
        6 => "Sennheiser_ToggleTransparency",
        7 => "Function_3",
        9 => "Sennheiser_ToggleAnc",
        13 => "Sennheiser_ToggleTouchLock",
        _ => string.Empty,
    };

    /// <summary>
    /// A slot payload is exactly three bytes long. The first byte must be 0 or 1, the two values
    /// WireSide produces, and the second byte must be 1 to 4.
    /// </summary>
    internal static bool ValidSlot(byte[]? payload) => payload is { Length: 3 } && payload[0] <= 1 && payload[1] is >= 1 and <= 4;
    internal static byte WireSide(EarSide side) => side == EarSide.Right ? (byte)1 : (byte)0;
}
