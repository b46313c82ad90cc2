/*
 * The payload layer and framing the vivo controller rests on: short or malformed payloads are
 * refused rather than read as zeros, the source list must fill its payload exactly, only the
 * Windows device-id form yields a host address, and the stream decoder joins split frames and
 * skips garbage and headers it cannot trust.
 */
using EncoDeck.Protocol.Brands.Vivo;

namespace EncoDeck.Tests.Vivo;

public sealed class VivoParsersTests
{
    [Fact]
    public void ShortOrOutOfRangePayloadsAreRefused()
    {
        Assert.False(VivoParsers.TryParseNoise([], out _));
        Assert.False(VivoParsers.TryParseNoise([3], out _));
        Assert.False(VivoParsers.TryParseValue([], out _));
        Assert.False(VivoParsers.TryParseWearDetection([2], out _));
        Assert.False(VivoParsers.TryParseDoubleTap([1], out _, out _));
        Assert.False(VivoParsers.TryParseLongPress([5, 2], out _));
        Assert.False(VivoParsers.TryParseNoiseCycle([5, 11], out _, out _));
        Assert.False(VivoParsers.TryParseBattery([0xFF, 0xFF], out _, out _, out _));
        Assert.False(VivoParsers.TryParseWear([1], out _));
        Assert.Null(VivoParsers.ParseFirmware([0x01, 0x02]));
    }

    [Theory]
    [InlineData("")] // no count
    [InlineData("01112233445566")] // entry cut inside its header
    [InlineData("011122334455660000020C04414243")] // name shorter than its length
    [InlineData("011122334455660000020C044142434445")] // a byte after the last entry
    public void SourceListMustFillItsPayload(string hex)
    {
        Assert.False(VivoParsers.TryParseSourceDevices(Convert.FromHexString(hex), out var devices));
        Assert.Empty(devices);
    }

    [Theory]
    [InlineData("Bluetooth#Bluetooth00:1a:7d:da:71:13-aa:bb:cc:dd:ee:ff", "001A7DDA7113")]
    [InlineData("BTHENUM#0011223344556677", null)]
    [InlineData("Bluetooth#Bluetooth00:1a:7d:da:71-aa:bb:cc:dd:ee:ff", null)]
    [InlineData("Bluetooth#Bluetooth00:1a:7d:da:71:zz-aa:bb:cc:dd:ee:ff", null)]
    public void HostAddressComesFromTheDeviceId(string deviceId, string? expected)
    {
        var ok = VivoParsers.TryParseHostAddress(deviceId, out var address);

        Assert.Equal(expected, ok ? Convert.ToHexString(address!) : null);
    }

    [Fact]
    public void DecoderJoinsSplitFramesAndSkipsGarbage()
    {
        var decoder = new VivoFrameDecoder();
        var frame = new VivoFrame(0x8207, [80, 75, 40]).Encode(4);

        // Garbage, a sync byte whose header is not one, then the frame split in two.
        var first = decoder.Feed([0x12, 0xFF, 0x04, 0x00, 0x01, 0x00, 0x99, 0x00, 0x00, .. frame[..5]]);
        var second = decoder.Feed(frame[5..]);

        Assert.Empty(first);
        var decoded = Assert.Single(second);
        Assert.Equal(0x8207, decoded.Command);
        Assert.Equal(new byte[] { 80, 75, 40 }, decoded.Payload);
    }

    [Theory]
    [InlineData("FF0400FF001B8207")] // length 255, above the 254 cap
    [InlineData("FF050001001B8207AA")] // version 5
    public void DecoderRejectsBadHeaders(string bad)
    {
        var decoder = new VivoFrameDecoder();
        var good = new VivoFrame(0x8230, [2]).Encode(4);

        var frames = decoder.Feed([.. Convert.FromHexString(bad), .. good]);

        Assert.Equal(0x8230, Assert.Single(frames).Command);
    }
}
