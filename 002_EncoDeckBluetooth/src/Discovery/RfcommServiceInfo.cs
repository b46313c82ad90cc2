namespace EncoDeck.Bluetooth.Discovery;

using EncoDeck.Bluetooth.Sdp;

/// <summary>
/// Information about a Bluetooth RFCOMM service.
/// </summary>
public sealed record RfcommServiceInfo(
    Guid ServiceUuid,
    string ServiceId,
    SdpRecordInfo? Record,
    string? SdpError);
