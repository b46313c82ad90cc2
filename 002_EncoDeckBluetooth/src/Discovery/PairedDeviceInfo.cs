namespace EncoDeck.Bluetooth.Discovery;

using EncoDeck.Core.Privacy;

/// <summary>
/// Information about a paired Bluetooth device.
/// </summary>
public sealed record PairedDeviceInfo(
    string DeviceId,
    string? Name,
    BluetoothAddress Address,
    bool IsConnected,
    uint ClassOfDeviceRaw);
