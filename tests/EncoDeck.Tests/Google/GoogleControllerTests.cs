/*
 * Google (Maestro) jobs end to end: the profile is matched from the built-in set by device name,
 * creates the controller over the in-memory channel and runs it up; the far end answers each RPC
 * the way the earbuds do, with frames built by the brand's own codec and Maestro writers.
 */
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Google;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Google;

public sealed class GoogleControllerTests
{
    /// <summary>
    /// Method ids are hashes of the RPC names, made with the same GoogleMaestro.Hash the controller
    /// uses, so a method is matched on both sides by number.
    /// </summary>
    private static readonly uint SoftwareInfo = GoogleMaestro.Hash("GetSoftwareInfo"), Read = GoogleMaestro.Hash("ReadSetting"),
        Write = GoogleMaestro.Hash("WriteSetting"), Runtime = GoogleMaestro.Hash("SubscribeRuntimeInfo"),
        Settings = GoogleMaestro.Hash("SubscribeToSettingsChanges");

    /// <summary>
    /// Concatenates the protobuf encoding of each field in the order given.
    /// </summary>
    private static byte[] Msg(params (int Field, ProtoValue Value)[] fields) => [.. fields.SelectMany(f => ProtoFields.Encode(f.Field, f.Value))];
    private static ProtoValue Sub(params (int, ProtoValue)[] fields) => new ProtoValue.Bytes(Msg(fields));
    private static ProtoValue Text(string s) => new ProtoValue.Bytes(System.Text.Encoding.ASCII.GetBytes(s));
    /// <summary>
    /// Field 1 is the level and field 2 is the charge state: 2 when charging, 1 otherwise.
    /// </summary>
    private static ProtoValue Battery(ulong level, bool charging) => Sub((1, new ProtoValue.UInt(level)), (2, new ProtoValue.UInt(charging ? 2UL : 1UL)));

    /// <summary>The earbuds: they answer only on their own route and keep the subscriptions' call ids.</summary>
    private sealed class Earbuds(uint route)
    {
        /// <summary>
        /// A single decoder is kept across Answer calls, so bytes of a frame split over writes can
        /// join.
        /// </summary>
        private readonly GoogleFrameCodec _in = new();
        public NoiseControlMode Noise = NoiseControlMode.NoiseCancellation;
        /// <summary>
        /// Preset 1 as the starting curve is why start-up reports preset "1".
        /// </summary>
        public float[] Bands = GoogleMaestro.Presets[1];
        /// <summary>
        /// Call ids from the subscription requests. Pushes reuse them so the controller can tie
        /// each push to its subscription.
        /// </summary>
        public uint RuntimeCall, SettingsCall;
        /// <summary>
        /// Every decoded frame is logged, including frames on other routes, which lets the
        /// route-probe test see the first attempt.
        /// </summary>
        public readonly List<GoogleRpcFrame> Received = [];

        public byte[] Frame(uint method, uint call, byte[] payload, uint type) =>
            GoogleFrameCodec.Encode(new GoogleRpcFrame(route, method, call, payload, type));

        /// <summary>
        /// Field 6 holds case (1, charging), left (2, not charging) and right (3, charging), sent
        /// as type 7.
        /// </summary>
        public byte[] RuntimePush(ulong left, ulong right, ulong box) =>
            Frame(Runtime, RuntimeCall, Msg((6, Sub((1, Battery(box, true)), (2, Battery(left, false)), (3, Battery(right, true))))), 7);

        public IEnumerable<byte[]> Answer(byte[] written)
        {
            var replies = new List<byte[]>();
            foreach (var f in _in.Feed(written))
            {
                Received.Add(f);
                // Frames on another route, or of a type other than 0, get no reply. That silence
                // makes the controller move on from route 19 when the earbuds sit on 24.
                if (f.Channel != route || f.Type != 0) continue;
                // The software info reply carries "3.1.0" and "3.0.9" in that order, and the state
                // shows them reversed as "3.0.9 / 3.1.0". A ReadSetting whose field 4 is 13 gets
                // the noise setting; any other gets the equalizer curve.
                if (f.Method == SoftwareInfo)
                    replies.Add(Frame(f.Method, f.Call, Msg((4, Sub((1, Sub((2, Text("3.1.0")))), (2, Sub((2, Text("3.0.9"))))))), 1));
                else if (f.Method == Read)
                    replies.Add(Frame(f.Method, f.Call, ProtoFields.TryParse(f.Payload)!.UInt(4) == 13 ? GoogleMaestro.NoiseWrite(Noise) : GoogleMaestro.EqualizerWrite(Bands), 1));
                else if (f.Method == Write)
                {
                    // Each parser yields null for a payload of the other setting, so a write
                    // changes only the setting it carries.
                    Noise = GoogleMaestro.Noise(f.Payload) ?? Noise;
                    Bands = GoogleMaestro.Equalizer(f.Payload) ?? Bands;
                    replies.Add(Frame(f.Method, f.Call, [], 1));
                }
                else if (f.Method == Runtime)
                {
                    // The call id is kept and a battery push of 90, 80, 40 follows at once. A
                    // settings subscription only records its id and gets no reply.
                    RuntimeCall = f.Call;
                    replies.Add(RuntimePush(90, 80, 40));
                }
                else if (f.Method == Settings)
                    SettingsCall = f.Call;
            }
            return replies;
        }
    }

