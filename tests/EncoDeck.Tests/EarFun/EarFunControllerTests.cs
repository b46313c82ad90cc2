/*
 * Drives the EarFun controller as the program creates it (registry match → CreateController →
 * InitializeAsync) against EarFunDevice, one test per job: the bytes the earbuds received and the
 * state their replies produced. The GAIA EarFun Air Pro 5 carries most jobs; the native Air 2 NC
 * covers the native battery and charging reports and spatial audio.
 */
using System.Text;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.EarFun;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.EarFun;

public sealed class EarFunControllerTests
{
    /// <summary>
    /// Follows the program's path: the registry matches the profile by name, then the harness
    /// creates and initialises the controller. A name that matches nothing yields null here, and
    /// profile.Model then throws. Setup runs before the harness starts, so the start-up reads
    /// already see its values.
    /// </summary>
    private static async Task<(ControllerHarness Harness, EarFunDevice Device)> StartAsync(string name, Action<EarFunDevice> setup)
    {
        var identity = ControllerHarness.Identity(name);
        var profile = (EarFunProfile)new DeviceProfileRegistry(EarFunProfiles.CreateBuiltIn()).Match(identity)!;
        var device = new EarFunDevice(profile.Model);
        setup(device);
        var harness = await ControllerHarness.CreateAsync(profile, new InMemoryDuplexChannel { Device = device.Answer }, identity);
        return (harness, device);
    }

    /// <summary>EarFun Air Pro 5 (GAIA, tw700) with every report answered.</summary>
    private static Task<(ControllerHarness Harness, EarFunDevice Device)> StartGaiaAsync() => StartAsync("EarFun Air Pro 5", d =>
    {
        d.Values[d.Read(EarFunSetting.Firmware)] = Encoding.ASCII.GetBytes("1.2.3");
        d.Values[d.Read(EarFunSetting.Battery)] = [80];
        d.Values[d.Read(EarFunSetting.RightBattery)] = [70];
        d.Values[d.Read(EarFunSetting.Case)] = [0x80 | 50];
        d.Values[d.Read(EarFunSetting.Noise)] = [1];
        d.Values[d.Read(EarFunSetting.Game)] = [1];
        d.Values[d.Read(EarFunSetting.Dual)] = [1];
        d.Values[d.Read(EarFunSetting.Wear)] = [0];
        d.Values[d.Read(EarFunSetting.Prompt)] = [1];
        d.Values[d.Read(EarFunSetting.Find)] = [0];
        d.Values[d.Read(EarFunSetting.Sub)] = [4];
        d.Values[d.Read(EarFunSetting.Ambient)] = [1];
        d.Values[d.Read(EarFunSetting.AutoOff)] = [2];
        d.Values[d.Read(EarFunSetting.Mic)] = [1];
        d.Values[d.Read(EarFunSetting.Quality)] = [2];
        d.Values[d.Read(EarFunSetting.TouchLock)] = [2];
        // The refresh test reads slot 3 of these bytes as Right, index 0, DoubleSqueeze, function
        // 2. The key-function test expects slot 2 at function 2 as well.
        d.Values[EarFunGestures.Read(d.Model)] = [0, 1, 0, 1, 0, 2, 0, 2, 0, 3, 0, 3, 0, 4, 0, 4];
        // The first argument of Source comes back as the first address byte, which the tests use
        // to tell the two entries apart. Phone is connected and Tablet is not.
        d.Sources.Add(EarFunDevice.Source(1, "Phone", true, 0xA1, 0xA2, 0xA3));
        d.Sources.Add(EarFunDevice.Source(2, "Tablet", false, 0xB1, 0xB2, 0xB3));
    });

    /// <summary>EarFun Air 2 NC (native) answering firmware and battery, plus what <paramref name="setup"/> adds.</summary>
    private static Task<(ControllerHarness Harness, EarFunDevice Device)> StartNativeAsync(Action<EarFunDevice> setup) => StartAsync("EarFun Air 2 NC", d =>
    {
        d.Values[d.Read(EarFunSetting.Firmware)] = Encoding.ASCII.GetBytes("0.9.4");
        // Two battery bytes: refresh reads 55 as left and 66 as right.
        d.Values[d.Read(EarFunSetting.Battery)] = [55, 66];
        setup(d);
    });

