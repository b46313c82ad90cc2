/*
 * Holds the known device profiles and picks the one matching a DeviceIdentity. Match returns null when no
 * profile applies.
 */
using EncoDeck.Core.Devices;

namespace EncoDeck.Core.Profiles;

public interface IDeviceProfileRegistry
{
    IReadOnlyList<IDeviceProfile> Profiles { get; }
    IDeviceProfile? Match(DeviceIdentity identity);
}
