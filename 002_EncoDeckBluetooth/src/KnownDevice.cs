/*
 * Immutable positional record whose value equality compares identity, profile and all three state
 * flags.
 */
namespace EncoDeck.Bluetooth;

using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;

public sealed record KnownDevice(
    DeviceIdentity Identity,
    IDeviceProfile Profile,
    bool IsConnected,
    bool IsActive,
    bool IsDisconnectedByUser = false);
