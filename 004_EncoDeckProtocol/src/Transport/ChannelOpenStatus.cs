/*
 * How an attempt to open a control channel ended: one member per meaning.
 */
namespace EncoDeck.Protocol.Transport;

public enum ChannelOpenStatus
{
    Success,
    Failed,
    /// <summary>A failure that may pass on its own; worth retrying soon.</summary>
    Transient,
    /// <summary>The device or the service is not available now.</summary>
    Unavailable,
    /// <summary>The device does not offer a protocol this program speaks.</summary>
    Unsupported,
    AccessDenied,
    Disconnected,
    NotFound,
    Timeout,
}
