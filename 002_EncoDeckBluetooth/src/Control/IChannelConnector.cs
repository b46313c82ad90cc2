/*
 * Opens a control channel to a device: the first of the given service UUIDs the device answers
 * on. Failure is a status in the result, not an exception.
 */
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Bluetooth.Control;

public interface IChannelConnector
{
    Task<ChannelOpenResult> OpenAsync(string deviceId, IReadOnlyList<Guid> serviceUuids,
        CancellationToken cancellationToken);
}
