/*
 * Turns a device's hardware-ID strings into one of a fixed set of headset profiles. MatchHardware
 * parses the vendor and product ids from each string and tries four sources of a model string in
 * turn: a fixed pair check, BarracudaXProtocol.IsReceiver, UsbVendorBatteryProtocol.Model and
 * RecognizedOnly. It then looks that string up among the profiles Create builds, which is the only
 * source of profiles for matching.
 */
using System.Text.RegularExpressions;
using EncoDeck.Core.Profiles;

namespace EncoDeck.Protocol.Brands.Usb;

/// <summary>Known USB headset profiles and hardware-ID matching.</summary>
public static class UsbHeadsetProfiles
{
    /// <summary>First recognized headset found in the given hardware IDs, in their order.</summary>
    public static UsbHeadsetProfile? MatchHardware(IEnumerable<string> hardwareIds)
    {
        // IDs are tried in the caller's order. The first one that yields a model ends the search,
        // and later IDs are never parsed.
        foreach (var id in hardwareIds)
        {
            // Matches "USB\VID_1532&PID_0577&MI_03" and, because of IgnoreCase,
            // "usb\vid_1532&pid_0577" too. Each id must be exactly four hex digits followed by &
            // or the end of the string, so a five-digit PID does not match.
            var match = Regex.Match(id,
                @"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})(?:&|$)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success) continue;
            // Four hex digits always fit a ushort, so neither conversion can overflow after a
            // successful match.
            var vendor = Convert.ToUInt16(match.Groups[1].Value, 16);
            var product = Convert.ToUInt16(match.Groups[2].Value, 16);
            // Precedence: the fixed pair first, then the receiver test. Only when that test is
            // false are the battery-protocol model and then RecognizedOnly tried. If all give
            // null, this ID is skipped.
            string? model = vendor == 0x24AE && product == 0x7205 ? "rapoo-usb-vh800-pro"
                : !BarracudaXProtocol.IsReceiver(vendor, product)
                    ? UsbVendorBatteryProtocol.Model(vendor, product)
                      ?? RecognizedOnly(vendor, product)
                    : "razer-usb-barracuda-x";
            // Single throws if no profile, or more than one, has this ModelId, so every string
            // produced above must match exactly one entry from Create.
            if (model is not null)
                return Create().OfType<UsbHeadsetProfile>().Single(p => p.ModelId == model);
        }
        return null;
    }

    /// <summary>
    /// Only vendor 0x1532 with these two product ids gives a model; any other pair gives null.
    /// </summary>
    private static string? RecognizedOnly(ushort vendor, ushort product) => vendor == BarracudaXProtocol.VendorId ? product switch
    {
        0x0577 => "razer-usb-blackshark-v3-pro",
        0x057A => "razer-usb-blackshark-v3",
        _ => null
    } : null;

    /// <summary>
    /// Each call builds fresh instances, so MatchHardware allocates the whole list for every match.
    /// ModelId values across these entries must stay unique for the Single lookup.
    /// </summary>
    public static IReadOnlyList<IDeviceProfile> Create() => new IDeviceProfile[]
    {
        new UsbHeadsetProfile("edifier", "g2-wireless", "HECATE G2 无线版", new[] { "HECATE G2", "G2无线7.1版" }),
        new UsbHeadsetProfile("edifier", "g3-wireless", "HECATE G3 无线版", new[] { "HECATE G3" }),
        new UsbHeadsetProfile("edifier", "g3-max", "HECATE G3 Max", new[] { "HECATE G3 Max 无线版" }),
        new UsbHeadsetProfile("edifier", "g4s", "HECATE G4S", Array.Empty<string>()),
        new UsbHeadsetProfile("edifier", "g4-max", "HECATE G4 Max", Array.Empty<string>()),
        new UsbHeadsetProfile("edifier", "g5-wireless", "HECATE G5 无线版", new[] { "HECATE G5" }),
        new UsbHeadsetProfile("edifier", "g5-max", "HECATE G5 Max", Array.Empty<string>()),
        new UsbHeadsetProfile("dareu", "a710", "DAREU A710", new[] { "A710-WIRELESS" }),
        new UsbHeadsetProfile("dareu", "a710x", "DAREU A710X", new[] { "A710X-WIRELESS" }),
        new UsbHeadsetProfile("dareu", "a3-pro", "DAREU A3 Pro", Array.Empty<string>()),
        new UsbHeadsetProfile("dareu", "a3-max", "DAREU A3 Max", Array.Empty<string>()),
        new UsbHeadsetProfile("dareu", "a5-pro", "DAREU A5 Pro", Array.Empty<string>()),
        new UsbHeadsetProfile("dareu", "a5-max", "DAREU A5 Max", Array.Empty<string>()),
        new UsbHeadsetProfile("dareu", "eh925-ultra", "DAREU EH925 ULTRA", Array.Empty<string>()),
        new UsbHeadsetProfile("dareu", "eh722x-ultra", "DAREU EH722X ULTRA", Array.Empty<string>()),
        new UsbHeadsetProfile("rapoo", "vh800", "RAPOO VH800", new[] { "VH800" }),
        new UsbHeadsetProfile("rapoo", "vh800-pro", "RAPOO VH800Pro", new[] { "VH800Pro", "VH800 Pro" }),
        new UsbHeadsetProfile("rapoo", "vh850", "RAPOO VH850", new[] { "VH850" }),
        new UsbHeadsetProfile("mchose", "x9", "MCHOSE X9", new[] { "迈从 X9" }),
        new UsbHeadsetProfile("mchose", "v9", "MCHOSE V9", new[] { "迈从 V9" }),
        new UsbHeadsetProfile("mchose", "v9-pro", "MCHOSE V9 Pro", new[] { "迈从 V9 Pro" }),
        new UsbHeadsetProfile("mchose", "v9-turbo-plus", "MCHOSE V9 Turbo+", new[] { "MCHOSE V9Turbo+", "迈从 V9 Turbo+" }),
        new UsbHeadsetProfile("mchose", "s9-pro", "MCHOSE S9 Pro", new[] { "迈从 S9 Pro" }),
        new UsbHeadsetProfile("mchose", "g9-pro", "MCHOSE G9 Pro", new[] { "迈从 G9 Pro" }),
        new UsbHeadsetProfile("mchose", "r9", "MCHOSE R9", new[] { "迈从 R9" }),
        new UsbHeadsetProfile("razer", "blackshark-v2-pro-2020", "Razer BlackShark V2 Pro (2020)", Array.Empty<string>()),
        new UsbHeadsetProfile("razer", "blackshark-v2-pro-2023", "Razer BlackShark V2 Pro (2023)", Array.Empty<string>()),
        new UsbHeadsetProfile("razer", "blackshark-v2-hyperspeed", "Razer BlackShark V2 HyperSpeed", Array.Empty<string>()),
        new UsbHeadsetProfile("razer", "blackshark-v3", "Razer BlackShark V3", Array.Empty<string>()),
        new UsbHeadsetProfile("razer", "blackshark-v3-pro", "Razer BlackShark V3 Pro", Array.Empty<string>()),
        new UsbHeadsetProfile("razer", "barracuda", "Razer Barracuda", Array.Empty<string>()),
        new UsbHeadsetProfile("razer", "barracuda-x", "Razer Barracuda X", Array.Empty<string>()),
        new UsbHeadsetProfile("razer", "barracuda-pro", "Razer Barracuda Pro", Array.Empty<string>()),
        new UsbHeadsetProfile("razer", "kraken-v3-pro", "Razer Kraken V3 Pro", Array.Empty<string>()),
        new UsbHeadsetProfile("razer", "kraken-v4", "Razer Kraken V4", Array.Empty<string>()),
        new UsbHeadsetProfile("razer", "kraken-v4-pro", "Razer Kraken V4 Pro", Array.Empty<string>()),
        new UsbHeadsetProfile("hyperx", "cloud-alpha-2", "HyperX Cloud Alpha 2",
            new[] { "HyperX Cloud Alpha 2 Wireless" }),
        new UsbHeadsetProfile("hyperx", "cloud-iii-s", "HyperX Cloud III S Wireless",
            new[] { "HyperX Cloud III S" }),
        new UsbHeadsetProfile("steelseries", "arctis-nova-7", "SteelSeries Arctis Nova 7",
            new[] { "Arctis Nova 7" }),
        new UsbHeadsetProfile("jbl", "quantum-910", "JBL Quantum 910 Wireless",
            new[] { "JBL Quantum 910" }),
        new UsbHeadsetProfile("logitech", "g-pro-x-2", "Logitech G PRO X 2 LIGHTSPEED",
            new[] { "PRO X 2 LIGHTSPEED", "G PRO X 2 LIGHTSPEED" })
    };
}
