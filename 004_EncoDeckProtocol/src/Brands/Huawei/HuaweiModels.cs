/*
 * Holds a fixed catalog of Huawei audio models and maps an advertised Bluetooth name to one of
 * them. Shared level, preset and spatial-mode arrays are built first, the M helper turns them into
 * model records for All, and AliasTable is built from All's aliases once at type initialization.
 * Detect and IsFamilyName both compare names only after Normalize has stripped case and
 * punctuation. Static initializers run in textual order, so each array must stay declared above
 * anything that reads it, and All above AliasTable, or they would be read as null.
 */
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Huawei;

/// <summary>
/// Huawei wearable audio catalog: the ANC levels, EQ presets and feature
/// flags of each model. Detection is by device name.
/// </summary>
public static class HuaweiModels
{
    /// <summary>
    /// These are expression-bodied getters, so every access builds a fresh level instance; each
    /// array below holds its own objects rather than sharing one.
    /// </summary>
    private static HuaweiAncLevel Dynamic => new("dynamic", 3, "Dynamic", "Huawei_NoiseLevel_Dynamic");
    private static HuaweiAncLevel Cozy => new("cozy", 1, "Cozy", "Huawei_NoiseLevel_Cozy");
    private static HuaweiAncLevel General => new("general", 0, "General", "Huawei_NoiseLevel_General");
    private static HuaweiAncLevel Ultra => new("ultra", 2, "Ultra", "Huawei_NoiseLevel_Ultra");

    /// <summary>
    /// Filled once at type initialization. Each set is a different subset and order of the four
    /// levels.
    /// </summary>
    private static readonly HuaweiAncLevel[] FullLevels = [Dynamic, Cozy, General, Ultra];
    private static readonly HuaweiAncLevel[] NoDynamicLevels = [Cozy, General, Ultra];
    private static readonly HuaweiAncLevel[] FreeBuds5Levels = [Dynamic, Cozy, General];
    private static readonly HuaweiAncLevel[] FreeBuds4ELevels = [Cozy, General];
    // Pro 3 levels carry an explicit sub-mode selector.
    private static readonly HuaweiAncLevel[] Pro3Levels =
    [
        Dynamic with { SubMode = 1 },
        Cozy with { SubMode = 0 },
        General with { SubMode = 2 },
        Ultra with { SubMode = 3 },
    ];
    // Transparency levels for models with a "Voice boost" option.
    private static readonly HuaweiAncLevel[] VoiceBoostLevels =
    [
        new("normal", 2, "Standard transparency", "NoiseLevel_TransparencyStandard"),
        new("voice", 1, "Voice boost", "NoiseLevel_EnhancedVoices"),
    ];

    /// <summary>
    /// One array instance shared by every model that assigns SpatialModes below.
    /// </summary>
    private static readonly SpatialAudioMode[] AllSpatialModes =
        [SpatialAudioMode.Off, SpatialAudioMode.Fixed, SpatialAudioMode.HeadTracking];

    /// <summary>
    /// Builds the resource key from the suffix, e.g. Eq(2, "bass", "Bass boost", "Bass") gives the
    /// key "Huawei_Eq_Bass".
    /// </summary>
    private static HuaweiEqPreset Eq(byte id, string presetId, string name, string key) =>
        new(id, presetId, name, $"Huawei_Eq_{key}");

    // EQ sets carry the firmware's numeric IDs alongside the slugs.
    private static readonly HuaweiEqPreset[] ProEq =
    [
        Eq(5, "default", "Default", "Default"),
        Eq(1, "bass", "Bass boost", "Bass"),
        Eq(2, "treble", "Treble boost", "Treble"),
        Eq(9, "voices", "Vocals", "Voices"),
    ];

    /// <summary>
    /// The same slug carries different IDs across sets: bass is 1 in ProEq but 2 here, and default
    /// is 5 in ProEq but 1 here. The ID has to come from the model's own set, not from the slug
    /// alone.
    /// </summary>
    private static readonly HuaweiEqPreset[] ThreeEq =
    [
        Eq(1, "default", "Default", "Default"),
        Eq(2, "bass", "Bass boost", "Bass"),
        Eq(3, "treble", "Treble boost", "Treble"),
    ];

