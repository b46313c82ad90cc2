/*
 * Builds hex dumps of frames for debug logs. For frames whose payload may hold addresses or names,
 * only the first two payload bytes are shown. These frames are the 0x06 notice on 0x0204, which
 * TryParseSourceDevices reads, and longer responses to 0x0100 and 0x0112.
 */
namespace EncoDeck.Protocol.Oppo;

/// <summary>
/// Redaction for debug logs. Device addresses and device names are private; they are never logged
/// in full.
/// </summary>
public static class OppoRedaction
{
    public static bool IsSensitive(OppoFrame frame)
    {
        var payload = frame.Payload;
        if (frame.Command == OppoCommand.DeviceEvent)
        {
            return payload.Length > 0 && payload[0] == 0x06;
        }
        if (frame.Command == OppoCommand.ResponseOf(OppoCommand.Handshake))
        {
            // A payload of only a status byte has nothing to hide; anything longer is hidden.
            return payload.Length > 1;
        }
        if (frame.Command == OppoCommand.ResponseOf(OppoCommand.QueryConnectedDevices))
        {
            return payload.Length > 1;
        }
        return false;
    }

    public static string PayloadHex(OppoFrame frame)
    {
        // A 20-byte payload shows its first two bytes, then "<redacted 18 bytes>".
        return IsSensitive(frame)
            ? Convert.ToHexString(frame.Payload[..Math.Min(2, frame.Payload.Length)]) + $"<redacted {frame.Payload.Length - Math.Min(2, frame.Payload.Length)} bytes>"
            : Convert.ToHexString(frame.Payload);
    }

    public static string FrameHex(OppoFrame frame)
    {
        // Keeps the first nine encoded bytes in plain hex, then appends the redacted payload dump.
        return IsSensitive(frame)
            ? Convert.ToHexString(frame.Encode().AsSpan(0, 9)) + PayloadHex(frame)
            : Convert.ToHexString(frame.Encode());
    }
}
