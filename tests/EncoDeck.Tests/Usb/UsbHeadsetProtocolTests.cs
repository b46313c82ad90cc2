/*
 * Checks the USB headset protocol helpers at the byte level, without any device. Request builders
 * are checked against a hex prefix and must be zero after it, and parsers are given 64-byte
 * reports built from hex. The Barracuda X decoder is fed report fragments, including the split
 * frames it must join and the bad report that must clear its buffer. The Razer setting builders
 * are checked for both valid and refused values, and hardware-id matching must accept only known
 * receivers.
 */
using EncoDeck.Protocol.Brands.Usb;

namespace EncoDeck.Tests.Usb;

public sealed class UsbHeadsetProtocolTests
{
    /// <summary>Asserts the report starts with the given bytes and is zero after them.</summary>
    private static void AssertReport(string expectedHex, byte[] report)
    {
        // The expected hex is two characters per byte, so only that many leading bytes of the
        // report are compared.
        Assert.Equal(expectedHex, Convert.ToHexString(report)[..expectedHex.Length]);
        // For example, "5002" fixes bytes 0 and 1, and every byte from index 2 to the end must be
        // zero.
        Assert.All(report[(expectedHex.Length / 2)..], b => Assert.Equal(0, b));
    }

    /// <summary>
    /// Pads a hex reply to a 64-byte report. The hex must decode to at most 64 bytes, or CopyTo
    /// throws.
    /// </summary>
    private static byte[] Report64(string hex)
    {
        var report = new byte[64];
        Convert.FromHexString(hex).CopyTo(report, 0);
        return report;
    }

    /// <summary>A "PI" reply frame in the replacement receiver's report 2.</summary>
    private static byte[] PiReport(byte sequence, params byte[] body) =>
        Report64(Convert.ToHexString([2, (byte)(10 + body.Length), (byte)'P', (byte)'I', 8, sequence, 0, 0, 0, 0, (byte)body.Length, 0, .. body]));

    /// <summary>
    /// Each row is one receiver's vendor and product id, the expected request prefix, a captured
    /// reply and the battery level parsed from it.
    /// </summary>
    [Theory]
    [InlineData(0x3837, 0x6045, "556501", "55654D02", 77)]                                   // MCHOSE X9
    [InlineData(0x03F0, 0x08BE, "5002", "51024000000000", 64)]                               // HyperX Cloud Alpha 2
    [InlineData(0x03F0, 0x02CC, "0C0203010006", "0C00000000063700", 55)]                     // HyperX Cloud III S
    [InlineData(0x1038, 0x22A1, "00B0", "00B0035001", 80)]                                   // Arctis Nova 7
    [InlineData(0x35BB, 0xA226, "D035BB", "D035BB0A00015A", 90)]                             // HECATE G3 Max
    [InlineData(0x1532, 0x0528, "FF0A00FD0412F10205", "FF0F05FE12041F080500000001002D", 45)] // BlackShark V2 Pro 2020
    [InlineData(0x1532, 0x053A, "0180085041080803210000", "0180085049000000000000000021010146", 70)] // Barracuda Pro
    [InlineData(0x1532, 0x0555, "02800800005041080003210000", "02085049000000000000000021010132", 50)] // BlackShark V2 Pro 2023
    public void Vendor_battery_query_and_reply(int vendor, int product, string requestHex, string replyHex, int level)
    {
        // Query picks the request layout from the vendor and product ids alone.
        AssertReport(requestHex, UsbVendorBatteryProtocol.Query((ushort)vendor, (ushort)product));
        // Parse is given the same ids, so each receiver's reply is read with its own layout.
        Assert.Equal(level, UsbVendorBatteryProtocol.Parse((ushort)vendor, (ushort)product, Report64(replyHex)));
    }

    [Fact]
    public void Pushed_battery_reports_level_and_link()
    {
        // A pushed report with 0x08 carries the level and means the headset is linked. With 0x09
        // it means not linked, and no level is reported.
        Assert.Equal(new UsbHeadsetReading(77, null, true), UsbVendorBatteryProtocol.ReadPushed(0x0ECB, 0x2088, [0x08, 77]));
        Assert.Equal(new UsbHeadsetReading(null, null, false), UsbVendorBatteryProtocol.ReadPushed(0x0ECB, 0x2088, [0x09, 0]));
        // A level of 101 is above 100, so no reading comes back at all.
        Assert.Null(UsbVendorBatteryProtocol.ReadPushed(0x0ECB, 0x2088, [0x08, 101]));
    }

