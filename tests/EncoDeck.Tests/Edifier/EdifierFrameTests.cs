/*
 * The EDIFIER framing the controller rests on: v1 and v2 frames split over reads are joined, a
 * frame that fails its length, marker or checksum is dropped without losing the next good one, and
 * XOR-ed v2 payloads travel XOR-ed on the wire and decode back with the same key.
 */
using EncoDeck.Protocol.Brands.Edifier;

namespace EncoDeck.Tests.Edifier;

public sealed class EdifierFrameTests
{
    private static byte[] Good(bool version2) => version2
        ? EdifierFrameCodec.EncodeV2(0xCC, [0x1B, 0x02], head: 0xBB)
        : EdifierFrameCodec.Encode(0xBB, 0xCC, [0x1B, 0x02]);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Feed_JoinsSplitFrameAfterGarbage(bool version2)
    {
        var decoder = new EdifierFrameDecoder(version2);
        byte[] bytes = [0xAA, 0x01, .. Good(version2)];

        Assert.Empty(decoder.Feed(bytes.AsSpan(0, 5)));
        var frame = Assert.Single(decoder.Feed(bytes.AsSpan(5)));

        Assert.Equal("CC1B02", Convert.ToHexString([frame.Command, .. frame.Payload]));
    }

    [Theory]
    // v1: wrong checksum, zero length.
    [InlineData(false, "BB02D0322100")]
    [InlineData(false, "BB00")]
    // v2: wrong CRC, wrong marker, length over 4096.
    [InlineData(true, "BBECD000013200")]
    [InlineData(true, "BBEDD0000132AB")]
    [InlineData(true, "BBECD01001")]
    public void Feed_DropsBadFrameAndKeepsTheNextGoodOne(bool version2, string bad)
    {
        var decoder = new EdifierFrameDecoder(version2);

        var frame = Assert.Single(decoder.Feed([.. Convert.FromHexString(bad), .. Good(version2)]));

        Assert.Equal("CC1B02", Convert.ToHexString([frame.Command, .. frame.Payload]));
    }

    [Fact]
    public void EncodeV2_Xor_SendsXoredPayloadThatDecodesBack()
    {
        var wire = EdifierFrameCodec.EncodeV2(0xC1, [0x1B, 0x02], head: 0xBB, xor: true);

        var frame = Assert.Single(new EdifierFrameDecoder(true).Feed(wire));
        Assert.Equal(new byte[] { 0x1B ^ 0xA5, 0x02 ^ 0xA5 }, frame.Payload);
        EdifierFrameCodec.Xor(frame.Payload);
        Assert.Equal(new byte[] { 0x1B, 0x02 }, frame.Payload);
    }
}
