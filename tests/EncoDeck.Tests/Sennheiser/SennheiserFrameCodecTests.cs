/*
 * The framing the Sennheiser controller rests on: frames split across reads are joined, garbage is
 * skipped until a header lines up, and frames with a bad checksum, a foreign version word or an
 * oversized length never reach the controller.
 */
using EncoDeck.Protocol.Brands.Sennheiser;

namespace EncoDeck.Tests.Sennheiser;

public sealed class SennheiserFrameCodecTests
{
    [Fact]
    public void FeedJoinsSplitFramesAfterGarbage()
    {
        var codec = new SennheiserFrameCodec();
        byte[] first = SennheiserFrameCodec.Encode(0x0703, [90]);
        byte[] second = Convert.FromHexString("FF0403000204950703AABB7E");

        var early = codec.Feed([0x00, 0xFF, 0x07, .. first, .. second[..5]]);
        var late = codec.Feed(second[5..]);

        var packet = Assert.Single(early);
        Assert.Equal((0x0703, 2), (packet.Command, packet.Type));
        Assert.Equal(new byte[] { 90 }, packet.Payload);
        Assert.Equal(new byte[] { 0xAA, 0xBB }, Assert.Single(late).Payload);
    }

    [Theory]
    [InlineData("FF0403000204950703AABB00")] // checksum does not cancel out
    [InlineData("FF03000104960703AA")] // version word 0x0496
    [InlineData("FF04020500")] // long length 1280, above the 1024 cap
    public void FeedDropsBadFramesAndKeepsTheNextOne(string bad)
    {
        var codec = new SennheiserFrameCodec();

        var packets = codec.Feed([.. Convert.FromHexString(bad), .. SennheiserFrameCodec.Encode(0x0703, [42])]);

        Assert.Equal(new byte[] { 42 }, Assert.Single(packets).Payload);
    }
}
