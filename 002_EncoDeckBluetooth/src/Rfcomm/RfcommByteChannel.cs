/*
 * Wraps a connected WinRT stream socket as a duplex byte channel and moves bytes between .NET
 * memory and WinRT buffers on each call. Writes are flushed before they return, and disposal
 * closes the socket only once.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using EncoDeck.Protocol.Transport;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace EncoDeck.Bluetooth.Rfcomm;

internal sealed class RfcommByteChannel : IDuplexByteChannel
{
    private readonly StreamSocket _socket;
    private readonly IInputStream _input;
    private readonly IOutputStream _output;
    private int _disposed;

    public RfcommByteChannel(StreamSocket socket, string description)
    {
        _socket = socket;
        _input = socket.InputStream;
        _output = socket.OutputStream;
        Description = description;
    }

    public string Description { get; }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        var buffer = data.ToArray().AsBuffer();
        // Copying into an array gives a WinRT buffer, and a write of less than the full length is
        // treated as a failure instead of being retried.
        var written = await _output.WriteAsync(buffer).AsTask(cancellationToken);
        if (written != buffer.Length)
            throw new IOException($"Short RFCOMM write ({written}/{buffer.Length}).");
        await _output.FlushAsync().AsTask(cancellationToken);
    }

    public async ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        var buffer = new Windows.Storage.Streams.Buffer((uint)destination.Length);
        IBuffer read;
        try
        {
            read = await _input.ReadAsync(
                buffer,
                buffer.Capacity,
                InputStreamOptions.Partial).AsTask(cancellationToken);
        }
        catch (ObjectDisposedException)
        {
            // A socket disposed during a read reports zero bytes, the same as end of stream.
            return 0;
        }

        var length = (int)read.Length;
        if (length > 0)
            read.ToArray(0, length).AsSpan().CopyTo(destination.Span);

        return length;
    }

    public ValueTask DisposeAsync()
    {
        // Only the first call disposes the socket.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            _socket.Dispose();

        return ValueTask.CompletedTask;
    }
}
