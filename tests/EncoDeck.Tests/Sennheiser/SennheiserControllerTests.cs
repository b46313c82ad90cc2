/*
 * Each Sennheiser job driven as the program drives it: the profile from SennheiserProfiles creates
 * the controller over the in-memory channel, InitializeAsync subscribes and refreshes, and the
 * command then reaches the fake headset and comes back as DeviceState.
 */
using EncoDeck.Core.Commands;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Sennheiser;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Sennheiser;

public sealed class SennheiserControllerTests
{
    /// <summary>
    /// The profile is chosen by ModelId, not by matching the name; the name only goes into the
    /// identity. Single throws unless exactly one profile has that id.
    /// </summary>
    private static async Task<ControllerHarness> StartAsync(FakeSennheiser device, string modelId, string name)
    {
        var profile = (IControllableProfile)SennheiserProfiles.Create().Single(p => p.ModelId == modelId);
        return await ControllerHarness.CreateAsync(profile, device.Channel, ControllerHarness.Identity(name));
    }

    private static Task<ControllerHarness> StartTw4Async(FakeSennheiser device)
        => StartAsync(device, "sennheiser-tw4", "MOMENTUM TW4");

    [Fact]
    public async Task RefreshReadsBatteryFirmwareNoiseTogglesAndEqualizer()
    {
        var device = FakeSennheiser.Tw4();
        // StartTw4Async runs InitializeAsync before returning, so the fake's table at start-up
        // decides what the profile offers.
        await using var h = await StartTw4Async(device);
        // New battery values after start-up. ClearWritten makes Written[0] the first frame Refresh
        // sent, which must be the empty-payload battery read 1539.
        device[1539] = [60, 55, 40];
        device.Channel.ClearWritten();

        Assert.True((await h.Controller.RefreshAsync(default)).IsSuccess);

        Assert.Equal(SennheiserFrameCodec.Encode(1539, []), h.Channel.Written[0]);
        var s = h.State;
        Assert.Equal((60, 55, 40), (s.Battery.Left!.Value.Level, s.Battery.Right!.Value.Level, s.Battery.Case!.Value.Level));
        // Read 1538 answers [0, 0, 1], so only the case shows as charging.
        Assert.True(s.Battery.Case.Value.IsCharging);
        // The three two-byte fields of read 4609 (00 03, 00 01, 00 0A) come back as "3.1.10".
        Assert.Equal("3.1.10", s.Firmware.Value.Version);
        Assert.Equal(new NoiseControlState(NoiseControlMode.NoiseCancellation, "normal"), s.NoiseControl.Value);
        Assert.True(s.Toggles[DeviceToggle.InEarDetection].Value);
        Assert.False(s.Toggles[DeviceToggle.LowLatency].Value);
        // Read 0x0804 = [0, 1] gives raw preset value 1 and also marks custom curve 0 as selected.
        Assert.Equal(1, s.Equalizer.Value.RawPresetValue);
        // Band k answers frequency 50 × (k + 1), giving 50, 100 and 150.
        Assert.Equal([50, 100, 150], s.CustomEqualizers.Value[0].Bands.Select(b => b.FrequencyHz));
        Assert.True(s.CustomEqualizers.Value[0].IsSelected);
        Assert.Equal("PC", Assert.Single(s.SourceDevices.Value).Name);
    }