    /// <summary>
    /// Spreads ThreeEq and appends Vocals, giving four presets with IDs 1, 2, 3 and 9; ThreeEq must
    /// already be initialized above.
    /// </summary>
    private static readonly HuaweiEqPreset[] StandardEq =
        [.. ThreeEq, Eq(9, "voices", "Vocals", "Voices")];

    /// <summary>
    /// A single preset, appended to StandardEq by FreeClip 2 and FreeArc in the catalog.
    /// </summary>
    private static readonly HuaweiEqPreset Sport = Eq(10, "sport", "Sport", "Sport");

    // FreeBuds 6 uses its own EQ numbering (Default = 0).
    private static readonly HuaweiEqPreset[] FreeBuds6Eq =
    [
        Eq(0, "default", "Default", "Default"),
        Eq(2, "bass", "Bass boost", "Bass"),
        Eq(3, "treble", "Treble boost", "Treble"),
        Eq(9, "voices", "Vocals", "Voices"),
    ];

    /// <summary>
    /// Kept in the listed order rather than ID order (5, 9, 2, 13, 15, 14, 16).
    /// </summary>
    private static readonly HuaweiEqPreset[] SceneEq =
    [
        Eq(5, "balanced", "Balanced", "Balanced"),
        Eq(9, "voices", "Vocals", "Voices"),
        Eq(2, "bass", "Bass boost", "Bass"),
        Eq(13, "movie", "Movie", "Movie"),
        Eq(15, "podcast", "Podcast", "Podcast"),
        Eq(14, "game", "Game", "Game"),
        Eq(16, "sport", "Sport", "Sport"),
    ];

    /// <summary>
    /// Written already normalized (lowercase, letters and digits only) because IsFamilyName
    /// compares them ordinally against Normalize output. A prefix with capitals or spaces would
    /// never match.
    /// </summary>
    private static readonly string[] FamilyPrefixes =
        ["huawei", "freebuds", "freeclip", "freearc", "freelace", "eyewear"];

    /// <summary>
    /// Builds one catalog record. The short alias slices off the first seven characters, so "HUAWEI
    /// FreeBuds 3" also gets "FreeBuds 3"; this requires the name to be at least that long, and
    /// every name here starts with "HUAWEI ". Null levels and EQ become empty arrays, so records
    /// never hold null for them. Unless overridden, a model has a case, transparency sub-mode 255
    /// and speaker channel 0.
    /// </summary>
    private static HuaweiModel M(
        string id,
        string name,
        bool anc = false,
        bool transparency = false,
        bool readback = false,
        HuaweiAncLevel[]? levels = null,
        bool battery = false,
        bool wear = false,
        HuaweiEqPreset[]? eq = null,
        bool lowLatency = false,
        bool dual = false,
        bool hasCase = true,
        byte transparencySub = 255,
        byte channel = 0,
        bool shortAlias = true,
        string[]? extraAliases = null) =>
        new(
            ModelId: id,
            DisplayName: name,
            Aliases: shortAlias
                ? [name, name["HUAWEI ".Length..], .. extraAliases ?? []]
                : [name, .. extraAliases ?? []],
            Anc: anc,
            Transparency: transparency,
            AncReadback: readback,
            AncLevels: levels ?? [],
            RfcommBattery: battery,
            WearDetection: wear,
            EqPresets: eq ?? [],
            LowLatency: lowLatency,
            DualConnect: dual,
            HasChargingCase: hasCase,
            TransparencySubMode: transparencySub,
            PreferredSppChannel: channel);

