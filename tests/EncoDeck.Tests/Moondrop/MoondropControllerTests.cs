/*
 * Moondrop PUDDING jobs over the in-memory channel, created as the program creates them, with the
 * earphones' GAIA replies built by GaiaFrameCodec and the PEQ body by MoondropPeq; then the GAIA
 * framing's error paths.
 */
using System.Buffers.Binary;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Devices;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Moondrop;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Moondrop;

public sealed class MoondropControllerTests
{
    /// <summary>
    /// Band gains 0 and 60; the curve is both the device's stored PEQ reply and the base of the
    /// bytes the save test expects.
    /// </summary>
    private static readonly MoondropPeq Curve = new(0, 1, 0,
        [new MoondropPeqBand(100, 0x0100, 0, 0), new MoondropPeqBand(1000, 0x0100, 0, 60)]);

    /// <summary>
    /// Plays a PUDDING: each read (feature, command) answers with Values, each write stores its
    /// payload under the read it pairs with, and anything else gets a GAIA error reply.
    /// </summary>
    private sealed class FakePudding
    {
        /// <summary>
        /// Keys are (feature, command); (0, 1) answers with the bitmask of features this device
        /// claims, and tests change entries before a refresh to alter what the controller reads.
        /// </summary>
        public readonly Dictionary<(int, int), byte[]> Values = new()
        {
            [(0, 1)] = Features(0, 5, 13, 14, 15, 18, 19, 20, 22, 32),
            [(13, 0)] = [1, 2],
            [(13, 1)] = [1, 80, 2, 75],
            [(32, 3)] = [4],
            [(15, 1)] = [1],
            [(22, 2)] = [0x12, 0x34, 0, 0, 0],
            [(0x14, 1)] = [1],
            [(0x13, 1)] = [0],
            [(0x12, 1)] = [0],
            [(0x12, 3)] = [0],
            [(14, 1)] = [1, 40, 2],
            [(5, 1)] = [3, 0, 1, 0x3F],
            [(5, 2)] = [0],
            [(5, 4)] = [2],
            [(5, 5)] = Curve.Encode(),
        };
        /// <summary>
        /// Each write key maps to the read it overwrites, so a read after a write returns the
        /// written bytes and a setter that confirms by reading sees its own value.
        /// </summary>
        private static readonly Dictionary<(int, int), (int, int)> Writes = new()
        {
            [(32, 4)] = (32, 3), [(15, 2)] = (15, 1), [(22, 3)] = (22, 2), [(0x13, 2)] = (0x13, 1),
            [(0x14, 2)] = (0x14, 1), [(0x12, 2)] = (0x12, 1), [(0x12, 4)] = (0x12, 3), [(14, 2)] = (14, 1),
            [(5, 3)] = (5, 2), [(5, 6)] = (5, 5),
        };
        public List<GaiaFrame> Received { get; } = [];

        public FakePudding(InMemoryDuplexChannel channel) => channel.Device = Answer;

        /// <summary>Over RFCOMM a write may carry the four-byte outer header; its reply is wrapped alike.</summary>
        private IEnumerable<byte[]> Answer(byte[] bytes)
        {
            var headered = bytes[0] == 0xFF;
            var pdu = headered ? bytes[4..] : bytes;
            // With the outer header, the fourth byte is the inner reply's length less its four
            // header bytes; an 8-byte reply gets 4.
            byte[] Wrap(byte[] reply) => headered ? [0xFF, 0x04, 0, (byte)(reply.Length - 4), .. reply] : reply;
            if (pdu is [0, 0x0A, 3, 0]) return [Wrap([0, 0x0A, 0x83, 0, 0, 1, 0, 0])];
            var frame = GaiaFrameCodec.Decode(pdu)!;
            // Logging happens before dispatch, so reads, writes and unknown commands are all
            // recorded; the fixed exchange above is not.
            Received.Add(frame);
            var key = (frame.Feature, frame.Command);
            // A write stores its payload and gets an empty success reply.
            if (Writes.TryGetValue(key, out var read)) { Values[read] = frame.Payload; return [Wrap(Reply(key, [], 2))]; }
            // Anything neither written nor stored gets an empty type 3 error.
            return [Wrap(Values.TryGetValue(key, out var value) ? Reply(key, value, 2) : Reply(key, [], 3))];
        }

