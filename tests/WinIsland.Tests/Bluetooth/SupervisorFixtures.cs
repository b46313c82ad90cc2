/*
 * What the supervisor tests stand on: a link source the test switches up and down, a connector
 * that hands out in-memory channels to HONOR earbuds (or the failures queued for it); the earbuds
 * answer with frames built by the brand's own MBB codec.
 */
using System.Collections.Concurrent;
using EncoDeck.Bluetooth.Control;
using EncoDeck.Protocol.Transport;
using EncoDeck.Tests.Honor;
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
