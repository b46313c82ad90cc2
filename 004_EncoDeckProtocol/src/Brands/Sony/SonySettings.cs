/*
 * Parses and builds binary payloads for a headphone settings protocol that comes in two layouts,
 * chosen throughout by the v2 flag. A function-list reply is parsed first into a set of supported
 * codes, and that set decides which toggles BooleanSettings offers; each toggle carries its own
 * reader and writer. The other helpers check length-prefixed replies for device info, named
 * general settings, auto power-off and assignable keys, and return null or false on any length or
 * range mismatch instead of throwing. SonyV2Noise builds a write by rewriting a copy of a valid
 * current status reply, so a reply must be read before any write.
 */
using System.Text;
using EncoDeck.Core.State;
namespace EncoDeck.Protocol.Brands.Sony;
internal static class SonySettings
{
    public const byte V1BatteryLevel = 0x11;
    public const byte V1LeftRightBattery = 0x15;
    public const byte V1CradleBattery = 0x18;
    public const byte V1PresetEq = 0x51;
    public const byte V1NoiseAndAmbient = 0x62;
    public const byte V1Upscaling = 0xE2;
    public const byte V1ControlByWearing = 0xF3;
    public const byte V1AutoPowerOff = 0xF4;
    public const byte V1SmartTalking = 0xF5;
    public const byte V2AutoPowerOff = 0x24;
    public const byte V2AutoPowerOffWearing = 0x25;
    public const byte V2Upscaling = 0xE2;
    public const byte V2PlaybackByWearing = 0xF1;
    public const byte V2AssignableSetting = 0xF3;
    public const byte V2SmartTalkingType2 = 0xFC;
    /// <summary>
    /// Preset ids that get their own localisation key in PresetChoice; any other id gets a generic
    /// label showing its hex value.
    /// </summary>
    private static readonly HashSet<byte> NamedPresets = new() { 0x00, 0x10, 0x20, 0x21, 0x30, 0x31, 0x32, 0x35, 0x36, 0x45, 0x46, 0x47, 0xFF };
    internal sealed record AssignableKey(byte Key, byte Type, IReadOnlyList<byte> Presets);
    /// <summary>
    /// These two element values stand for modes rather than timeouts, so AutoOffMinutes never
    /// converts them.
    /// </summary>
    public const byte AutoOffDisabled = 0x11, AutoOffWhenRemoved = 0x10;
    /// <summary>
    /// The count in byte 2 must exactly fill the rest of the payload, with one byte per entry in v1
    /// and two in v2, where the code comes first. For example, v2 payload 07 00 02 E2 xx F1 xx
    /// gives {E2, F1}, while one trailing byte makes it fail. Repeated codes collapse in the set.
    /// </summary>
    public static bool TryFunctions(ReadOnlySpan<byte> p, bool v2, out HashSet<byte> functions)
    {
        functions = [];
        if (p.Length < 3 || p[0] != 0x07 || p[1] != 0 || p.Length != 3 + p[2] * (v2 ? 2 : 1)) return false;
        for (var i = 3; i < p.Length; i += v2 ? 2 : 1) functions.Add(p[i]);
        return true;
    }
    /// <summary>
    /// Returns the ASCII text only if the length prefix is non-zero, matches the payload exactly
    /// and every character is printable, from space to tilde.
    /// </summary>
    public static string? TryDeviceInfo(ReadOnlySpan<byte> p, byte type)
    {
        if (p.Length < 3 || p[0] != 0x05 || p[1] != type || p.Length != 3 + p[2] || p[2] == 0) return null;
        var value = Encoding.ASCII.GetString(p[3..]);
        return value.All(static c => c is >= ' ' and <= '~') ? value : null;
    }
    public static IReadOnlyList<SonyBoolSetting> BooleanSettings(bool v2, IReadOnlySet<byte> functions)
    {
        var settings = new List<SonyBoolSetting>();
        if (!v2)
        {
            if (functions.Contains(V1Upscaling)) settings.Add(new(DeviceToggle.Upscaling, 0xE6, 0x02, 0xE8, static p => p is [_, 2, 0, <= 1 and var b] ? b == 1 : null, static on => [0x02, 0x00, (byte)(on ? 1 : 0)]));
            if (functions.Contains(V1ControlByWearing)) settings.Add(new(DeviceToggle.InEarDetection, 0xF6, 0x03, 0xFC, static p => p is [_, 3, 0, <= 1 and var b] ? b == 1 : null, static on => [0x03, 0x00, (byte)(on ? 1 : 0)]));
            // Reads as on when byte 2 is 2, whatever the flag is, so a reply ending 05 02 00 is
            // on. Writes always send 01 in that position.
            if (functions.Contains(V1SmartTalking)) settings.Add(new(DeviceToggle.SpeakToChat, 0xF6, 0x05, 0xF8, static p => p is [_, 0x05, _, <= 1 and var b] ? p[2] == 2 || b == 1 : null, static on => [0x05, 0x01, (byte)(on ? 1 : 0)]));
        }
        else
        {
            if (functions.Contains(V2Upscaling)) settings.Add(new(DeviceToggle.Upscaling, 0xE6, 0x01, 0xE8, static p => p is [_, 1, <= 1 and var b] ? b == 1 : null, static on => [0x01, (byte)(on ? 1 : 0)]));
            // The polarity is inverted: a stored 0 means on, and the writer sends 0 for on.
            if (functions.Contains(V2PlaybackByWearing)) settings.Add(new(DeviceToggle.InEarDetection, 0xF6, 0x01, 0xF8, static p => p is [_, 1, <= 1 and var b] ? b == 0 : null, static on => [0x01, (byte)(on ? 0 : 1)]));
            // The first flag is inverted. The second must be 0 or 1 but is ignored when reading,
            // and writes always send 01 there.
            if (functions.Contains(V2SmartTalkingType2)) settings.Add(new(DeviceToggle.SpeakToChat, 0xF6, 0x0C, 0xF8, static p => p is [_, 0x0C, <= 1 and var a, <= 1] ? a == 0 : null, static on => [0x0C, (byte)(on ? 0 : 1), 0x01]));
        }
        return settings;
    }
    /// <summary>
    /// The v1 layout is D1, type, 02, two strings and a trailing 01. The v2 layout is D1, type, 00,
    /// 01 and two strings that end the payload. Only the first string is returned; the second is
    /// checked and then discarded.
    /// </summary>
    public static string? TryGeneralSettingName(ReadOnlySpan<byte> p, bool v2, byte type)
    {
        if (p.Length < 5 || p[0] != 0xD1 || p[1] != type) return null;
        var offset = v2 ? 4 : 3;
        if (v2 ? p[2] != 0 || p[3] != 1 : p[2] != 2) return null;
        if (!TryString(p, ref offset, out var key) || !TryString(p, ref offset, out _) || (v2 ? offset != p.Length : offset != p.Length - 1 || p[^1] != 1)) return null;
        return key;
    }
    /// <summary>
    /// Advances offset only on success, so a failed read leaves it unchanged. A zero length prefix
    /// yields an empty string.
    /// </summary>
    private static bool TryString(ReadOnlySpan<byte> p, ref int offset, out string value)
    {
        value = "";
        if (offset >= p.Length || offset + 1 + p[offset] > p.Length) return false;
        var raw = p.Slice(offset + 1, p[offset]);
        foreach (var c in raw) if (c is < 0x20 or > 0x7E) return false;
        value = Encoding.ASCII.GetString(raw);
        offset += 1 + p[offset];
        return true;
    }
    public static DeviceToggle? GeneralSettingToggle(string name) => name switch { "TOUCH_PANEL_SETTING" => DeviceToggle.TouchControls, "MULTIPOINT_SETTING" => DeviceToggle.DualDeviceConnection, _ => null };
    /// <summary>
    /// The reply must be exactly four bytes with a marker of 1 for v1 or 0 for v2. Polarity flips
    /// with the layout: v1 treats 1 as on, and v2 treats 0 as on.
    /// </summary>
    public static bool? TryGeneralSettingValue(ReadOnlySpan<byte> p, bool v2, byte type) =>
        p is [0xD7 or 0xD9, _, _, _] && p.Length == 4 && p[1] == type && p[2] == (v2 ? 0 : 1) && p[3] <= 1 ? p[3] == (v2 ? 0 : 1) : null;
    /// <summary>
    /// Mirrors that polarity through on != v2, so a v2 write for on sends [type, 0, 0].
    /// </summary>
    public static byte[] GeneralSettingPayload(bool v2, byte type, bool on) => [type, (byte)(v2 ? 0 : 1), (byte)(on != v2 ? 1 : 0)];
    /// <summary>
    /// Elements 0 to 3 mean the same minutes in both layouts. Element 4 is 15 minutes only in v2.
    /// </summary>
    public static int? AutoOffMinutes(byte element, bool v2) => element switch { 0 => 5, 1 => 30, 2 => 60, 3 => 180, 4 when v2 => 15, _ => null };
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the when-removed value is rejected only for v2
    /// without wearing support.
    /// </summary>
    public static bool IsAutoOffElement(byte element, bool v2, bool wearing) => AutoOffMinutes(element, v2) is not null || element == AutoOffDisabled || element == AutoOffWhenRemoved && (wearing || !v2);
    public static IReadOnlyList<byte>? TryAutoOffCapability(ReadOnlySpan<byte> p, byte command, byte type) =>
        p.Length >= 3 && p[0] == command && p[1] == type && p.Length == 3 + p[2] && p[2] > 0 ? p[3..].ToArray() : null;
    /// <summary>
    /// The two mode values are checked before minutes. An unrecognised element such as 0x07 gets
    /// the generic label with "07".
    /// </summary>
    public static DeviceOptionChoice AutoOffChoice(byte element, bool v2) =>
        element switch
        {
            AutoOffWhenRemoved => new(element, "AutoOff_WhenRemoved"),
            AutoOffDisabled => new(element, "AutoOff_Off"),
            _ when AutoOffMinutes(element, v2) is { } minutes => new(element, "AutoOff_Minutes", minutes.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            _ => new(element, "SonyOption_Unknown", element.ToString("X2"))
        };
    /// <summary>
    /// After F1 03 and a key count, each key has a four-byte header: key, type, an unread byte and
    /// a preset count. Each preset has an id, an indexed count and a value count. Any overrun, any
    /// preset with both counts zero, any repeated preset within a key, any key without presets, or
    /// leftover bytes rejects the whole reply.
    /// </summary>
    public static IReadOnlyList<SonySettings.AssignableKey>? TryAssignableCapability(ReadOnlySpan<byte> p)
    {
        if (p.Length < 3 || p[0] != 0xF1 || p[1] != 3 || p[2] == 0) return null;
        var o = 3;
        var keys = new List<SonySettings.AssignableKey>();
        for (var k = 0; k < p[2]; k++)
        {
            if (o + 4 > p.Length) return null;
            var key = p[o]; var type = p[o + 1]; var count = p[o + 3]; o += 4;
            var presets = new List<byte>();
            for (var i = 0; i < count; i++)
            {
                if (o + 3 > p.Length) return null;
                var preset = p[o]; var indexed = p[o + 1]; var values = p[o + 2];
                // Skips two bytes per indexed entry: with indexed 2, o moves 3 + 4 = 7 bytes.
                if (indexed == 0 && values == 0) return null; o += 3 + indexed * 2;
                // Each value record is three bytes plus the length byte at its offset 2, so 00 00
                // 02 AB CD spans five bytes.
                for (var v = 0; v < values; v++) { if (o + 3 > p.Length) return null; o += 3 + p[o + 2]; }
                // Earlier skips can push o past the end; this check catches that.
                if (o > p.Length || presets.Contains(preset)) return null; presets.Add(preset);
            }
            if (presets.Count == 0) return null;
            keys.Add(new(key, type, presets));
        }
        return o == p.Length ? keys : null;
    }
    /// <summary>
    /// Needs exactly one preset byte per key, with byte 2 equal to keys.
    /// </summary>
    public static byte[]? TryAssignablePresets(ReadOnlySpan<byte> p, int keys) => p is [0xF7 or 0xF9, 3, _, ..] && p.Length == 3 + keys && p[2] == keys ? p[3..].ToArray() : null;
    public static string KeyLabel(byte key) => key switch { 0 => "SonyKey_Left", 1 => "SonyKey_Right", 2 => "SonyKey_Custom", 4 or 5 => "SonyKey_NcAmbient", _ => "SonyKey_Other" };
    public static DeviceOptionChoice PresetChoice(byte preset) => NamedPresets.Contains(preset) ? new(preset, $"SonyPreset_{preset:X2}") : new(preset, "SonyOption_Unknown", preset.ToString("X2"));
    /// <summary>
    /// Returns a localisation key and an English fallback. The legacy flag only changes 0xA0 to
    /// 0xA5, which become Custom and User Setting n instead of Manual and Custom n, with n = id −
    /// 0xA0; for example, legacy 0xA3 gives User Setting 3.
    /// </summary>
    public static (string Key, string Fallback)? PresetLabel(byte id, bool legacy = false) => id switch
    {
        0x00 => ("SonyEq_Off", "Off"), 0x01 => ("SonyEq_Rock", "Rock"), 0x02 => ("SonyEq_Pop", "Pop"), 0x03 => ("SonyEq_Jazz", "Jazz"),
        0x04 => ("SonyEq_Dance", "Dance"), 0x05 => ("SonyEq_Edm", "EDM"), 0x06 => ("SonyEq_RnbHipHop", "R&B/Hip-Hop"), 0x07 => ("SonyEq_Acoustic", "Acoustic"),
        0x10 => ("SonyEq_Bright", "Bright"), 0x11 => ("SonyEq_Excited", "Excited"), 0x12 => ("SonyEq_Mellow", "Mellow"), 0x13 => ("SonyEq_Relaxed", "Relaxed"),
        0x14 => ("SonyEq_Vocal", "Vocal"), 0x15 => ("SonyEq_TrebleBoost", "Treble Boost"), 0x16 => ("SonyEq_BassBoost", "Bass Boost"), 0x17 => ("SonyEq_Speech", "Speech"),
        0x30 => ("SonyEq_Heavy", "Heavy"), 0x31 => ("SonyEq_Clear", "Clear"), 0x32 => ("SonyEq_Hard", "Hard"), 0x33 => ("SonyEq_Soft", "Soft"),
        0x20 => ("SonyEq_Game", "Game"), 0xA0 when legacy => ("SonyEq_Custom", "Custom"), 0xA0 => ("SonyEq_Manual", "Manual"),
        >= 0xA1 and <= 0xA5 when legacy => ($"SonyEq_UserSetting:{id - 0xA0}", $"User Setting {id - 0xA0}"),
        >= 0xA1 and <= 0xA5 => ($"SonyEq_CustomN:{id - 0xA0}", $"Custom {id - 0xA0}"),
        _ => null
    };
    /// <summary>
    /// One model accepts only 0x30 to 0x33 and 0xA0 to 0xA5; every other model accepts any id.
    /// </summary>
    public static bool IsPresetAccepted(string model, byte id) => model != "WH-1000XM6" || id is >= 0xA0 and <= 0xA5 or >= 0x30 and <= 0x33;
    public static bool IgnoresNoiseWrites(string model, string firmware) => model == "WF-C700N" && firmware == "2.0.5";
}
public static class SonyV2Noise
{
    public const int MaximumAmbientLevel = 20; public static byte? InquiredType(byte function) => function switch { 0x64 => 0x13, 0x65 => 0x14, 0x68 => 0x15, 0x6A => 0x16, 0x6B => 0x17, 0x6C => 0x18, 0x6D => 0x19, _ => null };
    /// <summary>
    /// Types 0x15 and 0x16 keep the level at byte 7 and the others at byte 6; the voice flag is
    /// always the byte before the level.
    /// </summary>
    private static int LevelIndex(byte type) => type is 0x15 or 0x16 ? 7 : 6;
    public static bool TryRead(ReadOnlySpan<byte> p, out NoiseControlMode mode) => TryRead(p, out mode, out _, out _);
    /// <summary>
    /// The length is fixed per type, and unknown types fail. When the on flag in byte 3 is 0, mode
    /// keeps its default while voice and level are still returned. For example, type 0x17 with
    /// bytes 3 to 6 set to 01 00 01 0A reads as NoiseCancellation, voice on, level 10.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> p, out NoiseControlMode mode, out bool voice, out int level)
    {
        mode = 0; voice = false; level = 0; if (p.Length < 7 || p[2] > 1 || p[3] > 1) return false;
        var length = p[1] switch { 0x13 or 0x14 or 0x17 or 0x18 => 7, 0x15 or 0x16 => 8, 0x19 => 9, _ => 0 }; if (p.Length != length) return false;
        var i = LevelIndex(p[1]); if (p[i - 1] > 1 || p[i] > MaximumAmbientLevel) return false;
        voice = p[i - 1] == 1; level = p[i]; if (p[3] == 0) return true;
        // Types 0x13 and 0x14 signal ambient through a non-zero level; the other types use byte 4.
        mode = p[1] is 0x13 or 0x14 ? (p[6] > 0 ? NoiseControlMode.Transparency : NoiseControlMode.NoiseCancellation) : (p[4] == 1 ? NoiseControlMode.Transparency : NoiseControlMode.NoiseCancellation);
        return true;
    }
    public static byte[]? SetPayload(ReadOnlySpan<byte> current, NoiseControlMode target) => SetPayload(current, target, null, null);
    public static byte[]? SetPayload(ReadOnlySpan<byte> current, NoiseControlMode target, bool? voice, int? level)
    {
        // Fails unless current parses and any given level is between 1 and 20. The voice flag is
        // kept unless voice is given.
        if (!TryRead(current, out _, out var v, out var l) || level is < 1 or > MaximumAmbientLevel) return null; var p = current.ToArray(); p[0] = 0x68; p[2] = 1;
        var i = LevelIndex(p[1]); p[3] = (byte)(target != 0 ? 1 : 0); if (voice is { } b) p[i - 1] = (byte)(b ? 1 : 0);
        if (p[1] is 0x13 or 0x14)
        {
            // A given level wins; otherwise a non-zero current level is kept, or else it becomes
            // 20. Any target other than ambient zeroes byte 6.
            p[4] = target == NoiseControlMode.NoiseCancellation ? (byte)(p[1] == 0x14 ? 2 : 1) : (byte)0;
            p[6] = (byte)(target == NoiseControlMode.Transparency ? level ?? (p[6] > 0 ? p[6] : MaximumAmbientLevel) : 0);
        }
        else { p[4] = (byte)(target == NoiseControlMode.Transparency ? 1 : 0); if (level is { } n) p[i] = (byte)n; else if (target == NoiseControlMode.Transparency && p[i] == 0) p[i] = MaximumAmbientLevel; }
        // The leading command byte is dropped, so a 7-byte reply gives a 6-byte payload that
        // starts with the type.
        return p[1..];
    }
}
