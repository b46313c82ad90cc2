/*
 * Converts settings for one family of earbuds and headphones between app values and device bytes,
 * choosing every command code and value table from an EarFunModel's Gaia flag, Variant, Id, Tw700
 * flag and Has feature checks. It parses paired-device records, maps codec toggles to bits and
 * turns touch-lock values into payloads and back. It also builds the noise-mode table and the
 * option lists with their choices. Option draws its auto-off choices from AutoOff, and SubModeRow
 * uses ManualLevels to fold the numbered levels into a single manual entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.EarFun;

/// <summary>
/// One paired device: its slot number, its name, a MAC that is 3 bytes on Gaia models and 4
/// otherwise, and whether it is connected.
/// </summary>
public sealed record EarFunSource(byte Number, string Name, byte[] Mac, bool Connected);

/// <summary>
/// The settings a model can report or write. The names are load-bearing: lowercased, they build
/// the option ids ("earfun-" + name) and the feature keys.
/// </summary>
public enum EarFunSetting
{
    Firmware, Battery, RightBattery, Case, Charging, CaseCharging, Noise, Game, Dual, Wear, Prompt,
    Find, Spatial, Sub, Ambient, AutoOff, Mic, Quality, TouchLock
}

public static class EarFunSettings
{
    public const ushort PlayList = 0x0358;
    /// <summary>
    /// A choice value for the collapsed manual sub-mode row; it lies outside the byte range, so it
    /// never matches a value the device sends.
    /// </summary>
    public const int ManualSubMode = -1;

    /// <summary>
    /// Each of these four returns one code for Gaia models and a different code otherwise.
    /// </summary>
    public static ushort DeviceList(EarFunModel model) => model.Gaia ? (ushort)0x032C : (ushort)0x2150;
    public static ushort ConnectHost(EarFunModel model) => model.Gaia ? (ushort)0x0329 : (ushort)0x2165;
    public static ushort DisconnectHost(EarFunModel model) => model.Gaia ? (ushort)0x032A : (ushort)0x2175;
    public static ushort Reset(EarFunModel model) => model.Gaia ? (ushort)0x0336 : (ushort)0x1000;

    public static EarFunSource? Source(EarFunModel model, byte[] p)
    {
        // The record needs at least 26 bytes, and byte 25, the connected flag, must be 0 or 1;
        // anything else yields null.
        if (p.Length < 26 || p[25] > 1) return null;
        Span<byte> nameSpan = p.AsSpan(1, 19);
        int nul = nameSpan.IndexOf((byte)0);
        // The name is bytes 1 to 19, cut at the first zero byte (all 19 are used if none is zero),
        // decoded as UTF-8 and trimmed.
        string name = System.Text.Encoding.UTF8.GetString(nul < 0 ? nameSpan : nameSpan[..nul]).Trim();
        // Gaia takes bytes 22 to 24 and the other models take bytes 21 to 24, so byte 20 is
        // skipped on both.
        byte[] mac = model.Gaia ? p[22..25] : p[21..25];
        return new EarFunSource(p[0], name, mac, p[25] == 1);
    }

    public static IReadOnlyDictionary<DeviceToggle, byte> CodecBits(EarFunModel model)
    {
        Dictionary<DeviceToggle, byte> bits = new();
        // Without the "quality" feature the map is empty, even when "ldac" or "aptx" is present.
        if (!model.Has("quality")) return bits;
        if (model.Has("ldac")) bits[DeviceToggle.Ldac] = model.Gaia ? (byte)8 : (byte)4;
        if (model.Has("aptx"))
        {
            bits[DeviceToggle.AptX] = 2;
            bits[DeviceToggle.AptXAdaptive] = 16;
        }
        return bits;
    }

    /// <summary>
    /// Gaia sends the value as one byte, and the other models send two flags: the first is set for
    /// 1 or 2 and the second for 1 or 3. So 1 gives [1,1], 2 gives [1,0], 3 gives [0,1], and 0 or
    /// any other value gives [0,0].
    /// </summary>
    public static byte[] TouchLockPayload(EarFunModel model, int value) => model.Gaia
        ? [(byte)value]
        : [value is 1 or 2 ? (byte)1 : (byte)0, value is 1 or 3 ? (byte)1 : (byte)0];

    public static int? TouchLockValue(EarFunModel model, byte[]? p)
    {
        if (model.Gaia) return p is { Length: >= 1 } && p[0] <= 3 ? p[0] : null;
        // This inverts the two-flag form: [0,0] gives 0, [0,1] gives 3, [1,0] gives 2 and [1,1]
        // gives 1; a wrong length or a flag above 1 gives null.
        return p is { Length: 2 } && p[0] <= 1 && p[1] <= 1
            ? p[0] == 0 && p[1] == 0 ? 0 : p[0] == 0 ? 3 : p[1] == 0 ? 2 : 1
            : null;
    }

    /// <summary>
    /// The second code is 0 for settings that have only one code, and both are 0 for settings the
    /// family lacks, such as Spatial or Charging on Gaia.
    /// </summary>
    public static (ushort read, ushort write) Command(EarFunModel model, EarFunSetting setting)
    {
        if (model.Gaia) return setting switch
        {
            EarFunSetting.Firmware => (0x0309, 0),
            EarFunSetting.Battery => (0x0306, 0),
            EarFunSetting.RightBattery => (0x0307, 0),
            EarFunSetting.Case => (0x0317, 0),
            EarFunSetting.Noise => (0x0315, 0x0314),
            EarFunSetting.Game => (0x0313, 0x0312),
            EarFunSetting.Dual => (0x0326, 0x0327),
            EarFunSetting.Wear => (0x034A, 0x0349),
            EarFunSetting.Prompt => (0x0339, 0x0338),
            EarFunSetting.Find => (0x0333, 0x0332),
            EarFunSetting.Sub => (0x033B, 0x033A),
            EarFunSetting.Ambient => (0x033D, 0x033C),
            EarFunSetting.AutoOff => (0x0348, 0x0347),
            EarFunSetting.Mic => (0x0331, 0x0330),
            EarFunSetting.Quality => (0x032F, 0x032E),
            EarFunSetting.TouchLock => (0x0335, 0x0334),
            _ => (0, 0)
        };
        return setting switch
        {
            EarFunSetting.Firmware => (0x1010, 0),
            EarFunSetting.Battery => (0x1014, 0),
            EarFunSetting.Case => (0x1018, 0),
            EarFunSetting.Charging => (0x1016, 0),
            EarFunSetting.CaseCharging => (0x1020, 0),
            EarFunSetting.Noise => (0x2080, 0x2085),
            EarFunSetting.Game => (0x2030, 0x2035),
            EarFunSetting.Dual => (0x2140, 0x2145),
            EarFunSetting.Prompt => (0x2120, 0x2125),
            EarFunSetting.Find => (0x2050, 0x2055),
            EarFunSetting.Spatial => (0x2190, 0x2195),
            EarFunSetting.Sub => (0x2310, 0x2315),
            EarFunSetting.Ambient => (0x2300, 0x2305),
            EarFunSetting.AutoOff => (0x2130, 0x2135),
            EarFunSetting.Mic => (0x2200, 0x2205),
            EarFunSetting.Quality => (0x2100, 0x2105),
            EarFunSetting.TouchLock => (0x2060, 0x2065),
            _ => (0, 0)
        };
    }

    public static IReadOnlyList<(byte Value, NoiseControlState Level, string Name, string SemanticId)> NoiseModes(EarFunModel model)
    {
        // Models without the "noise" feature get no modes; Gaia numbers its modes from 0, while
        // the other models start at 1.
        if (!model.Has("noise")) return [];
        if (model.Gaia) return
        [
            (0, new(NoiseControlMode.Off, null), "Off", "NoiseMode_Off"),
            (1, new(NoiseControlMode.NoiseCancellation, null), "Noise cancelling", "NoiseMode_NoiseCancellation"),
            (2, new(NoiseControlMode.Transparency, null), "Transparency", "NoiseMode_Transparency")
        ];
        List<(byte, NoiseControlState, string, string)> modes =
        [
            (1, new(NoiseControlMode.Off, null), "Off", "NoiseMode_Off"),
            (2, new(NoiseControlMode.Transparency, null), "Transparency", "NoiseMode_Transparency")
        ];
        // tw230 uses value 3 for plain noise cancelling, while the other variants use 3 for wind
        // reduction and move cancelling to 4.
        modes.AddRange(model.Variant == "tw230"
            ? [(3, new NoiseControlState(NoiseControlMode.NoiseCancellation, null), "Noise cancelling", "NoiseMode_NoiseCancellation")]
            : [(3, new NoiseControlState(NoiseControlMode.NoiseCancellation, "wind"), "Wind reduction", "EarFun_Wind"),
               (4, new NoiseControlState(NoiseControlMode.NoiseCancellation, null), "Noise cancelling", "NoiseMode_NoiseCancellation")]);
        // Value 5 means ANC 1 on "head" variants other than HP201 and Adaptive on "ef"; only one
        // of these can apply, because Variant holds a single value.
        modes.AddRange(model.Variant == "head" && model.Id != "HP201"
            ? [(5, new NoiseControlState(NoiseControlMode.NoiseCancellation, "anc1"), "ANC 1", "EarFun_Anc1")]
            : []);
        modes.AddRange(model.Variant == "ef"
            ? [(5, new NoiseControlState(NoiseControlMode.Adaptive, null), "Adaptive", "NoiseMode_Adaptive")]
            : []);
        return modes;
    }

    public static DeviceOption? Option(EarFunModel model, EarFunSetting setting, byte value)
    {
        // A stored 0 for auto-off is read as 255, the "never" choice.
        if (setting == EarFunSetting.AutoOff && value == 0) value = 255;
        DeviceOptionChoice Choice(int v, string key) => new(v, "EarFun_" + key, null);
        // The Sub arms are tested in order, so Tw700 wins over any Variant match, and variants
        // with no arm fall back to Strong and Wind.
        IReadOnlyList<DeviceOptionChoice> choices = setting switch
        {
            EarFunSetting.Sub when model.Tw700 => [
                Choice(0, "EarAdaptive"), Choice(4, "Adaptive"), Choice(6, "Level1"), Choice(5, "Level2"), Choice(3, "Level3"), Choice(2, "Level4"), Choice(1, "Wind")],
            EarFunSetting.Sub when model.Variant == "tw600" => [Choice(2, "Strong"), Choice(3, "Balanced"), Choice(4, "Adaptive"), Choice(0, "EarAdaptive"), Choice(1, "Wind")],
            EarFunSetting.Sub when model.Variant == "hp1000" => [
                Choice(6, "EarAdaptive"), Choice(0, "Adaptive"), Choice(5, "Level1"), Choice(4, "Level2"), Choice(3, "Level3"), Choice(2, "Level4"), Choice(1, "Wind")],
            EarFunSetting.Sub when model.Variant == "tw230" => [Choice(1, "Strong"), Choice(2, "Balanced"), Choice(4, "Adaptive"), Choice(3, "Wind")],
            EarFunSetting.Sub => [Choice(0, "Strong"), Choice(1, "Wind")],
            EarFunSetting.Ambient => [Choice(model.Gaia ? 0 : 1, "Default"), Choice(model.Gaia ? 1 : 2, "Natural")],
            EarFunSetting.AutoOff => new List<DeviceOptionChoice> { new(255, "EarFun_Never", null) }
                .Concat(AutoOff(model).Select(p => new DeviceOptionChoice(p.Value, "EarFun_Minutes",
                    p.Minutes.ToString(CultureInfo.InvariantCulture)))).ToArray(),
            EarFunSetting.Mic => [Choice(0, "MicAuto"), Choice(1, "MicLeft"), Choice(2, "MicRight")],
            EarFunSetting.TouchLock => [Choice(0, "TouchLockOff"), Choice(1, "TouchLockBoth"), Choice(2, "TouchLockLeft"), Choice(3, "TouchLockRight")],
            _ => []
        };
        // Returns null when the value is not among the choices, which is always the case for
        // settings without choices. For example, TouchLock with value 2 yields the id
        // "earfun-touchlock".
        return choices.Any(c => c.Value == value)
            ? new DeviceOption("earfun-" + setting.ToString().ToLowerInvariant(), "EarFun_" + setting, value, choices)
            : null;
    }

    /// <summary>
    /// Keeps the choices whose label starts with "EarFun_Level", in their order.
    /// </summary>
    public static IReadOnlyList<DeviceOptionChoice> ManualLevels(IReadOnlyList<DeviceOptionChoice> choices)
        => new List<DeviceOptionChoice>(choices.Where(c => c.LabelKey.StartsWith("EarFun_Level", StringComparison.Ordinal)));

    public static IReadOnlyList<DeviceOptionChoice> SubModeRow(IReadOnlyList<DeviceOptionChoice> choices)
    {
        IReadOnlyList<DeviceOptionChoice> manual = ManualLevels(choices);
        // With fewer than two levels the list comes back unchanged. Otherwise the levels are
        // replaced by one Manual choice placed where the first level was, so Tw700 becomes
        // EarAdaptive, Adaptive, Manual, Wind.
        if (manual.Count < 2) return choices;
        List<DeviceOptionChoice> collapsed = new(choices.Count - manual.Count + 1);
        foreach (DeviceOptionChoice choice in choices)
        {
            if (!manual.Contains(choice)) collapsed.Add(choice);
            else if (choice == manual[0]) collapsed.Add(new DeviceOptionChoice(ManualSubMode, "EarFun_Manual", null));
        }
        return collapsed;
    }

    /// <summary>
    /// Each pair is a device value and its minutes. hp1000 starts at value 2 and is not ordered by
    /// minutes (2 means 90), and the listed non-Gaia variants skip value 5, using 6 for 120.
    /// </summary>
    public static IReadOnlyList<(byte Value, int Minutes)> AutoOff(EarFunModel model) => model.Variant == "hp1000"
        ? [(2, 90), (3, 30), (4, 60), (5, 120)]
        : model.Gaia
            ? [(1, 5), (2, 10), (3, 30), (4, 60), (5, 120)]
            : model.Variant is "tw230" or "cw100" or "cw200" or "head"
                ? [(1, 5), (2, 10), (3, 30), (4, 60), (6, 120)]
                : [(1, 5), (2, 10), (3, 30), (4, 60), (5, 90), (6, 120)];
}
