/*
 * HONOR jobs end to end: the profile is matched from the built-in set by device name, creates the
 * controller over the in-memory channel and runs it up; the far end answers each written frame the
 * way the earbuds do, with frames built by the MBB codec the brand speaks.
 */
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Honor;
using EncoDeck.Protocol.Brands.Huawei;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Honor;

public sealed class HonorControllerTests
{
    /// <summary>
    /// Creates a fresh HonorEarbuds per test and installs its Answer as the channel's Device
    /// callback, so every chunk the controller writes is answered at once; the device is returned
    /// so a test can change its fields after startup and before the step it checks.
    /// </summary>
    private static async Task<(ControllerHarness Harness, HonorEarbuds Device)> StartAsync(string name)
    {
        var device = new HonorEarbuds();
        return (await ControllerHarness.CreateAsync(HonorProfiles.CreateBuiltIn(), name, new InMemoryDuplexChannel { Device = device.Answer }), device);
    }

    /// <summary>
    /// Re-encodes the expected command with a new MbbFrameCodec and looks for one written chunk
    /// equal to it byte for byte; a frame split over two writes, or written together with another
    /// frame, would not be found.
    /// </summary>
    private static bool Wrote(ControllerHarness h, ushort command, params byte[] payload)
    {
        var frame = new MbbFrameCodec().Encode(command, payload);
        return h.Channel.Written.Any(w => w.AsSpan().SequenceEqual(frame));
    }

    [Fact]
    public async Task Refresh_ReadsBatteryNoiseWearAndDualIntoState()
    {
        var (h, device) = await StartAsync("HONOR Earbuds 3 Pro");
        await using var _ = h;
        (device.Battery, device.Charging, device.NoiseLevel, device.NoiseMode, device.Wear, device.Dual) = ([40, 45, 70], [1, 0, 1], 3, 1, 0, 0);
        // Clearing drops the frames sent during startup, so the Wrote checks below see only what
        // RefreshAsync sends.
        h.Channel.ClearWritten();

        var result = await h.Controller.RefreshAsync(CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // Each read request is a TLV payload of types with zero length, for example 1,0 for type 1
        // alone; the battery read asks for types 1, 2 and 3 in one frame.
        Assert.True(Wrote(h, 0x0108, 1, 0, 2, 0, 3, 0) && Wrote(h, 0x2B2A, 1, 0) && Wrote(h, 0x2B11, 1, 0) && Wrote(h, 0x2B2E, 1, 0));
        var b = h.State.Battery;
        // The device reports levels 40, 45, 70 with charging flags 1, 0, 1, which map in order to
        // left, right and case: 40 charging, 45 not, 70 charging.
        Assert.Equal([new(40, true), new(45, false), new BatteryReading(70, true)], new[] { b.Left!.Value, b.Right!.Value, b.Case!.Value });
        // The noise reply is 1,2,3,1, level 3 before mode 1, and the controller reads that pair as
        // noise cancellation at the "dynamic" level.
        Assert.Equal(new NoiseControlState(NoiseControlMode.NoiseCancellation, "dynamic"), h.State.NoiseControl.Value);
        // Wear and Dual were set to 0, so both toggles read as off.
        Assert.False(h.State.Toggles[DeviceToggle.InEarDetection].Value);
        Assert.False(h.State.Toggles[DeviceToggle.DualDeviceConnection].Value);
    }

    /// <summary>
    /// The write payload is TLV type 1 with two bytes, mode first and level second, the reverse of
    /// the read reply; with no level, Transparency sends 0xFF as the second byte, and the test then
    /// checks only the mode.
    /// </summary>
    [Theory]
    [InlineData(NoiseControlMode.NoiseCancellation, "ultra", new byte[] { 1, 2, 1, 2 })]
    [InlineData(NoiseControlMode.Transparency, null, new byte[] { 1, 2, 2, 0xFF })]
    public async Task SetNoiseControl_WritesModeAndLevelAndConfirms(NoiseControlMode mode, string? level, byte[] payload)
    {
        var (h, _) = await StartAsync("HONOR Earbuds 3 Pro");
        await using var __ = h;

        var result = await h.Controller.SetNoiseControlAsync(new(mode, level), CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.True(Wrote(h, 0x2B04, payload));
        Assert.Equal(mode, h.State.NoiseControl.Value.Mode);
        if (level is not null) Assert.Equal(level, h.State.NoiseControl.Value.LevelId);
    }

    [Theory]
    [InlineData(DeviceToggle.InEarDetection, (ushort)0x2B10)]
    [InlineData(DeviceToggle.DualDeviceConnection, (ushort)0x2B2F)]
    public async Task SetToggle_WritesItsOwnCommandAndConfirms(DeviceToggle toggle, ushort command)
    {
        var (h, _) = await StartAsync("HONOR Earbuds 3 Pro");
        await using var __ = h;
        // The earbuds start with Wear and Dual at 1, so each toggle starts on and the switch to
        // false is visible.
        Assert.True(h.State.Toggles[toggle].Value);

        var result = await h.Controller.SetToggleAsync(toggle, false, CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // TLV type 1, length 1, value 0; the earbuds store that value, so a later read of the same
        // setting reports it off too.
        Assert.True(Wrote(h, command, 1, 1, 0));
        Assert.False(h.State.Toggles[toggle].Value);
    }

    [Fact]
    public async Task SetEqualizerPreset_OffersReportedPresetsAndConfirms()
    {
        // For this name the presets come from the earbuds' 0x2B6D reply, whose type 1 holds the
        // active preset 4 and type 2 the three ids 0, 4 and 5.
        var (h, _) = await StartAsync("HONOR Earbuds 3i");
        await using var __ = h;
        Assert.Equal(["0", "4", "5"], h.State.Profile!.EqualizerPresets.Select(p => p.Id));
        Assert.Equal("4", h.State.Equalizer.Value.ActivePresetId);

        var result = await h.Controller.SetEqualizerPresetAsync("5", CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // The preset id "5" goes out as the single byte 5 under TLV type 1.
        Assert.True(Wrote(h, 0x2B6E, 1, 1, 5));
        Assert.Equal("5", h.State.Equalizer.Value.ActivePresetId);
    }
}
