/*
 * The error paths of both HUAWEI stream codecs: frames split across reads, garbage and corrupted
 * frames before a good one, the fragment byte each transport treats differently, and oversized
 * payloads.
 */
using EncoDeck.Protocol.Brands.Huawei;

namespace EncoDeck.Tests.Huawei;

public sealed class HuaweiCodecTests
{
    /// <summary>
    /// Each theory runs once per codec; Create turns "mbb" into MbbFrameCodec and any other name
    /// into the legacy codec.
    /// </summary>
    public static TheoryData<string> Codecs => ["legacy", "mbb"];

    private static IHuaweiFrameCodec Create(string kind) => kind == "mbb" ? new MbbFrameCodec() : new LegacyHuaweiFrameCodec();

    [Theory]
    [MemberData(nameof(Codecs))]
    public void Feed_FrameSplitAcrossReads_ReturnsItOnceComplete(string kind)
    {
        var codec = Create(kind);
        var frame = codec.Encode(0x2B2A, [1, 2, 3, 1]);

        // The frame is fed in three pieces, bytes 0 to 2, 3 to 7 and the rest; the codec must keep
        // the partial bytes between calls and return nothing until the last piece completes the
        // frame.
        Assert.Empty(codec.Feed(frame.AsSpan(0, 3)));
        Assert.Empty(codec.Feed(frame.AsSpan(3, 5)));
        var decoded = Assert.Single(codec.Feed(frame.AsSpan(8)));

        Assert.Equal(0x2B2A, decoded.Command);
        Assert.Equal([1, 2, 3, 1], decoded.Payload);
    }

    [Theory]
    [MemberData(nameof(Codecs))]
    public void Feed_GarbageBadLengthAndBadCrc_ResyncsOnNextGoodFrame(string kind)
    {
        var codec = Create(kind);
        var corrupt = codec.Encode(0x0108, [2, 1, 50]);
        // Inverting the last byte spoils the CRC, which WithCrc shows is held in the last two
        // bytes, so the codec must drop this frame.
        corrupt[^1] ^= 0xFF;
        byte[] badLength = [0x5A, 0x00, 0x01, 0x00];
        var good = codec.Encode(0x2B11, [1, 1, 1]);

        // The stream holds two stray bytes, a header with a bad length, the corrupt frame, one
        // more stray byte and then the good frame; only the good one may come out, so both codecs
        // must scan forward past every bad start.
        var frames = codec.Feed([0x00, 0x13, .. badLength, .. corrupt, 0x77, .. good]);

        var decoded = Assert.Single(frames);
        Assert.Equal(0x2B11, decoded.Command);
        Assert.Equal([1, 1, 1], decoded.Payload);
    }

    [Fact]
    public void Feed_FragmentByte_LegacyRejectsItWhileMbbDropsTheFragment()
    {
        var legacy = new LegacyHuaweiFrameCodec();
        var mbb = new MbbFrameCodec();
        var fragment = mbb.Encode(0x2B4A, [2, 1, 3]);
        // Byte 3 set to 1 marks the frame as a fragment, and WithCrc then rewrites the CRC so that
        // flag is the only thing that differs from a normal frame.
        fragment[3] = 0x01;
        fragment = WithCrc(fragment);
        var next = mbb.Encode(0x2B4A, [2, 1, 5]);

        // Payload[2..] skips the TLV type and length, leaving the value; 5 belongs to the second
        // frame, so each codec yields only that one, legacy by rejecting the fragment and MBB by
        // dropping it and counting one in DroppedFragments.
        Assert.Equal([5], legacy.Feed([.. fragment, .. next]).Single().Payload[2..]);
        Assert.Equal([5], mbb.Feed([.. fragment, .. next]).Single().Payload[2..]);
        Assert.Equal(1, mbb.DroppedFragments);
    }

    /// <summary>
    /// A payload one byte over HuaweiWire.MaxPayload must make Encode throw
    /// ArgumentOutOfRangeException for both codecs.
    /// </summary>
    [Theory]
    [MemberData(nameof(Codecs))]
    public void Encode_PayloadOverMax_Throws(string kind) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => Create(kind).Encode(0x0108, new byte[HuaweiWire.MaxPayload + 1]));

    /// <summary>Rewrites the CRC after a header byte was changed, as a device sending a fragment would.</summary>
    private static byte[] WithCrc(byte[] frame)
    {
        // The CRC covers every byte but the two it is stored in, and is written high byte first.
        var crc = HuaweiWire.Crc16(frame.AsSpan(0, frame.Length - 2));
        frame[^2] = (byte)(crc >> 8);
        frame[^1] = (byte)crc;
        return frame;
    }
}
