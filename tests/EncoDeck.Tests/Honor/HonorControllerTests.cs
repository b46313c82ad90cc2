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
    private static readonly byte[] Ack = [0x7F, 4, 0x00, 0x01, 0x86, 0xA0];

    /// <summary>The earbuds' settings and their answer to every command the controller sends.</summary>
    private sealed class Earbuds
    {
        private readonly MbbFrameCodec _in = new(), _out = new();
        public byte[] Battery = [80, 70, 50], Charging = [0, 0, 1];
        public byte NoiseLevel = 0, NoiseMode = 0, Wear = 1, Dual = 1, Eq = 4;

        public IEnumerable<byte[]> Answer(byte[] written) =>
            _in.Feed(written).SelectMany(Reply).Select(r => _out.Encode(r.Command, r.Payload)).ToList();

        private IEnumerable<(ushort Command, byte[] Payload)> Reply(HuaweiFrame frame)
        {
            var value = HuaweiWire.ParseTlv(frame.Payload).GetValueOrDefault((byte)1);
            switch (frame.Command)
            {
                case 0x0108: yield return (0x0108, [2, 3, .. Battery, 3, 3, .. Charging]); break;
                case 0x2B2A: yield return (0x2B2A, [1, 2, NoiseLevel, NoiseMode]); break;
                case 0x2B04: (NoiseMode, NoiseLevel) = (value![0], value[1]); yield return (0x2B04, Ack); break;
                case 0x2B11: yield return (0x2B11, [1, 1, Wear]); break;
                case 0x2B10: Wear = value![0]; yield return (0x2B10, Ack); break;
                case 0x2B2E: yield return (0x2B2E, [1, 1, Dual]); break;
                case 0x2B2F: Dual = value![0]; yield return (0x2B2F, Ack); break;
                case 0x2B6D: yield return (0x2B6D, [1, 1, Eq, 2, 3, 0, 4, 5]); break;
                case 0x2B6E: Eq = value![0]; yield return (0x2B6E, Ack); break;
            }
        }
    }

    private static async Task<(ControllerHarness Harness, Earbuds Device)> StartAsync(string name)
    {
        var device = new Earbuds();
        return (await ControllerHarness.CreateAsync(HonorProfiles.CreateBuiltIn(), name, new InMemoryDuplexChannel { Device = device.Answer }), device);
    }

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
        h.Channel.ClearWritten();

        var result = await h.Controller.RefreshAsync(CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.True(Wrote(h, 0x0108, 1, 0, 2, 0, 3, 0) && Wrote(h, 0x2B2A, 1, 0) && Wrote(h, 0x2B11, 1, 0) && Wrote(h, 0x2B2E, 1, 0));
        var b = h.State.Battery;
        Assert.Equal([new(40, true), new(45, false), new BatteryReading(70, true)], new[] { b.Left!.Value, b.Right!.Value, b.Case!.Value });
        Assert.Equal(new NoiseControlState(NoiseControlMode.NoiseCancellation, "dynamic"), h.State.NoiseControl.Value);
        Assert.False(h.State.Toggles[DeviceToggle.InEarDetection].Value);
        Assert.False(h.State.Toggles[DeviceToggle.DualDeviceConnection].Value);
    }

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
        Assert.True(h.State.Toggles[toggle].Value);

        var result = await h.Controller.SetToggleAsync(toggle, false, CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.True(Wrote(h, command, 1, 1, 0));
        Assert.False(h.State.Toggles[toggle].Value);
    }

    [Fact]
    public async Task SetEqualizerPreset_OffersReportedPresetsAndConfirms()
    {
        var (h, _) = await StartAsync("HONOR Earbuds 3i");
        await using var __ = h;
        Assert.Equal(["0", "4", "5"], h.State.Profile!.EqualizerPresets.Select(p => p.Id));
        Assert.Equal("4", h.State.Equalizer.Value.ActivePresetId);

        var result = await h.Controller.SetEqualizerPresetAsync("5", CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.True(Wrote(h, 0x2B6E, 1, 1, 5));
        Assert.Equal("5", h.State.Equalizer.Value.ActivePresetId);
    }
}
