/*
 * One test per OPPO job: the Enco X4 profile is matched by name from OppoDeviceProfile.CreateBuiltIn,
 * its controller is created and initialised over the in-memory channel, and each call must put the
 * expected frame on the wire and turn the earbuds' answer into DeviceState.
 */
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Oppo;
using EncoDeck.Protocol.Oppo.Models;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Oppo;

public sealed class OppoJobTests
{
    /// <summary>
    /// Setup runs before the harness starts, so Refuse entries already apply during initialisation.
    /// Clear then forgets the start-up traffic, so Payloads sees only the frames the test itself
    /// causes.
    /// </summary>
    private static async Task<(ControllerHarness H, OppoTestDevice Device)> StartAsync(Action<OppoTestDevice>? setup = null, bool expectInitialized = true)
    {
        var device = new OppoTestDevice();
        setup?.Invoke(device);
        var harness = await ControllerHarness.CreateAsync(OppoDeviceProfile.CreateBuiltIn(), "OPPO Enco X4",
            new InMemoryDuplexChannel { Device = device.Answer }, expectInitialized: expectInitialized);
        device.Clear();
        return (harness, device);
    }

    [Fact]
    public async Task Initialize_and_refresh_read_battery_firmware_noise_equalizer_and_toggles()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        Assert.IsType<OppoDeviceController>(h.Controller);
        // These values come from the test device's canned replies. Its battery pairs give left 80
        // and case 50 | 0x80, and the top bit is read as charging. Its firmware string reports 116
        // for the earbuds.
        Assert.Equal(80, h.State.Battery.Left!.Value.Level);
        Assert.Equal(new BatteryReading(50, true), h.State.Battery.Case!.Value);
        Assert.Equal("116", h.State.Firmware.Value.Version);
        Assert.Equal(NoiseControlMode.Transparency, h.State.NoiseControl.Value.Mode);
        Assert.Equal("dynaudio-original", h.State.Equalizer.Value.ActivePresetId);
        // Both toggles come from the device's feature table, where every preset feature is 1.
        Assert.True(h.State.Toggles[DeviceToggle.InEarDetection].Value);
        Assert.True(h.State.Toggles[DeviceToggle.DualDeviceConnection].Value);

