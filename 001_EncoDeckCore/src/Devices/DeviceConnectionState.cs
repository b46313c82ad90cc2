/*
 * Connection stages of a device, from not detected through audio and control connection, plus USB
 * and user-disconnect states.
 */
namespace EncoDeck.Core.Devices;

public enum DeviceConnectionState
{
    NotDetected,
    PairedNotConnected,
    AudioConnected,
    ControlConnecting,
    ControlReady,
    ControlUnavailable,
    Reconnecting,
    Disconnected,
    UsbReceiverConnected,
    UsbHeadsetConnected,
    DisconnectedByUser
}
