/*
 * Who a device is: the platform's id, its name and its address. Two identities with the same
 * values are equal.
 */
using EncoDeck.Core.Privacy;

namespace EncoDeck.Core.Devices;

public sealed record DeviceIdentity(string DeviceId, string Name, BluetoothAddress Address)
{
    public DeviceTransport Transport { get; init; } = DeviceTransport.Bluetooth;
}
