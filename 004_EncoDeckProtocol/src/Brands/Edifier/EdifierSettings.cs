/*
 * Translates between brand-neutral noise-control states and the byte payloads each headset model
 * uses, and builds the preset, button-cycle and scene descriptions the app shows. DecodeNoise and
 * EncodeNoise both branch on Slot: models with a slot use a [slot][value] payload, while selector
 * models use [selector] with an optional ambient byte. Ambient strengths -3…+3 travel as bytes
 * 6…12 and appear in states as level ids such as "ambient+2". Satisfies then checks a decoded
 * state against a request, matching the level only when the request names one.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace EncoDeck.Protocol.Brands.Edifier;

internal static class EdifierSettings
{
    /// <summary>
    /// These strings are used as constant patterns in both switch tables, so renaming one changes
    /// what is decoded and what is accepted for encoding.
    /// </summary>
    public const string DeepLevel = "deep";
    public const string ComfortLevel = "comfort";
    public const string WindLevel = "anti-wind";
    public const string BroadbandLevel = "broadband";
    /// <summary>
    /// The format "+0;-0;0" yields ids such as "ambient+2", "ambient-3" and "ambient0".
    /// </summary>
    private const string AmbientPrefix = "ambient";
    /// <summary>
    /// This W830 slot value marks ambient mode, and the level byte that follows it uses the 6…12
    /// encoding.
    /// </summary>
    private const byte W830Ambient = 0x05;

    /// <summary>Ambient strengths -3 … +3.</summary>
    public static string AmbientLevelId(int level) => AmbientPrefix + level.ToString("+0;-0;0", CultureInfo.InvariantCulture);

    /// <summary>Reverses <see cref="AmbientLevelId"/>; rejects anything outside -3…+3.</summary>
    public static bool TryParseAmbientLevelId(string? id, out int level)
    {
        // A false result can still leave an out-of-range parse in level: "ambient+5" sets it to 5
        // before the range check fails. Callers must therefore check the return value.
        level = 0;
        return id is not null && id.StartsWith(AmbientPrefix, StringComparison.Ordinal)
            && int.TryParse(id.AsSpan(AmbientPrefix.Length), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out level)
            && level is >= EdifierConstants.AmbientLevelMin and <= EdifierConstants.AmbientLevelMax;
    }

    /// <summary>The four sound effect presets.</summary>
    public static IReadOnlyList<EqualizerPreset> SoundEffects { get; } =
    [
        new(PresetId(0), "Classic", "Edifier_Eq_Classic", CapabilitySupport.Supported),
        new(PresetId(1), "Pop", "Edifier_Eq_Pop", CapabilitySupport.Supported),
        new(PresetId(2), "Classical", "Edifier_Eq_Classical", CapabilitySupport.Supported),
        new(PresetId(3), "Rock", "Edifier_Eq_Rock", CapabilitySupport.Supported),
    ];

    /// <summary>
    /// TryParsePresetId slices at index 11, the length of "edifier-eq-". The prefix must stay in
    /// sync with that offset.
    /// </summary>
    public static string PresetId(int value) => $"edifier-eq-{value}";

    /// <summary>
    /// presetId must not be null, because StartsWith is called on it directly. Only "edifier-eq-0"
    /// through "edifier-eq-3" parse, matching the four SoundEffects entries.
    /// </summary>
    public static bool TryParsePresetId(string presetId, out byte value)
    {
        value = 0;
        return presetId.StartsWith("edifier-eq-", StringComparison.Ordinal)
            && byte.TryParse(presetId.AsSpan(11), out value)
            && value <= 3;
    }

    /// <summary>The button-cycle slot; each choice is a mode mask with its labels.</summary>
    public static BrandGestureSlot KeyControlSlot { get; } = new(
        EarSide.Right,
        0,
        GestureAction.SingleSqueeze,
        "Edifier_ButtonCycle",
        [
            .. EdifierConstants.KeyControlMasks.Select(mask => new BrandGestureChoice(mask, MaskLabels(mask))),
        ]);

    /// <summary>
    /// Labels follow bit order and ignore bits above 0x04. For example, mask 0x06 gives the labels
    /// NoiseCancellation and then Transparency.
    /// </summary>
    private static string[] MaskLabels(int mask) =>
        [
            .. ((mask & 0x01) != 0 ? new[] { "NoiseMode_Off" } : []),
            .. ((mask & 0x02) != 0 ? new[] { "NoiseMode_NoiseCancellation" } : []),
            .. ((mask & 0x04) != 0 ? new[] { "NoiseMode_Transparency" } : []),
        ];

    /// <summary>The brand-local anc slot for this model, or null when unsupported.</summary>
    public static byte? Slot(EdifierAnc anc) => anc switch
    {
        EdifierAnc.SlotW860 => EdifierConstants.AncSlotW860,
        EdifierAnc.SlotEvo => EdifierConstants.AncSlotEvo,
        EdifierAnc.SlotW830 => 0x1B,
        EdifierAnc.SlotX5 => EdifierConstants.AncSlotX5,
        _ => null,
    };

    /// <summary>Decode a notify payload: [slot][value] for slot models, [selector(, value)] otherwise.
    /// ambientLevels reads the trailing ambient strength of the selector form (6…12 = -3…+3).</summary>
    public static NoiseControlState? DecodeNoise(EdifierAnc anc, ReadOnlySpan<byte> p, bool ambientLevels)
    {

        // Slot models: [slot][value].
        if (Slot(anc) is { } slot)
        {
            // A first byte other than this model's slot means the notification is for some other
            // setting, so it is ignored.
            if (p.Length < 2 || p[0] != slot) return null;
            // For the W830, value 0x05 is ambient mode and may carry a third level byte. It is
            // handled before the table below, which has no 0x05 entry for this model.
            if (anc is EdifierAnc.SlotW830 && p[1] == W830Ambient)  // ambient[-3…+3] carries its own level
            {
                if (p.Length < 3) return new NoiseControlState(NoiseControlMode.Transparency);
                // A level byte outside 6…12 gives null here, whereas the selector path falls back
                // to plain ambient. For example, [0x1B, 0x05, 0x08] decodes to ambient with level
                // "ambient+2".
                return AmbientLevel(p[2]) is { } lvl ? new(NoiseControlMode.Transparency, AmbientLevelId(lvl)) : null;
            }

            // Evo values 0x01 through 0x03 all decode to plain Anc. A state read back from that
            // model therefore never carries those distinctions, and EncodeNoise always writes 0x01
            // for it.
            return (anc, p[1]) switch
            {
                (EdifierAnc.SlotW860, 0x01) => new(NoiseControlMode.NoiseCancellation, DeepLevel),
                (EdifierAnc.SlotW860, 0x02) => new(NoiseControlMode.NoiseCancellation, ComfortLevel),
                (EdifierAnc.SlotW860, 0x03) => new(NoiseControlMode.NoiseCancellation, WindLevel),
                (EdifierAnc.SlotW860, 0x04) => new(NoiseControlMode.Transparency),
                (EdifierAnc.SlotW860, 0x05) => new(NoiseControlMode.Off),
                (EdifierAnc.SlotEvo, 0x01 or 0x02 or 0x03) => new(NoiseControlMode.NoiseCancellation),
                (EdifierAnc.SlotEvo, 0x04) => new(NoiseControlMode.NoiseCancellation, WindLevel),
                (EdifierAnc.SlotEvo, 0x05) => new(NoiseControlMode.Transparency),
                (EdifierAnc.SlotEvo, 0x06) => new(NoiseControlMode.Off),
                (EdifierAnc.SlotW830, 0x01) => new(NoiseControlMode.NoiseCancellation, DeepLevel),
                (EdifierAnc.SlotW830, 0x02) => new(NoiseControlMode.NoiseCancellation, ComfortLevel),
                (EdifierAnc.SlotW830, 0x03) => new(NoiseControlMode.NoiseCancellation, BroadbandLevel),
                (EdifierAnc.SlotW830, 0x04) => new(NoiseControlMode.NoiseCancellation, WindLevel),
                (EdifierAnc.SlotW830, 0x06) => new(NoiseControlMode.Off),
                (EdifierAnc.SlotX5, 0x01) => new(NoiseControlMode.NoiseCancellation),
                (EdifierAnc.SlotX5, 0x02) => new(NoiseControlMode.Transparency),
                (EdifierAnc.SlotX5, 0x03) => new(NoiseControlMode.Off),
                _ => null,
            };
        }
        // An enum value that has neither a slot nor a selector form decodes to null, as does an
        // empty payload.
        if (anc is not (EdifierAnc.V1 or EdifierAnc.Probe) || p.IsEmpty) return null;
        // The second byte is read only when ambientLevels is set, and an out-of-range byte
        // degrades to ambient without a level. For example, [0x03, 0x0D] gives 13-6=7, which is
        // rejected, so the result is plain ambient.
        return p[0] switch
        {
            EdifierConstants.NoiseOff => new(NoiseControlMode.Off),
            EdifierConstants.NoiseAnc => new(NoiseControlMode.NoiseCancellation),
            EdifierConstants.NoiseTransparency => ambientLevels && p.Length >= 2 && AmbientLevel(p[1]) is { } lvl
                ? new(NoiseControlMode.Transparency, AmbientLevelId(lvl)) : new(NoiseControlMode.Transparency),
            _ => null,
        };
    }

    /// <summary>Wire ambient value (6…12) → -3…+3.</summary>
    public static int? AmbientLevel(byte value)
    {
        // The byte is widened to int before subtracting, so 0 becomes -6 and is rejected rather
        // than wrapping. Valid bytes map as 6→-3, 9→0 and 12→+3.
        int level = value - EdifierConstants.AmbientLevelOffset;
        return level is >= EdifierConstants.AmbientLevelMin and <= EdifierConstants.AmbientLevelMax ? level : null;
    }

    /// <summary>Encode a desired mode into [selector(, value)]; null = unreachable.</summary>
    public static byte[]? EncodeNoise(EdifierAnc anc, NoiseControlState target, bool ambientLevels, int ambientFallback = 0)
    {
        // W830 ambient needs three bytes, so it is built before the two-byte slot table. The 0x1B
        // written here equals Slot(SlotW830).
        if (anc is EdifierAnc.SlotW830 && target.Mode is NoiseControlMode.Transparency)
        {
            int lvl = ambientFallback;
            // Without a LevelId the fallback is used. A LevelId that is present but not a valid
            // ambient id makes the target unreachable.
            if (target.LevelId is not null && !TryParseAmbientLevelId(target.LevelId, out lvl)) return null;
            // An out-of-range fallback is forced to 0, which is byte 6. For example, a fallback of
            // 2 gives [0x1B, 0x05, 0x08].
            if (lvl is < EdifierConstants.AmbientLevelMin or > EdifierConstants.AmbientLevelMax) lvl = 0;
            return [0x1B, W830Ambient, (byte)(lvl + EdifierConstants.AmbientLevelOffset)];
        }

        if (Slot(anc) is { } slot)
        {
            // LevelId must match a constant exactly, or be null. A mode paired with a level its
            // model lacks, such as Off with any level, yields null. For W860 and W830, Anc with no
            // level encodes the same as deep.
            byte? value = (anc, target.Mode, target.LevelId) switch
            {
                (EdifierAnc.SlotW860, NoiseControlMode.Off, null) => 0x05,
                (EdifierAnc.SlotW860, NoiseControlMode.NoiseCancellation, null) => 0x01,
                (EdifierAnc.SlotW860, NoiseControlMode.NoiseCancellation, DeepLevel) => 0x01,
                (EdifierAnc.SlotW860, NoiseControlMode.NoiseCancellation, ComfortLevel) => 0x02,
                (EdifierAnc.SlotW860, NoiseControlMode.NoiseCancellation, WindLevel) => 0x03,
                (EdifierAnc.SlotW860, NoiseControlMode.Transparency, null) => 0x04,
                (EdifierAnc.SlotEvo, NoiseControlMode.Off, null) => 0x06,
                (EdifierAnc.SlotEvo, NoiseControlMode.NoiseCancellation, null) => 0x01,
                (EdifierAnc.SlotEvo, NoiseControlMode.NoiseCancellation, WindLevel) => 0x04,
                (EdifierAnc.SlotEvo, NoiseControlMode.Transparency, null) => 0x05,
                (EdifierAnc.SlotW830, NoiseControlMode.Off, null) => 0x06,
                (EdifierAnc.SlotW830, NoiseControlMode.NoiseCancellation, null) => 0x01,
                (EdifierAnc.SlotW830, NoiseControlMode.NoiseCancellation, DeepLevel) => 0x01,
                (EdifierAnc.SlotW830, NoiseControlMode.NoiseCancellation, ComfortLevel) => 0x02,
                (EdifierAnc.SlotW830, NoiseControlMode.NoiseCancellation, BroadbandLevel) => 0x03,
                (EdifierAnc.SlotW830, NoiseControlMode.NoiseCancellation, WindLevel) => 0x04,
                (EdifierAnc.SlotX5, NoiseControlMode.Off, null) => 0x03,
                (EdifierAnc.SlotX5, NoiseControlMode.NoiseCancellation, null) => 0x01,
                (EdifierAnc.SlotX5, NoiseControlMode.Transparency, null) => 0x02,
                _ => null,
            };
            return value is { } v ? [slot, v] : null;
        }
        // The ambientLevels flag alone decides whether a level byte may be sent; V1 and Probe are
        // not otherwise told apart here.
        if (anc is not (EdifierAnc.V1 or EdifierAnc.Probe)) return null;
        return (target.Mode, target.LevelId) switch
        {
            (NoiseControlMode.Off, null) => [EdifierConstants.NoiseOff],
            (NoiseControlMode.NoiseCancellation, null) => [EdifierConstants.NoiseAnc],
            (NoiseControlMode.Transparency, null) => [EdifierConstants.NoiseTransparency],
            (NoiseControlMode.Transparency, var id) when ambientLevels && TryParseAmbientLevelId(id, out int lvl) => [EdifierConstants.NoiseTransparency, (byte)(lvl + EdifierConstants.AmbientLevelOffset)],
            _ => null,
        };
    }

    /// <summary>Scene modes: Music, Game or Spatial.</summary>
    public const int SceneMusic = 0;

    /// <summary>
    /// Scene values are the ints stored in SceneModeOption's choices.
    /// </summary>
    public const int SceneGame = 1;
    public const int SceneSpatial = 2;
    /// <summary>
    /// This id is the key under which the scene option is identified.
    /// </summary>
    public const string SceneOption = "edifier-scene-mode";

    /// <summary>
    /// The scene argument is passed through unchecked next to the three fixed choices.
    /// </summary>
    public static DeviceOption SceneModeOption(int scene) => new(
        SceneOption, "Edifier_Scene", scene,
        [
            new DeviceOptionChoice(SceneMusic, "Edifier_Scene_Music"),
            new DeviceOptionChoice(SceneGame, "Edifier_Scene_Game"),
            new DeviceOptionChoice(SceneSpatial, "Edifier_Scene_Spatial"),
        ]) { DescriptionKey = "Edifier_Scene_Description" };

    /// <summary>Exact for specific levels, mode-only for abstract ones.</summary>
    public static bool Satisfies(NoiseControlState actual, NoiseControlState requested) =>
        actual.Mode == requested.Mode
        && (requested.LevelId is null || actual.LevelId == requested.LevelId);
}
