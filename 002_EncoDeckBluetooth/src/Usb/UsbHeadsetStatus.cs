namespace EncoDeck.Bluetooth.Usb;

/// <summary>
/// Status reported by a USB headset.
/// </summary>
public sealed record UsbHeadsetStatus(
    int? Level = null,
    bool? IsCharging = null,
    bool? IsConnected = null,
    ushort? Product = null);