    private static async Task<(ControllerHarness Harness, Earbuds Device)> StartAsync(uint route = 19)
    {
        var device = new Earbuds(route);
        return (await ControllerHarness.CreateAsync(GoogleProfiles.CreateBuiltIn(), "Pixel Buds Pro 2", new InMemoryDuplexChannel { Device = device.Answer }), device);
    }

    [Fact]
    public async Task StartUp_ProbesRoutesKeepsTheAnsweringOneAndReadsFirmware()
    {
        // Route 24 leaves the first probe on 19 unanswered.
        var (h, device) = await StartAsync(route: 24);
        await using var _ = h;

        Assert.Equal(19u, device.Received[0].Channel);
        // Once the controller leaves 19, every later frame goes to 24.
        Assert.All(device.Received.SkipWhile(f => f.Channel == 19), f => Assert.Equal(24u, f.Channel));
        Assert.Contains(device.Received, f => f.Method == Settings);
        var s = h.State;
        Assert.Equal("3.0.9 / 3.1.0", s.Firmware.Value.Version);
        Assert.Equal(new NoiseControlState(NoiseControlMode.NoiseCancellation), s.NoiseControl.Value);
        Assert.Equal("1", s.Equalizer.Value.ActivePresetId);
        // The readings match the push: left 90 not charging, right 80 charging, case 40 charging.
        Assert.Equal([new(90, false), new(80, true), new BatteryReading(40, true)], new[] { s.Battery.Left!.Value, s.Battery.Right!.Value, s.Battery.Case!.Value });
        Assert.Equal(3, s.Profile!.NoiseControlOptions.Count);
    }

    [Fact]
    public async Task Refresh_ReadsNoiseAndEqThenAppliesSettingsAndBatteryPushes()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;
        (device.Noise, device.Bands) = (NoiseControlMode.Off, GoogleMaestro.Presets[3]);
        // Clearing the log after changing the device leaves only the refresh's frames to count.
        device.Received.Clear();

        var result = await h.Controller.RefreshAsync(CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // A refresh issues exactly two reads: one for noise and one for the equalizer.
        Assert.Equal(2, device.Received.Count(f => f.Method == Read));
        Assert.Equal((NoiseControlMode.Off, "3"), (h.State.NoiseControl.Value.Mode, h.State.Equalizer.Value.ActivePresetId));

        // A type 7 frame on the stored settings call id arrives unrequested, so the noise change
        // is marked as coming from an event.
        h.Channel.Send(device.Frame(Settings, device.SettingsCall, GoogleMaestro.NoiseWrite(NoiseControlMode.Transparency), 7));
        h.Channel.Send(device.RuntimePush(55, 60, 20));
        await h.WaitUntilAsync(s => s.Battery.Case?.Value.Level == 20);
        Assert.Equal((NoiseControlMode.Transparency, StateSource.Event), (h.State.NoiseControl.Value.Mode, h.State.NoiseControl.Source));
        Assert.Equal((55, 60), (h.State.Battery.Left!.Value.Level, h.State.Battery.Right!.Value.Level));
    }

    [Fact]
    public async Task SetNoiseControl_WritesSettingAndConfirmsByReadBack()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;

        var result = await h.Controller.SetNoiseControlAsync(new(NoiseControlMode.Transparency), CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains(device.Received, f => f.Method == Write && f.Payload.SequenceEqual(GoogleMaestro.NoiseWrite(NoiseControlMode.Transparency)));
        Assert.Equal(NoiseControlMode.Transparency, h.State.NoiseControl.Value.Mode);
    }

    [Fact]
    public async Task SetEqualizerPreset_WritesPresetCurveAndConfirms()
    {
        var (h, device) = await StartAsync();
        await using var _ = h;

        var result = await h.Controller.SetEqualizerPresetAsync("2", CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains(device.Received, f => f.Method == Write && f.Payload.SequenceEqual(GoogleMaestro.EqualizerWrite(GoogleMaestro.Presets[2])));
        // Preset id "2" is written as the curve Presets[2] and read back as raw value 2.
        Assert.Equal(("2", 2), (h.State.Equalizer.Value.ActivePresetId, h.State.Equalizer.Value.RawPresetValue));
    }
}
