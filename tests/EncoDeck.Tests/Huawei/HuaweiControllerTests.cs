/*
 * HUAWEI jobs end to end: the profile is matched from the built-in set by device name, creates the
 * controller over the in-memory channel and runs it up; the far end answers each written frame the
 * way the headset does, with frames built by the brand's own codec.
 */
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Huawei;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Huawei;

public sealed class HuaweiControllerTests
{
    private static readonly byte[] Ack = [0x7F, 4, 0x00, 0x01, 0x86, 0xA0];

    /// <summary>The headset's settings and its answer to every command the controller sends.</summary>
    private sealed class Headset
    {
        private readonly LegacyHuaweiFrameCodec _in = new(), _out = new();
        public byte[] Battery = [80, 70, 50], Charging = [0, 1, 0];
        public byte NoiseMode = 1, NoiseSub = 3, Wear = 1, Eq = 2, LowLatency = 1, Dual = 1;
        public byte AdaptiveVolume = 1, Gestures = 1, NodAction = 1, ShakeAction = 2, Spatial = 2;
        public string PhoneName = "Phone";

        /// <summary>
        /// ToList runs Reply at once for this write; left lazy, the setters' field updates would
        /// run again each time the result was enumerated.
        /// </summary>
        public IEnumerable<byte[]> Answer(byte[] written) =>
            _in.Feed(written).SelectMany(Reply).Select(r => _out.Encode(r.Command, r.Payload)).ToList();

        private IEnumerable<(ushort Command, byte[] Payload)> Reply(HuaweiFrame frame)
        {
            var f = HuaweiWire.ParseTlv(frame.Payload);
            // Returns a TLV type's value only when it is exactly one byte long; a read request
            // such as the spatial one, 1,1,0x18,2,0,3,0, sends empty types, so this tells a write
            // from a read of the same command.
            byte? Set(byte type) => f.TryGetValue(type, out var v) && v.Length == 1 ? v[0] : null;
            switch (frame.Command)
            {
                case 0x0108: yield return (0x0108, [2, 3, .. Battery, 3, 3, .. Charging]); break;
                case 0x2B2A: yield return (0x2B2A, [1, 2, NoiseSub, NoiseMode]); break;
                // Type 1 carries mode then sub-level, so the payload 1,2,1,2 stores mode 1 and
                // sub-level 2.
                case 0x2B04: (NoiseMode, NoiseSub) = (f[1][0], f[1][1]); yield return (0x2B04, Ack); break;
                case 0x2B11: yield return (0x2B11, [1, 1, Wear]); break;
                case 0x2B10: Wear = Set(1)!.Value; yield return (0x2B10, Ack); break;
                case 0x2B4A: yield return (0x2B4A, [2, 1, Eq, 3, 4, 1, 2, 3, 9]); break;
                case 0x2B49: Eq = Set(1)!.Value; yield return (0x2B49, Ack); break;
                // 0x2B6C is both read and write; this guarded case has to come before the
                // unguarded one below, which would otherwise match every 0x2B6C frame.
                case 0x2B6C when Set(1) is { } on: LowLatency = on; yield return (0x2B6C, Ack); break;
                case 0x2B6C: yield return (0x2B6C, [2, 1, LowLatency]); break;
                // Dual is read with 0x2B2F and written with 0x2B2E here, the reverse of the HONOR
                // earbuds' pair.
                case 0x2B2F: yield return (0x2B2F, [1, 1, Dual]); break;
                case 0x2B2E: Dual = Set(1)!.Value; yield return (0x2B2E, Ack); break;
                case 0x2B25: yield return (0x2B25, [1, 1, 1, 2, 1, 0]); break;
                // One read gets two replies, each an entry with a six-byte address under type 4
                // and a name; the second carries PhoneName and the address 1 to 6, which the
                // refresh test waits for.
                case 0x2B31:
                    yield return (0x2B31, [2, 1, 2, 3, 1, 0, 4, 6, 6, 5, 4, 3, 2, 1, 5, 1, 9, 7, 1, 1, 9, 6, .. "Laptop"u8]);
                    yield return (0x2B31, [2, 1, 2, 3, 1, 1, 4, 6, 1, 2, 3, 4, 5, 6, 5, 1, 0, 7, 1, 0, 9, (byte)PhoneName.Length, .. System.Text.Encoding.UTF8.GetBytes(PhoneName)]);
                    break;
                // A 0x2BB4 frame counts as a write only when type 2, 3 or 4 holds one byte; empty
                // types fall through to the read case below.
                case 0x2BB4 when Set(2) is not null || Set(3) is not null || Set(4) is not null:
                    switch (f[1][0])
                    {
                        // Record id 0x02 is adaptive volume and 0x18 spatial audio; every other id
                        // is treated as the gesture record.
                        case 0x02: AdaptiveVolume = Set(2)!.Value; break;
                        case 0x18: Spatial = Set(2)!.Value; break;
                        default:
                            // Each action changes only when its own type is present, so the two
                            // single-action writes of SetHeadMotionType update nod and shake one
                            // at a time.
                            Gestures = Set(2) ?? Gestures; NodAction = Set(3) ?? NodAction; ShakeAction = Set(4) ?? ShakeAction;
                            break;
                    }
                    yield return (0x2BB4, Ack);
                    break;
                case 0x2BB4:
                    // The read reply echoes the requested record id; any id but 0x02 and 0x18 is
                    // answered as the gesture record with id 0x0B.
                    yield return f[1][0] switch
                    {
                        0x02 => (0x2BB4, [1, 1, 0x02, 2, 1, AdaptiveVolume]),
                        0x18 => (0x2BB4, [1, 1, 0x18, 2, 1, Spatial]),
                        _ => (0x2BB4, [1, 1, 0x0B, 2, 1, Gestures, 3, 1, NodAction, 4, 1, ShakeAction]),
                    };
                    break;
            }
        }
    }