        // Only the device value changes. The refresh must query 0x0106 again for the left level to
        // become 40.
        device.BatteryLeft = 40;
        Assert.True((await h.Controller.RefreshAsync(default)).IsSuccess);
        Assert.NotEmpty(device.Payloads(0x0106));
        Assert.Equal(40, h.State.Battery.Left!.Value.Level);
    }

    [Fact]
    public async Task Generic_profile_subscribes_to_its_events()
    {
        var device = new OppoTestDevice();
        var identity = ControllerHarness.Identity("OPPO Enco Free");
        // The registry's match for "OPPO Enco Free" must be a generic profile. No Clear happens
        // here, so the subscribe frame sent during initialisation is still recorded.
        var profile = (OppoDeviceProfile)new DeviceProfileRegistry(OppoDeviceProfile.CreateBuiltIn()).Match(identity)!;
        Assert.True(profile.IsGeneric);
        await using var h = await ControllerHarness.CreateAsync(profile, new InMemoryDuplexChannel { Device = device.Answer }, identity);
        Assert.Equal([1, 1], device.Payloads(OppoCommand.SubscribeEvents).Single());
    }

    [Fact]
    public async Task Handshake_refused_fails_initialize()
    {
        // The handshake 0x0100 is answered with status 1 instead of the capability bitmap.
        // Initialisation then fails and no capabilities are set.
        var (h, device) = await StartAsync(d => d.Refuse[0x0100] = 1, expectInitialized: false);
        await using var _ = h;
        Assert.False(h.Initialized);
        Assert.Null(h.State.ControlCapabilities);
    }

    [Fact]
    public async Task Noise_control_level_is_written_and_read_back()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        var result = await h.Controller.SetNoiseControlAsync(new NoiseControlState(NoiseControlMode.NoiseCancellation, "deep"), default);
        Assert.True(result.IsSuccess, result.Detail);
        // The payload is 1 (noise modes), then 1, then the mode bitmap 0x10. The device stores
        // that bitmap, so the read-back confirms the write.
        Assert.Equal([1, 1, 0x10], device.Payloads(0x0404).Last());
        Assert.Equal(new NoiseControlState(NoiseControlMode.NoiseCancellation, "deep"), h.State.NoiseControl.Value);
        Assert.Equal(StateSource.WriteConfirmed, h.State.NoiseControl.Source);
    }

    [Fact]
    public async Task Equalizer_preset_selects_its_slot()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        Assert.True((await h.Controller.SetEqualizerPresetAsync("pure-vocals", default)).IsSuccess);
        // The "pure-vocals" preset is slot 2, sent as a single byte.
        Assert.Equal([2], device.Payloads(0x0406).Single());
        Assert.Equal(new EqualizerState("pure-vocals", 2), h.State.Equalizer.Value);
    }

    [Fact]
    public async Task Custom_equalizer_add_save_select_delete()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        var eq = h.Advanced;
        Assert.True((await eq.AddCustomEqualizerAsync()).IsSuccess);
        // Action 1 adds a preset. The device gives it the highest existing id plus one, so the
        // first added preset after "Mine" (id 1) gets id 2.
        Assert.Equal(1, device.Payloads(0x0418).Last()[0]);
        Assert.Equal(2, h.State.CustomEqualizers.Value.Count);

        var added = h.State.CustomEqualizers.Value.Single(p => p.Id == 2);
        var saved = added with { Name = "Bass", Bands = [.. added.Bands.Select(b => b with { Gain = 9 })] };
        Assert.True((await eq.SaveCustomEqualizerAsync(saved)).IsSuccess);
        // The first nine bytes are: action 2, the gain range 0xFA and 6 (that is -6..6), id 2,
        // name length 4, then "Bass".
        Assert.Equal([2, 0xFA, 6, 2, 4, .. "Bass"u8], device.Payloads(0x0418).Last()[..9]);
        // The requested gain of 9 ends up as 6, the top of the -6..6 range.
        Assert.All(h.State.CustomEqualizers.Value.Single(p => p.Id == 2).Bands, b => Assert.Equal(6, b.Gain));

        Assert.True((await eq.SelectCustomEqualizerAsync(1)).IsSuccess);
        Assert.True(h.State.CustomEqualizers.Value.Single(p => p.Id == 1).IsSelected);

        Assert.True((await eq.DeleteCustomEqualizerAsync(2)).IsSuccess);
        // Action 3 deletes the preset.
        Assert.Equal(3, device.Payloads(0x0418).Last()[0]);
        Assert.DoesNotContain(h.State.CustomEqualizers.Value, p => p.Id == 2);
    }

    [Fact]
    public async Task Toggle_writes_its_feature_id()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        Assert.True((await h.Controller.SetToggleAsync(DeviceToggle.InEarDetection, false, default)).IsSuccess);
        // In-ear detection is feature 4, and switching it off writes [4, 0].
        Assert.Equal([4, 0], device.Payloads(0x0403).Single());
        Assert.False(h.State.Toggles[DeviceToggle.InEarDetection].Value);
    }

    [Fact]
    public async Task Refused_write_is_rolled_back_with_the_device_reason()
    {
        // Status 14 to the toggle write maps to the wear-required detail. The optimistic change
        // must be rolled back, the pending command dropped and the error recorded.
        var (h, device) = await StartAsync(d => d.Refuse[0x0403] = 14);
        await using var _ = h;
        var result = await h.Controller.SetToggleAsync(DeviceToggle.InEarDetection, false, default);
        Assert.Equal(CommandStatus.Rejected, result.Status);
        Assert.Equal(OppoDeviceController.WearRequiredDetail, result.Detail);
        Assert.True(h.State.Toggles[DeviceToggle.InEarDetection].Value);
        Assert.Empty(h.State.PendingCommands);
        Assert.Equal(CommandStatus.Rejected, h.State.LastError!.Status);
    }

    [Fact]
    public async Task Key_function_is_assigned()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        var key = new KeyFunction(EarSide.Left, 1, GestureAction.SingleSqueeze, 1);
        Assert.True((await h.Advanced.SetKeyFunctionAsync(key)).IsSuccess);
        // The device replaces the stored key whose first three bytes match the new one. The left
        // single-squeeze entry [1, 1, 1, 0] becomes [1, 1, 1, 1].
        Assert.Equal([1, 1, 1, 1, 1], device.Payloads(0x0401).Single());
        Assert.Contains(key, h.State.KeyFunctions.Value);
    }

    [Fact]
    public async Task Spatial_head_tracking_turns_hi_res_off_and_head_motion_is_set()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        Assert.True((await h.Advanced.SetSpatialAudioAsync(SpatialAudioMode.HeadTracking)).IsSuccess);
        // Head tracking first writes feature 24 (hi-res) off and only then writes spatial mode 2.
        // The hi-res toggle therefore reads false afterwards.
        Assert.Equal([24, 0], device.Payloads(0x0403).Single());
        Assert.Equal([2], device.Payloads(0x0422).Single());
        Assert.Equal(SpatialAudioMode.HeadTracking, h.State.Spatial.Value);
        Assert.False(h.State.Toggles[DeviceToggle.HiRes].Value);

        Assert.True((await h.Advanced.SetHeadMotionTypeAsync(1)).IsSuccess);
        Assert.Equal([1], device.Payloads(0x0431).Single());
        Assert.Equal(1, h.State.HeadMotionType.Value);
    }

    [Fact]
    public async Task Game_sound_type_is_selected()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        Assert.True((await h.Advanced.SetGameSoundAsync(3)).IsSuccess);
        // Game sound type 3 is written followed by a 1.
        Assert.Equal([3, 1], device.Payloads(0x0423).Single());
        Assert.Equal(3, h.State.GameSound.Value.SelectedType);
    }

    [Fact]
    public async Task Prompt_volume_is_set()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        Assert.True((await h.Advanced.SetPromptVolumeAsync(8)).IsSuccess);
        Assert.Equal([8], device.Payloads(0x0427).Single());
        Assert.Equal(8, h.State.PromptVolume.Value);
    }

    [Fact]
    public async Task Bass_engine_level_is_set_within_the_reported_range()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        Assert.True((await h.Advanced.SetBassEngineLevelAsync(7)).IsSuccess);
        // The device reports a bass range of 0..10. The write repeats those bounds before the
        // level: [0, 10, 7].
        Assert.Equal([0, 10, 7], device.Payloads(0x041B).Single());
        Assert.Equal(new BassEngineState(0, 10, 7), h.State.BassEngine.Value);
    }

    [Fact]
    public async Task Find_earbuds_starts_and_stops_ringing()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        Assert.True((await h.Advanced.FindEarbudsAsync(true)).IsSuccess);
        Assert.True(h.State.IsFindingEarbuds);
        Assert.True((await h.Advanced.FindEarbudsAsync(false)).IsSuccess);
        Assert.False(h.State.IsFindingEarbuds);
        // One write each, in call order: 1 starts the ringing and 0 stops it.
        Assert.Equal([[1], [0]], device.Payloads(0x0400));
    }

    [Fact]
    public async Task Fit_test_result_arrives_as_an_event()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        // The device first acknowledges 0x0405 and then sends a separate device event. The fit
        // result and the end of the running flag come from that event.
        Assert.True((await h.Advanced.RunFitTestAsync()).IsSuccess);
        Assert.Equal([1], device.Payloads(0x0405).Single());
        Assert.Equal(new FitTestResult(FitQuality.Good, FitQuality.Poor), h.State.FitTest);
        Assert.False(h.State.IsFitTestRunning);
    }

    [Fact]
    public async Task Multipoint_connect_and_preferred_device()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        var phone = h.State.SourceDevices.Value.Single();
        // The address is in display order here, although the device's source list carries it
        // reversed on the wire.
        Assert.Equal([0xA0, 0, 0, 0, 0, 1], phone.Address);

        Assert.True((await h.Advanced.MultiConnectAsync(MultiConnectOperation.Connect, phone.Address)).IsSuccess);
        // Connect sends operation 1 and the address in display order. The device matches it and
        // marks that source connected with state 2.
        Assert.Equal([1, 0xA0, 0, 0, 0, 0, 1], device.Payloads(0x0429).Single());
        Assert.True(h.State.SourceDevices.Value.Single().IsConnected);

        Assert.True((await h.Advanced.SetPreferredDeviceAsync(phone.Address)).IsSuccess);
        // Operation 4 with a 1 sets the preferred device. The read-back reply reverses the
        // address, yet state still shows display order.
        Assert.Equal([4, 1, 0xA0, 0, 0, 0, 0, 1], device.Payloads(0x0429).Last());
        Assert.Equal(phone.Address, h.State.PreferredDevice.Value.Address);
    }

    [Fact]
    public async Task Le_br_switch_is_written_and_read_back()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        Assert.True((await h.Advanced.SetLeBrSwitchAsync(true)).IsSuccess);
        // Enabling the switch writes a single 1.
        Assert.Equal([1], device.Payloads(0x0433).Single());
        Assert.True(h.State.LeAudioSwitch.Value.Enabled);
    }

    [Fact]
    public async Task Noise_cycle_of_one_earbud_is_written()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        // Bits 1 and 11 make 0x802. The payload is 2 (cycle), earbud byte 3 for the left side,
        // then the mask little-endian as 0x02 0x08.
        Assert.True((await h.Advanced.SetNoiseCycleAsync(EarSide.Left, (1u << 1) | (1u << 11))).IsSuccess);
        Assert.Equal([2, 3, 0x02, 0x08], device.Payloads(0x0404).Single());
        Assert.Equal(0x802u, h.State.NoiseCycle.Value.LeftMask);
    }
}
