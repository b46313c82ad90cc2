/*
 * Names the 16-bit command ids exchanged with the device. Each set id has the form 0x01xx and its
 * query 0x02xx with the same low byte. The device's ack or report is that id with 0x8000 added:
 * SetNoiseMode 0x0130 gets AckNoiseMode 0x8130, and QueryNoiseMode 0x0230 gets ReportNoiseMode
 * 0x8230.
 */
namespace EncoDeck.Protocol.Brands.Vivo;

/// <summary>
/// The GAIA command ids: queries and sets have the high bit clear, the matching
/// acks and reports have it set.
/// </summary>
internal static class VivoCommands
{
    /// <summary>
    /// The handshake uses the 0x03xx range, outside the set and query ranges.
    /// </summary>
    public const ushort Handshake = 0x0300;
    public const ushort HandshakeResponse = 0x8300;

    public const ushort QueryBattery = 0x0207;
    public const ushort ReportBattery = 0x8207;

    public const ushort SetNoiseMode = 0x0130;
    public const ushort AckNoiseMode = 0x8130;
    public const ushort QueryNoiseMode = 0x0230;
    public const ushort ReportNoiseMode = 0x8230;

    public const ushort SetFindDevice = 0x0120;
    public const ushort AckFindDevice = 0x8120;

    public const ushort QueryWearState = 0x020D;
    public const ushort ReportWearState = 0x820D;

    public const ushort SetAudioEffect = 0x0118;
    public const ushort AckAudioEffect = 0x8118;
    public const ushort QueryAudioEffect = 0x0218;
    public const ushort ReportAudioEffect = 0x8218;

    public const ushort SetLowLatency = 0x0151;
    public const ushort AckLowLatency = 0x8151;
    public const ushort QueryLowLatency = 0x0251;
    public const ushort ReportLowLatency = 0x8251;

    public const ushort QueryFirmware = 0x021C;
    public const ushort ReportFirmware = 0x821C;

    /// <summary>
    /// This pair runs the other way: the device sends the id with the high bit set, and the host
    /// answers with the cleared id 0x0509.
    /// </summary>
    public const ushort PeerTimeRequest = 0x8509;
    public const ushort HostTimeResponse = 0x0509;

    // Tap gestures / long press / wear detection / noise-cycle.
    public const ushort SetDoubleTap = 0x0102;
    /// <summary>
    /// Double-tap has set, query and report ids but, unlike the other settings here, no ack id; its
    /// query value 0x0202 is also the first entry of RegisterNotifications.
    /// </summary>
    public const ushort QueryDoubleTap = 0x0202;
    public const ushort ReportDoubleTap = 0x8202;
    public const ushort SetWearDetection = 0x0103;
    public const ushort AckWearDetection = 0x8103;
    public const ushort QueryWearDetection = 0x0203;
    public const ushort ReportWearDetection = 0x8203;
    public const ushort SetNoiseCycle = 0x0131;
    public const ushort AckNoiseCycle = 0x8131;
    public const ushort QueryNoiseCycle = 0x0231;
    public const ushort ReportNoiseCycle = 0x8231;
    public const ushort SetLongPress = 0x0150;
    public const ushort AckLongPress = 0x8150;
    public const ushort QueryLongPress = 0x0250;
    public const ushort ReportLongPress = 0x8250;

    // Paired source management: query the live set, switch/reorder, remove one entry.
    public const ushort QuerySourceDevices = 0x0249;
    public const ushort ReportSourceDevices = 0x8249;
    /// <summary>
    /// Only the source query has a matching report; the set and remove ids have no ack defined.
    /// </summary>
    public const ushort SetSourceDevices = 0x014A;
    public const ushort RemoveSourceDevice = 0x014D;

    /// <summary>The notification registers requested on connect.</summary>
    public static readonly ushort[] RegisterNotifications = [0x0202, 0x0203, 0x0204, 0x0205, 0x0206];
}