    [Theory]
    [InlineData(NoiseControlMode.NoiseCancellation, "anti-wind", "6148:00,6656:0101,6660:01")]
    [InlineData(NoiseControlMode.Off, null, "6148:00,6660:00")]
    [InlineData(NoiseControlMode.Transparency, null, "6148:01")]
    public async Task SetNoiseControlWritesInOrderAndReadsBack(NoiseControlMode mode, string? level, string writes)
    {
        var device = FakeSennheiser.Tw4();
        await using var h = await StartTw4Async(device);
        // Start-up traffic is cleared so only this command's writes are compared.
        device.Received.Clear();

        var result = await h.Controller.SetNoiseControlAsync(new NoiseControlState(mode, level), default);

        Assert.True(result.IsSuccess, result.Detail);
        // Only the three noise write codes are kept, as "command:hex" in arrival order. The
        // expected string therefore fixes both which writes happen and their order. Off skips
        // 6656, and transparency writes 6148 alone.
        var sets = device.Received.Where(r => r.Command is 6148 or 6656 or 6660).Select(r => $"{r.Command}:{r.Payload}");
        Assert.Equal(writes, string.Join(",", sets));
        // The read-back passes through 6149 and 6661, which the fake replaced from writes 6148 and
        // 6660. It also reads 6657, whose level entry the 6656 handler patched.
        Assert.Equal(new NoiseControlState(mode, level), h.State.NoiseControl.Value);
    }

    [Theory]
    [InlineData(DeviceToggle.InEarDetection, (ushort)2060, false)]
    [InlineData(DeviceToggle.LowLatency, (ushort)2071, true)]
    public async Task SetToggleWritesAndConfirms(DeviceToggle toggle, ushort command, bool enabled)
    {
        var device = FakeSennheiser.Tw4();
        await using var h = await StartTw4Async(device);

        Assert.True((await h.Controller.SetToggleAsync(toggle, enabled, default)).IsSuccess);

        // Enabled is written as 1 and disabled as 0 under the write code. The fake stores that
        // payload under the code plus one (2061, 2072), which is what the read-back sees.
        Assert.True(device.Got(command, enabled ? (byte)1 : (byte)0));
        Assert.Equal(enabled, h.State.Toggles[toggle].Value);
    }

    [Fact]
    public async Task SetKeyFunctionWritesTheRightEarSlot()
    {
        var device = FakeSennheiser.Tw4();
        await using var h = await StartTw4Async(device);
        var assignment = new KeyFunction(EarSide.Right, 0, GestureAction.TripleSqueeze, 13);

        Assert.True((await h.Advanced.SetKeyFunctionAsync(assignment)).IsSuccess);

        // Right ear is side byte 1 and TripleSqueeze is action 3, followed by function 13. The
        // 5632 handler stores this as read 5633 for that side and action.
        Assert.True(device.Got(5632, 1, 3, 13));
        Assert.Contains(assignment, h.State.KeyFunctions.Value);
        // The left slot for the same gesture is untouched and still holds function 0 from the Tw4
        // table.
        Assert.Contains(new KeyFunction(EarSide.Left, 0, GestureAction.TripleSqueeze, 0), h.State.KeyFunctions.Value);
    }

    [Fact]
    public async Task SetEqualizerPresetSelectsTheSoundMode()
    {
        var device = FakeSennheiser.Tw4();
        await using var h = await StartTw4Async(device);

        Assert.True((await h.Controller.SetEqualizerPresetAsync("sennheiser-sound-0", default)).IsSuccess);

        // Sound mode 0 is write 0x0803 with [0, 0]. The fake moves it into read 0x0804, which then
        // no longer selects the custom curve.
        Assert.True(device.Got(0x0803, 0, 0));
        Assert.Equal("sennheiser-sound-0", h.State.Equalizer.Value.ActivePresetId);
        Assert.False(h.State.CustomEqualizers.Value[0].IsSelected);
    }

