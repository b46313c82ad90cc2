/*
 * What the supervisor tests stand on: a link source the test switches up and down, a connector
 * that hands out in-memory device channels (or the failures queued for it), and a minimal profile
 * whose controller starts its session with a 01 exchange and refreshes with a 02 exchange.
 */
using System.Collections.Concurrent;
using EncoDeck.Bluetooth.Control;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Transport;
using EncoDeck.Tests.Support;

namespace WinIsland.Tests.Bluetooth;

internal sealed class TestLink : ILinkStateSource
{
    private volatile bool _connected;

    public TestLink(bool connected) => _connected = connected;

    public bool IsConnected => _connected;

    public event EventHandler<bool>? ConnectionChanged;

    public void Set(bool connected)
    {
        _connected = connected;
        ConnectionChanged?.Invoke(this, connected);
    }

    public void Dispose()
    {
    }
}

internal sealed class TestConnector : IChannelConnector
{
    public ConcurrentQueue<ChannelOpenResult> Failures { get; } = new();
    public List<InMemoryDuplexChannel> Opened { get; } = [];
    public int Calls;

    public Task<ChannelOpenResult> OpenAsync(string deviceId, IReadOnlyList<Guid> serviceUuids, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref Calls);
        if (Failures.TryDequeue(out var failure)) return Task.FromResult(failure);
        // The device echoes every write, so each exchange is answered.
        var channel = new InMemoryDuplexChannel { Device = bytes => [bytes] };
        lock (Opened) Opened.Add(channel);
        return Task.FromResult(new ChannelOpenResult(channel, channel.Description));
    }
}

internal sealed class EchoProfile : IControllableProfile
{
    public string Brand => "test";
    public bool IsGeneric => false;
    public string ModelId => "echo";
    public string DisplayName => "Echo";
    public string ImageKey => "echo";
    public IDeviceCapabilities Capabilities => DeviceCapabilities.Empty;
    public IReadOnlyList<NoiseControlOption> NoiseControlOptions => [];
    public IReadOnlyList<EqualizerPreset> EqualizerPresets => [];
    public IReadOnlyList<Guid> ControlServiceUuids => [new("00001101-0000-1000-8000-00805f9b34fb")];
    public int MatchScore(DeviceIdentity identity) => 1;

    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context) =>
        new EchoController(channel, context);

    private sealed class EchoController(IDuplexByteChannel channel, ControllerContext context)
        : RequestReplyController(channel, context)
    {
        protected override async Task<bool> StartSessionAsync(CancellationToken ct) =>
            await ExchangeAsync([0x01], p => p.Command == 0x01, ct) is not null;

        public override async Task<CommandResult> RefreshAsync(CancellationToken ct) =>
            await ExchangeAsync([0x02], p => p.Command == 0x02, ct) is not null ? CommandResult.Ok : TimedOut;

        protected override IReadOnlyList<BrandPacket> Decode(ReadOnlySpan<byte> bytes) =>
            [new BrandPacket(bytes[0], 0, bytes[1..].ToArray())];

        protected override void HandlePacket(BrandPacket packet)
        {
        }
    }
}