    /// <summary>
    /// Same wiring as the HONOR tests, with the Headset answering through the legacy codec.
    /// </summary>
    private static async Task<(ControllerHarness Harness, Headset Device)> StartAsync(string name)
    {
        var device = new Headset();
        return (await ControllerHarness.CreateAsync(HuaweiProfiles.CreateBuiltIn(), name, new InMemoryDuplexChannel { Device = device.Answer }), device);
    }

    private static bool Wrote(ControllerHarness h, ushort command, params byte[] payload)
    {
        // Expected frames are built with the legacy codec, the same one the Headset decodes writes
        // with.
        var frame = new LegacyHuaweiFrameCodec().Encode(command, payload);
        return h.Channel.Written.Any(w => w.AsSpan().SequenceEqual(frame));
    }

    [Fact]
    public async Task Refresh_ReadsEveryFacetIntoState()
    {
        var (h, device) = await StartAsync("HUAWEI FreeBuds 7i");
        await using var _ = h;
        (device.Battery, device.Charging, device.NoiseSub, device.Eq, device.Wear, device.LowLatency) = ([60, 0, 90], [1, 0, 1], 1, 3, 0, 0);
        (device.Dual, device.Spatial, device.Gestures, device.NodAction, device.ShakeAction, device.PhoneName) = (0, 1, 0, 2, 1, "Tablet");
        // Clearing drops startup traffic. The values set above give left 60 charging, right 0,
        // which reads as no right bud at all, and case 90.
        h.Channel.ClearWritten();

        var result = await h.Controller.RefreshAsync(CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // The last request reads the spatial record 0x18 with zero-length types 2 and 3.
        Assert.True(Wrote(h, 0x0108, 1, 0, 2, 0, 3, 0) && Wrote(h, 0x2B2A, 1, 0) && Wrote(h, 0x2BB4, 1, 1, 0x18, 2, 0, 3, 0));
        var s = h.State;
        Assert.Equal((60, true), (s.Battery.Left!.Value.Level, s.Battery.Left.Value.IsCharging));
        Assert.Null(s.Battery.Right);
        Assert.Equal(90, s.Battery.Case!.Value.Level);
        // NoiseSub 1 with the default NoiseMode 1 reads as noise cancellation "dynamic".
        Assert.Equal(new NoiseControlState(NoiseControlMode.NoiseCancellation, "dynamic"), s.NoiseControl.Value);
        // Eq 3 is matched to the preset id "treble", and the raw value 3 is kept alongside it.
        Assert.Equal(("treble", 3), (s.Equalizer.Value.ActivePresetId, s.Equalizer.Value.RawPresetValue));
        Assert.False(s.Toggles[DeviceToggle.InEarDetection].Value);
        Assert.False(s.Toggles[DeviceToggle.LowLatency].Value);
        Assert.False(s.Toggles[DeviceToggle.DualDeviceConnection].Value);
        Assert.False(s.Toggles[DeviceToggle.HeadGestures].Value);
        // Spatial 1 reads as Fixed.
        Assert.Equal(SpatialAudioMode.Fixed, s.Spatial.Value);
        // Nod 2 with shake 1 reads as head motion type 1; the defaults, nod 1 and shake 2, read as
        // type 0 in the head-motion test below.
        Assert.Equal(1, s.HeadMotionType.Value);
        // These come from the 0x2B25 reply, type 1 = 1 and type 2 = 0, not from Wear, which drives
        // in-ear detection.
        Assert.Equal((true, false), (s.Wear.Value.LeftInEar, s.Wear.Value.RightInEar));
        // The source devices arrive as two separate replies, possibly after RefreshAsync returns,
        // so the test waits on state until the second entry, named from PhoneName, is there.
        await h.WaitUntilAsync(s => s.SourceDevices?.Value is [_, { Name: "Tablet" }]);
        // The address is the one carried in that second entry.
        Assert.Equal([1, 2, 3, 4, 5, 6], h.State.PreferredDevice.Value.Address);
    }

    [Fact]
    public async Task SetNoiseControl_WritesModeAndLevelAndConfirms()
    {
        var (h, device) = await StartAsync("HUAWEI FreeBuds 7i");
        await using var _ = h;

        var result = await h.Controller.SetNoiseControlAsync(new(NoiseControlMode.NoiseCancellation, "general"), CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // 1,2,1,2 writes mode 1 and level 2; Source ends as Read, unlike spatial audio below,
        // which ends as WriteConfirmed.
        Assert.True(Wrote(h, 0x2B04, 1, 2, 1, 2));
        Assert.Equal(new NoiseControlState(NoiseControlMode.NoiseCancellation, "general"), h.State.NoiseControl.Value);
        Assert.Equal(StateSource.Read, h.State.NoiseControl.Source);
    }

    [Fact]
    public async Task SetEqualizerPreset_WritesProtocolIdAndConfirms()
    {
        var (h, _) = await StartAsync("HUAWEI FreeBuds 7i");
        await using var __ = h;

        var result = await h.Controller.SetEqualizerPresetAsync("voices", CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // "voices" goes out as 9, one of the values 1, 2, 3, 9 the Headset lists under type 3 of
        // its 0x2B4A reply.
        Assert.True(Wrote(h, 0x2B49, 1, 1, 9));
        Assert.Equal(("voices", 9), (h.State.Equalizer.Value.ActivePresetId, h.State.Equalizer.Value.RawPresetValue));
    }

    /// <summary>
    /// AutoVolume is tried with the FreeBuds Pro 5 name; the other rows use the 7i.
    /// </summary>
    [Theory]
    [InlineData("HUAWEI FreeBuds 7i", DeviceToggle.InEarDetection, (ushort)0x2B10, new byte[] { 1, 1, 0 })]
    [InlineData("HUAWEI FreeBuds 7i", DeviceToggle.LowLatency, (ushort)0x2B6C, new byte[] { 1, 1, 0 })]
    [InlineData("HUAWEI FreeBuds 7i", DeviceToggle.DualDeviceConnection, (ushort)0x2B2E, new byte[] { 1, 1, 0 })]
    [InlineData("HUAWEI FreeBuds Pro 5", DeviceToggle.AutoVolume, (ushort)0x2BB4, new byte[] { 1, 1, 0x02, 2, 1, 0 })]
    [InlineData("HUAWEI FreeBuds 7i", DeviceToggle.HeadGestures, (ushort)0x2BB4, new byte[] { 1, 1, 0x0B, 2, 1, 0 })]
    public async Task SetToggle_WritesCommandAndConfirms(string name, DeviceToggle toggle, ushort command, byte[] payload)
    {
        var (h, _) = await StartAsync(name);
        await using var __ = h;
        // Every setting these rows touch starts at 1 in Headset, so each toggle starts on.
        Assert.True(h.State.Toggles[toggle].Value);

        var result = await h.Controller.SetToggleAsync(toggle, false, CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.True(Wrote(h, command, payload));
        Assert.False(h.State.Toggles[toggle].Value);
    }

    [Fact]
    public async Task SetHeadMotionType_WritesBothActionsAndConfirms()
    {
        var (h, _) = await StartAsync("HUAWEI FreeBuds 7i");
        await using var __ = h;
        Assert.Equal(0, h.State.HeadMotionType.Value);

        var result = await h.Advanced.SetHeadMotionTypeAsync(1);

        Assert.True(result.IsSuccess, result.Detail);
        // Motion type 1 is nod 2 and shake 1, sent as two writes with one action each; the
        // Headset's gesture case updates only the type present in each.
        Assert.True(Wrote(h, 0x2BB4, 1, 1, 0x0B, 3, 1, 2) && Wrote(h, 0x2BB4, 1, 1, 0x0B, 4, 1, 1));
        Assert.Equal(1, h.State.HeadMotionType.Value);
    }

    [Fact]
    public async Task SetSpatialAudio_WritesModeAndConfirms()
    {
        var (h, _) = await StartAsync("HUAWEI FreeBuds 7i");
        await using var __ = h;

        var result = await h.Advanced.SetSpatialAudioAsync(SpatialAudioMode.Fixed);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.True(Wrote(h, 0x2BB4, 1, 1, 0x18, 2, 1, 1));
        Assert.Equal((SpatialAudioMode.Fixed, StateSource.WriteConfirmed), (h.State.Spatial.Value, h.State.Spatial.Source));
    }
}
