/*
 * The EarFun packet checks the controller's decoding rests on: frames split over reads and behind
 * garbage are joined, and a frame failing its checks is dropped without losing the next good one.
 */
using EncoDeck.Protocol.Brands.EarFun;

namespace EncoDeck.Tests.EarFun;

public sealed class EarFunFrameCodecTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Feed_JoinsSplitFrameAfterGarbage(bool gaia)
    {
        var codec = new EarFunFrameCodec(gaia);
        byte[] frame = [0x00, 0x12, .. EarFunFrameCodec.Encode(gaia, 0x0315, [0, 7, 8])];

        Assert.Empty(codec.Feed(frame.AsSpan(0, 6)));
        var packet = Assert.Single(codec.Feed(frame.AsSpan(6)));

        Assert.Equal(0x0315, packet.Command);
        Assert.Equal(gaia ? [7, 8] : new byte[] { 0, 7, 8 }, packet.Payload);
    }

    [Theory]
    // Native: wrong sum, wrong trailer.
    [InlineData(false, "EF20800101FFFE")]
    [InlineData(false, "EF208001010200")]
    // GAIA: checksum flag with a wrong XOR, unknown version, length over 1024, another vendor.
    [InlineData(true, "FF040101000A03150000")]
    [InlineData(true, "FF050001000A031500")]
    [InlineData(true, "FF04020500000A0315")]
    [InlineData(true, "FF040001001D031500")]
    public void Feed_DropsBadFrameAndKeepsTheNextGoodOne(bool gaia, string bad)
    {
        var codec = new EarFunFrameCodec(gaia);
        var good = EarFunFrameCodec.Encode(gaia, 0x0339, [0, 4]);

        var packet = Assert.Single(codec.Feed([.. Convert.FromHexString(bad), .. good]));

        Assert.Equal((0x0339, gaia ? 1 : 2), (packet.Command, packet.Payload.Length));
    }
}
