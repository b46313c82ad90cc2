/*
 * Maestro decoding: protobuf varints and fields as ProtoFields reads them, and the RPC frame
 * codec's CRC check and resynchronisation over split reads.
 */
using EncoDeck.Protocol.Brands.Google;

namespace EncoDeck.Tests.Google;

public sealed class GoogleMaestroDecodingTests
{
    /// <summary>
    /// The three values span the varint's range: 0 encodes as one byte, 300 as two (0xAC 0x02) and
    /// ulong.MaxValue as ten, the most a 64-bit varint can take, so the reader has to accept a
    /// tenth byte that carries only the top bit.
    /// </summary>
    [Theory]
    [InlineData(0UL)]
    [InlineData(300UL)]
    [InlineData(ulong.MaxValue)]
    public void Varint_RoundTripsThroughFieldEncoding(ulong value)
    {
        var bytes = ProtoFields.Encode(4, new ProtoValue.UInt(value));

        Assert.Equal(value, ProtoFields.TryParse(bytes)!.UInt(4));
    }

    /// <summary>
    /// A tag byte is field number times eight plus wire type, so 0x20 is field 4 varint, 0x22 field
    /// 4 length-delimited and 0x23 field 4 type 3. In the overflow row nine 0xFF bytes supply 63
    /// bits, leaving the tenth byte room for one bit, and 0x02 sets a 65th.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0x20, 0x80 })]                                                   // varint runs off the end
    [InlineData(new byte[] { 0x20, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x02 })] // tenth byte overflows
    [InlineData(new byte[] { 0x00, 0x01 })]                                                   // field number 0
    [InlineData(new byte[] { 0x23 })]                                                         // wire type 3
    [InlineData(new byte[] { 0x22, 0x05, 0x01, 0x02 })]                                       // length past the end
    public void TryParse_MalformedInput_ReturnsNull(byte[] bytes) => Assert.Null(ProtoFields.TryParse(bytes));

    [Fact]
    public void TypedRead_RepeatedOrWrongWireType_ReadsAsAbsent()
    {
        // Field 1 is a varint given twice, 1 then 2, and field 2 is wire type 5 with the four
        // little-endian bytes of 1. So a field seen twice counts as present yet yields no typed
        // value, and a typed read of the wrong wire type yields null rather than a converted
        // value.
        var fields = ProtoFields.TryParse([0x08, 0x01, 0x08, 0x02, 0x15, 1, 0, 0, 0])!;

        Assert.True(fields.Present(1));
        Assert.Null(fields.UInt(1));
        Assert.Null(fields.UInt(2));
        Assert.Equal(1u, fields.Fixed(2));
    }

    [Fact]
    public void Feed_CorruptFrameThenSplitStuffedFrame_DecodesOnlyTheGoodOne()
    {
        var codec = new GoogleFrameCodec();
        var corrupt = GoogleFrameCodec.Encode(new GoogleRpcFrame(19, 1, 1, [0x7E]));
        // Flipping one bit near the end of the encoded bytes makes this frame fail the codec's CRC
        // check, so it has to be dropped rather than passed on.
        corrupt[^2] ^= 0x01;
        var good = GoogleFrameCodec.Encode(new GoogleRpcFrame(19, 2, 7, [0x7E, 0x7D, 0x01]));
        // The search starts at index 1, skipping the first byte, and the cut falls just after the
        // first 0x7D of the byte-stuffed good frame, so the second read begins mid-frame and the
        // codec has to carry the partial frame, and whatever state that 0x7D leaves, across Feed
        // calls.
        var split = Array.IndexOf(good, (byte)0x7D, 1) + 1;

        // Nothing comes out of the first read: the corrupt frame fails its check and the good
        // frame is still incomplete.
        Assert.Empty(codec.Feed([.. corrupt, .. good[..split]]));
        var frame = Assert.Single(codec.Feed(good[split..]));

        Assert.Equal((19u, 2u, 7u), (frame.Channel, frame.Method, frame.Call));
        Assert.Equal([0x7E, 0x7D, 0x01], frame.Payload);
    }
}
