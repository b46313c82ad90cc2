/*
 * AKG N5 Hybrid through AkgHybridProfile → AkgHybridController over the in-memory channel.
 * FakeRace answers with RaceFrameCodec frames: role 0 is the right earbud, the chip is an AB1562
 * and the ANC filter the controller writes is kept.
 */
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Akg;
using EncoDeck.Protocol.Brands.Sony;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Akg;

public sealed class AkgHybridTests
{
    /// <summary>
    /// Fake earbuds. RaceFrameCodec decodes each write into packets, and Reply answers by command
    /// and payload. Filter holds the last ANC filter written; it starts at 0, which start-up reads
    /// as Off.
    /// </summary>
    private sealed class FakeRace
    {
        private readonly RaceFrameCodec _codec = new();
        public readonly InMemoryDuplexChannel Channel = new();
        public byte Filter;

        public FakeRace() => Channel.Device = bytes => _codec.Feed(bytes).Select(Reply).OfType<byte[]>().ToList();

        /// <summary>
        /// Role 0 answers 60 and charging, and any other role answers 40 and not charging. The
        /// refresh test reads that as right 60 charging and left 40, so role 0 is the right earbud.
        /// 0x0E06 stores the written filter and echoes it, and 0x0901 with 5, 0 reads it back.
        /// Unmatched packets get no answer.
        /// </summary>
        private byte[]? Reply(BrandPacket p) => (p.Command, p.Payload) switch
        {
            (0x0CD4, []) => RaceFrameCodec.Encode(0x0CD4, [0, 1], 0x5B),
            (0x0009, [var role]) => RaceFrameCodec.Encode(0x0009, [0, role, (byte)(role == 0 ? 1 : 0)], 0x5D),
            (0x0CD6, [var role]) => RaceFrameCodec.Encode(0x0CD6, [0, role, (byte)(role == 0 ? 60 : 40)], 0x5D),
            (0x000B, []) => RaceFrameCodec.Encode(0x000B, [0, 90], 0x5D),
            (0x0A00, []) => RaceFrameCodec.Encode(0x0A00, [0, .. "AB1562"u8], 0x5B),
            (0x0901, [5, 0]) => RaceFrameCodec.Encode(0x0901, [5, 0, 0, Filter], 0x5B),
            (0x0E06, [5, 0, var f]) => RaceFrameCodec.Encode(0x0E06, [0, 5, 0, Filter = f], 0x5B),
            _ => null,
        };
    }

    private static Task<ControllerHarness> StartAsync(FakeRace device) =>
        ControllerHarness.CreateAsync(SonyAkgProfiles.CreateBuiltIn(), "AKG N5 Hybrid", device.Channel, allowExperimental: true);

    /// <summary>
    /// The first write is the 0x0CD4 battery query with type 0x5A, the type each request in these
    /// tests carries. 0x0CD6 is asked for role 1 as well.
    /// </summary>
    [Fact]
    public async Task RefreshReadsBatteryPerRoleCaseAndAncStatus()
    {
        var device = new FakeRace();
        await using var h = await StartAsync(device);

        Assert.Equal(RaceFrameCodec.Encode(0x0CD4, [], 0x5A), device.Channel.Written[0]);
        Assert.Contains(RaceFrameCodec.Encode(0x0CD6, [1], 0x5A), device.Channel.Written);
        Assert.Equal(new BatteryReading(60, true), h.State.Battery.Right!.Value);
        Assert.Equal(new BatteryReading(40, false), h.State.Battery.Left!.Value);
        Assert.Equal(90, h.State.Battery.Case!.Value.Level);
        Assert.Equal(NoiseControlMode.Off, h.State.NoiseControl!.Value.Mode);
        Assert.Equal(3, h.State.Profile!.NoiseControlOptions.Count);
    }

    /// <summary>
    /// NoiseCancellation is written as filter 1 and Transparency as filter 5, after 5, 0 in command
    /// 0x0E06.
    /// </summary>
    [Theory]
    [InlineData(NoiseControlMode.NoiseCancellation, 1)]
    [InlineData(NoiseControlMode.Transparency, 5)]
    public async Task SetNoiseControlWritesFilterAndReadsBack(NoiseControlMode mode, byte filter)
    {
        var device = new FakeRace();
        await using var h = await StartAsync(device);

        var result = await h.Controller.SetNoiseControlAsync(new NoiseControlState(mode), CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Contains(RaceFrameCodec.Encode(0x0E06, [5, 0, filter], 0x5A), device.Channel.Written);
        Assert.Equal(mode, h.State.NoiseControl!.Value.Mode);
    }

    /// <summary>
    /// Feeding one byte at a time makes the codec join the valid frame across every split. The
    /// single packet that comes out shows each garbage prefix was skipped without swallowing the
    /// frame behind it.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0x05, 0x5B, 0x01, 0x00 })]              // length below the id
    [InlineData(new byte[] { 0x05, 0x5D, 0xFF, 0xFF, 0x00 })]        // length beyond any frame
    [InlineData(new byte[] { 0x00, 0x05, 0x77, 0x05, 0x05 })]        // garbage and an unknown type
    public void CodecResyncsAfterGarbageAndJoinsSplitFrame(byte[] garbage)
    {
        var codec = new RaceFrameCodec();
        byte[] stream = [.. garbage, .. RaceFrameCodec.Encode(0x0CD6, [0, 1, 80], 0x5D)];

        var packets = stream.SelectMany(b => codec.Feed([b])).ToList();

        var packet = Assert.Single(packets);
        Assert.Equal((0x0CD6, (byte)0x5D), (packet.Command, packet.Type));
        Assert.Equal([0, 1, 80], packet.Payload);
    }
}