    [Fact]
    public void Logitech_centurion_battery_exchange()
    {
        // The expected request bytes depend on the bridge, index and function, and these same
        // values are used to match each reply below.
        const byte bridge = 2, index = 5;
        var function = LogitechCenturionProtocol.Function.BatteryState;
        AssertReport("51080002110003000501", LogitechCenturionProtocol.Bridged(bridge, index, function));

        // This short reply only acknowledges the bridged request, so it is Accepted and carries no
        // data.
        Assert.Equal(LogitechCenturionProtocol.ReplyKind.Accepted,
            LogitechCenturionProtocol.BridgeReply(Report64("5103000211"), bridge, index, function).Kind);
        // The data reply carries the battery payload that ReadBattery turns into level 80,
        // charging and linked.
        var (kind, data) = LogitechCenturionProtocol.BridgeReply(Report64("510B0002100006000501500002"), bridge, index, function);
        Assert.Equal(LogitechCenturionProtocol.ReplyKind.Data, kind);
        Assert.Equal(new UsbHeadsetReading(80, true, true), LogitechCenturionProtocol.ReadBattery(data));
        Assert.Equal(LogitechCenturionProtocol.ReplyKind.Rejected,
            LogitechCenturionProtocol.BridgeReply(Report64("5108000210000300FF05"), bridge, index, function).Kind);
        // This is the data reply with its fourth byte changed from 02 to 03. It does not match
        // bridge 2, so it is classed None and not Data.
        Assert.Equal(LogitechCenturionProtocol.ReplyKind.None,
            LogitechCenturionProtocol.BridgeReply(Report64("510B0003100006000501500002"), bridge, index, function).Kind);
    }

    [Theory]
    [InlineData(false, "0180085041080103210000")]
    [InlineData(true, "02085041080103210000")]
    public void Barracuda_x_battery_query_and_reply(bool replacement, string requestHex)
    {
        // The two receivers use different query layouts, so each is compared against its own row.
        var request = replacement ? BarracudaXProtocol.ReplacementQuery(1, 0x21) : BarracudaXProtocol.Query(1, 0x21);
        AssertReport(requestHex, request);

        // PiReport(1, 0x21, 1, 1, 80) has a 4-byte body. Slicing [2..16] keeps the 14-byte frame:
        // "P", "I", 8, sequence 1, four zeros, length 4, 0, then the body.
        var pi = PiReport(1, 0x21, 1, 1, 80)[2..16];
        // The frame is wrapped the way each receiver delivers it. The replacement receiver uses
        // report id 2 and length 14, and the other uses report id 1, 0x80 and length 14.
        byte[] report = replacement ? [2, 14, .. pi] : [1, 0x80, 14, .. pi];
        var frame = Assert.Single(new BarracudaXDecoder().Feed(report, replacement));
        Assert.Equal(80, BarracudaXProtocol.Value(frame, 0x21));
        // The frame holds only setting 0x21, so asking for 0x2A yields null.
        Assert.Null(BarracudaXProtocol.Value(frame, 0x2A));
        Assert.False(BarracudaXProtocol.IsAck(frame, 1));
        // A frame with an empty body counts as the acknowledgement for sequence 1. The battery
        // frame above does not.
        Assert.True(BarracudaXProtocol.IsAck(new byte[] { 0x50, 0x49, 8, 1, 0, 0, 0, 0, 0, 0 }, 1));
    }

    /// <summary>
    /// Each row gives a product, a setting, its value bytes, and the expected get and set reports
    /// for sequence 1. Product 0x0555 uses the longer header that its battery query also uses.
    /// </summary>
    [Theory]
    [InlineData(0x0550, RazerPaSetting.Equalizer, "08", "020850410801030D0000", "020950410801048D000108")]
    [InlineData(0x0550, RazerPaSetting.CustomEqualizer, "0005050505050505050A", "020850410801030F0000", "0212504108010D8F000A0005050505050505050A")]
    [InlineData(0x0550, RazerPaSetting.AutoPowerOff, "0F", "02085041080103110000", "020950410801049100010F")]
    [InlineData(0x0555, RazerPaSetting.Sidetone, "01", "02800800005041080003120000", "0280090000504108000492000101")]
    public void Razer_setting_get_and_set_on_report_bytes(int product, RazerPaSetting setting, string valuesHex, string getHex, string setHex)
    {
        var values = Convert.FromHexString(valuesHex);
        AssertReport(getHex, RazerPaSettings.Get((ushort)product, 1, setting));
        AssertReport(setHex, RazerPaSettings.Set((ushort)product, 1, setting, values));

        var decoder = new BarracudaXDecoder();
        // A get reply body is the setting id, 1, the value count, then the values. Values must
        // return exactly the bytes that were set.
        var value = Assert.Single(decoder.Feed(PiReport(1, [(byte)setting, 1, (byte)values.Length, .. values]), replacement: true));
        Assert.Equal(values, RazerPaSettings.Values(value, setting));
        // The set reply echoes the setting id with 0x80 added and an empty value. IsSetReply has
        // to recognise that form.
        var ack = Assert.Single(decoder.Feed(PiReport(1, (byte)((byte)setting | 0x80), 0, 0), replacement: true));
        Assert.True(RazerPaSettings.IsSetReply(ack, setting));
    }

