namespace EncoDeck.Bluetooth.Extensions;

using EncoDeck.Core.Privacy;

/// <summary>
/// One decoded Oppo manufacturer advertisement.
/// </summary>
public sealed record OppoAdvertisement(
    BluetoothAddress Address,
    uint ProductId,
    ushort Flags,
    byte? EarbudsStatus,
    byte[] Battery,
    short Rssi,
    DateTimeOffset Timestamp);
