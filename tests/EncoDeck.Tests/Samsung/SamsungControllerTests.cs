/*
 * Galaxy Buds jobs over the in-memory channel, created as the program creates them, with the
 * earbuds' status frames built by SamsungFrameCodec; then the SPP framing's error paths.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Samsung;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Samsung;

/// <summary>
/// Each Galaxy Buds test picks the profile by device name and builds its controller through
/// ControllerHarness. FakeBuds answers on the same InMemoryDuplexChannel. Results are checked in
/// h.State, and what reached the earbuds in buds.Received.
/// </summary>
public sealed class SamsungControllerTests
{
    /// <summary>Plays the earbuds: answers each status query with Status and applies each setter to it.</summary>
    private sealed class FakeBuds
    {
        /// <summary>
        /// One decoder per fake, so a frame split across two channel writes is still joined: Feed
        /// keeps unfinished bytes between calls, as the last test shows.
        /// </summary>
        private readonly SamsungFrameDecoder _decoder = new();
        /// <summary>
        /// This is public and mutable. Setters patch it in place, and a test may replace the whole
        /// array. Each 0x61 reply encodes whatever the array holds at that moment.
        /// </summary>
        public byte[] Status;
        public List<SamsungFrame> Received { get; } = [];

        /// <summary>
        /// The Device callback has to be in place before ControllerHarness.CreateAsync runs
        /// InitializeAsync, because this callback answers the start-up exchange.
        /// </summary>
        public FakeBuds(InMemoryDuplexChannel channel, byte[] status)
        {
            Status = status;
            channel.Device = Answer;
        }

        private IEnumerable<byte[]> Answer(byte[] bytes)
        {
            var replies = new List<byte[]>();
            // One write can yield no frame, one frame or several. Each decoded frame is logged in
            // Received before it is handled.
            foreach (var frame in _decoder.Feed(bytes))
            {
                Received.Add(frame);
                switch (frame.Command)
                {
                    // Setters change the status bytes but get no reply. Only the status query 0x61
                    // answers, flagged as a response. A setter's effect is therefore visible only
                    // in a later status frame.
                    case 0x78: Status[12] = frame.Payload[0]; break;
                    case 0x83: Status[24] = frame.Payload[0]; break;
                    case 0x86: Status[9] = frame.Payload[0]; break;
                    // Touch lock lives in the top bit of byte 10. Payload 0 clears it (0x80
                    // becomes 0x00), and any other payload sets it. The remaining bits are kept.
                    case 0x90: Status[10] = (byte)(frame.Payload[0] == 0 ? Status[10] & 0x7F : Status[10] | 0x80); break;
                    case 0x61: replies.Add(SamsungFrameCodec.Encode(0x61, Status, response: true)); break;
                }
            }
            // Commands not listed are still logged in Received but produce no reply.
            return replies;
        }
    }

    /// <summary>Buds2 Pro revision 13: left 80, right 70, case 50, both buds charging, ANC on, EQ 2, touch unlocked.</summary>
    private static byte[] Buds2ProStatus()
    {
        // A 45-byte payload. The refresh test changes bytes 2, 9 and 12 and expects them back as
        // left battery, equalizer preset and noise mode.
        var p = new byte[45];
        p[0] = 13; p[2] = 80; p[3] = 70; p[7] = 50; p[9] = 2; p[10] = 0x80; p[12] = 1; p[43] = 0x14;
        return p;
    }

    /// <summary>Buds4 Pro: noise off, ANC level index 0, EQ 0.</summary>
    private static byte[] Buds4ProStatus()
    {
        // Only 25 bytes, so byte 24, which command 0x83 writes, is the last one.
        var p = new byte[25];
        p[0] = 1; p[2] = 90; p[3] = 90; p[7] = 60; p[10] = 0x80;
        return p;
    }

    /// <summary>
    /// Single throws unless exactly one built-in Samsung profile scores above zero for the name. A
    /// new profile that also matches would break these tests.
    /// </summary>
    private static async Task<(ControllerHarness Harness, FakeBuds Buds)> StartAsync(string name, byte[] status)
    {
        var profile = SamsungProfiles.CreateBuiltIn().OfType<SamsungProfile>()
            .Single(p => p.MatchScore(ControllerHarness.Identity(name)) > 0);
        var channel = new InMemoryDuplexChannel();
        var buds = new FakeBuds(channel, status);
        // The fake is wired to the channel before CreateAsync, which initializes the controller.
        return (await ControllerHarness.CreateAsync(profile, channel, ControllerHarness.Identity(name)), buds);
    }

    [Fact]
    public async Task Refresh_reads_battery_charging_noise_and_equalizer()
    {
        var (h, buds) = await StartAsync("Galaxy Buds2 Pro", Buds2ProStatus());
        await using var _ = h;
        // These bytes change after start-up, so only a fresh status read can deliver left battery
        // 55, preset 4 and mode 2. Clearing Received lets the next assert prove that Refresh sent
        // 0x61.
        buds.Status[12] = 2; buds.Status[9] = 4; buds.Status[2] = 55;
        buds.Received.Clear();

        Assert.True((await h.Controller.RefreshAsync(CancellationToken.None)).IsSuccess);

        Assert.Contains(buds.Received, f => f.Command == 0x61);
        Assert.Equal(new BatteryReading(55, true), h.State.Battery.Left!.Value);
        Assert.Equal(new BatteryReading(70, true), h.State.Battery.Right!.Value);
        Assert.Equal(new BatteryReading(50, false), h.State.Battery.Case!.Value);
        // Byte 12 set to 2 comes back as Transparency.
        Assert.Equal(new NoiseControlState(NoiseControlMode.Transparency), h.State.NoiseControl!.Value);
        Assert.Equal("4", h.State.Equalizer!.Value.ActivePresetId);
        Assert.Equal(CapabilitySupport.Supported, h.State.Profile!.Capabilities.Get(DeviceCapability.NoiseCancellation).Support);
    }

    [Fact]
    public async Task SetNoiseControl_writes_mode_and_anc_level()
    {
        var (h, buds) = await StartAsync("Galaxy Buds4 Pro", Buds4ProStatus());
        await using var _ = h;

        var result = await h.Controller.SetNoiseControlAsync(new NoiseControlState(NoiseControlMode.NoiseCancellation, "level3"), CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // "level3" goes out as ANC level index 2 under 0x83, alongside noise mode 1 under 0x78.
        Assert.Contains(new SamsungFrame(0x78, [1]), buds.Received);
        Assert.Contains(new SamsungFrame(0x83, [2]), buds.Received);
        Assert.Equal(new NoiseControlState(NoiseControlMode.NoiseCancellation, "level3"), h.State.NoiseControl!.Value);
    }

    [Fact]
    public async Task SetEqualizerPreset_writes_preset_and_reads_it_back()
    {
        var (h, buds) = await StartAsync("Galaxy Buds2 Pro", Buds2ProStatus());
        await using var _ = h;

        Assert.True((await h.Controller.SetEqualizerPresetAsync("4", CancellationToken.None)).IsSuccess);

        // Preset id "4" is written as the single byte 4 under 0x86.
        Assert.Contains(new SamsungFrame(0x86, [4]), buds.Received);
        Assert.Equal("4", h.State.Equalizer!.Value.ActivePresetId);
    }

    [Fact]
    public async Task TouchLock_toggle_locks_the_touch_pads()
    {
        var (h, buds) = await StartAsync("Galaxy Buds2 Pro", Buds2ProStatus());
        await using var _ = h;
        // The toggle must be offered by the matched profile before it can be set.
        Assert.Contains(DeviceToggle.TouchControls, ((SamsungProfile)h.State.Profile!).Toggles);

        var result = await h.Controller.SetToggleAsync(DeviceToggle.TouchControls, false, CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // Disabling touch controls is payload 0 on 0x90, which clears bit 0x80 of byte 10 in the
        // fake.
        Assert.Contains(buds.Received, f => f.Command == 0x90 && f.Payload[0] == 0);
        Assert.False(h.State.Toggles[DeviceToggle.TouchControls].Value);
    }

    [Fact]
    public async Task Malformed_status_withdraws_the_settings_it_carried()
    {
        var (h, buds) = await StartAsync("Galaxy Buds2 Pro", Buds2ProStatus());
        await using var _ = h;
        // The status is cut from 45 to 30 bytes. The decoded frame is still valid; only its
        // contents are too short.
        buds.Status = buds.Status[..30];

        var result = await h.Controller.RefreshAsync(CancellationToken.None);

        Assert.Equal(CommandStatus.MalformedResponse, result.Status);
        // A malformed status withdraws noise control and its options. The equalizer setter then
        // reports Unsupported rather than writing.
        Assert.Null(h.State.NoiseControl);
        Assert.Empty(((IControllableProfile)h.State.Profile!).NoiseControlOptions);
        Assert.Equal(CommandStatus.Unsupported,
            (await h.Controller.SetEqualizerPresetAsync("1", CancellationToken.None)).Status);
    }

    [Theory]
    [InlineData(-3)] // CRC low byte
    [InlineData(-1)] // end byte
    [InlineData(2)]  // size word with a reserved bit set
    public void Decoder_drops_a_corrupt_frame_and_resyncs_on_the_next(int index)
    {
        var bad = SamsungFrameCodec.Encode(0x86, [3]);
        // A negative index counts from the end: -3 on an N-byte frame hits byte N-3. XOR 0x40
        // flips exactly one bit.
        bad[index < 0 ? bad.Length + index : index] ^= 0x40;
        var good = SamsungFrameCodec.Encode(0x61, [1, 2, 3], response: true);
        var decoder = new SamsungFrameDecoder();

        // The input is a garbage byte 0x00, the corrupt frame, and only the first five bytes of
        // the good frame, so nothing can come out yet.
        var first = decoder.Feed([0x00, .. bad, .. good[..5]]);
        // The remaining bytes complete the good frame. This proves the decoder dropped the corrupt
        // one, resynced, and kept the partial frame.
        var second = decoder.Feed(good[5..]);

        Assert.Empty(first);
        Assert.Equal([new SamsungFrame(0x61, [1, 2, 3], true)], second);
    }
}
