/*
 * An in-memory control channel. The controller under test holds it as its IDuplexByteChannel; the
 * test plays the headset at the far end: it sees every write the controller made (Written), sends
 * the device's own frames back (Send), can answer each write as it arrives (Device), and can drop
 * the link (Close).
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Tests.Support;

public sealed class InMemoryDuplexChannel : IDuplexByteChannel
{
    private readonly Channel<byte[]> _toController = Channel.CreateUnbounded<byte[]>();
    private readonly ConcurrentQueue<byte[]> _written = new();
    private byte[] _pending = [];

    public InMemoryDuplexChannel(string description = "RFCOMM test channel")
    {
        Description = description;
    }

    public string Description { get; }

    /// <summary>Answers each write with the device's frames (none when it returns an empty list).</summary>
    public Func<byte[], IEnumerable<byte[]>>? Device { get; set; }

    /// <summary>Every write the controller made, in order.</summary>
    public IReadOnlyList<byte[]> Written => [.. _written];

    /// <summary>All written bytes, concatenated.</summary>
    public byte[] AllWritten => [.. _written.SelectMany(w => w)];

    public void ClearWritten() => _written.Clear();

    /// <summary>Sends bytes from the device to the controller.</summary>
    public void Send(params byte[] data) => _toController.Writer.TryWrite(data);

    /// <summary>Ends the link as a device that went away: the controller's next read returns 0.</summary>
    public void Close() => _toController.Writer.TryComplete();

    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        var bytes = data.ToArray();
        _written.Enqueue(bytes);
        if (Device is { } device)
            foreach (var reply in device(bytes))
                Send(reply);
        return ValueTask.CompletedTask;
    }

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        if (_pending.Length == 0)
        {
            try
            {
                _pending = await _toController.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (ChannelClosedException)
            {
                return 0;
            }
        }
        var n = Math.Min(buffer.Length, _pending.Length);
        _pending.AsSpan(0, n).CopyTo(buffer.Span);
        _pending = _pending[n..];
        return n;
    }

    public ValueTask DisposeAsync()
    {
        Close();
        return ValueTask.CompletedTask;
    }

    /// <summary>Waits until <paramref name="condition"/> holds, or fails after a few seconds.</summary>
    public static async Task WaitUntilAsync(Func<bool> condition, int timeoutMs = 3000)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (!condition())
        {
            if (Environment.TickCount64 > deadline) throw new TimeoutException("Condition not reached.");
            await Task.Delay(10);
        }
    }
}
