/*
 * Static decoders that turn received OppoFrame values into typed results. Each TryParse method
 * first checks the frame's command, either the response code of a query built with
 * OppoCommand.ResponseOf or a raw push code, and the leading status or event byte. It then checks
 * the payload length before reading any field. Push frames that share AllEventNotice are told
 * apart by their first payload byte, so a caller can offer one frame to several parsers and a
 * mismatch just returns false. Multi-byte numbers are little-endian.
 */
using System.Buffers.Binary;
using System.Text;

namespace EncoDeck.Protocol.Oppo;

public static class OppoParsers
{
    /// <summary>
    /// First payload byte of a response; zero means the request succeeded.
    /// </summary>
    public const byte StatusOk = 0x00;

    /// <summary>
    /// Request codes. Replies are matched through OppoCommand.ResponseOf(code), never against these
    /// values directly.
    /// </summary>
    private const ushort ProductIdGet = 0x0103;
    private const ushort VersionGet = 0x0105;
    private const ushort BatteryGet = 0x0106;
    private const ushort WearStateGet = 0x0109;
    private const ushort NoiseControlGet = 0x010C;
    private const ushort FeatureStatusGet = 0x010D;
    private const ushort EqualizerActiveGet = 0x010F;
    private const ushort BondedListGet = 0x0112;
    private const ushort EqualizerListGet = 0x0122;
    private const ushort FeatureNotificationGet = 0x0200;
    /// <summary>
    /// AllEventNotice and the codes after it are compared raw, as pushed frames, without going
    /// through ResponseOf.
    /// </summary>
    private const ushort AllEventNotice = 0x0204;
    private const ushort FeatureChanged = 0x0503;
    private const ushort EqualizerChanged = 0x0504;
    private const ushort FeatureNotificationChanged = 0x8203;

    /// <summary>
    /// Checks only the response flag and the status byte, not which request the frame answers; an
    /// empty payload counts as not ok.
    /// </summary>
    public static bool IsResponseOk(OppoFrame frame) => frame.IsResponse && frame.Payload.Length > 0 && frame.Payload[0] == StatusOk;

    /// <summary>ProductIdGet response: status byte then a 24-bit product id. Returns false if the
    /// frame is not an ok response to that query or the payload is too short.</summary>
    public static bool TryParseProductId(OppoFrame frame, out uint productId)
    {
        productId = 0;
        var payload = frame.Payload;
        if (frame.Command != OppoCommand.ResponseOf(ProductIdGet) || payload.Length < 4 || payload[0] != StatusOk)
        {
            return false;
        }
        // Little-endian 24-bit read: the payload 00 34 12 01 gives 0x011234.
        productId = payload[1] | ((uint)payload[2] << 8) | ((uint)payload[3] << 16);
        return true;
    }

    /// <summary>
    /// Accepts the query response, which starts with a status byte, and a pushed event whose first
    /// byte is 0x01 in that position. After that byte both use one layout: a count byte, then count
    /// pairs of component id and packed level.
    /// </summary>
    public static bool TryParseBattery(OppoFrame frame, out IReadOnlyList<OppoBatteryEntry> entries)
    {
        entries = [];
        var payload = frame.Payload;
        var isResponse = frame.Command == OppoCommand.ResponseOf(BatteryGet);
        // The length test comes before payload[0] so that an empty notice cannot throw.
        var isPush = frame.Command == AllEventNotice && payload.Length > 0 && payload[0] == 0x01;
        if (!isResponse && !isPush)
        {
            return false;
        }

        if (payload.Length < 2 || (isResponse && payload[0] != StatusOk))
        {
            return false;
        }

        var count = payload[1];
        // count*2 is at most 510, so the int arithmetic cannot overflow; a count of zero yields an
        // empty list and true.
        if (payload.Length < 2 + count * 2)
        {
            return false;
        }

        var list = new List<OppoBatteryEntry>(count);
        for (var index = 0; index < count; index++)
        {
            var component = payload[2 + index * 2];
            var packed = payload[3 + index * 2];
            // The low seven bits are the percentage and the top bit is passed as the entry's flag.
            // For example, 0xE4 gives 100 with the flag set, while 0x65 gives 101 and rejects the
            // whole frame.
            var percent = packed & 0x7F;
            if (percent > 100)
            {
                return false;
            }
            list.Add(new OppoBatteryEntry(component, percent, (packed & 0x80) != 0));
        }
        entries = list;
        return true;
    }

