/*
 * Drives the EDIFIER controller as the program creates it (registry match → CreateController →
 * InitializeAsync) against EdifierDevice, one test per job: the bytes the headset received and the
 * state its replies produced. The W820NB Double Gold speaks v1 with the selector noise scheme; the
 * W830NB speaks v2 with XOR-ed payloads and the slot scheme; the X5 Pro carries the in-ear switch.
 */
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Edifier;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Edifier;

/// <summary>
/// Each test starts from the bytes the device is preloaded with, changes them where a reply must
/// differ from start-up, and then checks both what the device logged in Received and what the
/// controller state shows afterwards.
/// </summary>
public sealed class EdifierControllerTests
{
    /// <summary>
    /// Each name does two jobs: it is passed to the registry to pick a profile, and Device switches
    /// on it to choose the dialect and the starting values.
    /// </summary>
    private const string W820 = "EDIFIER W820NB Double Gold", W830 = "EDIFIER W830NB", X5 = "EDIFIER X5 Pro";

    /// <summary>
    /// Each Values key is a query command and its array is the reply payload. The first name gets a
    /// v1 device, and any other name falls to a v2 XOR device. Writes during a test replace these
    /// arrays through the device's write-to-query map.
    /// </summary>
    private static EdifierDevice Device(string name) => name switch
    {
        W820 => new EdifierDevice
        {
            Values =
            {
                [0xD0] = [77], [0xCC] = [0x03, 0x08], [0x08] = [1], [0xD3] = [0, 30], [0xF0] = [10, 7], [0xD5] = [0],
            },
        },
        W830 => new EdifierDevice(version2: true, xor: true)
        {
            Values = { [0xD0] = [64], [0xCC] = [0x1B, 0x06], [0x08] = [0, 6], [0xD5] = [1] },
        },
        _ => new EdifierDevice(version2: true, xor: true)
        {
            Values = { [0xF2] = [3, 80, 75, 50], [0xCC] = [0x17, 0x03], [0x08] = [0], [0xFB] = [1] },
        },
    };

    private static async Task<(ControllerHarness Harness, EdifierDevice Device)> StartAsync(string name, EdifierDevice? device = null)
    {
        // Callers may pass their own device; the negotiation tests use this with names that are
        // not among the three constants.
        device ??= Device(name);
        // Experimental features are allowed only for the third name.
        var harness = await ControllerHarness.CreateAsync(EdifierProfiles.CreateBuiltIn(), name, new InMemoryDuplexChannel { Device = device.Answer },
            allowExperimental: name == X5);
        return (harness, device);
    }

    [Fact]
    public async Task Refresh_ReadsBatteryNoiseAndGameMode()
    {
        var (h, d) = await StartAsync(W820);
        await using var _ = h;
        // Start-up reads must finish before Values change and the written log is cleared.
        // Otherwise start-up frames would stay in Written and break the exact three-frame check
        // below.
        await h.WaitUntilAsync(s => s.Toggles.ContainsKey(DeviceToggle.GamingMode) && s.Options.ContainsKey("edifier-power-off-timer"));
        // All three values differ from the start-up ones (77, [0x03, 0x08], [1]), so a passing
        // refresh proves a fresh read.
        d.Values[0xD0] = [60];
        d.Values[0xCC] = [0x02];
        d.Values[0x08] = [0];
        h.Channel.ClearWritten();

        Assert.True((await h.Controller.RefreshAsync(default)).IsSuccess);

        // A refresh sends exactly three empty v1 queries, in this order.
        Assert.Equal([EdifierFrameCodec.Encode(0xD0, []), EdifierFrameCodec.Encode(0xCC, []), EdifierFrameCodec.Encode(0x08, [])], h.Channel.Written);
        Assert.Equal((60, StateSource.Read), (h.State.Battery.Left!.Value.Level, h.State.Battery.Left.Source));
        Assert.Equal(new NoiseControlState(NoiseControlMode.NoiseCancellation), h.State.NoiseControl.Value);
        Assert.False(h.State.Toggles[DeviceToggle.GamingMode].Value);
    }

    [Theory]
    [InlineData(W820, NoiseControlMode.Transparency, "ambient+2", new byte[] { 0x03, 0x08 })]
    [InlineData(W830, NoiseControlMode.NoiseCancellation, "comfort", new byte[] { 0x1B, 0x02 })]
    public async Task SetNoiseControl_WritesProfileOptionAndReadsItBack(string name, NoiseControlMode mode, string level, byte[] wire)
    {
        var (h, d) = await StartAsync(name);
        await using var _ = h;
        // Sets a starting noise value unlike the target, then refreshes, so the later read-back
        // has to reflect the write.
        d.Values[0xCC] = name == W820 ? [0x01] : [0x1B, 0x06];
        Assert.True((await h.Controller.RefreshAsync(default)).IsSuccess);
        var target = new NoiseControlState(mode, level);
        // The target must be one of the profile's offered options, or setting it is not a valid
        // request.
        Assert.Contains(h.State.Profile!.NoiseControlOptions, o => o.Matches(target));

        var result = await h.Controller.SetNoiseControlAsync(target, default);

        Assert.True(result.IsSuccess, result.Detail);
        // The wire bytes are the plain payload after the device removes XOR for v2. Stored under
        // 0xCC, they come back on the read-back.
        Assert.Contains(d.Received, r => r.Command == 0xC1 && r.Payload.SequenceEqual(wire));
        Assert.Equal((target, StateSource.Read), (h.State.NoiseControl.Value, h.State.NoiseControl.Source));
    }

