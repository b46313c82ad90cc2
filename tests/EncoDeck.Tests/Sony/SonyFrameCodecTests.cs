/*
 * Error paths of the Sony MDR framing that every Sony job rests on.
 */
using EncoDeck.Protocol.Brands.Sony;

namespace EncoDeck.Tests.Sony;

public sealed class SonyFrameCodecTests
{
    // 3E 0C 00 00 00 00 03 01 02 03 15 3C: type 12, sequence 0, payload 01 02 03, checksum 0x15.
    [Theory]
    [InlineData(10, 0x16, -1)]  // checksum off by one
    [InlineData(6, 0x04, 10)]   // length field says 4 (checksum kept consistent)
    public void DropsCorruptFrameAndKeepsTheNext(int index, byte value, int checksumIndex)
    {
        var bad = SonyFrameCodec.Encode(12, 0, [1, 2, 3]);
        bad[index] = value;
        if (checksumIndex >= 0) bad[checksumIndex]++;
        var codec = new SonyFrameCodec();

        var frames = codec.Feed([.. bad, .. SonyFrameCodec.Encode(12, 1, [9])]);

        var frame = Assert.Single(frames);
        Assert.Equal((byte)1, frame.Sequence);
        Assert.Equal([9], frame.Payload);
    }

    [Fact]
    public void ReassemblesEscapedFrameSplitAfterGarbage()
    {
        var codec = new SonyFrameCodec();
        byte[] stream = [0x00, 0x3E, 0x0C, 0x01, .. SonyFrameCodec.Encode(12, 1, [0x3C, 0x3D, 0x3E, 7])];

        var frames = stream.SelectMany(b => codec.Feed([b])).ToList();

        var frame = Assert.Single(frames);
        Assert.Equal(new byte[] { 0x3C, 0x3D, 0x3E, 7 }, frame.Payload);
    }
}