    /// <summary>
    /// Needs the status byte plus the three bytes TryReadModeBitmap requires; the span after the
    /// status byte is handed on unchanged.
    /// </summary>
    public static bool TryParseNoiseControlResponse(OppoFrame frame, out uint bitmap)
    {
        bitmap = 0;
        var payload = frame.Payload;
        if (frame.Command != OppoCommand.ResponseOf(NoiseControlGet) || payload.Length < 4 || payload[0] != StatusOk)
        {
            return false;
        }

        return TryReadModeBitmap(payload.AsSpan(1), out bitmap);
    }

    /// <summary>
    /// Pushed form of the same data: event byte 0x03 takes the place of the status byte, and the
    /// rest matches the response layout.
    /// </summary>
    public static bool TryParseNoiseControlEvent(OppoFrame frame, out uint bitmap)
    {
        bitmap = 0;
        var payload = frame.Payload;
        if (frame.Command != AllEventNotice || payload.Length < 4)
        {
            return false;
        }
        if (payload[0] != 0x03)
        {
            return false;
        }

        return TryReadModeBitmap(payload.AsSpan(1), out bitmap);
    }

    /// <summary>
    /// Expects two leading bytes that are both 0x01, then one to four bitmap bytes read
    /// little-endian; bytes past the fourth are ignored. For example, 01 01 04 02 gives 0x0204. An
    /// all-zero bitmap counts as failure.
    /// </summary>
    internal static bool TryReadModeBitmap(ReadOnlySpan<byte> data, out uint bitmap)
    {
        bitmap = 0;
        if (data.Length < 3 || data[0] != 0x01 || data[1] != 0x01)
        {
            return false;
        }

        var bitmapBytes = data[2..];
        if (bitmapBytes.Length > 4)
        {
            bitmapBytes = bitmapBytes[..4];
        }

        for (var index = 0; index < bitmapBytes.Length; index++)
        {
            bitmap |= (uint)bitmapBytes[index] << (8 * index);
        }
        return bitmap != 0;
    }

    /// <summary>
    /// Layout is status, count, then count pairs of feature id and value; bytes after the last pair
    /// are ignored.
    /// </summary>
    public static bool TryParseFeatureStatus(OppoFrame frame, out IReadOnlyList<OppoFeatureValue> values)
    {
        values = [];
        var payload = frame.Payload;
        if (frame.Command != OppoCommand.ResponseOf(FeatureStatusGet) || payload.Length < 2 || payload[0] != StatusOk)
        {
            return false;
        }
        var count = payload[1];
        if (payload.Length < 2 + count * 2)
        {
            return false;
        }
        var list = new List<OppoFeatureValue>(count);
        for (var index = 0; index < count; index++)
        {
            list.Add(new OppoFeatureValue(payload[2 + index * 2], payload[3 + index * 2]));
        }
        values = list;
        return true;
    }

    /// <summary>
    /// Only the byte right after the status is read; anything after it is ignored.
    /// </summary>
    public static bool TryParseEqualizer(OppoFrame frame, out byte presetId)
    {
        presetId = 0;
        var payload = frame.Payload;
        if (frame.Command != OppoCommand.ResponseOf(EqualizerActiveGet) || payload.Length < 2 || payload[0] != StatusOk)
        {
            return false;
        }
        presetId = payload[1];
        return true;
    }

