/*
 * The stream codec a HUAWEI session speaks through. Both transports (LegacyHuaweiFrameCodec and
 * MbbFrameCodec in HuaweiWire.cs) implement it: Encode builds one complete frame with its CRC, and
 * Feed buffers received bytes and returns every complete, CRC-valid frame found so far.
 */
namespace EncoDeck.Protocol.Brands.Huawei;

/// <summary>Frames and deframes HUAWEI messages for one connection (it keeps partial frames).</summary>
public interface IHuaweiFrameCodec
{
    /// <summary>The framing this codec speaks.</summary>
    HuaweiProtocol Protocol { get; }

    /// <summary>Builds one frame for the command word and payload.</summary>
    byte[] Encode(ushort command, ReadOnlySpan<byte> payload);

    /// <summary>Adds received bytes and returns the complete frames now available.</summary>
    IReadOnlyList<HuaweiFrame> Feed(ReadOnlySpan<byte> data);
}
