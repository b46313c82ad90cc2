/*
 * Drives the Xiaomi controller through the harness against a fake XiaomiDevice attached to an
 * in-memory channel. Each test starts a session, sometimes first changes the fake's battery or
 * config tables, then calls a controller or advanced command. It checks the bytes that reached the
 * device and the state the controller published. Writes are compared as "id:hex" strings from
 * LastWrite, and other exchanges by opcode and payload from Requests.
 */
using EncoDeck.Core.Commands;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands.Xiaomi;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Xiaomi;

public sealed class XiaomiControllerTests
{
    /// <summary>
    /// Both the harness and the fake are returned, so tests can change the device's tables and
    /// inspect its requests.
    /// </summary>
    private static async Task<(ControllerHarness Harness, XiaomiDevice Device)> StartAsync()
    {
        var device = new XiaomiDevice();
        var harness = await ControllerHarness.CreateAsync(XiaomiDeviceProfile.Xiaomi,
            device.Attach(new InMemoryDuplexChannel()), ControllerHarness.Identity("Xiaomi Buds 4 Pro"));
        return (harness, device);
    }

    [Fact]
    public async Task Refresh_reads_battery_firmware_and_configs()
    {
        var (h, device) = await StartAsync();
        // A deconstructed tuple cannot be the target of await using, so the harness is disposed
        // through a separate discard variable.
        await using var _ = h;
        // The session opened with an auth challenge (count 1 and 16 random bytes) and went on
        // without auth when the answer could not be verified.
        var auth = device.Requests[0];
        Assert.Equal(XiaomiProtocol.AuthCheckOpCode, auth.OpCode);
        // 17 bytes means the count byte followed by 16 random bytes.
        Assert.Equal(17, auth.Payload.Length);
        Assert.Equal(1, auth.Payload[0]);

        // 0x3C is 60 and 0x32 is 50. The third byte is 40 with 0x80 added, which reads as the case
        // charging at 40.
        device.Battery = [0x3C, 0x32, 0x80 | 0x28];
        device.Configs[XiaomiProtocol.NoiseControlId] = [2, 1];
        // Clearing the start-up traffic makes index 0 the first request that RefreshAsync sent.
        device.Requests.Clear();
        Assert.True((await h.Controller.RefreshAsync(CancellationToken.None)).IsSuccess);

        Assert.Equal(XiaomiProtocol.TargetInfoQueryPayload, device.Requests[0].Payload);
        Assert.Equal(60, h.State.Battery.Left!.Value.Level);
        Assert.Equal(50, h.State.Battery.Right!.Value.Level);
        Assert.Equal(new BatteryReading(40, true), h.State.Battery.Case!.Value);
        Assert.Equal("1.2", h.State.Firmware!.Value.Version);
        Assert.Equal("2717:5035", h.State.Firmware.Value.Extra["vid-pid"]);
        Assert.Equal(new NoiseControlState(NoiseControlMode.Transparency, "ambient-1"), h.State.NoiseControl!.Value);
    }

