/*
 * Bose QC45 through BoseProfile → BoseDeviceController over the in-memory channel. FakeBmap
 * answers with frames built by BoseFrameCodec: firmware, battery, two presets (0 Quiet, 1 Aware)
 * and the current mode, which a Set changes.
 */
using EncoDeck.Core.Commands;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Bose;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Bose;

public sealed class BoseTests
{
    /// <summary>
    /// Fake headset. BoseFrameDecoder splits writes into frames, and Reply answers matching Gets
    /// with Status frames. Current is the active mode index, which a Set of 31/3 stores and echoes.
    /// </summary>
    private sealed class FakeBmap
    {
        private readonly BoseFrameDecoder _decoder = new();
        public readonly InMemoryDuplexChannel Channel = new();
        public byte Current;

        public FakeBmap() => Channel.Device = bytes => _decoder.Feed(bytes).Select(Reply).OfType<byte[]>().ToList();

        /// <summary>
        /// After the 31/8 reply the controller reads mode entries 0 and 1, as the start-up test
        /// expects. A Set matches only with the index followed by 0; any other frame gets no
        /// answer.
        /// </summary>
        private byte[]? Reply(BoseFrame f) => (f.Block, f.Function, f.Operation, f.Payload) switch
        {
            (0, 5, BoseOperation.Get, []) => Status(0, 5, "1.2.3"u8.ToArray()),
            (2, 2, BoseOperation.Get, []) => Status(2, 2, [75, 0, 0, 0]),
            (31, 8, BoseOperation.Get, []) => Status(31, 8, [2, 0x00, 0x03]),
            (31, 6, BoseOperation.Get, [var i]) => Status(31, 6, Mode(i)),
            (31, 3, BoseOperation.Get, []) => Status(31, 3, [Current]),
            (31, 3, BoseOperation.Set, [var i, 0]) => Status(31, 3, [Current = i]),
            _ => null,
        };

        /// <summary>
        /// Every answer goes out as a Status operation with the same block and function as the
        /// request.
        /// </summary>
        private static byte[] Status(byte block, byte function, byte[] payload) =>
            BoseFrameCodec.Encode(new BoseFrame(block, function, BoseOperation.Status, payload));

        /// <summary>A QC45 mode entry: index, prompt, not editable, configured, 32-byte name.</summary>
        private static byte[] Mode(byte index)
        {
            // The name is copied at offset 6, and the rest of its 32 bytes stay zero.
            var mode = new byte[47];
            mode[0] = index;
            mode[2] = (byte)(index + 1);
            mode[4] = 1;
            (index == 0 ? "Quiet"u8 : "Aware"u8).CopyTo(mode.AsSpan(6));
            return mode;
        }
    }

    private static Task<ControllerHarness> StartAsync(FakeBmap device) =>
        ControllerHarness.CreateAsync(BoseProfiles.CreateBuiltIn(), "Bose QC45", device.Channel);

    /// <summary>
    /// Written frames read as block, function, operation byte and payload length, then the payload;
    /// the decoder test shows a 4 before a 4-byte payload. 31/6 is asked once per mode index.
    /// Current 0 (Quiet) is reported as NoiseCancellation.
    /// </summary>
    [Fact]
    public async Task StartUpReadsFirmwareBatteryAndCurrentMode()
    {
        var device = new FakeBmap();
        await using var h = await StartAsync(device);

        Assert.Equal([[0, 5, 1, 0], [2, 2, 1, 0], [31, 8, 1, 0], [31, 6, 1, 1, 0], [31, 6, 1, 1, 1], [31, 3, 1, 0]],
            device.Channel.Written);
        Assert.Equal("1.2.3", h.State.Firmware!.Value.Version);
        Assert.Equal(75, h.State.Battery.Left!.Value.Level);
        Assert.Equal(NoiseControlMode.NoiseCancellation, h.State.NoiseControl!.Value.Mode);
        Assert.Equal([NoiseControlMode.NoiseCancellation, NoiseControlMode.Transparency],
            h.State.Profile!.NoiseControlOptions.Select(o => o.Mode));
    }

    /// <summary>
    /// Current is changed to 1 without telling the controller. Refresh reads battery and current
    /// mode, then only entry 1, the active one, and reports Transparency.
    /// </summary>
    [Fact]
    public async Task RefreshReadsBatteryAndCurrentMode()
    {
        var device = new FakeBmap();
        await using var h = await StartAsync(device);
        device.Current = 1;
        device.Channel.ClearWritten();

        var result = await h.Controller.RefreshAsync(CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Equal([[2, 2, 1, 0], [31, 3, 1, 0], [31, 6, 1, 1, 1]], device.Channel.Written);
        Assert.Equal(NoiseControlMode.Transparency, h.State.NoiseControl!.Value.Mode);
    }

    /// <summary>
    /// Transparency is set by selecting preset 1 (Aware) with a Set carrying 1, 0.
    /// </summary>
    [Fact]
    public async Task SetNoiseControlSelectsPresetAndReadsBack()
    {
        var device = new FakeBmap();
        await using var h = await StartAsync(device);

        var result = await h.Controller.SetNoiseControlAsync(new NoiseControlState(NoiseControlMode.Transparency), CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains([31, 3, 0, 2, 1, 0], device.Channel.Written);
        Assert.Equal(NoiseControlMode.Transparency, h.State.NoiseControl!.Value.Mode);
    }

    /// <summary>
    /// The first read holds a header and one of four payload bytes, so nothing comes out. The
    /// second read supplies the other three, and the 31, 3 after them start a frame that stays
    /// buffered.
    /// </summary>
    [Fact]
    public void DecoderJoinsFrameSplitAcrossReads()
    {
        var decoder = new BoseFrameDecoder();

        Assert.Empty(decoder.Feed([2, 2, 0x03, 4, 75]));
        var frame = Assert.Single(decoder.Feed([0, 0, 0, 31, 3]));

        Assert.Equal((2, 2, BoseOperation.Status), (frame.Block, frame.Function, frame.Operation));
        Assert.Equal([75, 0, 0, 0], frame.Payload);
    }

    /// <summary>
    /// Operation 0x08 is none the fake uses. The controller must close within three seconds, or
    /// WaitAsync throws TimeoutException, and later calls answer NotConnected.
    /// </summary>
    [Fact]
    public async Task CorruptStreamEndsTheSession()
    {
        var device = new FakeBmap();
        await using var h = await StartAsync(device);

        device.Channel.Send(31, 3, 0x08, 0);

        await h.Controller.Closed.WaitAsync(TimeSpan.FromSeconds(3));
        Assert.Equal(CommandStatus.NotConnected, (await h.Controller.RefreshAsync(CancellationToken.None)).Status);
    }
}
