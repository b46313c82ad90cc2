/*
 * What the supervisor tests stand on: a link source the test switches up and down, a connector
 * that hands out in-memory channels to HONOR earbuds (or the failures queued for it); the earbuds
 * answer with frames built by the brand's own MBB codec.
 */
using System.Collections.Concurrent;
using EncoDeck.Bluetooth.Control;
using EncoDeck.Protocol.Brands.Huawei;
using EncoDeck.Protocol.Transport;
using EncoDeck.Tests.Support;

namespace WinIsland.Tests.Bluetooth;

internal sealed class TestLink : ILinkStateSource
{
    private volatile bool _connected;

    public TestLink(bool connected) => _connected = connected;

    public bool IsConnected
    {
        get
        {
            var connected = _connected;
            if (connected) Interlocked.Increment(ref ReadsWhileConnected);
            return connected;
        }
    }

    /// <summary>How often the supervisor saw the link up, so a test can wait until it has.</summary>
    public int ReadsWhileConnected;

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
        var channel = new InMemoryDuplexChannel { Device = new HonorEarbuds().Answer };
        lock (Opened) Opened.Add(channel);
        return Task.FromResult(new ChannelOpenResult(channel, channel.Description));
    }
}

/// <summary>HONOR earbuds as far as the controller's start-up, refresh and noise control need them.</summary>
internal sealed class HonorEarbuds
{
    private static readonly byte[] Ack = [0x7F, 4, 0x00, 0x01, 0x86, 0xA0];
    private readonly MbbFrameCodec _in = new(), _out = new();
    private byte _noiseMode, _noiseLevel;

    public IEnumerable<byte[]> Answer(byte[] written) =>
        _in.Feed(written).SelectMany(Reply).Select(r => _out.Encode(r.Command, r.Payload)).ToList();

    private IEnumerable<(ushort Command, byte[] Payload)> Reply(HuaweiFrame frame)
    {
        var value = HuaweiWire.ParseTlv(frame.Payload).GetValueOrDefault((byte)1);
        switch (frame.Command)
        {
            case 0x0108: yield return (0x0108, [2, 3, 80, 70, 50, 3, 3, 0, 0, 1]); break;
            case 0x2B2A: yield return (0x2B2A, [1, 2, _noiseLevel, _noiseMode]); break;
            case 0x2B04: (_noiseMode, _noiseLevel) = (value![0], value[1]); yield return (0x2B04, Ack); break;
            case 0x2B11: yield return (0x2B11, [1, 1, 1]); break;
            case 0x2B2E: yield return (0x2B2E, [1, 1, 1]); break;
            case 0x2B6D: yield return (0x2B6D, [1, 1, 4, 2, 3, 0, 4, 5]); break;
        }
    }
}