    /// <summary>
    /// Battery and noise change after start-up, so the expected values prove the refresh read them
    /// again; noise 2 becomes Transparency. Source devices and key functions are waited for rather
    /// than checked at once.
    /// </summary>
    [Fact]
    public async Task Refresh_Gaia_ReadsEveryReport()
    {
        var (h, d) = await StartGaiaAsync();
        await using var _ = h;
        d.Values[d.Read(EarFunSetting.Battery)] = [60];
        d.Values[d.Read(EarFunSetting.Noise)] = [2];

        Assert.True((await h.Controller.RefreshAsync(default)).IsSuccess);
        await h.WaitUntilAsync(s => s.SourceDevices is { Value.Count: 2 } && s.KeyFunctions is not null);

        Assert.Contains(d.Received, r => r.Command == d.Read(EarFunSetting.Noise));
        var s = h.State;
        Assert.Equal("1.2.3", s.Firmware.Value.Version);
        Assert.Equal((60, StateSource.Read), (s.Battery.Left!.Value.Level, s.Battery.Left.Source));
        Assert.Equal(70, s.Battery.Right!.Value.Level);
        Assert.Equal((50, true), (s.Battery.Case!.Value.Level, s.Battery.Case.Value.IsCharging));
        Assert.Equal(NoiseControlMode.Transparency, s.NoiseControl.Value.Mode);
        Assert.True(s.Toggles[DeviceToggle.GamingMode].Value);
        Assert.True(s.Toggles[DeviceToggle.DualDeviceConnection].Value);
        Assert.True(s.Toggles[DeviceToggle.InEarDetection].Value);
        Assert.True(s.Toggles[DeviceToggle.AptX].Value);
        Assert.False(s.Toggles[DeviceToggle.Ldac].Value);
        Assert.Equal(75, s.PromptVolume.Value);
        Assert.False(s.IsFindingEarbuds);
        Assert.Equal(4, s.Options["earfun-sub"].Value.Value);
        Assert.Equal(1, s.Options["earfun-ambient"].Value.Value);
        Assert.Equal(2, s.Options["earfun-autooff"].Value.Value);
        Assert.Equal(1, s.Options["earfun-mic"].Value.Value);
        Assert.Equal(2, s.Options["earfun-touchlock"].Value.Value);
        Assert.Equal(new KeyFunction(EarSide.Right, 0, GestureAction.DoubleSqueeze, 2), s.KeyFunctions.Value[3]);
        Assert.Equal([(1, true), (2, false)], s.SourceDevices.Value.Select(x => ((int)x.Address[0], x.IsConnected)));
    }

    /// <summary>
    /// The last frame whose third byte is 0x14 must be the empty 0x1014 request. Charging 0x02 is
    /// expected as left charging and right not. Case charging 1 and spatial 2 give a charging case
    /// and HeadTracking.
    /// </summary>
    [Fact]
    public async Task Refresh_Native_ReadsBatteryChargingAndSpatial()
    {
        var (h, d) = await StartNativeAsync(d =>
        {
            d.Values[d.Read(EarFunSetting.Case)] = [40];
            d.Values[d.Read(EarFunSetting.Charging)] = [0x02];
            d.Values[d.Read(EarFunSetting.CaseCharging)] = [1];
            d.Values[d.Read(EarFunSetting.Spatial)] = [2];
        });
        await using var _ = h;

        Assert.True((await h.Controller.RefreshAsync(default)).IsSuccess);

        Assert.Equal(EarFunFrameCodec.Encode(false, 0x1014, []), h.Channel.Written.Last(w => w[2] == 0x14));
        var b = h.State.Battery;
        Assert.Equal((55, true), (b.Left!.Value.Level, b.Left.Value.IsCharging));
        Assert.Equal((66, false), (b.Right!.Value.Level, b.Right.Value.IsCharging));
        Assert.Equal((40, true), (b.Case!.Value.Level, b.Case.Value.IsCharging));
        Assert.Equal(SpatialAudioMode.HeadTracking, h.State.Spatial.Value);
    }

    /// <summary>
    /// Off goes out as payload 0. The state's source Read shows the value came from the read-back,
    /// not from the request.
    /// </summary>
    [Fact]
    public async Task SetNoiseControl_WritesModeAndReadsItBack()
    {
        var (h, d) = await StartGaiaAsync();
        await using var _ = h;

        var result = await h.Controller.SetNoiseControlAsync(new NoiseControlState(NoiseControlMode.Off, null), default);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains(d.Received, r => r.Command == d.Write(EarFunSetting.Noise) && r.Payload.SequenceEqual(new byte[] { 0 }));
        Assert.Equal((NoiseControlMode.Off, StateSource.Read), (h.State.NoiseControl.Value.Mode, h.State.NoiseControl.Source));
    }

