/*
 * Each vivo job driven as the program drives it: the profile from VivoProfiles creates the
 * controller over the in-memory channel, InitializeAsync runs the handshake, registrations and
 * query sweep, and the command then reaches the fake earbuds and comes back as DeviceState.
 */
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Privacy;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Vivo;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Vivo;

/// <summary>
/// Each test starts a fresh FakeVivo and harness. State is then checked both from the frames the
/// fake received and from the controller's published state.
/// </summary>
public sealed class VivoControllerTests
{
    /// <summary>
    /// Picks the built-in profile by model id. The identity's device id carries the host address
    /// the controller reads, so source 0 can be recognised as this device.
    /// </summary>
    private static async Task<ControllerHarness> StartAsync(FakeVivo device, string modelId = "vivo-tws-5")
    {
        var profile = (VivoDeviceProfile)VivoProfiles.CreateBuiltIn().Single(p => p.ModelId == modelId);
        var identity = new DeviceIdentity(FakeVivo.DeviceId, profile.Model.Name, new BluetoothAddress(0xAABBCCDDEEFF));
        return await ControllerHarness.CreateAsync(profile, device.Channel, identity);
    }

    [Fact]
    public async Task RefreshReadsBatteryWearAndFirmware()
    {
        var device = new FakeVivo();
        await using var h = await StartAsync(device);
        // The tables are changed after start, so only RefreshAsync can read these values. 0x80
        // marks the left bud as charging at 20, and 0xFF gives no case level.
        device.Reports[0x0207] = [0x80 | 20, 30, 0xFF];
        // [0, 1] reads as the left bud out of the ear and the right bud in.
        device.Reports[0x020D] = [0, 1];

        Assert.True((await h.Controller.RefreshAsync(default)).IsSuccess);

        // Byte 7 of an encoded frame holds the low byte of the command. The matching write must
        // equal a freshly encoded empty 0x0207 query.
        Assert.Equal(new VivoFrame(0x0207, []).Encode(4), device.Channel.Written.First(w => w[7] == 0x07));
        var s = h.State;
        Assert.Equal(new BatteryReading(20, true), s.Battery.Left!.Value);
        Assert.Equal(new BatteryReading(30, false), s.Battery.Right!.Value);
        Assert.Null(s.Battery.Case);
        Assert.Equal((false, true), (s.Wear.Value.LeftInEar, s.Wear.Value.RightInEar));
        Assert.Equal("2.11.1", s.Firmware.Value.Version);
        // Both values come from the fake's initial tables, where 0x0218 and 0x0230 hold 0.
        Assert.Equal("vivo-eq-0", s.Equalizer.Value.ActivePresetId);
        Assert.Equal(NoiseControlMode.NoiseCancellation, s.NoiseControl.Value.Mode);
    }

    [Fact]
    public async Task AnswersTheTimeRequest()
    {
        var device = new FakeVivo();
        await using var h = await StartAsync(device);

        // The lower bound is taken before the request and the upper bound after the reply, so a
        // change of year in between still passes.
        var year = DateTime.Now.Year;
        // The device sends the 0x8509 request without being asked. The controller must answer it
        // with a 0x0509 write.
        device.Channel.Send(new VivoFrame(0x8509, []).Encode(4));
        await InMemoryDuplexChannel.WaitUntilAsync(() => device.Last(0x0509) is not null);

        var time = device.Last(0x0509)!.Payload;
        Assert.Equal(7, time.Length);
        // The first two payload bytes are read as the century and the year within it, and must
        // give the current year.
        Assert.InRange(time[0] * 100 + time[1], year, DateTime.Now.Year);
    }

    [Fact]
    public async Task SetNoiseControlWritesTheModeByte()
    {
        var device = new FakeVivo();
        await using var h = await StartAsync(device);

        var result = await h.Controller.SetNoiseControlAsync(new NoiseControlState(NoiseControlMode.Transparency), default);

        Assert.True(result.IsSuccess, result.Detail);
        // The fake echoes the write as 0x8230. That echo is what makes the state source
        // WriteConfirmed.
        Assert.Equal([2], device.Last(0x0130)!.Payload);
        Assert.Equal(NoiseControlMode.Transparency, h.State.NoiseControl.Value.Mode);
        Assert.Equal(StateSource.WriteConfirmed, h.State.NoiseControl.Source);
    }