    [Theory]
    [InlineData(W820, DeviceToggle.GamingMode, 0x09)]
    [InlineData(X5, DeviceToggle.InEarDetection, 0xFC)]
    public async Task SetToggle_WritesAndReadsBack(string name, DeviceToggle toggle, byte write)
    {
        var (h, d) = await StartAsync(name);
        await using var _ = h;
        // The toggle only appears once start-up has read it, so the test waits for that.
        await h.WaitUntilAsync(s => s.Toggles.ContainsKey(toggle));
        Assert.Contains(toggle, ((IControllableProfile)h.State.Profile!).Toggles);

        var result = await h.Controller.SetToggleAsync(toggle, false, default);

        Assert.True(result.IsSuccess, result.Detail);
        // A toggle set to false is written as the single byte 0. The device then stores [0] under
        // 0x08 or 0xFB, and the read-back shows false.
        Assert.Contains(d.Received, r => r.Command == write && r.Payload.SequenceEqual(new byte[] { 0 }));
        Assert.False(h.State.Toggles[toggle].Value);
    }

    [Fact]
    public async Task SetKeyFunction_WritesButtonCycleMask()
    {
        var (h, d) = await StartAsync(W820);
        await using var _ = h;
        // The expected wire [10, 5] keeps the first byte 10 that the device first reported under
        // 0xF0 ([10, 7]). The second byte becomes the new function 5.
        var assignment = new KeyFunction(EarSide.Right, 0, GestureAction.SingleSqueeze, 5);

        var result = await h.Advanced.SetKeyFunctionAsync(assignment);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains(d.Received, r => r.Command == 0xF1 && r.Payload.SequenceEqual(new byte[] { 10, 5 }));
        Assert.Equal([assignment], h.State.KeyFunctions.Value);
    }

    [Fact]
    public async Task SetEqualizerPreset_WritesSoundEffect()
    {
        var (h, d) = await StartAsync(W820);
        await using var _ = h;
        Assert.Contains(h.State.Profile!.EqualizerPresets, p => p.Id == "edifier-eq-2");

        var result = await h.Controller.SetEqualizerPresetAsync("edifier-eq-2", default);

        Assert.True(result.IsSuccess, result.Detail);
        // The preset id "edifier-eq-2" travels as payload [2] on 0xC4. The device stores that
        // under 0xD5 and reads it back as raw value 2.
        Assert.Contains(d.Received, r => r.Command == 0xC4 && r.Payload.SequenceEqual(new byte[] { 2 }));
        Assert.Equal(("edifier-eq-2", 2), (h.State.Equalizer.Value.ActivePresetId, h.State.Equalizer.Value.RawPresetValue));
    }

    /// <summary>
    /// A timer of 60 goes out on 0xD1 as [0, 60]. A timer of 0 goes out on 0xD2 with no payload,
    /// and the device then stores [0] under 0xD3 so the option reads 0. Scene 2 is sent as [2, 6],
    /// where 6 is the second byte of the W830 start value [0, 6] under 0x08.
    /// </summary>
    [Theory]
    [InlineData(W820, "edifier-power-off-timer", 60, 0xD1, new byte[] { 0, 60 })]
    [InlineData(W820, "edifier-power-off-timer", 0, 0xD2, new byte[0])]
    [InlineData(W830, "edifier-scene-mode", 2, 0x09, new byte[] { 2, 6 })]
    public async Task SetOption_WritesAndReadsBack(string name, string id, int value, byte write, byte[] wire)
    {
        var (h, d) = await StartAsync(name);
        await using var _ = h;
        await h.WaitUntilAsync(s => s.Options.ContainsKey(id));

        var result = await h.Advanced.SetOptionAsync(id, value);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains(d.Received, r => r.Command == write && r.Payload.SequenceEqual(wire));
        Assert.Equal(value, h.State.Options[id].Value.Value);
    }

    [Fact]
    public async Task Negotiate_LearnsXorFromTheStateReply()
    {
        // The name is not among the constants, and the device answers only 0xF2 in XOR-ed v2.
        // Reading 80, 75 and 50 as left, right and case therefore shows the XOR key was applied to
        // the reply.
        var (h, _) = await StartAsync("EDIFIER Lolli 3", new EdifierDevice(version2: true, xor: true) { Values = { [0xF2] = [3, 80, 75, 50] } });
        await using var __ = h;

        Assert.Equal([80, 75, 50], new[] { h.State.Battery.Left, h.State.Battery.Right, h.State.Battery.Case }.Select(b => b!.Value.Level));
    }

    [Fact]
    public async Task Negotiate_FallsBackToV1AndProbesNoise()
    {
        // A v1 device ignores v2 frames, because its Answer compares byte 1 with 0xEC and returns
        // nothing on a mismatch.
        var device = new EdifierDevice { Values = { [0xF2] = [3, 80, 75, 50], [0xCC] = [0x02] } };
        var (h, _) = await StartAsync("EDIFIER Lolli 3", device);
        await using var __ = h;

        // The first state query goes out as v2 and gets no reply. The same query is then resent in
        // v1.
        Assert.Equal(EdifierFrameCodec.EncodeV2(0xF2, []), h.Channel.Written[0]);
        Assert.Equal(EdifierFrameCodec.Encode(0xF2, []), h.Channel.Written[1]);
        // A [0x02] answer to the noise probe reads as noise cancellation, and the profile gains
        // noise options.
        Assert.Equal(NoiseControlMode.NoiseCancellation, h.State.NoiseControl.Value.Mode);
        Assert.NotEmpty(h.State.Profile!.NoiseControlOptions);
    }
}
