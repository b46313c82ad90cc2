/*
 * Reports an open attempt as a status plus the opened channel, the service UUID and a detail text,
 * any of which may be null.
 */
namespace EncoDeck.Protocol.Transport;

/// <summary>
/// Outcome of opening a channel. Failure is data the UI shows, not an
/// exception the connection task dies on.
/// </summary>
public sealed record ChannelOpenResult(
    ChannelOpenStatus Status,
    IDuplexByteChannel? Channel,
    Guid? ServiceUuid,
    string? Detail = null)
{
    /// <summary>A channel that opened, with a description of the path it took.</summary>
    public ChannelOpenResult(IDuplexByteChannel channel, string detail)
        : this(ChannelOpenStatus.Success, channel, null, detail)
    {
    }

    /// <summary>
    /// Failure display key.
    /// </summary>
    public string? ResourceKey { get; init; }

    /// <summary>
    /// A failure never carries a channel or service UUID. ResourceKey stays null unless the caller
    /// sets it with an initializer or a with-expression.
    /// </summary>
    public static ChannelOpenResult Failed(ChannelOpenStatus status, string detail) =>
        new(status, null, null, detail);
}