    /// <summary>
    /// Serves both the query response and the FeatureNotificationChanged push. Both carry a status
    /// byte, a count, then one byte per code.
    /// </summary>
    public static bool TryParseEventCodes(OppoFrame frame, out IReadOnlyList<byte> codes)
    {
        codes = [];
        var payload = frame.Payload;
        if ((frame.Command != OppoCommand.ResponseOf(FeatureNotificationGet) && frame.Command != FeatureNotificationChanged)
            || payload.Length < 2 || payload[0] != StatusOk)
        {
            return false;
        }
        var count = payload[1];
        if (payload.Length < 2 + count)
        {
            return false;
        }
        // ToArray copies the bytes, so the result does not share memory with the frame's payload.
        codes = payload.AsSpan(2, count).ToArray();
        return true;
    }

    /// <summary>
    /// Reads the same 0x03 events and responses as the noise-control parsers, but works
    /// differently. It keeps the two bytes after the status or event byte as report fields instead
    /// of requiring them to be 0x01, and it accepts an all-zero bitmap.
    /// </summary>
    public static bool TryParseNoiseReport(OppoFrame frame, out OppoNoiseReport report)
    {
        report = default;
        ReadOnlySpan<byte> data;
        if (frame.Command == OppoCommand.ResponseOf(NoiseControlGet))
        {
            // The payload length is checked here because the outer test has not yet looked at it.
            if (frame.Payload.Length < 1 || frame.Payload[0] != StatusOk)
            {
                return false;
            }
            data = frame.Payload.AsSpan(1);
        }
        else if (frame.Command == AllEventNotice && frame.Payload.Length > 0 && frame.Payload[0] == 0x03)
        {
            data = frame.Payload.AsSpan(1);
        }
        else
        {
            return false;
        }

        if (data.Length < 3)
        {
            return false;
        }

        // Same little-endian read of up to four bytes as TryReadModeBitmap; exactly three bytes of
        // data give a one-byte bitmap.
        uint bitmap = 0;
        var bitmapBytes = data[2..];
        if (bitmapBytes.Length > 4)
        {
            bitmapBytes = bitmapBytes[..4];
        }
        for (var index = 0; index < bitmapBytes.Length; index++)
        {
            bitmap |= (uint)bitmapBytes[index] << (8 * index);
        }

        report = new OppoNoiseReport(data[0], data[1], bitmap);
        return true;
    }

    /// <summary>
    /// The response (status 0x00) and the event (first byte 0x02) share one layout after that byte:
    /// a count, then count pairs of component and state. That is why both branches set offset to 1.
    /// </summary>
    public static bool TryParseWearState(OppoFrame frame, out IReadOnlyList<OppoWearEntry> entries)
    {
        entries = [];
        var payload = frame.Payload;
        int offset;
        if (frame.Command == OppoCommand.ResponseOf(WearStateGet) && payload.Length >= 2 && payload[0] == StatusOk)
        {
            offset = 1;
        }
        else if (frame.Command == AllEventNotice && payload.Length >= 2 && payload[0] == 0x02)
        {
            offset = 1;
        }
        else
        {
            return false;
        }

        var count = payload[offset];
        // With offset 1 the pairs start at index 2, so a count of 2 needs at least 6 bytes.
        if (payload.Length < offset + 1 + count * 2)
        {
            return false;
        }
        var list = new List<OppoWearEntry>(count);
        for (var index = 0; index < count; index++)
        {
            list.Add(new OppoWearEntry(payload[offset + 1 + index * 2], payload[offset + 2 + index * 2]));
        }
        entries = list;
        return true;
    }

