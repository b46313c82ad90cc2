/*
 * The payload layer of the vivo protocol: turns report payloads into values and state, and the
 * noise mode into its wire byte. Every TryParse returns false, and changes nothing the caller
 * keeps, on a payload that is too short or carries a value outside its range. The host address
 * comes from the Windows device id, whose first address is the local adapter's.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Vivo;

/// <summary>
/// One paired source from a 0x8249 list: address in display order, name, link state
/// (VivoConstants.SourceDisconnected/SourceConnected/SourceActive) and Bluetooth class of device.
/// </summary>
public sealed record VivoSourceDevice(byte[] Address, string Name, byte State, int DeviceClass);

public static class VivoParsers
{
    /// <summary>
    /// Reads the local adapter address from a device id such as
    /// "Bluetooth#Bluetooth00:1a:7d:da:71:13-aa:bb:cc:dd:ee:ff": the six bytes after the prefix,
    /// in display order. False for any id without that form.
    /// </summary>
    public static bool TryParseHostAddress(string deviceId, [NotNullWhen(true)] out byte[]? address)
    {
        address = null;
        int hash = deviceId.IndexOf('#');
        if (hash < 0) return false;
        var rest = deviceId.AsSpan(hash + 1);
        int start = 0;
        while (start < rest.Length && char.IsAsciiLetter(rest[start])) start++;
        var text = rest[start..];
        if (text.Length < 17 || (text.Length > 17 && text[17] != '-')) return false;
        var bytes = new byte[6];
        for (int i = 0; i < 6; i++)
        {
            if (i < 5 && text[i * 3 + 2] != ':') return false;
            if (!byte.TryParse(text.Slice(i * 3, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                return false;
        }
        address = bytes;
        return true;
    }

    /// <summary>ANC 0, off 1, transparency 2 (VivoConstants); the profile offers no other mode.</summary>
    public static byte NoiseModeByte(NoiseControlMode mode) => mode switch
    {
        NoiseControlMode.NoiseCancellation => VivoConstants.NoiseModeAnc,
        NoiseControlMode.Off => VivoConstants.NoiseModeOff,
        NoiseControlMode.Transparency => VivoConstants.NoiseModeTransparency,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "vivo has no such noise mode."),
    };

    /// <summary>The mode byte leads the payload, as in the 0x0130 write.</summary>
    public static bool TryParseNoise(byte[] payload, out NoiseControlMode mode)
    {
        mode = default;
        if (payload.Length < 1) return false;
        switch (payload[0])
        {
            case VivoConstants.NoiseModeAnc: mode = NoiseControlMode.NoiseCancellation; return true;
            case VivoConstants.NoiseModeOff: mode = NoiseControlMode.Off; return true;
            case VivoConstants.NoiseModeTransparency: mode = NoiseControlMode.Transparency; return true;
            default: return false;
        }
    }

    /// <summary>A one-value setting: its value is the first payload byte.</summary>
    public static bool TryParseValue(byte[] payload, out byte value)
    {
        value = payload.Length > 0 ? payload[0] : (byte)0;
        return payload.Length > 0;
    }

    /// <summary>The switch byte: 0 off, 1 on.</summary>
    public static bool TryParseWearDetection(byte[] payload, out bool enabled)
    {
        enabled = payload is [1, ..];
        return payload is [<= 1, ..];
    }

    /// <summary>[left code, right code]; the right code carries VivoConstants.RightDoubleTapBase.</summary>
    public static bool TryParseDoubleTap(byte[] payload, out byte left, out byte right)
    {
        (left, right) = payload.Length >= 2 ? (payload[0], payload[1]) : ((byte)0, (byte)0);
        return payload.Length >= 2;
    }

    /// <summary>[LongPressSubCommand, function], the layout of the 0x0150 write.</summary>
    public static bool TryParseLongPress(byte[] payload, out byte function)
    {
        function = payload is [VivoConstants.LongPressSubCommand, var f, ..] ? f : (byte)0;
        return payload is [VivoConstants.LongPressSubCommand, _, ..];
    }

    /// <summary>[NoiseCycleSubCommand, left, right], the layout of the 0x0131 write.</summary>
    public static bool TryParseNoiseCycle(byte[] payload, out byte left, out byte right)
    {
        (left, right) = payload is [VivoConstants.NoiseCycleSubCommand, var l, var r, ..] ? (l, r) : ((byte)0, (byte)0);
        return payload is [VivoConstants.NoiseCycleSubCommand, _, _, ..];
    }

    /// <summary>
    /// [count] then, per source: six address bytes, the state byte, the class of device (three
    /// bytes, big-endian), the name length and the UTF-8 name. The entries must fill the payload
    /// exactly.
    /// </summary>
    public static bool TryParseSourceDevices(byte[] payload, out IReadOnlyList<VivoSourceDevice> devices)
    {
        devices = [];
        if (payload.Length < 1) return false;
        var list = new List<VivoSourceDevice>(payload[0]);
        int offset = 1;
        for (int i = 0; i < payload[0]; i++)
        {
            if (payload.Length < offset + 11) return false;
            var address = payload[offset..(offset + 6)];
            byte state = payload[offset + 6];
            int deviceClass = payload[offset + 7] << 16 | payload[offset + 8] << 8 | payload[offset + 9];
            int nameLength = payload[offset + 10];
            offset += 11;
            if (payload.Length < offset + nameLength) return false;
            list.Add(new VivoSourceDevice(address, Encoding.UTF8.GetString(payload, offset, nameLength), state, deviceClass));
            offset += nameLength;
        }
        if (offset != payload.Length) return false;
        devices = list;
        return true;
    }

    /// <summary>
    /// [left, right, case], each a level with bit 7 set while charging; 0xFF, or a level above
    /// 100, marks a part that is not reported. A shorter payload leaves the missing parts null;
    /// false when nothing is reported.
    /// </summary>
    public static bool TryParseBattery(byte[] payload, out BatteryReading? left, out BatteryReading? right, out BatteryReading? @case)
    {
        static BatteryReading? Part(byte[] p, int i)
            => i < p.Length && (p[i] & 0x7F) <= 100 ? new BatteryReading(p[i] & 0x7F, (p[i] & 0x80) != 0) : null;
        left = Part(payload, 0);
        right = Part(payload, 1);
        @case = Part(payload, 2);
        return left is not null || right is not null || @case is not null;
    }

    /// <summary>[left in ear, right in ear], each 0 or 1.</summary>
    public static bool TryParseWear(byte[] payload, out WearStatus wear)
    {
        wear = WearStatus.Unknown;
        if (payload is not [<= 1 and var left, <= 1 and var right, ..]) return false;
        wear = new WearStatus(left == 1, right == 1, null, null, null);
        return true;
    }

    /// <summary>The version as ASCII text, trailing zeros trimmed; null when empty or not printable.</summary>
    public static string? ParseFirmware(byte[] payload)
    {
        var text = payload.AsSpan().TrimEnd((byte)0);
        if (text.IsEmpty) return null;
        foreach (byte b in text)
            if (b is < 32 or > 126) return null;
        return Encoding.ASCII.GetString(text);
    }

    /// <summary>The major device class of a Bluetooth class of device (bits 8-12): 1 computer, 2 phone, ...</summary>
    public static int DeviceType(int deviceClass) => (deviceClass >> 8) & 0x1F;
}
