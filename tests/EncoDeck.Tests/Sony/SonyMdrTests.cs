/*
 * Sony MDR (v2) through SonyAkgProfile → SonyMdrController over the in-memory channel. FakeMdr
 * plays a WF-1000XM4: it acknowledges each request and answers with frames built by
 * SonyFrameCodec, keeping the settings the controller writes.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Sony;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Sony;

public sealed class SonyMdrTests
{
    /// <summary>
    /// Plays a WF-1000XM4. Request payloads are matched in Reply; writes are kept in the public
    /// fields, which the next matching read returns.
    /// </summary>
    private sealed class FakeMdr
    {
        /// <summary>
        /// One codec per fake keeps partial frames between writes, as the byte-by-byte codec test
        /// relies on.
        /// </summary>
        private readonly SonyFrameCodec _codec = new();
        private byte _sequence;
        public readonly InMemoryDuplexChannel Channel = new();
        public readonly List<byte[]> Requests = [];
        /// <summary>
        /// This default reply comes back as Transparency "sony-ambient", with ambient level 10 from
        /// its last byte.
        /// </summary>
        public byte[] Noise = [0x67, 0x17, 0, 1, 1, 0, 10];
        /// <summary>
        /// Wear and Multipoint default to 0, yet the toggle test expects both enabled at start-up.
        /// </summary>
        public byte Preset = 0x10, Wear, Multipoint, AutoOff = 1, Key = 0x10;
        public byte[] Bands = [6, 6, 6, 6, 6];

        public FakeMdr() => Channel.Device = OnWrite;

        private IEnumerable<byte[]> OnWrite(byte[] bytes)
        {
            var replies = new List<byte[]>();
            foreach (var frame in _codec.Feed(bytes))
            {
                // Only type 12 frames are handled as requests. Frames of any other type are
                // skipped and not acknowledged.
                if (frame.Type != 12) continue;
                lock (Requests) Requests.Add(frame.Payload);
                // Every request gets a type 1 acknowledgement carrying the request's sequence XOR
                // 1, before any data reply.
                replies.Add(SonyFrameCodec.Encode(1, (byte)(frame.Sequence ^ 1), []));
                if (Reply(frame.Payload) is { } reply)
                {
                    // Data replies use the fake's own sequence, which alternates between 0 and 1
                    // after each reply.
                    replies.Add(SonyFrameCodec.Encode(12, _sequence, reply));
                    _sequence ^= 1;
                }
            }
            return replies;
        }

        /// <summary>
        /// Patterns are tried top down and the first match wins. [88, 0, var id, 0] must stay above
        /// [88, 0, _, _, ..], because that pattern also matches a four-byte preset write. A null
        /// result means the request gets only its acknowledgement.
        /// </summary>
        private byte[]? Reply(byte[] p) => p switch
        {
            [0x00, ..] => [0x01, 0, 0, 0, 0, 0, 0, 0],
            [0x04, 2] => [0x05, 2, 5, .. "1.2.3"u8],
            [0x06, 0] => [0x07, 0, 8, 0x21, 0, 0x22, 0, 0x6B, 0, 80, 0, 0xF1, 0, 0xD1, 0, 0x24, 0, 0xF3, 0],
            [34, 1] => [35, 1, 80, 0, 70, 1],
            [34, 2] => [35, 2, 55, 1],
            [102, 0x17] => Noise,
            [104, ..] => Set(() => Noise = [0x67, .. p[1..]]),
            [80, 0, 1] => [81, 0, 0, 0, 2, 0x10, 0, 0xA0, 0],
            [86, 0] => [87, 0, Preset, (byte)Bands.Length, .. Bands],
            [88, 0, var id, 0] => Set(() => Preset = id),
            [88, 0, _, _, ..] => Set(() => Bands = p[4..]),
            [0xF6, 1] => [0xF7, 1, Wear],
            [0xF8, 1, var v] => Set(() => Wear = v),
            [208, 0xD1, 1] => [0xD1, 0xD1, 0, 1, 18, .. "MULTIPOINT_SETTING"u8, 0],
            [214, 0xD1] => [0xD7, 0xD1, 0, Multipoint],
            [216, 0xD1, 0, var v] => Set(() => Multipoint = v),
            [32, 4] => [33, 4, 3, 0, 1, 0x11],
            [38, 4] => [39, 4, AutoOff, 0],
            [40, 4, var v, 0] => Set(() => AutoOff = v),
            [240, 3] => [0xF1, 3, 1, 0, 0, 0, 2, 0x10, 1, 0, 0, 0, 0x20, 1, 0, 0, 0],
            [0xF6, 3] => [0xF7, 3, 1, Key],
            [248, 3, 1, var v] => Set(() => Key = v),
            _ => null,
        };

        /// <summary>
        /// Applies the change, then returns null, so a write gets only its acknowledgement.
        /// </summary>
        private static byte[]? Set(Action change) { change(); return null; }

        /// <summary>
        /// Last throws if no request with that command byte arrived. The lock is the same one
        /// OnWrite takes when adding.
        /// </summary>
        public byte[] LastRequest(byte command) { lock (Requests) return Requests.Last(r => r[0] == command); }
    }

    /// <summary>
    /// Matches "WF-1000XM4" against the built-in Sony and AKG profiles through the registry. The
    /// harness asserts that InitializeAsync succeeded.
    /// </summary>
    private static Task<ControllerHarness> StartAsync(FakeMdr device) =>
        ControllerHarness.CreateAsync(SonyAkgProfiles.CreateBuiltIn(), "WF-1000XM4", device.Channel);

    [Fact]
    public async Task StartUpReadsBatteryCaseFirmwareAndNoise()
    {
        var device = new FakeMdr();
        await using var h = await StartAsync(device);

        // No Refresh call here: everything checked below was read during InitializeAsync. The buds
        // are asked with [34, 1] and the case with [34, 2].
        Assert.Contains(device.Requests, r => r is [34, 1]);
        Assert.Contains(device.Requests, r => r is [34, 2]);
        // Reply [35, 1, 80, 0, 70, 1] gives left 80 with flag 0 (not charging) and right 70 with
        // flag 1 (charging). The case reply [35, 2, 55, 1] gives 55, charging.
        Assert.Equal(new BatteryReading(80, false), h.State.Battery.Left!.Value);
        Assert.Equal(new BatteryReading(70, true), h.State.Battery.Right!.Value);
        Assert.Equal(new BatteryReading(55, true), h.State.Battery.Case!.Value);
        Assert.Equal("1.2.3", h.State.Firmware!.Value.Version);
        Assert.Equal(new NoiseControlState(NoiseControlMode.Transparency, "sony-ambient"), h.State.NoiseControl!.Value);
        Assert.Equal(10, h.State.Options["sony-ambient-level"].Value.Value);
    }

    [Theory]
    [InlineData(NoiseControlMode.NoiseCancellation, null, new byte[] { 104, 0x17, 1, 1, 0, 0, 10 })]
    [InlineData(NoiseControlMode.Transparency, "sony-voice", new byte[] { 104, 0x17, 1, 1, 1, 1, 10 })]
    public async Task SetNoiseControlWritesModeAndReadsItBack(NoiseControlMode mode, string? level, byte[] expected)
    {
        var device = new FakeMdr();
        await using var h = await StartAsync(device);

        var result = await h.Controller.SetNoiseControlAsync(new NoiseControlState(mode, level), CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // The fake turns this write into the next 0x67 noise reply, so the read-back reflects it.
        // Cancelling puts 0 in byte 4; ambient with "sony-voice" puts 1 in bytes 4 and 5; the last
        // byte keeps level 10.
        Assert.Equal(expected, device.LastRequest(104));
        Assert.Equal(new NoiseControlState(mode, level), h.State.NoiseControl!.Value);
    }

    [Fact]
    public async Task SetEqualizerPresetSelectsReportedPreset()
    {
        var device = new FakeMdr();
        await using var h = await StartAsync(device);
        // The preset list [.., 2, 0x10, 0, 0xA0, 0] names two presets, 0x10 = 16 and 0xA0 = 160,
        // which become the ids.
        Assert.Equal(["sony-16", "sony-160"], h.State.Profile!.EqualizerPresets.Select(p => p.Id));

        var result = await h.Controller.SetEqualizerPresetAsync("sony-160", CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // "sony-160" is written back as preset byte 0xA0.
        Assert.Equal([88, 0, 0xA0, 0], device.LastRequest(88));
        Assert.Equal("sony-160", h.State.Equalizer!.Value.ActivePresetId);
    }

    [Fact]
    public async Task SetEqualizerBandsWritesEditablePreset()
    {
        // Preset starts at 0xA0, so the band write targets that preset.
        var device = new FakeMdr { Preset = 0xA0 };
        await using var h = await StartAsync(device);

        var result = await h.Controller.SetEqualizerBandsAsync([-6, -1, 0, 2, 6], CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // After preset 0xA0 and band count 5, gains -6..6 go out offset by 6: -6→0, -1→5, 0→6, 2→8
        // and 6→12.
        Assert.Equal([88, 0, 0xA0, 5, 0, 5, 6, 8, 12], device.LastRequest(88));
        Assert.Equal([-6, -1, 0, 2, 6], h.State.Equalizer!.Value.Bands!);
    }

    [Theory]
    [InlineData(DeviceToggle.InEarDetection, DeviceCapability.InEarDetection, new byte[] { 0xF8, 1, 1 })]
    [InlineData(DeviceToggle.DualDeviceConnection, DeviceCapability.DualDeviceConnection, new byte[] { 216, 0xD1, 0, 1 })]
    public async Task SetToggleWritesSettingAndReadsItBack(DeviceToggle toggle, DeviceCapability capability, byte[] expected)
    {
        var device = new FakeMdr();
        await using var h = await StartAsync(device);
        // The stored byte is inverted against the toggle. Wear and Multipoint hold 0 and read as
        // enabled, and disabling writes 1 in the expected payload.
        Assert.True(h.State.Toggles[toggle].Value);
        Assert.Equal(CapabilitySupport.Supported, h.State.Profile!.Capabilities.Get(capability).Support);

        var result = await h.Controller.SetToggleAsync(toggle, false, CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // The first byte of each expected payload is its command byte.
        Assert.Equal(expected, device.LastRequest(expected[0]));
        Assert.False(h.State.Toggles[toggle].Value);
    }

    [Theory]
    [InlineData("sony-ambient-level", 5, new byte[] { 104, 0x17, 1, 1, 1, 0, 5 })]
    [InlineData("sony-auto-power-off", 0, new byte[] { 40, 4, 0, 0 })]
    [InlineData("sony-key-0", 0x20, new byte[] { 248, 3, 1, 0x20 })]
    public async Task SetOptionWritesValueAndReadsItBack(string id, int value, byte[] expected)
    {
        var device = new FakeMdr();
        await using var h = await StartAsync(device);

        var result = await h.Advanced.SetOptionAsync(id, value);

        Assert.True(result.IsSuccess, result.Detail);
        // Auto-off 0 goes out as [40, 4, 0, 0], and key 0x20 as [248, 3, 1, 0x20]. Ambient level 5
        // reuses the noise write, keeping the transparency bytes and replacing only the last byte.
        Assert.Equal(expected, device.LastRequest(expected[0]));
        Assert.Equal(value, h.State.Options[id].Value.Value);
    }
}