    /// <summary>
    /// Properties that M does not take (SmartFeatures, SpatialModes, TransparencyLevels, WearState)
    /// are set by with expressions on its result. Catalog order also breaks ties between aliases of
    /// equal normalized length in AliasTable, because OrderByDescending is a stable sort.
    /// </summary>
    public static IReadOnlyList<HuaweiModel> All { get; } =
    [
        // -----------------------------------------------------------------
        // FreeBuds 3 — ANC without transparency
        // -----------------------------------------------------------------
        M("huawei-freebuds-3", "HUAWEI FreeBuds 3", anc: true, battery: true, channel: 1),

        // -----------------------------------------------------------------
        // FreeBuds 3i — ANC with transparency and settings readback
        // -----------------------------------------------------------------
        M("huawei-freebuds-3i", "HUAWEI FreeBuds 3i", anc: true, transparency: true, readback: true, battery: true),

        // -----------------------------------------------------------------
        // FreeBuds 4E / 4i
        // -----------------------------------------------------------------
        M("huawei-freebuds-4e", "HUAWEI FreeBuds 4E", anc: true, readback: true, levels: FreeBuds4ELevels, battery: true, wear: true, eq: ThreeEq),
        M("huawei-freebuds-4i", "HUAWEI FreeBuds 4i", anc: true, transparency: true, readback: true, battery: true, wear: true),

        // -----------------------------------------------------------------
        // FreeBuds 5 / 5i
        // -----------------------------------------------------------------
        M("huawei-freebuds-5", "HUAWEI FreeBuds 5", anc: true, readback: true, levels: FreeBuds5Levels, battery: true, wear: true, eq: StandardEq, lowLatency: true),
        M("huawei-freebuds-5i", "HUAWEI FreeBuds 5i", anc: true, transparency: true, readback: true, levels: FullLevels, battery: true, wear: true, eq: StandardEq, lowLatency: true, dual: true, channel: 16),

        // -----------------------------------------------------------------
        // FreeBuds 6 / 6i — 6i adds a Voice boost option to transparency.
        // -----------------------------------------------------------------
        M("huawei-freebuds-6", "HUAWEI FreeBuds 6", anc: true, readback: true, levels: FreeBuds5Levels, battery: true, wear: true, eq: FreeBuds6Eq, lowLatency: true) with
        { SmartFeatures = HuaweiSmartFeatures.AdaptiveVolume },
        M("huawei-freebuds-6i", "HUAWEI FreeBuds 6i", anc: true, transparency: true, readback: true, levels: FullLevels, battery: true, wear: true, eq: StandardEq, lowLatency: true, dual: true, transparencySub: 2, channel: 1) with
        { TransparencyLevels = VoiceBoostLevels },

        // -----------------------------------------------------------------
        // FreeBuds 7 / 7i
        // -----------------------------------------------------------------
        M("huawei-freebuds-7", "HUAWEI FreeBuds 7", anc: true, transparency: true, readback: true, levels: FreeBuds5Levels, battery: true, wear: true, eq: SceneEq, lowLatency: true, transparencySub: 2) with
        { SmartFeatures = HuaweiSmartFeatures.AdaptiveVolume | HuaweiSmartFeatures.HeadGestures, SpatialModes = AllSpatialModes },
        M("huawei-freebuds-7i", "HUAWEI FreeBuds 7i", anc: true, transparency: true, readback: true, levels: Pro3Levels, battery: true, wear: true, eq: StandardEq, lowLatency: true, dual: true, channel: 1) with
        { WearState = true, SmartFeatures = HuaweiSmartFeatures.HeadGestures, SpatialModes = AllSpatialModes },

        // -----------------------------------------------------------------
        // FreeBuds Pro / 2 / 3 / 4 / 5
        // -----------------------------------------------------------------
        M("huawei-freebuds-pro", "HUAWEI FreeBuds Pro", anc: true, transparency: true, readback: true, levels: FullLevels, battery: true, wear: true, dual: true, channel: 1),
        M("huawei-freebuds-pro-2", "HUAWEI FreeBuds Pro 2", anc: true, transparency: true, readback: true, levels: NoDynamicLevels, battery: true, wear: true, eq: ThreeEq, dual: true, channel: 1),
        M("huawei-freebuds-pro-3", "HUAWEI FreeBuds Pro 3", anc: true, transparency: true, readback: true, levels: Pro3Levels, battery: true, wear: true, eq: ProEq, lowLatency: true, dual: true, channel: 1),
        M("huawei-freebuds-pro-4", "HUAWEI FreeBuds Pro 4", anc: true, transparency: true, readback: true, battery: true, wear: true, eq: ProEq, lowLatency: true, dual: true, channel: 1) with
        { WearState = true },
        M("huawei-freebuds-pro-5", "HUAWEI FreeBuds Pro 5", anc: true, transparency: true, readback: true, levels: FullLevels, battery: true, wear: true, eq: SceneEq, lowLatency: true, dual: true, transparencySub: 2, channel: 1) with
        { TransparencyLevels = VoiceBoostLevels, SmartFeatures = HuaweiSmartFeatures.AdaptiveVolume | HuaweiSmartFeatures.HeadGestures, SpatialModes = AllSpatialModes },

        // -----------------------------------------------------------------
        // FreeBuds SE / SE 2
        // -----------------------------------------------------------------
        M("huawei-freebuds-se", "HUAWEI FreeBuds SE", battery: true),
        M("huawei-freebuds-se-2", "HUAWEI FreeBuds SE 2", battery: true, eq: StandardEq, lowLatency: true, channel: 1),

        // -----------------------------------------------------------------
        // FreeBuds SE 4 — full ANC level table
        // -----------------------------------------------------------------
        M("huawei-freebuds-se-4", "HUAWEI FreeBuds SE 4", anc: true, transparency: true, readback: true, levels: FullLevels, battery: true, eq: StandardEq, lowLatency: true, channel: 1, extraAliases: ["HUAWEI FreeBuds SE 4 ANC"]),

        // -----------------------------------------------------------------
        // FreeBuds Studio — headphones, no case
        // -----------------------------------------------------------------
        M("huawei-freebuds-studio", "HUAWEI FreeBuds Studio", anc: true, transparency: true, readback: true, levels: FullLevels, battery: true, wear: true, eq: ThreeEq, hasCase: false, channel: 1),

        // -----------------------------------------------------------------
        // FreeClip — no ANC, no settings readback
        // -----------------------------------------------------------------
        M("huawei-freeclip", "HUAWEI FreeClip", battery: true, wear: true, channel: 1, eq: ProEq, lowLatency: true, dual: true),

        // -----------------------------------------------------------------
        // FreeClip 2 — no ANC, no settings readback; adaptive volume, head
        // gestures and spatial audio.
        // -----------------------------------------------------------------
        M("huawei-freeclip-2", "HUAWEI FreeClip 2", battery: true, wear: true, eq: [.. StandardEq, Sport], lowLatency: true, dual: true, channel: 1, extraAliases: ["HUAWEI FreeClip 2 典藏版"]) with
        { SmartFeatures = HuaweiSmartFeatures.AdaptiveVolume | HuaweiSmartFeatures.HeadGestures, SpatialModes = AllSpatialModes },

        // -----------------------------------------------------------------
        // FreeArc — battery and EQ only
        // -----------------------------------------------------------------
        M("huawei-freearc", "HUAWEI FreeArc", battery: true, eq: [.. StandardEq, Sport]),

        // -----------------------------------------------------------------
        // FreeLace Pro / FreeLace Pro 2 — neckbands, no case
        // -----------------------------------------------------------------
        M("huawei-freelace-pro", "HUAWEI FreeLace Pro", anc: true, transparency: true, readback: true, levels: NoDynamicLevels, battery: true, hasCase: false),
        M("huawei-freelace-pro-2", "HUAWEI FreeLace Pro 2", anc: true, transparency: true, readback: true, levels: FullLevels, battery: true, lowLatency: true, dual: true, hasCase: false, transparencySub: 2, channel: 1) with
        { TransparencyLevels = VoiceBoostLevels },

        // -----------------------------------------------------------------
        // Eyewear — battery only, no case. The first generation has no
        // short alias.
        // -----------------------------------------------------------------
        M("huawei-eyewear", "HUAWEI Eyewear", battery: true, hasCase: false, shortAlias: false),
        M("huawei-eyewear-2", "HUAWEI Eyewear 2", battery: true, lowLatency: true, hasCase: false),
        M("huawei-eyewear-3", "HUAWEI Eyewear 3", battery: true, hasCase: false),
    ];

