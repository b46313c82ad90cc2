/*
 * Read-only view of capability support, offering a single lookup or a full listing.
 */
namespace EncoDeck.Core.Capabilities;

public interface IDeviceCapabilities
{
    CapabilityEntry Get(DeviceCapability capability);
    IEnumerable<KeyValuePair<DeviceCapability, CapabilityEntry>> All { get; }
}