    /// <summary>
    /// Game and Dual are cleared with 0, but Wear with 0xF, although Wear 0 reads as on. Waiting
    /// for the toggle first lets the start-up reads finish before the set.
    /// </summary>
    [Theory]
    [InlineData(DeviceToggle.GamingMode, EarFunSetting.Game, 0)]
    [InlineData(DeviceToggle.DualDeviceConnection, EarFunSetting.Dual, 0)]
    [InlineData(DeviceToggle.InEarDetection, EarFunSetting.Wear, 0xF)]
    public async Task SetToggle_Off_WritesSettingAndReadsItBack(DeviceToggle toggle, EarFunSetting setting, byte wire)
    {
        var (h, d) = await StartGaiaAsync();
        await using var _ = h;
        await h.WaitUntilAsync(s => s.Toggles.ContainsKey(toggle));
        Assert.Contains(toggle, ((IControllableProfile)h.State.Profile!).Toggles);

        var result = await h.Controller.SetToggleAsync(toggle, false, default);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains(d.Received, r => r.Command == d.Write(setting) && r.Payload.SequenceEqual(new[] { wire }));
        Assert.False(h.State.Toggles[toggle].Value);
    }

    /// <summary>
    /// Dual must be written 0 before Quality is written. Quality goes from 2 to 2 | 8, keeping the
    /// bit that reads as aptX, so aptX stays on while LDAC turns on.
    /// </summary>
    [Fact]
    public async Task SetToggle_Ldac_ClearsDualConnectionFirstAndSetsOnlyItsCodecBit()
    {
        var (h, d) = await StartGaiaAsync();
        await using var _ = h;
        await h.WaitUntilAsync(s => s.Toggles.ContainsKey(DeviceToggle.DualDeviceConnection));

        var result = await h.Controller.SetToggleAsync(DeviceToggle.Ldac, true, default);

        Assert.True(result.IsSuccess, result.Detail);
        var writes = d.Received.Where(r => r.Command == d.Write(EarFunSetting.Dual) || r.Command == d.Write(EarFunSetting.Quality)).ToList();
        Assert.Equal([(d.Write(EarFunSetting.Dual), 0), (d.Write(EarFunSetting.Quality), 2 | 8)], writes.Select(w => (w.Command, (int)w.Payload[0])));
        Assert.True(h.State.Toggles[DeviceToggle.Ldac].Value);
        Assert.True(h.State.Toggles[DeviceToggle.AptX].Value);
        Assert.False(h.State.Toggles[DeviceToggle.DualDeviceConnection].Value);
    }

    /// <summary>
    /// On the native model the write is checked as a raw frame: 0x2195 with payload 2, up from the
    /// starting value 1.
    /// </summary>
    [Fact]
    public async Task SetSpatialAudio_WritesHeadTracking()
    {
        var (h, d) = await StartNativeAsync(d => d.Values[d.Read(EarFunSetting.Spatial)] = [1]);
        await using var _ = h;

        var result = await h.Advanced.SetSpatialAudioAsync(SpatialAudioMode.HeadTracking);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains(EarFunFrameCodec.Encode(false, 0x2195, [2]), h.Channel.Written);
        Assert.Equal(SpatialAudioMode.HeadTracking, h.State.Spatial.Value);
    }

    /// <summary>
    /// Prompt steps run inverted: a read of 1 means 75, and volume 25 is written as 3.
    /// </summary>
    [Fact]
    public async Task SetPromptVolume_WritesInvertedGaiaStep()
    {
        var (h, d) = await StartGaiaAsync();
        await using var _ = h;

        var result = await h.Advanced.SetPromptVolumeAsync(25);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains(d.Received, r => r.Command == d.Write(EarFunSetting.Prompt) && r.Payload.SequenceEqual(new byte[] { 3 }));
        Assert.Equal(25, h.State.PromptVolume.Value);
    }

    /// <summary>
    /// Ringing is written as 3 to Find, and IsFindingEarbuds turns true.
    /// </summary>
    [Fact]
    public async Task FindEarbuds_RingsAndReportsRinging()
    {
        var (h, d) = await StartGaiaAsync();
        await using var _ = h;

        var result = await h.Advanced.FindEarbudsAsync(true);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains(d.Received, r => r.Command == d.Write(EarFunSetting.Find) && r.Payload.SequenceEqual(new byte[] { 3 }));
        Assert.True(h.State.IsFindingEarbuds);
    }