        /// <summary>The codec writes type 0 (command); a reply is type 2 and an error type 3.</summary>
        private static byte[] Reply((int Feature, int Command) key, byte[] payload, int type)
        {
            var b = GaiaFrameCodec.Encode(key.Feature, key.Command, payload, rfcomm: false);
            // Type 2 sets only the low bit of byte 2; type 3 sets that bit and the top bit of byte
            // 3.
            b[2] |= (byte)(type >> 1);
            b[3] |= (byte)((type & 1) << 7);
            return b;
        }

        /// <summary>The bitmask feature list: big-endian words, bit n of word w is feature 32w + n.</summary>
        private static byte[] Features(params int[] ids)
        {
            // Two words cover features 0 to 63. Feature 5 sets bit 5 of word 0, so byte 3 |= 0x20;
            // feature 32 sets bit 0 of word 1, so byte 7 |= 0x01, since big-endian puts a word's
            // low bits last.
            var b = new byte[8];
            foreach (var id in ids)
                BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(id / 32 * 4),
                    BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(id / 32 * 4)) | 1u << (id % 32));
            return b;
        }
    }

    private static MoondropProfile Profile(DeviceIdentity identity) =>
        MoondropProfiles.CreateBuiltIn().OfType<MoondropProfile>().MaxBy(p => p.MatchScore(identity))!;

    private static async Task<(ControllerHarness Harness, FakePudding Device)> StartAsync(bool experimental = true,
        string channelDescription = "GATT test channel")
    {
        var identity = ControllerHarness.Identity("MOONDROP PUDDING");
        var profile = Profile(identity);
        var channel = new InMemoryDuplexChannel(channelDescription);
        var device = new FakePudding(channel);
        var harness = await ControllerHarness.CreateAsync(profile, channel, identity, allowExperimental: experimental);
        // Startup reads are cleared so AssertSent sees only the frames the test itself causes.
        device.Received.Clear();
        return (harness, device);
    }

    private static void AssertSent(FakePudding device, int feature, int command, params byte[] payload) =>
        Assert.Contains(device.Received, f => f.Feature == feature && f.Command == command && f.Payload.SequenceEqual(payload));

    [Fact]
    public async Task Refresh_reads_battery_noise_and_toggles()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        // These overrides change the left and right levels to 60 and 55, the noise byte to 2 and
        // feature 0x13's value to 1, so the asserts pass only if the refresh really reads them.
        device.Values[(13, 1)] = [1, 60, 2, 55];
        device.Values[(32, 3)] = [2];
        device.Values[(0x13, 1)] = [1];

        Assert.True((await h.Controller.RefreshAsync(CancellationToken.None)).IsSuccess);

        AssertSent(device, 13, 1, 1, 2);
        Assert.Equal(60, h.State.Battery.Left!.Value.Level);
        Assert.Equal(55, h.State.Battery.Right!.Value.Level);
        // Byte 2 under (32, 3) reads as transparency, while the adaptive write below sends 1.
        Assert.Equal(new NoiseControlState(NoiseControlMode.Transparency), h.State.NoiseControl!.Value);
        Assert.True(h.State.Toggles[DeviceToggle.DualDeviceConnection].Value);
        Assert.True(h.State.Toggles[DeviceToggle.IndicatorLight].Value);
        Assert.True(h.State.Toggles[DeviceToggle.PromptTone].Value);
    }

    [Fact]
    public async Task Rfcomm_link_keeps_the_frame_header_that_the_version_reply_confirms()
    {
        var (h, _) = await StartAsync(channelDescription: "RFCOMM test channel");
        await using var _ = h;

        Assert.True((await h.Controller.RefreshAsync(CancellationToken.None)).IsSuccess);

        // Every written chunk starts with 0xFF, so each request on this link carries the four-byte
        // outer header.
        Assert.All(h.Channel.Written, w => Assert.Equal(0xFF, w[0]));
    }

    [Fact]
    public void Four_mode_table_offers_transparency_as_supported_as_noise_cancelling()
    {
        // Only the profile's capability table is checked; no device or channel is involved.
        var capabilities = Profile(ControllerHarness.Identity("MOONDROP GOLDEN AGES 2")).Capabilities;

        Assert.Equal(capabilities.Get(DeviceCapability.NoiseCancellation).Support,
            capabilities.Get(DeviceCapability.Transparency).Support);
    }

    [Fact]
    public async Task SetNoiseControl_writes_the_model_byte()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;

        var result = await h.Controller.SetNoiseControlAsync(new NoiseControlState(NoiseControlMode.Adaptive), CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // Adaptive goes out as 1 on (32, 4), which Writes stores back under (32, 3).
        AssertSent(device, 32, 4, 1);
        Assert.Equal(new NoiseControlState(NoiseControlMode.Adaptive), h.State.NoiseControl!.Value);
    }

    [Fact]
    public async Task SetToggle_writes_a_supported_switch_without_the_experimental_opt_in()
    {
        // With experimental off, a switch the profile supports must still be writable.
        var (h, device) = await StartAsync(experimental: false);
        await using var _ = h;

        var result = await h.Controller.SetToggleAsync(DeviceToggle.IndicatorLight, true, CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        AssertSent(device, 0x13, 2, 1);
        Assert.True(h.State.Toggles[DeviceToggle.IndicatorLight].Value);
    }

    [Fact]
    public async Task SetPromptVolume_rewrites_the_whole_voice_record()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;

        Assert.True((await h.Advanced.SetPromptVolumeAsync(70)).IsSuccess);

        // The stored record is 1, 40, 2; only the second byte becomes 70, and the whole three-byte
        // record is written back.
        AssertSent(device, 14, 2, 1, 70, 2);
        Assert.Equal(70, h.State.PromptVolume!.Value);
    }

    [Fact]
    public async Task SetEqualizerPreset_selects_a_factory_preset()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;

        Assert.True((await h.Controller.SetEqualizerPresetAsync("moondrop-eq-1", CancellationToken.None)).IsSuccess);

        // Preset id "moondrop-eq-1" goes out as the byte 1 on (5, 3).
        AssertSent(device, 5, 3, 1);
        Assert.Equal("moondrop-eq-1", h.State.Equalizer!.Value.ActivePresetId);
    }

    [Fact]
    public async Task Custom_equalizer_is_selected_and_saved()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;

        Assert.True((await h.Advanced.SelectCustomEqualizerAsync(0x3F)).IsSuccess);
        var saved = await h.Advanced.SaveCustomEqualizerAsync(
            new CustomEqualizer(0x3F, "", -120, 30, true, [new EqualizerBand(100, -30), new EqualizerBand(1000, 20)]));

        Assert.True(saved.IsSuccess, saved.Detail);
        AssertSent(device, 5, 3, 0x3F);
        // Gains -30 and 20 reach the wire as -180 and 120; every other byte expected is the stored
        // curve's, so the save keeps the read header and band frequencies.
        AssertSent(device, 5, 6, (Curve with { Bands = [Curve.Bands[0] with { Gain = -180 }, Curve.Bands[1] with { Gain = 120 }] }).Encode());
        // State keeps the caller's gains, -30 and 20, not the wire values, and marks the curve
        // selected.
        var curve = Assert.Single(h.State.CustomEqualizers!.Value);
        Assert.True(curve.IsSelected);
        Assert.Equal([-30, 20], curve.Bands.Select(b => b.Gain));
    }

    [Fact]
    public async Task SetSpatialAudio_writes_both_switches()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;

        Assert.True((await h.Advanced.SetSpatialAudioAsync(SpatialAudioMode.HeadTracking)).IsSuccess);

        // Head tracking writes 1 to both (0x12, 2) and (0x12, 4).
        AssertSent(device, 0x12, 2, 1);
        AssertSent(device, 0x12, 4, 1);
        Assert.Equal(SpatialAudioMode.HeadTracking, h.State.Spatial!.Value);
    }

    [Fact]
    public async Task SetGain_writes_the_model_gain_byte()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;

        Assert.True((await h.Advanced.SetGainAsync(2)).IsSuccess);

        // Gain level 2 goes out as the byte 0x00 for this model.
        AssertSent(device, 15, 2, 0x00);
        Assert.Equal(2, h.State.Gain!.Value);
    }

    [Fact]
    public async Task SetKeyFunction_rewrites_one_nibble_of_the_touch_table()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;

        var result = await h.Advanced.SetKeyFunctionAsync(new KeyFunction(EarSide.Left, 0, GestureAction.DoubleSqueeze, 2));

        Assert.True(result.IsSuccess, result.Detail);
        // The stored table is 0x12, 0x34, 0, 0, 0; only the high nibble of the second byte
        // changes, 3 to 2, and every other byte is written back unchanged.
        AssertSent(device, 22, 3, 0x12, 0x24, 0, 0, 0);
        Assert.Contains(new KeyFunction(EarSide.Left, 0, GestureAction.DoubleSqueeze, 2), h.State.KeyFunctions!.Value);
    }

    /// <summary>A checksummed RFCOMM frame, then a plain one split across two reads, behind garbage.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Decoder_checks_the_xor_checksum_and_resyncs(bool corrupt)
    {
        var checksummed = GaiaFrameCodec.Encode(13, 1, [1, 80], rfcomm: true);
        // Setting bit 0 of byte 2 marks the frame as carrying a checksum; the byte appended next
        // is the XOR of every byte before it, and XORing it with 0x55 in the corrupt case makes it
        // wrong.
        checksummed[2] |= 1;
        byte check = 0;
        foreach (var b in checksummed) check ^= b;
        byte[] withCheck = [.. checksummed, (byte)(check ^ (corrupt ? 0x55 : 0))];
        var plain = GaiaFrameCodec.Encode(32, 3, [4], rfcomm: true);
        var decoder = new GaiaFrameDecoder();

        // The first read has two stray bytes, one of them 0xFF, ahead of the checksummed frame and
        // the first five bytes of the plain one; the decoder must skip them, keep the partial
        // frame and finish it on the second read.
        var first = decoder.Feed([0x12, 0xFF, .. withCheck, .. plain[..5]], rfcomm: true);
        var second = decoder.Feed(plain[5..], rfcomm: true);

        // A bad checksum drops only the first frame; the plain frame still decodes afterwards.
        Assert.Equal(corrupt ? [] : [(13, 1)], first.Select(f => (f.Feature, f.Command)));
        Assert.Equal([(32, 3, 4)], second.Select(f => (f.Feature, f.Command, (int)f.Payload[0])));
    }

    [Fact]
    public void Headerless_frame_of_unknown_length_waits_for_the_burst_end()
    {
        var decoder = new GaiaFrameDecoder();
        var frame = GaiaFrameCodec.Encode(13, 1, [1, 80, 2, 75], rfcomm: false);

        // Encoded without the outer header, the frame gives the RFCOMM decoder no length, so it
        // returns nothing until a feed marked burstEnd, even an empty one, flushes the buffered
        // bytes as one frame.
        Assert.Empty(decoder.Feed(frame, rfcomm: true, burstEnd: false));
        var flushed = Assert.Single(decoder.Feed([], rfcomm: true, burstEnd: true));
        Assert.Equal([1, 80, 2, 75], flushed.Payload);
    }
}