    [Fact]
    public async Task SetEqualizerPresetWritesTheEffect()
    {
        var device = new FakeVivo();
        await using var h = await StartAsync(device);

        Assert.True((await h.Controller.SetEqualizerPresetAsync("vivo-eq-2", default)).IsSuccess);

        Assert.Equal([2], device.Last(0x0118)!.Payload);
        Assert.Equal(new EqualizerState("vivo-eq-2", 2), h.State.Equalizer.Value);
    }

    [Theory]
    [InlineData("vivo-tws-3e", DeviceToggle.InEarDetection, (ushort)0x0103, false)]
    [InlineData("vivo-tws-5", DeviceToggle.LowLatency, (ushort)0x0151, true)]
    public async Task SetToggleWritesAndConfirms(string modelId, DeviceToggle toggle, ushort command, bool enabled)
    {
        var device = new FakeVivo();
        await using var h = await StartAsync(device, modelId);
        // The toggle must be offered by this model's profile before it can be set.
        Assert.Contains(toggle, ((IControllableProfile)h.State.Profile!).Toggles);

        var result = await h.Controller.SetToggleAsync(toggle, enabled, default);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Equal([enabled ? (byte)1 : (byte)0], device.Last(command)!.Payload);
        Assert.Equal(enabled, h.State.Toggles[toggle].Value);
    }

    [Fact]
    public async Task FindEarbudsRingsAndStops()
    {
        var device = new FakeVivo();
        await using var h = await StartAsync(device);

        Assert.True((await h.Advanced.FindEarbudsAsync(true)).IsSuccess);
        // Start writes 1 to 0x0120, and the fake echoes it as 0x8120.
        Assert.Equal([1], device.Last(0x0120)!.Payload);
        Assert.True(h.State.IsFindingEarbuds);

        Assert.True((await h.Advanced.FindEarbudsAsync(false)).IsSuccess);
        Assert.False(h.State.IsFindingEarbuds);
    }

    /// <summary>
    /// In the Right row, function 3 is written as 0x13, which the fake stores in the second tap
    /// byte. In the Left row, 05 and 0A come from the 0x0231 table [5, 11, 10], with only the
    /// middle slot replaced by 8.
    /// </summary>
    [Theory]
    [InlineData(EarSide.Right, 0, GestureAction.DoubleSqueeze, 3, (ushort)0x0102, "13")]
    [InlineData(EarSide.Both, 0, GestureAction.SqueezeAndHold, 3, (ushort)0x0150, "0303")]
    [InlineData(EarSide.Left, 1, GestureAction.SqueezeAndHold, 8, (ushort)0x0131, "05080A")]
    public async Task SetKeyFunctionWritesTheSlot(EarSide side, int button, GestureAction action, int function, ushort command, string payload)
    {
        var device = new FakeVivo();
        await using var h = await StartAsync(device, "vivo-tws-3e");
        var assignment = new KeyFunction(side, button, action, function);

        var result = await h.Advanced.SetKeyFunctionAsync(assignment);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Equal(payload, Convert.ToHexString(device.Last(command)!.Payload));
        Assert.Contains(assignment, h.State.KeyFunctions.Value);
    }

    /// <summary>
    /// A connect or disconnect writes every source's address and state, changing only the target's
    /// state: Phone goes from 00 to 02, or Tablet from 01 to 00. A remove writes the target's
    /// address and then the host's.
    /// </summary>
    [Theory]
    [InlineData(MultiConnectOperation.Connect, 1, (ushort)0x014A, "001A7DDA7113021122334455660221222324252601", SourceDeviceState.Connected)]
    [InlineData(MultiConnectOperation.Disconnect, 2, (ushort)0x014A, "001A7DDA7113021122334455660021222324252600", SourceDeviceState.Disconnected)]
    [InlineData(MultiConnectOperation.Remove, 1, (ushort)0x014D, "112233445566001A7DDA7113", -1)]
    public async Task MultiConnectChangesOneSource(MultiConnectOperation operation, int index, ushort command, string payload, int state)
    {
        var device = new FakeVivo();
        await using var h = await StartAsync(device);
        var address = h.State.SourceDevices.Value[index].Address;
        // Source 0 is the Host address taken from DeviceId, so it is marked as this device.
        Assert.True(h.State.SourceDevices.Value[0].IsThisDevice);

        var result = await h.Advanced.MultiConnectAsync(operation, address);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Equal(payload, Convert.ToHexString(device.Last(command)!.Payload));
        var after = h.State.SourceDevices.Value.FirstOrDefault(d => d.Address.SequenceEqual(address));
        // -1 stands for a source that no longer appears in the list after removal.
        Assert.Equal(state, after?.State ?? -1);
    }
}
