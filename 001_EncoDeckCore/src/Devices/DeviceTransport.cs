/*
 * How the device is attached. Bluetooth is value 0, the default.
 */
namespace EncoDeck.Core.Devices;

public enum DeviceTransport
{
    Bluetooth,
    Usb
}
