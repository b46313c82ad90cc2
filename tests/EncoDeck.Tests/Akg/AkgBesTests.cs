/*
 * AKG BES headphones (N400NC) through SonyAkgProfile → AkgBesController over the in-memory
 * channel. FakeBes answers with AkgFrameCodec frames and keeps what the controller writes.
 */
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Akg;
using EncoDeck.Protocol.Brands.Sony;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Akg;

public sealed class AkgBesTests
{
    /// <summary>
    /// Fake headphones. AkgFrameCodec.Feed cuts each write into frames and Reply answers each
    /// frame. OfType drops the null replies, so the channel gets back only the frames that have an
    /// answer. The four public bytes are the settings the status replies report and the writes
    /// change; they start as Anc 1, Ambient 0, Eq 3 and AutoPlay 1.
    /// </summary>
    private sealed class FakeBes
    {
        private readonly AkgFrameCodec _codec = new();
        public readonly InMemoryDuplexChannel Channel = new();
        public byte Anc = 1, Ambient, Eq = 3, AutoPlay = 1;

        public FakeBes() => Channel.Device = bytes => _codec.Feed(bytes).Select(Reply).OfType<byte[]>().ToList();

        /// <summary>
        /// Frames start with 0xAA, a command and a byte equal to the count of bytes after it, as in
        /// every frame here. Reads 0x11, 0x30 and 0x38 get an answer. Writes only change a field
        /// and send nothing back, so the controller learns a new value only by reading the status
        /// again. Any other frame gets no answer.
        /// </summary>
        private byte[]? Reply(byte[] f) => f switch
        {
            [0xAA, 0x11, 0] => AkgFrameCodec.Encode(0x12, [.. new byte[19], 0xD0, 0, 0, 0, 0, 0, 0, 1, 4, 2]),
            [0xAA, 0x21, 1, 0x30] => AkgFrameCodec.Encode(0x22, [0x30, Anc, Ambient, 0, Eq]),
            [0xAA, 0x21, 1, 0x38] => AkgFrameCodec.Encode(0x22, [0x38, AutoPlay]),
            [0xAA, 0x31, 1, var v] => Set(() => Anc = v),
            [0xAA, 0x32, 1, var v] => Set(() => Ambient = v),
            [0xAA, 0x40, 1, var v] => Set(() => Eq = v),
            [0xAA, 0x35, 1, var v] => Set(() => AutoPlay = v),
            _ => null,
        };

        /// <summary>
        /// Runs the change, then returns null so the write is left unanswered.
        /// </summary>
        private static byte[]? Set(Action change) { change(); return null; }
    }

    /// <summary>
    /// The profile is picked by the name "AKG N400NC" from the built-in Sony and AKG profiles.
    /// </summary>
    private static Task<ControllerHarness> StartAsync(FakeBes device) =>
        ControllerHarness.CreateAsync(SonyAkgProfiles.CreateBuiltIn(), "AKG N400NC", device.Channel);

    /// <summary>
    /// Assert.Equal on the whole Written list pins both order and count: start-up sends the 0x11
    /// read, then status 0x30, then 0x38, and nothing else. Eq 3 shows as preset "akg-eq-3" and
    /// AutoPlay 1 as InEarDetection on.
    /// </summary>
    [Fact]
    public async Task StartUpReadsBatteryFirmwareAndStatus()
    {
        var device = new FakeBes();
        await using var h = await StartAsync(device);

        Assert.Equal([[0xAA, 0x11, 0], [0xAA, 0x21, 1, 0x30], [0xAA, 0x21, 1, 0x38]], device.Channel.Written);
        Assert.Equal(new BatteryReading(80, true), h.State.Battery.Left!.Value);
        Assert.Equal("1.4.2", h.State.Firmware!.Value.Version);
        Assert.Equal(new NoiseControlState(NoiseControlMode.NoiseCancellation), h.State.NoiseControl!.Value);
        Assert.Equal("akg-eq-3", h.State.Equalizer!.Value.ActivePresetId);
        Assert.True(h.State.Toggles[DeviceToggle.InEarDetection].Value);
        Assert.Equal(9, h.State.Profile!.EqualizerPresets.Count);
    }

    /// <summary>
    /// Off writes 0 to both switches 0x31 and 0x32. Transparency with level "akg-talkthru" writes 0
    /// to 0x31, then 1 to 0x32.
    /// </summary>
    [Theory]
    [InlineData(NoiseControlMode.Off, null, 0x31, 0, 0x32, 0)]
    [InlineData(NoiseControlMode.Transparency, "akg-talkthru", 0x31, 0, 0x32, 1)]
    public async Task SetNoiseControlWritesBothSwitchesAndReadsBack(
        NoiseControlMode mode, string? level, byte first, byte firstValue, byte second, byte secondValue)
    {
        var device = new FakeBes();
        await using var h = await StartAsync(device);
        // Checking that the profile offers this mode and level makes a missing option fail here
        // rather than as a failed set.
        Assert.Contains(h.State.Profile!.NoiseControlOptions, o => o.Mode == mode && o.LevelId == level);
        // Clearing the start-up writes leaves only the set's writes. Take(2) then compares the two
        // switch writes and ignores the status reads that follow.
        device.Channel.ClearWritten();

        var result = await h.Controller.SetNoiseControlAsync(new NoiseControlState(mode, level), CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Equal([[0xAA, first, 1, firstValue], [0xAA, second, 1, secondValue]], device.Channel.Written.Take(2));
        Assert.Equal(new NoiseControlState(mode, level), h.State.NoiseControl!.Value);
    }

    /// <summary>
    /// Preset "akg-eq-5" goes out as index 5 in command 0x40. The fake stores it, and the reread
    /// status reports it back.
    /// </summary>
    [Fact]
    public async Task SetEqualizerPresetWritesIndexAndReadsBack()
    {
        var device = new FakeBes();
        await using var h = await StartAsync(device);
        device.Channel.ClearWritten();

        var result = await h.Controller.SetEqualizerPresetAsync("akg-eq-5", CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Equal([0xAA, 0x40, 1, 5], device.Channel.Written[0]);
        Assert.Equal("akg-eq-5", h.State.Equalizer!.Value.ActivePresetId);
    }

    /// <summary>
    /// The InEarDetection toggle is written through 0x35, the value the 0x38 status reports; false
    /// goes out as 0.
    /// </summary>
    [Fact]
    public async Task SetAutoPlayToggleWritesAndReadsBack()
    {
        var device = new FakeBes();
        await using var h = await StartAsync(device);
        device.Channel.ClearWritten();

        var result = await h.Controller.SetToggleAsync(DeviceToggle.InEarDetection, false, CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Equal([0xAA, 0x35, 1, 0], device.Channel.Written[0]);
        Assert.False(h.State.Toggles[DeviceToggle.InEarDetection].Value);
    }

    /// <summary>
    /// The first feed holds 0x00 0x12 before any 0xAA, which the codec drops, and only two bytes of
    /// a frame, so nothing comes out. The second feed completes 0xAA 0x22 0x02 0x31 0x01. Its
    /// trailing 0xAA starts a new frame that is kept back, not returned.
    /// </summary>
    [Fact]
    public void CodecDropsGarbageAndJoinsSplitFrame()
    {
        var codec = new AkgFrameCodec();

        var first = codec.Feed([0x00, 0x12, 0xAA, 0x22]);
        var second = codec.Feed([0x02, 0x31, 0x01, 0xAA]);

        Assert.Empty(first);
        Assert.Equal([new byte[] { 0xAA, 0x22, 0x02, 0x31, 0x01 }], second);
    }
}