    /// <summary>
    /// Fallback for an unrecognised device name: battery only.
    /// </summary>
    public static HuaweiModel Generic { get; } = new(
        ModelId: "huawei-generic",
        DisplayName: "HUAWEI earbuds",
        Aliases: [],
        Anc: false,
        Transparency: false,
        AncReadback: false,
        AncLevels: [],
        RfcommBattery: true,
        WearDetection: false,
        EqPresets: [],
        LowLatency: false,
        DualConnect: false,
        HasChargingCase: true,
        TransparencySubMode: 255,
        PreferredSppChannel: 0,
        IsGeneric: true);

    /// <summary>
    /// Pairs every alias of every model with its normalized form, longest first. The prefix pass in
    /// Detect then picks the most specific match: for "HUAWEI FreeBuds Pro 3 X",
    /// "huaweifreebudspro3" (18 chars) is checked before "huaweifreebudspro" (17). Aliases from
    /// different models that normalize to the same text both stay in the table, and the one that
    /// comes first in the catalog wins.
    /// </summary>
    private static readonly (string Normalized, HuaweiModel Model)[] AliasTable =
        [.. All
            .SelectMany(m => m.Aliases.Select(a => (Normalize(a), m)))
            .OrderByDescending(x => x.Item1.Length)];

    /// <summary>
    /// Case- and punctuation-insensitive form of a Bluetooth device name:
    /// lowercased invariantly, keeping letters and digits only, so
    /// "FreeBuds Pro 3" and "freebuds-pro-3" compare equal.
    /// </summary>
    public static string Normalize(string value)
    {
        // Accepts the nullable names that Detect and IsFamilyName pass in, turning null or empty
        // into an empty string so callers only need a length check.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Capacity is the input length, since filtering only ever removes characters.
        var builder = new System.Text.StringBuilder(value.Length);
        // Lowercasing uses the invariant culture, so the result does not change with the current
        // culture. It runs before filtering, so the letter checks see the lowered characters.
        var lowered = value.ToLowerInvariant();
        foreach (var ch in lowered)
        {
            // char.IsLetterOrDigit also keeps non-Latin letters, so the CJK suffix of the FreeClip
            // 2 alias survives normalization. Characters outside the Basic Multilingual Plane
            // arrive as surrogate halves, which fail this test and are dropped.
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Identify a model from its advertised name, returning null when no
    /// alias matches. An exact alias wins; otherwise the longest alias the
    /// name starts with is taken.
    /// </summary>
    public static HuaweiModel? Detect(string? deviceName, out bool exact)
    {
        // Set before any return so that a null result always reports false.
        exact = false;
        var name = Normalize(deviceName);
        // Covers null, empty and punctuation-only names such as "---", which all normalize to an
        // empty string.
        if (name.Length == 0)
        {
            return null;
        }

        // The whole table is scanned for an equal alias before any prefix test. Otherwise
        // "huaweifreebuds3i" would first meet the prefix check against the shorter
        // "huaweifreebuds3" at its own length, and an exact name could be reported as a prefix
        // hit.
        foreach (var (alias, model) in AliasTable)
        {
            if (alias == name)
            {
                exact = true;
                return model;
            }
        }

        // Falls back to the first alias the name starts with. Because the table is sorted longest
        // first, that is the longest one: "HUAWEI FreeBuds 5i-ABC" becomes "huaweifreebuds5iabc",
        // which matches "huaweifreebuds5i" (16 chars) before "huaweifreebuds5" (15). A name
        // shorter than every alias it resembles, such as "FreeBuds", matches nothing.
        foreach (var (alias, model) in AliasTable)
        {
            if (name.StartsWith(alias, StringComparison.Ordinal))
            {
                return model;
            }
        }

        // Returns null rather than Generic; choosing the fallback is left to the caller.
        return null;
    }

    /// <summary>
    /// True when the normalized name starts with one of the product family
    /// prefixes, even without a model hit.
    /// </summary>
    public static bool IsFamilyName(string? deviceName)
    {
        // Independent of the catalog: "FreeBuds X" and "Eyewear Pro" both count as family names
        // even though Detect finds no model for them, and "HUAWEI" on its own counts too.
        var name = Normalize(deviceName);
        // The length check makes an empty name return false before any prefix is tested.
        return name.Length > 0 && FamilyPrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal));
    }
}