    /// <summary>
    /// Each option is written as one byte equal to the chosen value.
    /// </summary>
    [Theory]
    [InlineData("earfun-sub", EarFunSetting.Sub, 6, new byte[] { 6 })]
    [InlineData("earfun-ambient", EarFunSetting.Ambient, 0, new byte[] { 0 })]
    [InlineData("earfun-autooff", EarFunSetting.AutoOff, 5, new byte[] { 5 })]
    [InlineData("earfun-mic", EarFunSetting.Mic, 2, new byte[] { 2 })]
    [InlineData("earfun-touchlock", EarFunSetting.TouchLock, 1, new byte[] { 1 })]
    public async Task SetOption_WritesChoiceAndReadsItBack(string id, EarFunSetting setting, int value, byte[] wire)
    {
        var (h, d) = await StartGaiaAsync();
        await using var _ = h;
        await h.WaitUntilAsync(s => s.Options.ContainsKey(id));

        var result = await h.Advanced.SetOptionAsync(id, value);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains(d.Received, r => r.Command == d.Write(setting) && r.Payload.SequenceEqual(wire));
        Assert.Equal(value, h.State.Options[id].Value.Value);
    }

    /// <summary>
    /// The write reaches command 778 with 0, 0, 2, 5. Slot 3 takes the new function 5, while slot 2
    /// keeps function 2 from setup.
    /// </summary>
    [Fact]
    public async Task SetKeyFunction_WritesOneSideAndConfirmsOnlyThatSlotChanged()
    {
        var (h, d) = await StartGaiaAsync();
        await using var _ = h;
        var assignment = new KeyFunction(EarSide.Right, 0, GestureAction.DoubleSqueeze, 5);

        var result = await h.Advanced.SetKeyFunctionAsync(assignment);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains(d.Received, r => r.Command == 778 && r.Payload.SequenceEqual(new byte[] { 0, 0, 2, 5 }));
        Assert.Equal(assignment, h.State.KeyFunctions.Value[3]);
        Assert.Equal(2, h.State.KeyFunctions.Value[2].Function);
    }

    /// <summary>
    /// Saving sends frames too, so Written is cleared before selecting. The frames sent on select
    /// must equal EarFunEqualizer.Encode for the same gains, in order. The stored curve keeps them:
    /// 2, eight zeros, -4.
    /// </summary>
    [Fact]
    public async Task SaveAndSelectCustomEqualizer_SendsTheBandFrames()
    {
        var (h, d) = await StartGaiaAsync();
        await using var _ = h;
        var model = d.Model;
        int[] gains = [2, 0, 0, 0, 0, 0, 0, 0, 0, -4];

        Assert.True((await h.Advanced.SaveCustomEqualizerAsync(EarFunEqualizer.Curve(model, gains))).IsSuccess);
        h.Channel.ClearWritten();
        Assert.True((await h.Advanced.SelectCustomEqualizerAsync(EarFunEqualizer.CurveId)).IsSuccess);

        Assert.Equal(EarFunEqualizer.Encode(model, gains), h.Channel.Written);
        Assert.Equal(gains, h.State.CustomEqualizers.Value.Single().Bands.Select(b => b.Gain));
    }

    /// <summary>
    /// Connect sends only the entry id 2 to the ConnectHost command. The Tablet entry, set up as
    /// not connected, must then be listed as connected.
    /// </summary>
    [Fact]
    public async Task MultiConnect_ConnectsTheEntryAndWaitsForTheList()
    {
        var (h, d) = await StartGaiaAsync();
        await using var _ = h;

        var result = await h.Advanced.MultiConnectAsync(MultiConnectOperation.Connect, [2, 0xB1, 0xB2, 0xB3]);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains(d.Received, r => r.Command == EarFunSettings.ConnectHost(d.Model) && r.Payload.SequenceEqual(new byte[] { 2 }));
        Assert.True(h.State.SourceDevices.Value.Single(x => x.Address[0] == 2).IsConnected);
    }

    /// <summary>
    /// After the clear, reset is the only frame sent: 0x0336 with no payload.
    /// </summary>
    [Fact]
    public async Task FactoryReset_SendsResetCommand()
    {
        var (h, d) = await StartGaiaAsync();
        await using var _ = h;
        h.Channel.ClearWritten();

        Assert.True((await h.Advanced.FactoryResetAsync()).IsSuccess);

        Assert.Equal([EarFunFrameCodec.Encode(true, 0x0336, [])], h.Channel.Written);
    }
}
