/*
 * Opens an RFCOMM connection with a raw socket and exposes it as a duplex byte channel. OpenAsync
 * creates the socket and connects it through a nested endpoint that packs the device address and
 * channel into a socket address. It then hands the connected socket to the channel, whose reads
 * and writes go straight to that socket until DisposeAsync closes it once.
 */
using System.Net;
using System.Net.Sockets;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Bluetooth.Rfcomm;

internal sealed class BluetoothSocketByteChannel : IDuplexByteChannel
{
    private Socket _socket;
    private uint _channel;
    private string _label;
    /// <summary>
    /// Zero while open and one after disposal; it is swapped atomically so that the socket is
    /// disposed only once.
    /// </summary>
    private int _disposed;

    public BluetoothSocketByteChannel(Socket socket, uint channel, string label = "MOONDROP")
    {
        _socket = socket;
        _channel = channel;
        _label = label;
    }

    public string Description => $"RFCOMM {_label} channel {_channel}";

    internal static async Task<ChannelOpenResult> OpenAsync(ulong address, uint channel, CancellationToken cancellationToken, string label = "MOONDROP")
    {
        const int AfBth = 32;
        const int RfcommProtocol = 3;

        var socket = new Socket((AddressFamily)AfBth, SocketType.Stream, (ProtocolType)RfcommProtocol);
        try
        {
            // The token given to Task.Run only stops the task from starting, so disposing the
            // socket on cancellation is what aborts a Connect that is already blocked.
            using var registration = cancellationToken.Register(socket.Dispose);
            await Task.Run(() => socket.Connect(new BluetoothEndPoint(address, channel)), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including cancellation, releases the socket before rethrowing, so a
            // failed open leaves no socket open.
            socket.Dispose();
            throw;
        }
        return new ChannelOpenResult(new BluetoothSocketByteChannel(socket, channel, label), $"RFCOMM {label} channel {channel}");
    }

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return await _socket.ReceiveAsync(buffer, SocketFlags.None, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        while (!data.IsEmpty)
        {
            // A send may take only part of the data: for 10 bytes, a send of 6 leaves the last 4
            // for the next pass.
            var written = await _socket.SendAsync(data, SocketFlags.None, cancellationToken).ConfigureAwait(false);
            if (written == 0) throw new IOException("RFCOMM closed during write.");
            data = data[written..];
        }
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            _socket.Dispose();
        return ValueTask.CompletedTask;
    }

    private sealed class BluetoothEndPoint : EndPoint
    {
        private ulong _address;
        private uint _channel;

        public BluetoothEndPoint(ulong address, uint channel)
        {
            _address = address;
            _channel = channel;
        }

        public override AddressFamily AddressFamily => (AddressFamily)32;

        public override global::System.Net.SocketAddress Serialize()
        {
            var address = new global::System.Net.SocketAddress(AddressFamily, 30);
            // Writes the address as 8 little-endian bytes from offset 2 and the channel as 4
            // little-endian bytes from offset 26, so channel 5 gives the bytes 05 00 00 00.
            for (var i = 0; i < 8; i++) address[2 + i] = unchecked((byte)(_address >> (8 * i)));
            for (var i = 0; i < 4; i++) address[26 + i] = unchecked((byte)(_channel >> (8 * i)));
            return address;
        }

        public override global::System.Net.EndPoint Create(global::System.Net.SocketAddress socketAddress) => this;
    }
}
