/*
 * Defines the raw byte link to one headset that the protocol layer reads from and writes to, with
 * asynchronous disposal. The keep-alive and LE Audio members have default bodies that return null
 * and false, so an implementation overrides them only when its transport differs. ReadAsync
 * returns how many bytes it placed in the buffer.
 */
namespace EncoDeck.Protocol.Transport;

/// <summary>
/// A full duplex connection to one headset, obtained via
/// <see cref="ChannelOpenResult"/>. Reads and writes are serialised by the
/// caller.
/// </summary>
public interface IDuplexByteChannel : IAsyncDisposable
{
    string Description { get; }

    /// <summary>
    /// Interval of the protocol-level keep-alive for an idle session, or null
    /// when the channel needs none.
    /// </summary>
    TimeSpan? KeepAliveInterval => null;

    /// <summary>
    /// Whether this channel runs over an LE Audio transport.
    /// </summary>
    bool IsLeAudioTransport => false;

    /// <remarks>
    /// Single-caller. A pump loop and an outbound sender must NOT each call
    /// this concurrently.
    /// </remarks>
    ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

    /// <remarks>
    /// Single-caller (see <see cref="WriteAsync"/>).
    /// </remarks>
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);
}