    /// <summary>
    /// Each row is refused for the reason in its trailing note.
    /// </summary>
    [Theory]
    [InlineData(0x0550, RazerPaSetting.AutoPowerOff, "07")]          // not one of the offered idle times
    [InlineData(0x0550, RazerPaSetting.Sidetone, "01")]              // not a Barracuda X setting
    [InlineData(0x0550, RazerPaSetting.CustomEqualizer, "0B05")]     // band above 10, too few bands
    [InlineData(0x0555, RazerPaSetting.SidetoneLevel, "0B")]         // level above 10
    [InlineData(0x0001, RazerPaSetting.Equalizer, "00")]             // undocumented product
    public void Razer_setting_refuses_invalid_values(int product, RazerPaSetting setting, string valuesHex)
    {
        Assert.False(RazerPaSettings.IsValid((ushort)product, setting, Convert.FromHexString(valuesHex)));
        // Set checks the values itself and throws instead of building a report.
        Assert.Throws<ArgumentOutOfRangeException>(() => RazerPaSettings.Set((ushort)product, 1, setting, Convert.FromHexString(valuesHex)));
    }

    [Fact]
    public void Decoder_joins_split_frames_and_drops_them_after_a_bad_report()
    {
        // A 14-byte frame for sequence 3 with battery setting 0x21 at 60.
        var frame = PiReport(3, 0x21, 1, 1, 60)[2..16];
        var decoder = new BarracudaXDecoder();
        // The first 6 bytes, sent under report id 2 with length 6, are not yet a whole frame, so
        // nothing is emitted.
        Assert.Empty(decoder.Feed([2, 6, .. frame[..6]], replacement: true));
        // The remaining 8 bytes complete it, and exactly one frame comes out.
        Assert.Single(decoder.Feed([2, 8, .. frame[6..]], replacement: true));

        Assert.Empty(decoder.Feed([2, 6, .. frame[..6]], replacement: true));
        // A report-id-1 report is not valid for the replacement receiver, and it clears the
        // half-built frame.
        Assert.Empty(decoder.Feed([1, 0x80, 1, 0], replacement: true));   // wrong report id for this receiver
        // The tail alone no longer makes a frame, so it is dropped.
        Assert.Empty(decoder.Feed([2, 8, .. frame[6..]], replacement: true));
    }

    /// <summary>
    /// Only the two known receivers map to a model id. A neighbouring Razer product id and an
    /// unrelated id both map to none.
    /// </summary>
    [Theory]
    [InlineData(0x1532, 0x0550, "razer-usb-barracuda-x")]
    [InlineData(0x046D, 0x0AF7, "logitech-usb-g-pro-x-2")]
    [InlineData(0x1532, 0x0556, null)]
    [InlineData(0x1234, 0x5678, null)]
    public void Hardware_ids_match_known_receivers_only(int vendor, int product, string? model)
    {
        // The id is built in the Windows hardware-id form, for example
        // USB\VID_1532&PID_0550&MI_03.
        var profile = UsbHeadsetProfiles.MatchHardware([$@"USB\VID_{vendor:X4}&PID_{product:X4}&MI_03"]);
        Assert.Equal(model, profile?.ModelId);
        // For an unmatched id, every other lookup must also decline it.
        if (model is null)
        {
            Assert.Null(UsbVendorBatteryProtocol.Kind((ushort)vendor, (ushort)product));
            Assert.False(BarracudaXProtocol.IsCollection((ushort)vendor, (ushort)product, 0xFF00, 1));
            // Query has no layout for an unknown pair and throws ArgumentException instead of
            // returning an empty report.
            Assert.Throws<ArgumentException>(() => UsbVendorBatteryProtocol.Query((ushort)vendor, (ushort)product));
        }
    }
}
