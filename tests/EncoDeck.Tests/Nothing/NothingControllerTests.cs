/*
 * Nothing Ear (a) jobs over the in-memory channel, created as the program creates them, with the
 * earbuds' replies built by NothingFrameCodec; then the CRC framing's error paths.
 */
using System.Text;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands.Nothing;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Nothing;

public sealed class NothingControllerTests
{
    /// <summary>Plays Ear (a): answers reads with the current values and applies noise and EQ writes.</summary>
    private sealed class FakeEarA
    {
        /// <summary>
        /// Start-up values the reads report. The refresh test overwrites them, and the two write
        /// commands below replace them, so a later read returns what was written.
        /// </summary>
        public byte Noise = 5, Eq = 1;
        public List<(ushort Command, byte[] Payload)> Received { get; } = [];

        public FakeEarA(InMemoryDuplexChannel channel) => channel.Device = Answer;

        private IEnumerable<byte[]> Answer(byte[] b)
        {
            // A frame carries the command little-endian in bytes 3 and 4 and the sequence in byte
            // 7. The payload runs from byte 8 up to the two trailing CRC bytes, so a 3-byte
            // payload makes a 13-byte frame.
            ushort command = (ushort)(b[3] | b[4] << 8);
            byte sequence = b[7];
            byte[] payload = b[8..^2];
            Received.Add((command, payload));
            // Any command not listed here, including both writes, yields null, and then no frame
            // is sent back.
            byte[]? reply = command switch
            {
                0xC006 => Encoding.ASCII.GetBytes("1,4,SH0065AB"),
                0xC042 => Encoding.ASCII.GetBytes("1.0.2.75"),
                0xC007 => [3, 2, 0x50, 3, 0xE4, 4, 0x40],
                0xC01E => [0, Noise],
                0xC050 => [Eq],
                _ => null
            };
            // For the noise write, payload[1] is the mode byte. A write of {1, 7, 0} stores 7,
            // which a later 0xC01E read returns as Transparency.
            if (command == 0xF00F) Noise = payload[1];
            if (command == 0xF01D) Eq = payload[0];
            // The reply clears the top bit of the command, so 0xC01E is answered as 0x401E. It
            // echoes the request's sequence so the controller can pair them.
            return reply is null ? [] : [NothingFrameCodec.Encode((ushort)(command & 0x7FFF), sequence, reply)];
        }
    }

    /// <summary>
    /// Exactly one built-in profile must score above zero for this identity, or Single throws. The
    /// fake is attached to the channel before the harness is created, so the start-up reads are
    /// already answered.
    /// </summary>
    private static async Task<(ControllerHarness Harness, FakeEarA Buds)> StartAsync()
    {
        var identity = ControllerHarness.Identity("Nothing Ear (a)");
        var profile = NothingProfiles.CreateBuiltIn().OfType<NothingProfile>().Single(p => p.MatchScore(identity) > 0);
        var channel = new InMemoryDuplexChannel();
        var buds = new FakeEarA(channel);
        return (await ControllerHarness.CreateAsync(profile, channel, identity), buds);
    }

    [Fact]
    public async Task Start_reads_firmware_and_refresh_reads_battery_noise_and_equalizer()
    {
        var (h, buds) = await StartAsync();
        await using var _ = h;
        Assert.Equal("1.0.2.75", h.State.Firmware!.Value.Version);
        // The values are changed after start, so the assertions below can only pass if refresh
        // reads the device again.
        buds.Noise = 7; buds.Eq = 4;

        Assert.True((await h.Controller.RefreshAsync(CancellationToken.None)).IsSuccess);

        // The battery reply [3, 2, 0x50, 3, 0xE4, 4, 0x40] holds a count and then id/value pairs.
        // 0x50 is 80; 0xE4 is 0x80 | 100, read as 100 and charging; 0x40 is 64.
        Assert.Equal(new BatteryReading(80, false), h.State.Battery.Left!.Value);
        Assert.Equal(new BatteryReading(100, true), h.State.Battery.Right!.Value);
        Assert.Equal(new BatteryReading(64, false), h.State.Battery.Case!.Value);
        Assert.Equal(new NoiseControlState(NoiseControlMode.Transparency), h.State.NoiseControl!.Value);
        Assert.Equal("4", h.State.Equalizer!.Value.ActivePresetId);
    }