    /// <summary>
    /// After the status and count bytes, the payload is UTF-8 text of comma-separated triples:
    /// component number, kind number, version string. The strict decoder throws on invalid UTF-8,
    /// and that is caught as a failure.
    /// </summary>
    public static bool TryParseVersions(OppoFrame frame, out IReadOnlyList<OppoVersionEntry> versions)
    {
        versions = [];
        var payload = frame.Payload;
        if (frame.Command != OppoCommand.ResponseOf(VersionGet) || payload.Length < 2 || payload[0] != StatusOk)
        {
            return false;
        }

        string text;
        try
        {
            text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(payload, 2, payload.Length - 2);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        var tokens = text.Split(',', StringSplitOptions.TrimEntries);
        var parsed = new List<OppoVersionEntry>();
        // Reads only whole triples and drops a trailing one or two tokens. For example,
        // "1,2,a,3,4,b" gives two entries, which succeeds only if payload[1] is 2.
        for (var index = 0; index + 2 < tokens.Length; index += 3)
        {
            // A non-numeric component or kind rejects the whole list rather than skipping that
            // triple.
            if (!int.TryParse(tokens[index], out var component) || !int.TryParse(tokens[index + 1], out var kind))
            {
                return false;
            }
            parsed.Add(new OppoVersionEntry(component, kind, tokens[index + 2]));
        }
        if (parsed.Count != payload[1])
        {
            return false;
        }
        versions = parsed;
        return true;
    }

    /// <summary>
    /// Each entry is a custom flag, two signed gains, a sound byte, a name length, the UTF-8 name,
    /// a band count, then three bytes per band. The offset walks the entries in order, and each
    /// read is bounds-checked first.
    /// </summary>
    public static bool TryParseEqualizerList(OppoFrame frame, out IReadOnlyList<OppoEqualizerEntry> entries)
    {
        entries = [];
        var payload = frame.Payload;
        if (frame.Command != OppoCommand.ResponseOf(EqualizerListGet) || payload.Length < 2 || payload[0] != StatusOk)
        {
            return false;
        }

        var count = payload[1];
        var offset = 2;
        var parsed = new List<OppoEqualizerEntry>(count);
        try
        {
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            for (var index = 0; index < count; index++)
            {
                // All five fixed bytes of the entry must be present before any of them is read.
                if (offset + 5 > payload.Length)
                {
                    return false;
                }
                var isCustom = payload[offset] != 0;
                // Read as two's complement, so 0xFD becomes -3.
                var lowGain = unchecked((sbyte)payload[offset + 1]);
                var highGain = unchecked((sbyte)payload[offset + 2]);
                var sound = payload[offset + 3];
                var nameLength = payload[offset + 4];
                offset += 5;
                // The +1 reserves room for the band-count byte that follows the name.
                if (offset + nameLength + 1 > payload.Length)
                {
                    return false;
                }
                var name = utf8.GetString(payload, offset, nameLength);
                offset += nameLength;
                var bandCount = payload[offset++];
                if (offset + bandCount * 3 > payload.Length)
                {
                    return false;
                }
                var bands = new List<(ushort FrequencyHz, sbyte Gain)>(bandCount);
                for (var band = 0; band < bandCount; band++)
                {
                    // The first two band bytes are the little-endian frequency, so E8 03 is 1000
                    // Hz; the third byte is the signed gain.
                    bands.Add((ReadUInt16(payload.AsSpan(offset)), unchecked((sbyte)payload[offset + 2])));
                    offset += 3;
                }
                parsed.Add(new OppoEqualizerEntry(isCustom, lowGain, highGain, sound, name, bands));
            }
        }
        catch (DecoderFallbackException)
        {
            return false;
        }

        // The list is assigned before the final test, which also requires the entries to fill the
        // payload exactly; trailing bytes make the result false.
        entries = parsed;
        return offset == payload.Length;
    }

    /// <summary>
    /// Push form: the payload starts directly with the preset id and has no status byte.
    /// </summary>
    public static bool TryParseEqualizerChanged(OppoFrame frame, out byte presetId)
    {
        presetId = 0;
        if (frame.Command != EqualizerChanged || frame.Payload.Length < 1)
        {
            return false;
        }
        presetId = frame.Payload[0];
        return true;
    }

    /// <summary>
    /// Push form of the feature values without a status byte: the count is byte 0 and the pairs
    /// start at byte 1.
    /// </summary>
    public static bool TryParseFeatureChanged(OppoFrame frame, out IReadOnlyList<OppoFeatureValue> values)
    {
        values = [];
        var payload = frame.Payload;
        if (frame.Command != FeatureChanged || payload.Length < 1)
        {
            return false;
        }

        var count = payload[0];
        if (payload.Length < 1 + count * 2)
        {
            return false;
        }
        var list = new List<OppoFeatureValue>(count);
        for (var index = 0; index < count; index++)
        {
            list.Add(new OppoFeatureValue(payload[1 + index * 2], payload[2 + index * 2]));
        }
        values = list;
        return true;
    }

    /// <summary>
    /// The event (first byte 0x06) and the bonded-list response share one layout after that byte.
    /// It is a count, then per device a six-byte address, a length byte, an index, a state, a name
    /// length and the name.
    /// </summary>
    public static bool TryParseSourceDevices(OppoFrame frame, out IReadOnlyList<OppoSourceDevice> devices)
    {
        devices = [];
        var payload = frame.Payload;
        int offset;
        if (frame.Command == AllEventNotice && payload.Length >= 2 && payload[0] == 0x06)
        {
            offset = 1;
        }
        else if (frame.Command == OppoCommand.ResponseOf(BondedListGet) && payload.Length >= 2 && payload[0] == StatusOk)
        {
            offset = 1;
        }
        else
        {
            return false;
        }

        var count = payload[offset++];
        var parsed = new List<OppoSourceDevice>(count);
        for (var index = 0; index < count; index++)
        {
            // The ten fixed bytes (address, length, index, state, name length) must all be present
            // before any is read.
            if (offset + 10 > payload.Length)
            {
                return false;
            }

            var address = payload.AsSpan(offset, 6).ToArray();
            var deviceLength = payload[offset + 6];
            var connectionState = payload[offset + 7];
            var flags = payload[offset + 8];
            var nameLength = payload[offset + 9];
            var nameOffset = offset + 10;
            // deviceLength counts the bytes after itself, so it must cover the index, state, name
            // length and name: at least nameLength + 3.
            if (deviceLength < nameLength + 3 || nameOffset + nameLength > payload.Length)
            {
                return false;
            }

            // Unlike the version and equalizer parsers, this uses the default UTF-8 decoder, which
            // replaces invalid bytes instead of throwing.
            var name = Encoding.UTF8.GetString(payload, nameOffset, nameLength);
            // Advances past the address and length byte (7) plus deviceLength, skipping any extra
            // bytes the record declares. For example, deviceLength 8 moves the offset 15 bytes.
            offset += 7 + deviceLength;
            // Records with an all-zero address are still consumed but left out of the result.
            if (address.All(b => b == 0))
            {
                continue;
            }
            parsed.Add(new OppoSourceDevice(address, connectionState, flags, name));
        }

        devices = parsed;
        return true;
    }

    /// <summary>
    /// Matches only the response to the given request and returns its first byte whatever its
    /// value. status stays 0xFF on a mismatch, so callers must compare it with StatusOk themselves.
    /// </summary>
    public static bool TryParseAck(OppoFrame frame, ushort requestCommand, out byte status)
    {
        status = 0xFF;
        if (frame.Command != OppoCommand.ResponseOf(requestCommand) || frame.Payload.Length < 1)
        {
            return false;
        }

        status = frame.Payload[0];
        return true;
    }

    /// <summary>
    /// Little-endian read that throws when fewer than two bytes are given, so callers check the
    /// length first.
    /// </summary>
    public static ushort ReadUInt16(ReadOnlySpan<byte> data) => BinaryPrimitives.ReadUInt16LittleEndian(data);
}
