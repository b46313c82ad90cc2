/*
 * Byte-level framing for two headset setting protocols and one battery query protocol, with no
 * device I/O. BarracudaXDecoder buffers the data bytes of incoming reports and cuts complete "PI"
 * frames out of them. RazerPaSettings.Values and IsSetReply then read those frames.
 * RazerPaSettings checks a setting's values per product and wraps Get or Set bodies in a "PA"
 * frame; BarracudaX frames are handed to BarracudaXProtocol.YsTech, and BlackSharkV2Pro frames are
 * padded into a 64-byte report. BarracudaXSettingValues converts between raw preset and band bytes
 * and the canonical ids and gains. LogitechCenturionProtocol builds direct or bridged 64-byte
 * requests and sorts their replies by kind.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Profiles;

namespace EncoDeck.Protocol.Brands.Usb;

/// <summary>Assembles torn Vendor Usage reports back into the headset's event stream.</summary>
public sealed class BarracudaXDecoder
{
    /// <summary>
    /// Bytes carried between Feed calls until a whole frame is present. Any malformed report or
    /// frame header empties it, so assembly restarts only from a fresh "PI" start.
    /// </summary>
    private readonly List<byte> _pending = [];

    public IReadOnlyList<byte[]> Feed(ReadOnlySpan<byte> report, bool replacement = false)
    {
        // A replacement report must start with 2, with the byte count at index 1 and data from
        // index 2. Otherwise byte 0 must be 1 and byte 1 must be 0x80, with the count at index 2
        // and data from index 3.
        var offset = replacement ? 2 : 3;
        // The count is read only when the header fits, so a short report gives 0 here instead of
        // throwing before the check below rejects it.
        var count = report.Length >= offset ? report[offset - 1] : 0;
        if (report.Length < offset || report[0] != (replacement ? 2 : 1) ||
            (!replacement && report[1] != 0x80) || count > report.Length - offset)
        {
            // A bad report also discards any partly assembled frame, and this call returns no
            // packets.
            _pending.Clear();
            return Array.Empty<byte[]>();
        }
        _pending.AddRange(report.Slice(offset, count).ToArray());
        var packets = new List<byte[]>();
        // The frame header is 10 bytes: "PI", then a little-endian payload length at bytes 8 and
        // 9. For example, 8 = 0x03 and 9 = 0x00 give a 13-byte frame. One report can yield several
        // frames, and a trailing partial frame stays pending for the next call.
        while (_pending.Count >= 10)
        {
            var length = 10 + _pending[8] + (_pending[9] << 8);
            // A wrong signature or a total above 512 bytes clears the buffer and ends the loop.
            // Frames already cut in this call are still returned.
            if (_pending[0] != (byte)'P' || _pending[1] != (byte)'I' || length > 512)
            {
                _pending.Clear();
                break;
            }
            if (_pending.Count < length) break;
            packets.Add(_pending.GetRange(0, length).ToArray());
            _pending.RemoveRange(0, length);
        }
        return packets;
    }
}

/// <summary>
/// Barracuda X equalizer and on-headset option values.
/// </summary>
public static class BarracudaXSettingValues
{
    /// <summary>
    /// Raw preset byte for a user-defined curve; RazerPaSettings.IsValid accepts it as EqPreset for
    /// both products.
    /// </summary>
    public const int CustomPresetId = 255;
    // The raw band byte runs 0..10; the canonical gain is -5..+5 (value - 5),
    // so 5 is the flat band.
    public const int BandFlat = 5;
    public const int BandMin = -5;
    public const int BandMax = 5;

    /// <summary>
    /// Fixed presets keyed by raw byte; PresetId and PresetValue search this table in both
    /// directions.
    /// </summary>
    private static readonly (byte Raw, string Id, string ResourceKey, string Display)[] Presets =
    {
        ((byte)0, "default", "UsbEq_Default", "Default"),
        (7, "game", "UsbEq_Game", "Game"),
        (8, "music", "UsbEq_Music", "Music"),
        (9, "movie", "UsbEq_Movie", "Movie")
    };

    /// <summary>
    /// The four fixed presets always come first. The Custom entry is appended only when
    /// customBandsKnown is false.
    /// </summary>
    public static IReadOnlyList<EqualizerPreset> EqualizerPresets(bool customBandsKnown)
    {
        var presets = new List<EqualizerPreset>();
        presets.AddRange(Presets.Select(p => new EqualizerPreset(
            p.Id, p.Display, p.ResourceKey, CapabilitySupport.Supported, false)));
        presets.AddRange(customBandsKnown
            ? Array.Empty<EqualizerPreset>()
            : new[]
            {
                new EqualizerPreset("custom", "Custom", "UsbEq_Custom",
                    CapabilitySupport.Supported, false)
            });
        return [.. presets];
    }

    /// <summary>
    /// 255 maps to "custom". A raw byte that is not in Presets gives the default tuple, whose Id is
    /// null.
    /// </summary>
    public static string PresetId(byte raw) =>
        raw == CustomPresetId ? "custom" : Presets.FirstOrDefault(p => p.Raw == raw).Id;

    /// <summary>
    /// Inverse of PresetId: "custom" gives 255 and a listed id gives its raw byte. An unknown id
    /// yields the default tuple, which fails the not-null Id pattern, so the result is null.
    /// </summary>
    public static byte? PresetValue(string id) => id == "custom"
        ? (byte)CustomPresetId
        : Presets.FirstOrDefault(p => p.Id == id) is { Id: not null } preset ? preset.Raw : null;

    /// <summary>
    /// Raw band byte to gain: for example, raw 8 gives +3 and raw 0 gives -5.
    /// </summary>
    public static int Gain(byte raw) => raw - BandFlat;

    public static byte[]? Bands(IReadOnlyList<int> gains)
    {
        // Returns null unless there are exactly ten gains, each within -5..+5. Each gain is
        // shifted by 5, so -2 becomes raw 3; the result lands in the 0..10 range IsValid requires
        // for CustomEq.
        if (gains.Count != BandFrequencies.Count || gains.Any(g => g < -BandFlat || g > BandFlat)) return null;
        return gains.Select(g => (byte)(g + BandFlat)).ToArray();
    }

    /// <summary>
    /// The same four settings that RazerPaSettings.Supports allows for BarracudaX.
    /// </summary>
    public static IReadOnlyList<RazerPaSetting> Offered { get; } =
    [
        RazerPaSetting.Equalizer, RazerPaSetting.CustomEqualizer, RazerPaSetting.DoNotDisturb,
        RazerPaSetting.AutoPowerOff
    ];

    /// <summary>Idle timeouts in minutes before the headset powers off.</summary>
    public static IReadOnlyList<int> AutoOffMinutes { get; } = [0, 5, 15, 30, 45, 60];

    /// <summary>
    /// EQ band centres, left to right.  <see cref="Bands"/> rejects a custom EQ
    /// that lacks exactly this many gains.
    /// </summary>
    public static IReadOnlyList<int> BandFrequencies { get; } =
        [31, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];
}

/// <summary>
/// Logitech Centurion message builder and reply parser.
/// Pure byte logic, no device I/O.
/// </summary>
public static class LogitechCenturionProtocol
{
    /// <summary>
    /// Every request report starts with this id, and Payload rejects any reply that does not.
    /// </summary>
    public const byte ReportId = 0x51;
    public const ushort FeatureSet = 0x0001;
    public const ushort Bridge = 0x0003;
    public const ushort Battery = 0x0104;

    /// <summary>
    /// Ored into the function byte of every request. Replies are matched only when they echo the
    /// same byte.
    /// </summary>
    private const byte SoftwareId = 0x1;
    /// <summary>
    /// High nibble of byte 1 in a bridged request; BridgeReply requires the reply's high nibble to
    /// be 1 as well.
    /// </summary>
    private const byte BridgeSend = 0x10;

    /// <summary>
    /// GetFeature, Count and BatteryState all have the value 0, so the function byte alone does not
    /// tell them apart. Each becomes 0x01 once SoftwareId is ored in.
    /// </summary>
    public enum Function : byte
    {
        GetFeature = 0x00,
        Count = 0x00,
        FeatureId = 0x10,
        BatteryState = 0x00
    }

    public enum ReplyKind { None, Data, Error, Accepted, Rejected }

    /// <summary>
    /// Direct payload: feature index, function byte ored with SoftwareId, then the parameters.
    /// </summary>
    public static byte[] Direct(byte index, Function function, ReadOnlySpan<byte> parameters = default) =>
        Frame([index, (byte)((byte)function | SoftwareId), .. parameters]);

    public static byte[] Bridged(
        byte bridge, byte index, Function function, ReadOnlySpan<byte> parameters = default)
    {
        // The inner message is a zero byte, the index, the function byte and the parameters. It is
        // prefixed by the bridge byte, 0x11 and its length split into a 4-bit high part and a low
        // byte. For example, 3 parameters give length 7, sent as 0x00, 0x07.
        byte[] inner = [0, index, (byte)((byte)function | SoftwareId), .. parameters];
        return Frame([bridge, (byte)(BridgeSend | SoftwareId), (byte)((inner.Length >> 8) & 0x0F), (byte)inner.Length, .. inner]);
    }

    private static byte[] Frame(ReadOnlySpan<byte> payload)
    {
        // The 61-byte limit lets the payload fit from index 3 to the end of the 64-byte report.
        // Byte 1 holds the payload length plus one, byte 2 stays zero, and Payload reverses this
        // layout.
        if (payload.Length > 0x3D) throw new ArgumentOutOfRangeException(nameof(payload));
        var report = new byte[64];
        report[0] = ReportId;
        report[1] = (byte)(payload.Length + 1);
        payload.CopyTo(report.AsSpan(3));
        return report;
    }

    /// <summary>
    /// Payload of a framed report, or null when the framing is wrong.
    /// </summary>
    public static byte[]? Payload(ReadOnlySpan<byte> report) =>
        report.Length >= 4 && report[0] == ReportId && report[1] > 1 && report[1] + 2 <= report.Length
            ? report.Slice(3, 2 + report[1] - 3).ToArray()
            : null;

    /// <summary>
    /// An error reply is 0xFF followed by the echoed index and function byte. A data reply is the
    /// echoed index and function byte followed by the answer. Anything else, including a reply to
    /// another request, is None.
    /// </summary>
    public static (ReplyKind Kind, byte[] Data) DirectReply(
        ReadOnlySpan<byte> report, byte index, Function function)
    {
        var reply = (byte)((byte)function | SoftwareId);
        var payload = Payload(report);
        if (payload is null || payload.Length < 2) return (ReplyKind.None, Array.Empty<byte>());
        if (payload[0] == 0xFF && payload.Length >= 3 && payload[1] == index && payload[2] == reply)
            return (ReplyKind.Error, Array.Empty<byte>());
        return payload[0] == index && payload[1] == reply
            ? (ReplyKind.Data, payload[2..])
            : (ReplyKind.None, Array.Empty<byte>());
    }

    /// <summary>
    /// The reply must come from the given bridge, with high nibble 1 in byte 1. Low nibble 1 means
    /// Accepted. Low nibble 0 carries the inner reply in the layout Bridged uses: byte 4 is zero,
    /// then index and function byte at 5 and 6, or 0xFF and the index for Rejected.
    /// </summary>
    public static (ReplyKind Kind, byte[] Data) BridgeReply(
        ReadOnlySpan<byte> report, byte bridge, byte index, Function function)
    {
        var reply = (byte)((byte)function | SoftwareId);
        var payload = Payload(report);
        if (payload is null || payload.Length < 2 || payload[0] != bridge || (payload[1] >> 4) != 1)
            return (ReplyKind.None, Array.Empty<byte>());
        if ((payload[1] & 0x0F) == 1) return (ReplyKind.Accepted, Array.Empty<byte>());
        if ((payload[1] & 0x0F) != 0 || payload.Length < 7 || payload[4] != 0)
            return (ReplyKind.None, Array.Empty<byte>());
        if (payload[5] == 0xFF && payload[6] == index) return (ReplyKind.Rejected, Array.Empty<byte>());
        return payload[5] == index && payload[6] == reply ? (ReplyKind.Data, payload[7..]) : (ReplyKind.None, Array.Empty<byte>());
    }

    /// <summary>Feature id out of a GetFeature answer, which names the feature index.</summary>
    public static ushort? FeatureId(ReadOnlySpan<byte> data) =>
        data.Length >= 3 ? (ushort)((data[1] << 8) | data[2]) : null;

    /// <summary>
    /// Battery status answer.  Byte 0 is the percentage; anything above 100 is
    /// rejected.  Byte 2 is only used when it holds a code of 0..3.
    /// </summary>
    public static UsbHeadsetReading? ReadBattery(ReadOnlySpan<byte> data)
    {
        // For example, [80, x, 2] gives 80 with true, [80, x, 0] gives false, and [80] or [80, x,
        // 7] leave the flag null.
        if (data.Length < 1 || data[0] > 100) return null;
        var isCharging = data.Length < 3 || data[2] > 3 ? null : (bool?)(data[2] != 0);
        return new UsbHeadsetReading(data[0], isCharging, true);
    }
}

/// <summary>Razer "PA" setting frames for the Barracuda X and the BlackShark V2 Pro.</summary>
public static class RazerPaSettings
{
    public const ushort BarracudaX = 0x0550;
    public const ushort BlackSharkV2Pro = 0x0555;

    /// <summary>
    /// Any other product supports nothing, so IsValid returns false for it and Get and Set throw.
    /// </summary>
    public static bool Supports(ushort product, RazerPaSetting setting) => product switch
    {
        BarracudaX => setting is RazerPaSetting.Equalizer or RazerPaSetting.CustomEqualizer or RazerPaSetting.DoNotDisturb or RazerPaSetting.AutoPowerOff,
        BlackSharkV2Pro => setting is RazerPaSetting.Equalizer or RazerPaSetting.Sidetone or RazerPaSetting.SidetoneLevel or RazerPaSetting.DoNotDisturb or RazerPaSetting.AutoPowerOff,
        _ => false
    };

    public static bool IsValid(ushort product, RazerPaSetting setting, ReadOnlySpan<byte> values)
    {
        if (!Supports(product, setting)) return false;
        if (setting == RazerPaSetting.CustomEqualizer)
        {
            // A custom curve must be exactly ten raw band bytes of 0..10, the layout
            // BarracudaXSettingValues.Bands produces.
            foreach (var value in values) if (value > 10) return false;
            return values.Length == 10;
        }
        if (values.Length != 1) return false;
        var raw = values[0];
        // In these patterns "and" binds tighter than "or". BarracudaX presets are 0, 7..9 or 255;
        // BlackSharkV2Pro presets are 250..254, 255 or 7..9. BarracudaX auto-off accepts only the
        // AutoOffMinutes values, while BlackSharkV2Pro accepts any value from 15 to 60, or 0.
        return setting switch
        {
            RazerPaSetting.Sidetone or RazerPaSetting.DoNotDisturb => raw <= 1,
            _ when product == BarracudaX && setting == RazerPaSetting.Equalizer => raw is 0 or >= 7 and <= 9 or 255,
            _ when product == BarracudaX && setting == RazerPaSetting.AutoPowerOff => raw is 0 or 5 or 15 or 30 or 45 or 60,
            _ when product == BlackSharkV2Pro && setting == RazerPaSetting.Equalizer => raw is >= 250 and <= 254 or 255 or >= 7 and <= 9,
            _ when product == BlackSharkV2Pro && setting == RazerPaSetting.AutoPowerOff => raw is >= 15 and <= 60 or 0,
            _ when product == BlackSharkV2Pro && setting == RazerPaSetting.SidetoneLevel => raw is >= 1 and <= 10,
            _ => false
        };
    }

    public static byte[] Get(ushort product, byte sequence, RazerPaSetting setting)
    {
        if (!Supports(product, setting)) throw new ArgumentOutOfRangeException(nameof(setting));
        // Read body: the setting byte and two zeros, in group 8.
        return Wrap(product, sequence, 8, [(byte)setting, 0, 0]);
    }

    public static byte[] Set(ushort product, byte sequence, RazerPaSetting setting, ReadOnlySpan<byte> values)
    {
        if (!IsValid(product, setting, values)) throw new ArgumentOutOfRangeException(nameof(values));
        // Write body: the setting byte with the high bit set, a zero, the value count, then the
        // values. For example, AutoOff 15 gives [AutoOff|0x80, 0, 1, 15].
        var body = new List<byte> { (byte)((byte)setting | 0x80), 0, (byte)values.Length };
        foreach (var value in values) body.Add(value);
        return Wrap(product, sequence, 8, body.ToArray());
    }

    /// <summary>
    /// Same layout as a Get body, sent only to BlackSharkV2Pro.
    /// </summary>
    public static byte[] PrepareEq(byte sequence) =>
        Wrap(BlackSharkV2Pro, sequence, 8, [0x1E, 0, 0]);

    /// <summary>
    /// For example, preset 252 gives 2, while 7, 8, 9 and 255 give 1.
    /// </summary>
    public static byte PresetFamily(byte preset) =>
        preset is >= 250 and <= 254 ? (byte)2 : (byte)1;

    /// <summary>
    /// Set-style body: 0x9D has the high bit set, followed by a zero, a count of one and the
    /// preset's family.
    /// </summary>
    public static byte[] EqFamily(byte sequence, byte preset) =>
        Wrap(BlackSharkV2Pro, sequence, 8, [0x9D, 0, 0x01, PresetFamily(preset)]);

    /// <summary>
    /// Group 14 with a two-byte body: 0xE1, then 1 or 0.
    /// </summary>
    public static byte[] Remote(ushort product, byte sequence, bool enabled) =>
        Wrap(product, sequence, 14, [BarracudaXProtocol.SelectRouteCommand, (byte)(enabled ? 1 : 0)]);

    private static byte[] Wrap(ushort product, byte sequence, byte group, ReadOnlySpan<byte> body)
    {
        // BarracudaX frames need a sequence of 1..0x7F. Other products get 0 in that byte, and the
        // argument is ignored.
        if (product == BarracudaX && (sequence > 0x7F || sequence == 0))
            throw new ArgumentOutOfRangeException(nameof(sequence));
        // "PA" header: group, sequence, body length, then the body.
        var frame = new List<byte> { (byte)'P', (byte)'A', group, product == BarracudaX ? sequence : (byte)0, (byte)body.Length };
        foreach (var value in body) frame.Add(value);
        var bytes = frame.ToArray();
        if (product == BarracudaX) return BarracudaXProtocol.YsTech(bytes);
        if (product != BlackSharkV2Pro) throw new ArgumentOutOfRangeException(nameof(product));
        // BlackSharkV2Pro report layout: 0x02, 0x80, frame length, two zero bytes, the frame from
        // index 5, and zero padding to 64 bytes.
        var report = new byte[64];
        report[0] = 0x02;
        report[1] = 0x80;
        report[2] = (byte)bytes.Length;
        bytes.CopyTo(report, 5);
        return report;
    }

    public static byte[]? Values(ReadOnlySpan<byte> frame, RazerPaSetting setting)
    {
        // Reads a Get answer cut out by BarracudaXDecoder: group 8, setting byte at 10, 1 at 11,
        // value count at 12 and values from 13. A frame too short for its count gives null.
        if (frame.Length < 13 || frame[0] != 'P' || frame[1] != 'I' || frame[2] != 8 ||
            frame[10] != (byte)setting || frame[11] != 1 || frame.Length < 13 + frame[12])
            return null;
        return frame.Slice(13, frame[12]).ToArray();
    }

    /// <summary>
    /// A write counts as acknowledged when a group-8 "PI" frame echoes the setting byte with the
    /// high bit set, as Set sent it.
    /// </summary>
    public static bool IsSetReply(ReadOnlySpan<byte> frame, RazerPaSetting setting) =>
        frame.Length >= 12 && frame[0] == 'P' && frame[1] == 'I' && frame[2] == 8 &&
        frame[10] == (byte)((byte)setting | 0x80);
}

/// <summary>
/// Razer "PA" setting ids; the value is the setting byte on the wire (a write sets bit 7).
/// Equalizer (preset register 13) and CustomEqualizer (ten-band register 15) are the documented
/// ones; the others are the README's listed choices.
/// </summary>
public enum RazerPaSetting : byte
{
    Equalizer = 0x0D,
    CustomEqualizer = 0x0F,
    DoNotDisturb = 0x10,
    AutoPowerOff = 0x11,
    Sidetone = 0x12,
    SidetoneLevel = 0x13
}

/// <summary>
/// Barracuda X receiver framing, with no device I/O. A request is a "PA" frame: 'P', 'A', group,
/// sequence, body length and body. Group 8 queries a value with the body command, 0, 0; group 14
/// sets a route or mode with the body command, 1 or 0 (E1 selects the headset route, E0 reports
/// the route, E3 the wireless link, 21 the battery and 2A the charging cable). The original
/// receiver takes the frame in report 1 as 1, 0x80, frame length, frame; the replacement receiver
/// (product 0x0550) takes the YS tech report 2 as 2, frame length, frame; both are zero padded to
/// 64 bytes, the same two layouts BarracudaXDecoder reads back. Replies are "PI" frames cut out by
/// that decoder: an acknowledgement is a bare 10-byte header echoing the sequence at byte 3, and
/// a value reply carries the command at byte 10, 1 at byte 11, the value count at 12 and the
/// values from 13, as RazerPaSettings.Values reads them.
/// </summary>
public static class BarracudaXProtocol
{
    public const ushort VendorId = 0x1532;
    public const ushort UsagePage = 0xFF00;
    public const ushort Usage = 0x0001;
    public const int ReportLength = 64;

    private const byte QueryGroup = 8;
    private const byte RouteGroup = 14;
    public const byte RouteCommand = 0xE0;
    public const byte SelectRouteCommand = 0xE1;
    public const byte LinkCommand = 0xE3;

    /// <summary>The receiver this file documents is Razer's 0x0550.</summary>
    public static bool IsReceiver(ushort vendor, ushort product) =>
        vendor == VendorId && product == RazerPaSettings.BarracudaX;

    /// <summary>Only the receiver's vendor collection, page 0xFF00 usage 1, carries the protocol.</summary>
    public static bool IsCollection(ushort vendor, ushort product, ushort page, ushort usage) =>
        IsReceiver(vendor, product) && page == UsagePage && usage == Usage;

    /// <summary>Report 1 with 0x40, 1; the receiver answers a report starting 1, 0x40, 1, 1.</summary>
    public static byte[] Handshake() => Pad([1, 0x40, 1]);

    public static byte[] Query(byte sequence, byte command) => Original(Pa(QueryGroup, sequence, [command, 0, 0]));

    public static byte[] Query(byte sequence, byte command, bool remote) =>
        Original(Pa(RouteGroup, sequence, [command, (byte)(remote ? 1 : 0)]));

    public static byte[] ReplacementQuery(byte sequence, byte command) => YsTech(Pa(QueryGroup, sequence, [command, 0, 0]));

    public static byte[] ReplacementQuery(byte sequence, byte command, bool remote) =>
        YsTech(Pa(RouteGroup, sequence, [command, (byte)(remote ? 1 : 0)]));

    /// <summary>The replacement receiver's report: 2, frame length, frame, zero padding.</summary>
    public static byte[] YsTech(byte[] frame) => Pad([2, (byte)frame.Length, .. frame]);

    public static bool IsAck(ReadOnlySpan<byte> frame, byte sequence) =>
        frame.Length == 10 && IsPi(frame) && frame[3] == sequence && frame[8] == 0 && frame[9] == 0;

    /// <summary>The first value of a reply to the command, or null for any other frame.</summary>
    public static int? Value(ReadOnlySpan<byte> frame, byte command) =>
        frame.Length >= 14 && IsPi(frame) && frame[10] == command && frame[11] == 1 && frame[12] >= 1 &&
        frame.Length >= 13 + frame[12]
            ? frame[13]
            : null;

    /// <summary>Link reply: 1 is up, 0 is down; other values give null.</summary>
    public static bool? Link(ReadOnlySpan<byte> frame) => Value(frame, LinkCommand) is { } v and <= 1 ? v == 1 : null;

    /// <summary>Route reply: 0 is the receiver's local route.</summary>
    public static int? Route(ReadOnlySpan<byte> frame) => Value(frame, RouteCommand);

    private static bool IsPi(ReadOnlySpan<byte> frame) => frame[0] == (byte)'P' && frame[1] == (byte)'I';

    private static byte[] Pa(byte group, byte sequence, byte[] body) =>
        [(byte)'P', (byte)'A', group, sequence, (byte)body.Length, .. body];

    private static byte[] Original(byte[] frame) => Pad([1, 0x80, (byte)frame.Length, .. frame]);

    private static byte[] Pad(byte[] prefix)
    {
        if (prefix.Length > ReportLength) throw new ArgumentOutOfRangeException(nameof(prefix));
        var report = new byte[ReportLength];
        prefix.CopyTo(report, 0);
        return report;
    }
}
