/*
 * Turns a frame record into the bytes sent on the link: block, function, a type byte that packs
 * route and operation, a one-byte payload length, and then the payload itself.
 */
namespace EncoDeck.Protocol.Brands.Bose;

/// <summary>
/// One BMAP frame. The low nibble of the type byte is the operation; the high nibble is the route.
/// Only frames with route 0 match a command, so a frame with a nonzero route is ignored.
/// </summary>
public sealed record BoseFrame(byte Block, byte Function, BoseOperation Operation, byte[] Payload, byte Route = 0)
{
    /// <summary>True when this frame is the status report for the given command.</summary>
    public bool Matches(byte block, byte function) => Block == block && Function == function && Route == 0;
}

public static class BoseFrameCodec
{
    /// <summary>A frame carries its payload length in one byte, so 255 is the ceiling.</summary>
    public const int MaxPayload = 255;

    /// <summary>
    /// Serialises a frame. The operation is the low nibble of the type byte and the route is the
    /// high nibble, so the route's low nibble must be zero.
    /// </summary>
    public static byte[] Encode(BoseFrame frame)
    {
        // The payload length must fit in the single length byte, and the route may only use the
        // high four bits so that it cannot overwrite the operation.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(frame.Payload.Length, MaxPayload);
        if ((frame.Route & 0x0F) != 0)
        {
            throw new ArgumentException("The route occupies the high nibble only.", nameof(frame));
        }

        // Example: block 31, function 3, route 0x10 and operation value 2 give the header 31, 3,
        // 0x12, followed by the payload length. A route of 0x11 is refused above.
        var bytes = new List<byte> { frame.Block, frame.Function, (byte)(frame.Route | (byte)frame.Operation), (byte)frame.Payload.Length };
        bytes.AddRange(frame.Payload);
        return [.. bytes];
    }
}

/// <summary>The 4-bit BMAP operation carried in the low nibble of the type byte.</summary>
public enum BoseOperation : byte
{
    Set = 0,
    Get = 1,
    Status = 3,
    Error = 4,
    Start = 5,
    Result = 6,
}
