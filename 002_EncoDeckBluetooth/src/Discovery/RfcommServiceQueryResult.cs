namespace EncoDeck.Bluetooth.Discovery;

using Windows.Devices.Bluetooth;

/// <summary>
/// Result of querying a device's RFCOMM services.
/// </summary>
public sealed record RfcommServiceQueryResult(
    BluetoothError Error,
    IReadOnlyList<RfcommServiceInfo> Services);