    [Fact]
    public async Task SelectAndSaveTheCustomEqualizer()
    {
        var device = FakeSennheiser.Tw4();
        // Start with a sound mode selected, so choosing the custom curve is a real change.
        device[0x0804] = [0, 0];
        await using var h = await StartTw4Async(device);
        // The curve was read during start-up. Save is given a copy with only band 1's gain
        // changed.
        var curve = h.State.CustomEqualizers.Value[0];

        Assert.True((await h.Advanced.SelectCustomEqualizerAsync(1)).IsSuccess);
        Assert.True((await h.Advanced.SaveCustomEqualizerAsync(curve with
        {
            Bands = [curve.Bands[0], curve.Bands[1] with { Gain = -4 }, curve.Bands[2]],
        })).IsSuccess);

        // SelectCustomEqualizerAsync(1) goes out as 0x0803 with [0, 1].
        Assert.True(device.Got(0x0803, 0, 1));
        // -4 in one two's-complement byte is 0xFC. Band 0 kept its gain and gets no 0x1001 write,
        // as the next assert checks.
        Assert.True(device.Got(0x1001, 1, 0xFC));
        Assert.False(device.Got(0x1001, 0, 0));
        var saved = h.State.CustomEqualizers.Value[0];
        Assert.True(saved.IsSelected);
        // The 0x1001 handler patched read 4099, so the gains come back as 0, -4 and 0.
        Assert.Equal([0, -4, 0], saved.Bands.Select(b => b.Gain));
    }

    [Fact]
    public async Task MultiConnectConnectsAPairedHost()
    {
        // A bare fake holding only the battery and source-device reads this M4 test needs, without
        // the Tw4 table.
        var device = new FakeSennheiser();
        device[1539] = [90];
        device[1538] = [0];
        device[5120] = [0, 2];
        device[5127] = [0];
        device[5129] = [2];
        device[5121, 0] = [0, 1, 1, .. "PC"u8];
        device[5121, 1] = [1, 2, 0, .. "Phone"u8];
        device[5124, 1] = [1, 0];
        // The handler ignores its payload and marks host 1 connected in both its 5121 and 5124
        // reads.
        device.Sets[5122] = p => { device[5121, 1][2] = 1; device[5124, 1] = [1, 1]; };
        await using var h = await StartAsync(device, "sennheiser-m4", "MOMENTUM 4 Wireless");
        // The precondition: host 1 starts disconnected.
        Assert.Equal(SourceDeviceState.Disconnected, h.State.SourceDevices.Value[1].State);

        Assert.True((await h.Advanced.MultiConnectAsync(MultiConnectOperation.Connect, [1])).IsSuccess);

        // Connecting host index 1 writes 5122 with payload 1.
        Assert.True(device.Got(5122, 1));
        Assert.True(h.State.SourceDevices.Value[1].IsConnected);
        Assert.True(h.State.SourceDevices.Value[0].IsThisDevice);
    }

    [Fact]
    public async Task FindEarbudsRingsBothSidesAndStops()
    {
        var device = FakeSennheiser.Tw4();
        await using var h = await StartTw4Async(device);

        Assert.True((await h.Advanced.FindEarbudsAsync(true)).IsSuccess);
        // Both sides, 0 and 1, are written. The handlers store [1, side] or [0, side] in read
        // 11267, and IsFindingEarbuds follows it.
        Assert.True(device.Got(11266, 0) && device.Got(11266, 1));
        Assert.True(h.State.IsFindingEarbuds);

        Assert.True((await h.Advanced.FindEarbudsAsync(false)).IsSuccess);
        Assert.True(device.Got(11265, 0) && device.Got(11265, 1));
        Assert.False(h.State.IsFindingEarbuds);
    }

    [Fact]
    public async Task UnconfirmedFeaturesStayUnsupportedWithoutWriting()
    {
        var device = FakeSennheiser.Tw4();
        // The low-latency read is removed before start-up, so the fake answers 2072 with error
        // code 2072 | 0x180.
        device.Reads.Remove(FakeSennheiser.Key(2072));
        await using var h = await StartTw4Async(device);
        // Cleared after start-up, so Empty proves SetToggle sent nothing at all.
        device.Received.Clear();

        var result = await h.Controller.SetToggleAsync(DeviceToggle.LowLatency, true, default);

        Assert.Equal(CommandStatus.Unsupported, result.Status);
        Assert.Empty(device.Received);
        // The failed start-up read leaves LowLatency out of the profile's toggle list.
        Assert.DoesNotContain(DeviceToggle.LowLatency, ((IControllableProfile)h.State.Profile!).Toggles);
    }
}
