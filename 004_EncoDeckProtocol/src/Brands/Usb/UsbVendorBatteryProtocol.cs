/*
 * Maps each supported USB receiver, keyed by vendor and product ID, to a private Spec, and uses
 * that Spec to pick the HID collection, build outgoing reports and decode replies. Find is the
 * single lookup table. Public members either return null for an unknown pair or go through
 * Require, which throws ArgumentException. Request-kind receivers pair each outgoing report with
 * its own decoder in Requests, Razer PA receivers share PaReport and ReadPa with a
 * product-dependent layout, and passive receivers are only read through ReadPushed. The class
 * holds no state, so its calls can come in any order.
 */
namespace EncoDeck.Protocol.Brands.Usb;

public static class UsbVendorBatteryProtocol
{
    /// <summary>
    /// The trailing values are the Page, Usages and ReportId of the matching HID collection. A null
    /// Page accepts any vendor page. The Arctis entry passes a null Length, and its request in
    /// Requests is two bytes rather than a padded 64-byte report.
    /// </summary>
    private static Spec? Find(ushort vendor, ushort product) => (vendor, product) switch
    {
        (0x3837, 0x6045) => new("mchose-usb-x9", UsbQueryKind.Request, 0xFF90, [0x0001], 0x55),
        (0x291D, 0x385D) => new("mchose-usb-v9-pro", UsbQueryKind.Request, 0xFF90, [0x0001], 0x55),
        (0x1532, 0x0528) => new("razer-usb-blackshark-v2-pro-2020", UsbQueryKind.Feature, 0xFF00, [0x0001], 0xFF),
        (0x1532, 0x0555) => new("razer-usb-blackshark-v2-pro-2023", UsbQueryKind.PaRemote, 0xFF00, [0x0001], 0x02),
        (0x1532, 0x053A) => new("razer-usb-barracuda-pro", UsbQueryKind.PaRemote, 0xFF00, [0x0000, 0x0001], 0x01),
        (0x1532, 0x053C) => new("razer-usb-barracuda", UsbQueryKind.PaRemote, 0xFF00, [0x0000, 0x0001], 0x01),
        (0x03F0, 0x08BE) => new("hyperx-usb-cloud-alpha-2", UsbQueryKind.Request, 0xFF13, [0xFF00], 0x50),
        (0x03F0, 0x02CC) or (0x03F0, 0x06BE) => new("hyperx-usb-cloud-iii-s", UsbQueryKind.Request, null, null, 0x0C),
        (0x1038, 0x22A1) => new("steelseries-usb-arctis-nova-7", UsbQueryKind.Request, 0xFFC0, [0x0001], 0x00, null),
        (0x35BB, 0xA226) => new("edifier-usb-g3-max", UsbQueryKind.Request, null, null, 0xD0),
        (0x0ECB, 0x2088) => new("jbl-usb-quantum-910", UsbQueryKind.Passive, 0xFF13, [0x0001], 0x00),
        (0x046D, 0x0AF7) => new("logitech-usb-g-pro-x-2", UsbQueryKind.LogitechCenturion, 0xFFA0, [0x0001], 0x51),
        _ => null
    };
    public static string? Model(ushort vendor, ushort product) => Find(vendor, product)?.Model;
    public static UsbQueryKind? Kind(ushort vendor, ushort product) => Find(vendor, product)?.Kind;
    public static byte ReportId(ushort vendor, ushort product) => Require(vendor, product).ReportId;
    public static int? ReportLength(ushort vendor, ushort product) => Require(vendor, product).Length;
    /// <summary>
    /// When the spec has no Page, any vendor-defined page (0xFF00 and up) with any usage is
    /// accepted; otherwise both page and usage must match, e.g. HyperX 0x08BE needs page 0xFF13
    /// with usage 0xFF00.
    /// </summary>
    public static bool IsCollection(ushort vendor, ushort product, ushort page, ushort usage)
    {
        if (Find(vendor, product) is not { } r) return false;
        if (r.Page is not { } p) return page >= 0xFF00;
        return page == p && r.Usages.Contains(usage);
    }
    public static bool IsInterface(string interfaceId)
    {
        // The lookahead requires & or # right after the product ID, so a longer hex run is not
        // read as a shorter ID; matching ignores case.
        var match = System.Text.RegularExpressions.Regex.Match(interfaceId,
            "VID_([0-9A-F]{4})&PID_([0-9A-F]{4})(?=&|#)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!match.Success) return false;
        ushort vendor = Convert.ToUInt16(match.Groups[1].Value, 16);
        ushort product = Convert.ToUInt16(match.Groups[2].Value, 16);
        // Barracuda X receivers are accepted before the table lookup, so a Find miss does not
        // reject them.
        if (BarracudaXProtocol.IsReceiver(vendor, product)) return true;
        if (Find(vendor, product) is null) return false;
        // For vendor 0x35BB only a path carrying interface MI_03 and collection COL03 is accepted;
        // every other listed vendor passes on its IDs alone.
        return vendor != 0x35BB || System.Text.RegularExpressions.Regex.IsMatch(interfaceId,
            "&MI_03&COL03(?:&|#)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
    private static Spec Require(ushort vendor, ushort product) =>
        Find(vendor, product) ?? throw new ArgumentException("Undocumented receiver");
    /// <summary>
    /// Passive and Centurion receivers have no single report and throw. A PaRemote receiver gets
    /// its battery command 0x21, and a Request receiver gets its first request, which for the Cloud
    /// III S is the battery one (0x06).
    /// </summary>
    public static byte[] Query(ushort vendor, ushort product) => Require(vendor, product).Kind switch
    {
        UsbQueryKind.Feature => Report([0xFF, 0x0A, 0x00, 0xFD, 0x04, 0x12, 0xF1, 0x02, 0x05]),
        UsbQueryKind.PaRemote => Query(vendor, product, 0x21),
        UsbQueryKind.Request => Requests(vendor, product)[0].Report,
        _ => throw new ArgumentException("This receiver has no single query")
    };
    public static IReadOnlyList<UsbRequest> Requests(ushort vendor, ushort product)
    {
        var spec = Require(vendor, product);
        if (spec.Kind != UsbQueryKind.Request) throw new ArgumentException("Not a request/response receiver");
        // Each UsbRequest couples the report to send with the decoder for its reply. The Cloud III
        // S gets two requests, battery command 0x06 and then charging command 0x48, and the Arctis
        // report is the bare two bytes 0x00 0xB0.
        return vendor switch
        {
            0x3837 or 0x291D => [new UsbRequest(Report(0x55, 0x65, 0x01), Mchose, 1, 1000)],
            0x03F0 when product != 0x08BE => [new UsbRequest(Report(0x0C, 0x02, 0x03, 0x01, 0x00, 0x06), f => HyperXCloud3S(f, 0x06), 1, 1000), new UsbRequest(Report(0x0C, 0x02, 0x03, 0x01, 0x00, 0x48), f => HyperXCloud3S(f, 0x48), 1, 1000)],
            0x03F0 => [new UsbRequest(Report(0x50, 0x02), HyperXAlpha2, 1, 1500)],
            0x1038 => [new UsbRequest([0x00, 0xB0], ArctisNova7, 1, 1000)],
            0x35BB => [new UsbRequest(Report(0xD0, 0x35, 0xBB), HecateG3Max, 4, 300)],
            _ => throw new ArgumentException("Undocumented receiver")
        };
    }
    /// <summary>Razer PA protocol query (0x21 battery, 0x2A charging).</summary>
    public static byte[] Query(ushort vendor, ushort product, byte command) =>
        Require(vendor, product).Kind == UsbQueryKind.PaRemote && command is 0x21 or 0x2A
            ? PaReport(product, 0x08, [command, 0x00, 0x00])
            : throw new ArgumentOutOfRangeException(nameof(command));
    public static byte[] Remote(bool enabled) => Remote(RazerPaSettings.BlackSharkV2Pro, enabled);
    /// <summary>
    /// Only vendor 0x1532 products of PaRemote kind are accepted; the body is E1 followed by 1 or
    /// 0, sent in group 0x0E.
    /// </summary>
    public static byte[] Remote(ushort product, bool enabled) =>
        Find(BarracudaXProtocol.VendorId, product)?.Kind == UsbQueryKind.PaRemote
            ? PaReport(product, 0x0E, [BarracudaXProtocol.SelectRouteCommand, enabled ? (byte)1 : (byte)0])
            : throw new ArgumentException("Undocumented receiver");

    /// <summary>
    /// The payload is 50 41, the group, a layout byte, the body length and the body, wrapped in a
    /// 64-byte report whose header differs for product 0x0555. Example: a battery query for 0x053A
    /// gives 01 80 08 50 41 08 08 03 21 00 00, while 0x0555 gives 02 80 08 00 00 50 41 08 00 03 21
    /// 00 00.
    /// </summary>
    private static byte[] PaReport(ushort product, byte group, byte[] body)
    {
        bool isBlackSharkV2Pro = product == RazerPaSettings.BlackSharkV2Pro;
        var raw = new List<byte> { 0x50, 0x41, group };
        raw.Add(isBlackSharkV2Pro ? (byte)0x00 : (byte)0x08);
        raw.Add((byte)body.Length);
        raw.AddRange(body);
        var payload = raw.ToArray();
        var report = new byte[64];
        report[0] = isBlackSharkV2Pro ? (byte)2 : (byte)1;
        report[1] = 0x80;
        // Byte 2 holds the payload length, which is 5 plus the body length, e.g. 8 for a
        // three-byte body.
        report[2] = (byte)payload.Length;
        payload.CopyTo(report, isBlackSharkV2Pro ? 5 : 3);
        return report;
    }
    public static int? Parse(ushort vendor, ushort product, ReadOnlySpan<byte> frame)
    {
        // Only full 64-byte frames are decoded, and only the level is returned; charging and
        // connection come from ReadPa, the request decoders or ReadPushed.
        if (Find(vendor, product) is not { } r || frame.Length != 64) return null;
        if (r.Kind == UsbQueryKind.Feature)
        {
            ReadOnlySpan<byte> prefix = [0xFF, 0x0F, 0x05, 0xFE, 0x12, 0x04, 0x1F, 0x08, 0x05];
            // A reply counts only if it has the fixed prefix, a nonzero byte 12 or 13, a byte 11
            // other than 0x09, and a level of at most 100 in byte 14.
            return frame.StartsWith(prefix) && (frame[12] != 0 || frame[13] != 0) && frame[11] != 0x09 && frame[14] <= 100
                ? frame[14] : null;
        }
        if (r.Kind == UsbQueryKind.PaRemote)
        {
            return ReadPa(product, frame, 0x21)?.Level;
        }
        if (r.Kind != UsbQueryKind.Request) return null;
        // Uses the first request's decoder, which for the Cloud III S is the battery one.
        return Requests(vendor, product)[0].Parse(frame.ToArray())?.Level;
    }
    /// <summary>Decode a Razer PA response to the given command
    /// (0x21 battery, 0x2A charging).</summary>
    public static UsbHeadsetReading? ReadPa(ushort product, ReadOnlySpan<byte> frame, byte command)
    {
        if (Find(BarracudaXProtocol.VendorId, product)?.Kind != UsbQueryKind.PaRemote || frame.Length != 64) return null;
        bool isBlackSharkV2Pro = product == RazerPaSettings.BlackSharkV2Pro;
        // Replies use the same per-product header as PaReport but carry 50 49. The payload starts
        // at byte 2 for 0x0555 and at byte 3 otherwise, and the command echo sits ten bytes later.
        // Example: for 0x053A the command is at byte 13, two 0x01 bytes follow, and the value is
        // at byte 16.
        int offset = isBlackSharkV2Pro ? 2 : 3, body = offset + 10;
        if (frame[0] != (isBlackSharkV2Pro ? 2 : 1) || (!isBlackSharkV2Pro && frame[1] != 0x80)
            || frame[offset] != 0x50 || frame[offset + 1] != 0x49
            || frame[body] != command
            || frame[body + 1] != 0x01 || frame[body + 2] != 0x01) return null;
        byte value = frame[body + 3];
        // Battery values above 100 and charging values above 2 yield null; any nonzero charging
        // value means charging.
        return command switch
        {
            0x21 when value <= 100 => new UsbHeadsetReading(value, null, null),
            0x2A when value <= 2 => new UsbHeadsetReading(null, value != 0, null),
            _ => null,
        };
    }
    /// <summary>
    /// A reply echoes 55 65, carries the level in byte 2 and needs 0x02 in byte 3.
    /// </summary>
    private static UsbHeadsetReading? Mchose(byte[] f) => f.Length == 64 && f[0] == 0x55 && f[1] == 0x65 && f[3] == 0x02 && f[2] <= 100
        ? new UsbHeadsetReading(f[2], null, null) : null;
    /// <summary>
    /// The reply to the 50 02 query starts 51 02 and has the level in byte 2.
    /// </summary>
    private static UsbHeadsetReading? HyperXAlpha2(byte[] f) => f.Length >= 7 && f[0] == 0x51 && f[1] == 0x02 && f[2] <= 100
        ? new UsbHeadsetReading(f[2], null, null) : null;
    private static UsbHeadsetReading? HyperXCloud3S(byte[] f, byte command)
    {
        // Two reply shapes are accepted. One is report 0x0C, which echoes the command in byte 5
        // and has the value in byte 6. The other is report 0x0D, with 0x01 (battery) or 0x0A
        // (charging) in byte 4 and the value in byte 5.
        int? raw = f.Length >= 7 && f[0] == 0x0C && f[5] == command ? f[6] : f.Length >= 7 && f[0] == 0x0D && f[4] == (command == 0x06 ? 0x01 : 0x0A) ? f[5] : null;
        return command switch
        {
            0x06 when raw is >= 0 and <= 100 => new UsbHeadsetReading(raw, null, null),
            0x48 when raw is >= 0 and <= 2 => new UsbHeadsetReading(null, raw != 0, null),
            _ => null,
        };
    }
    private static UsbHeadsetReading? ArctisNova7(byte[] f)
    {
        if (f.Length < 5 || f[0] != 0x00 || f[1] != 0xB0) return null;
        // Status 0x02, or 0x03 with byte 4 zero, reads as disconnected with no level.
        if (f[2] == 0x02 || (f[2] == 0x03 && f[4] == 0x00)) return new UsbHeadsetReading(null, null, false);
        // Connected frames need byte 4 in 1..3, and 3 means not charging. Example: 00 B0 03 50 01
        // gives level 80, charging, connected; 00 B0 03 50 03 gives level 80, not charging.
        if (f[2] != 0x03 || !(f[4] is >= 0x01 and <= 0x03) || f[3] > 100) return null;
        return new UsbHeadsetReading(f[3], f[4] != 0x03, true);
    }
    /// <summary>
    /// After the D0 35 BB 0A header, byte 5 is the connection flag and byte 6 the level, which is
    /// reported only when byte 5 is 1.
    /// </summary>
    private static UsbHeadsetReading? HecateG3Max(byte[] f) =>
        f.Length != 64 || f[0] != 0xD0 || f[1] != 0x35 || f[2] != 0xBB || f[3] != 0x0A || f[5] > 1 || f[6] > 100
            ? null : f[5] != 1 ? new UsbHeadsetReading(null, null, false) : new UsbHeadsetReading(f[6], null, true);
    /// <summary>Battery pushed by a receiver without a host request:
    /// report 0x08 carries the level, 0x09 the connection state.</summary>
    public static UsbHeadsetReading? ReadPushed(ushort vendor, ushort product, ReadOnlySpan<byte> f)
    {
        // Only Passive receivers are read here, and the first byte is the report ID.
        if (Kind(vendor, product) != UsbQueryKind.Passive || f.Length < 2) return null;
        return f[0] switch
        {
            0x08 when f[1] <= 100 => new UsbHeadsetReading(f[1], null, true),
            0x09 when f[1] <= 1 => new UsbHeadsetReading(null, null, f[1] == 1),
            _ => null,
        };
    }
    /// <summary>
    /// Pads the prefix with zeros to 64 bytes; a longer prefix makes CopyTo throw.
    /// </summary>
    private static byte[] Report(params byte[] prefix) { var r = new byte[64]; prefix.CopyTo(r, 0); return r; }
    /// <summary>
    /// Length defaults to 64 and is null only for the Arctis entry.
    /// </summary>
    private sealed record Spec(string Model, UsbQueryKind Kind, ushort? Page, ushort[] Usages, byte ReportId, int? Length = 64);
}

/// <summary>
/// How a receiver's battery is read: a request/response pair per UsbRequest, a feature report,
/// a Razer PA query with remote mode, reports the receiver pushes on its own, or the Logitech
/// Centurion feature exchange.
/// </summary>
public enum UsbQueryKind
{
    Request,
    Feature,
    PaRemote,
    Passive,
    LogitechCenturion
}
