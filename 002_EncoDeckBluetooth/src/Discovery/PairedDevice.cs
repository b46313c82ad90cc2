/*
 * Holds a paired device's identity and connection state; a null MajorClass never counts as audio.
 */
using EncoDeck.Core.Devices;

namespace EncoDeck.Bluetooth.Discovery;

public sealed record PairedDevice(
    DeviceIdentity Identity,
    bool IsConnected,
    int? MajorClass = null)
{
    public const int AudioVideoMajorClass = 0x04;

    public bool IsAudioDevice => MajorClass == AudioVideoMajorClass;
}
