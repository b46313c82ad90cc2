/*
 * The static feature traits a model declares, and the packet types the frame codec derives from
 * bits 7 and 8 of a command word. A reply carries the request code plus 0x100 (type 2), an error
 * the code plus 0x180 (type 3), and a notification the code plus 0x80 (type 1).
 */
namespace EncoDeck.Protocol.Brands.Sennheiser;

/// <summary>
/// Features a model may have. They decide which notification features are registered and which
/// reads a refresh makes; the live snapshot then decides what is usable.
/// </summary>
[Flags]
internal enum SennheiserTraits
{
    None = 0,
    Slider = 1 << 0,
    StatusNoise = 1 << 1,
    TransparencyNeedsAnc = 1 << 2,
    AntiWind = 1 << 3,
    Adaptive = 1 << 4,
    SmartPause = 1 << 5,
    LowLatency = 1 << 6,
    Gestures = 1 << 7,
    Equalizer = 1 << 8,
    Podcast = 1 << 9,
    PairedDevices = 1 << 10,
    ConnectPaired = 1 << 11,
    Find = 1 << 12,
}

/// <summary>
/// Values of <see cref="BrandPacket.Type"/> as SennheiserFrameCodec sets them: (command >> 7) &amp; 3.
/// </summary>
internal static class SennheiserPacketType
{
    public const byte Notification = 1;
    public const byte Query = 2;
    public const byte Error = 3;
}
