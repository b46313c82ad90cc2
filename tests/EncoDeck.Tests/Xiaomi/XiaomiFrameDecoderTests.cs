using EncoDeck.Protocol.Brands.Xiaomi;

namespace EncoDeck.Tests.Xiaomi;

public sealed class XiaomiFrameDecoderTests
{
    private static readonly byte[] Valid = new XiaomiFrame(0x04, 0xF3, 0x00, [0x91, 3, 0, 7, 2]).Encode();

    [Theory]
    [InlineData("")]                                  // split frame alone
    [InlineData("0102FE")]                            // garbage, then a stray header byte
    [InlineData("FEDCBA04F3000300AABBEE")]            // right length, wrong footer
    [InlineData("FEDCBA04F3000000EF")]                // zero length
    [InlineData("FEDCBA04F3FFFF00")]                  // length beyond MaxPayload
    public void Resynchronises_on_the_next_header(string corruptHex)
    {
        var decoder = new XiaomiFrameDecoder();
        byte[] stream = [.. Convert.FromHexString(corruptHex), .. Valid];
        // Fed in two chunks that split the valid frame.
        var frames = decoder.Feed(stream.AsSpan(0, stream.Length - 4)).Concat(decoder.Feed(stream.AsSpan(stream.Length - 4))).ToList();
        var frame = Assert.Single(frames);
        Assert.Equal(Valid, frame.Encode());
    }

    [Fact]
    public void Response_takes_status_from_the_sequence_slot()
    {
        var raw = Assert.Single(new XiaomiFrameDecoder().Feed(XiaomiFrame.Response(0x04, 0xF3, 0x95, [9], status: 2).Encode()));
        var response = XiaomiConfigCodec.NormalizeResponse(raw)!;
        Assert.Equal((0x95, 2, "09"), (response.Sequence, response.Status, Convert.ToHexString(response.Payload)));
        Assert.Null(XiaomiConfigCodec.NormalizeResponse(raw with { Payload = [] }));
    }

    [Theory]
    [InlineData("03000B")]       // record one byte short of its id and value
    [InlineData("01000B")]       // length shorter than the id
    [InlineData("")]             // nothing
    public void Config_records_that_overrun_are_rejected(string hex) =>
        Assert.False(XiaomiConfigCodec.TryParse(Convert.FromHexString(hex), out _));
}