    [Fact]
    public async Task Noise_control_with_level_is_written_and_read_back()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        var result = await h.Controller.SetNoiseControlAsync(new NoiseControlState(NoiseControlMode.NoiseCancellation, "nc-2"), CancellationToken.None);
        Assert.True(result.IsSuccess, result.Detail);
        // The mode and its level are written together as the two bytes 01 02.
        Assert.Equal($"{XiaomiProtocol.NoiseControlId}:0102", device.LastWrite());
        Assert.Equal(new NoiseControlState(NoiseControlMode.NoiseCancellation, "nc-2"), h.State.NoiseControl!.Value);
        Assert.Equal(StateSource.WriteConfirmed, h.State.NoiseControl.Source);
    }

    [Fact]
    public async Task Equalizer_preset_is_written_and_read_back()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        Assert.True((await h.Controller.SetEqualizerPresetAsync("xiaomi-3", CancellationToken.None)).IsSuccess);
        Assert.Equal($"{XiaomiProtocol.EqualizerPresetId}:03", device.LastWrite());
        Assert.Equal("xiaomi-3", h.State.Equalizer!.Value.ActivePresetId);
    }

    [Fact]
    public async Task Custom_curve_is_selected_and_saved()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        // Selecting the custom slot writes 0A to the preset id, and state then holds one custom
        // curve marked selected.
        Assert.True((await h.Advanced.SelectCustomEqualizerAsync(XiaomiProtocol.CustomEqualizerSlotId)).IsSuccess);
        Assert.Equal($"{XiaomiProtocol.EqualizerPresetId}:0A", device.LastWrite());
        Assert.True(Assert.Single(h.State.CustomEqualizers!.Value).IsSelected);

        EqualizerBand[] bands = [new(100, -3), new(1000, 4)];
        var saved = await h.Advanced.SaveCustomEqualizerAsync(new CustomEqualizer(10, "Mine", -6, 6, true, bands));
        Assert.True(saved.IsSuccess, saved.Detail);
        // The value is the band count 02, then each band as a 2-byte frequency and a 1-byte signed
        // gain: 100 as 0064 with -3 as FD, and 1000 as 03E8 with 4 as 04.
        Assert.Equal($"{XiaomiProtocol.CustomEqualizerId}:020064FD03E804", device.LastWrite());
        Assert.Equal(bands, Assert.Single(h.State.CustomEqualizers!.Value).Bands);
    }

    [Fact]
    public async Task Spatial_audio_sets_the_head_tracking_bits()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        // The existing value is 0x02. The written 0x0B keeps that bit alongside the ones head
        // tracking sets.
        device.Configs[XiaomiProtocol.SpatialAudioId] = [0x02];
        Assert.True((await h.Advanced.SetSpatialAudioAsync(SpatialAudioMode.HeadTracking)).IsSuccess);
        Assert.Equal($"{XiaomiProtocol.SpatialAudioId}:0B", device.LastWrite());
        Assert.Equal(SpatialAudioMode.HeadTracking, h.State.Spatial!.Value);
    }

    [Fact]
    public async Task Prompt_volume_is_written_and_read_back()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        Assert.True((await h.Advanced.SetPromptVolumeAsync(7)).IsSuccess);
        Assert.Equal($"{XiaomiProtocol.PromptVolumeId}:07", device.LastWrite());
        Assert.Equal(7, h.State.PromptVolume!.Value);
    }

    /// <summary>
    /// Each toggle is written as 01 to its own config id.
    /// </summary>
    [Theory]
    [InlineData(DeviceToggle.GamingMode, XiaomiProtocol.GamingModeId)]
    [InlineData(DeviceToggle.InEarDetection, XiaomiProtocol.WearDetectionId)]
    [InlineData(DeviceToggle.DualDeviceConnection, XiaomiProtocol.DualConnectionId)]
    public async Task Config_toggle_is_written_and_read_back(DeviceToggle toggle, ushort id)
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        Assert.True((await h.Controller.SetToggleAsync(toggle, true, CancellationToken.None)).IsSuccess);
        Assert.Equal($"{id}:01", device.LastWrite());
        Assert.True(h.State.Toggles[toggle].Value);
    }

    [Fact]
    public async Task Earbud_switching_toggle_goes_through_run_info()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        // The initial read leaves this toggle off. It is not a config value but goes through the
        // wear-detection set opcode.
        Assert.False(h.State.Toggles[DeviceToggle.AutomaticEarbudSwitching].Value);
        Assert.True((await h.Controller.SetToggleAsync(DeviceToggle.AutomaticEarbudSwitching, true, CancellationToken.None)).IsSuccess);
        var set = device.Requests.Last(r => r.OpCode == XiaomiProtocol.WearDetectionSetOpCode);
        Assert.Equal(XiaomiProtocol.WearDetectionPayload(true), set.Payload);
        Assert.True(h.State.Toggles[DeviceToggle.AutomaticEarbudSwitching].Value);
    }

    [Fact]
    public async Task Key_function_writes_one_side_of_one_gesture()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        var assignment = new KeyFunction(EarSide.Left, 0, GestureAction.DoubleSqueeze, XiaomiGestures.NextTrack);
        Assert.True((await h.Advanced.SetKeyFunctionAsync(assignment)).IsSuccess);
        Assert.Equal($"{XiaomiProtocol.GesturesId}:0103FF", device.LastWrite());
        Assert.Contains(assignment, h.State.KeyFunctions!.Value);
        // The write changes only the left side. State keeps the right side's PlayPause from the
        // earlier read.
        Assert.Contains(new KeyFunction(EarSide.Right, 0, GestureAction.DoubleSqueeze, XiaomiGestures.PlayPause), h.State.KeyFunctions.Value);
    }

    /// <summary>
    /// 0x03 means both buds are in the case, so the command rings. 0x04 means the right bud is in
    /// an ear, so it is refused before ringing.
    /// </summary>
    [Theory]
    [InlineData(0x03, true)]   // both buds in the case: rings
    [InlineData(0x04, false)]  // right bud in the ear: refused before any ring
    public async Task Find_earbuds_rings_unless_worn(byte wear, bool rings)
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        device.Configs[XiaomiProtocol.WearDetectionStatusId] = [wear];
        var result = await h.Advanced.FindEarbudsAsync(true);
        Assert.Equal(rings ? CommandStatus.Success : CommandStatus.Rejected, result.Status);
        // A refused request sends no config write at all.
        Assert.Equal(rings, device.Requests.Any(r => r.OpCode == XiaomiProtocol.ConfigWriteStandardOpCode));
        if (rings)
            Assert.Equal($"{XiaomiProtocol.FindEarbudsId}:0103", device.LastWrite());
        Assert.Equal(rings, h.State.IsFindingEarbuds);
    }
}