    [Theory]
    [InlineData(NoiseControlMode.NoiseCancellation, null, 1)]
    [InlineData(NoiseControlMode.NoiseCancellation, "low", 3)]
    [InlineData(NoiseControlMode.Adaptive, null, 4)]
    [InlineData(NoiseControlMode.Transparency, null, 7)]
    public async Task SetNoiseControl_writes_the_mode_the_device_reads_back(NoiseControlMode mode, string? level, byte wire)
    {
        var (h, buds) = await StartAsync();
        await using var _ = h;
        var target = new NoiseControlState(mode, level);

        var result = await h.Controller.SetNoiseControlAsync(target, CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // The mode byte sits between a leading 1 and a trailing 0. The data rows map no-level
        // cancellation to 1, "low" to 3, Adaptive to 4 and Transparency to 7.
        Assert.Contains(buds.Received, r => r.Command == 0xF00F && r.Payload.SequenceEqual(new byte[] { 1, wire, 0 }));
        Assert.Equal(target, h.State.NoiseControl!.Value);
    }

    [Fact]
    public async Task SetEqualizerPreset_writes_the_preset()
    {
        var (h, buds) = await StartAsync();
        await using var _ = h;

        Assert.True((await h.Controller.SetEqualizerPresetAsync("3", CancellationToken.None)).IsSuccess);

        // Preset "3" goes out as the byte 3 followed by 0.
        Assert.Contains(buds.Received, r => r.Command == 0xF01D && r.Payload.SequenceEqual(new byte[] { 3, 0 }));
        Assert.Equal("3", h.State.Equalizer!.Value.ActivePresetId);
    }

    [Theory]
    [InlineData(-1)] // CRC high byte
    [InlineData(1)]  // header byte
    [InlineData(3)]  // command the model does not accept
    public void Decoder_drops_a_corrupt_frame_and_resyncs_on_the_next(int index)
    {
        var model = NothingModel.All[0];
        var bad = NothingFrameCodec.Encode(0x4007, 1, [1, 2, 0x50]);
        // XOR with 0x21 corrupts one byte. A negative index counts from the end, so -1 hits the
        // last CRC byte.
        bad[index < 0 ? bad.Length + index : index] ^= 0x21;
        var good = NothingFrameCodec.Encode(0x401E, 2, [0, 7]);
        var decoder = new NothingFrameDecoder(model);

        // A stray 0x55, the corrupt frame and the first six bytes of the good frame arrive
        // together. Nothing can complete yet, so the rest of the good frame in the second Feed
        // must produce the only frame.
        var first = decoder.Feed([0x55, .. bad, .. good[..6]]);
        var second = decoder.Feed(good[6..]);

        Assert.Empty(first);
        var frame = Assert.Single(second);
        Assert.Equal((0x401E, 2), (frame.Command, frame.Sequence));
        Assert.Equal([0, 7], frame.Payload);
    }

    [Fact]
    public void PayloadOnlyCrc_model_checks_the_payload_alone()
    {
        var pro2 = NothingModel.All.Single(m => m.PayloadOnlyCrc);
        var frame = NothingFrameCodec.Encode(0x4007, 1, [1, 2, 0x50]);
        // The CRC is recomputed over just the three payload bytes at offset 8 and stored
        // little-endian in the last two bytes.
        var crc = NothingFrameCodec.Checksum(frame.AsSpan(8, 3));
        frame[^2] = (byte)crc; frame[^1] = (byte)(crc >> 8);

        Assert.Single(new NothingFrameDecoder(pro2).Feed(frame));
        // The model at index 0 rejects the same bytes, which shows that its check covers more than
        // the payload.
        Assert.Empty(new NothingFrameDecoder(NothingModel.All[0]).Feed(frame));
    }
}
