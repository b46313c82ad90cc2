/*
 * Describes every supported earbud and headphone model, and converts between the device's numeric
 * sound-effect ids and the string preset ids and names that the rest of the program shows.
 * PresetId and TryParsePresetId are inverses over the "vivo-eq-" prefix. NormalizeReportedEffect
 * folds reported ids into ones that have presets, and EffectName gives the display text and
 * localization key for an id. All is a fixed read-only list built once when the type is
 * initialised, and Generic is a separate model kept outside that list.
 */
namespace EncoDeck.Protocol.Brands.Vivo;

/// <summary>
/// The TWS/headphone roster: identity (name, codename, SPP listen channels) and the
/// GAIA and capability profile of each model.
/// </summary>
internal static class VivoCatalog
{
    /// <summary>
    /// Builds the preset id by appending the effect id in decimal, so effect 4 gives "vivo-eq-4"
    /// and 11 gives "vivo-eq-11"; TryParsePresetId reverses it.
    /// </summary>
    public static string PresetId(byte effectId) => "vivo-eq-" + effectId;

    /// <summary>
    /// Accepts only ids that start with the exact, case-sensitive prefix and whose remainder parses
    /// as a byte. "vivo-eq-11" yields 11, while "Vivo-eq-11", "vivo-eq-" and "vivo-eq-300" (above
    /// 255) all return false. The argument must not be null, since StartsWith is called on it.
    /// </summary>
    public static bool TryParsePresetId(string presetId, out byte effectId)
    {
        // Assigned first because the && below skips byte.TryParse when the prefix is missing, and
        // an out parameter must be set on every path; a false result therefore always leaves 0.
        effectId = 0;
        // The span starts at index 8, the length of "vivo-eq-", so only the text after the prefix
        // is parsed.
        return presetId.StartsWith("vivo-eq-", StringComparison.Ordinal) &&
               byte.TryParse(presetId.AsSpan(8), out effectId);
    }

    /// <summary>
    /// Maps a currently-playing effect the device reports to the one shown. The DeepX dynamic
    /// slots (6..10) are transient state and map to 4 (immersive). 16 (custom DeepX mode) yields
    /// null. Every other value is observed as reported.
    /// </summary>
    public static byte? NormalizeReportedEffect(byte reported) => reported switch
    {
        >= 6 and <= 10 => 4, // immersive
        VivoConstants.DeepXCustomEffect => null,
        _ => reported
    };

    /// <summary>
    /// Returns the display text and localization key as a pair. Ids 0..5 and 11 have names; every
    /// other id, for example 7, falls to the last arm and yields ("Preset 7",
    /// "Eq_UnknownPreset:7"), a key without the Vivo_ prefix that carries the id after a colon. Ids
    /// 6..10 reach that arm only if they were not first passed through NormalizeReportedEffect,
    /// which maps them to 4.
    /// </summary>
    public static (string Display, string Localization) EffectName(byte id) => id switch
    {
        0 => ("Standard", "Vivo_Eq_Standard"),
        1 => ("Clear voice", "Vivo_Eq_ClearVoice"),
        2 => ("Mega bass", "Vivo_Eq_MegaBass"),
        3 => ("Crisp highs", "Vivo_Eq_CrispHighs"),
        4 => ("Immersive audio", "Vivo_Eq_Immersive"),
        5 => ("Audiobooks", "Vivo_Eq_Audiobooks"),
        11 => ("Ultimate master", "Vivo_Eq_UltimateMaster"),
        _ => ("Preset " + id, "Eq_UnknownPreset:" + id)
    };

    /// <summary>
    /// Each entry gives, in order, the model id, two names (differing only on the two long-battery
    /// models), a codename or null, a list of one to three numbers, a GAIA profile, a flag, a
    /// number from 0 to 28 and four more flags. Model ids are unique, and no number appears in two
    /// entries' lists. Tws3e is used only by vivo-tws-3e, and Air3Pro only by the three Air3 Pro
    /// entries. The last flag is set only on the TWS 5 generation and the two Headphones entries,
    /// and the one before it only on the Headphones.
    /// </summary>
    public static IReadOnlyList<VivoModel> All { get; } =
    [
        new("vivo-tws-1", "vivo TWS 1", "vivo TWS 1", null, [0, 1], VivoGaiaProfile.FamilyV4, false, 0, false, false, false, false),
        new("vivo-tws-neo", "vivo TWS Neo", "vivo TWS Neo", null, [16, 17], VivoGaiaProfile.FamilyV4, false, 1, true, false, false, false),
        new("vivo-tws-2", "vivo TWS 2", "vivo TWS 2", null, [28, 29], VivoGaiaProfile.FamilyV4, true, 1, true, false, false, false),
        new("vivo-tws-2e", "vivo TWS 2e", "vivo TWS 2e", null, [32, 33], VivoGaiaProfile.FamilyV4, false, 1, true, false, false, false),
        new("vivo-tws-air", "vivo TWS Air", "vivo TWS Air", null, [48, 49], VivoGaiaProfile.FamilyV4, false, 1, true, false, false, false),
        new("vivo-tws-a1", "vivo TWS A1", "vivo TWS A1", null, [80, 81], VivoGaiaProfile.FamilyV4, false, 3, true, false, false, false),
        new("vivo-tws-3", "vivo TWS 3", "vivo TWS 3", "DPD2205A", [60, 61], VivoGaiaProfile.FamilyV4, true, 1, true, false, false, false),
        new("iqoo-tws-air", "iQOO TWS Air", "iQOO TWS Air", null, [68, 69], VivoGaiaProfile.FamilyV4, false, 2, true, false, false, false),
        new("vivo-tws-3-pro", "vivo TWS 3 Pro", "vivo TWS 3 Pro", "DPD2206A", [64, 65], VivoGaiaProfile.FamilyV4, true, 1, true, false, false, false),
        new("vivo-tws-air-pro", "vivo TWS Air Pro", "vivo TWS Air Pro", null, [72, 73], VivoGaiaProfile.FamilyV4, true, 1, true, false, false, false),
        new("vivo-tws-a1-pro", "vivo TWS A1 Pro", "vivo TWS A1 Pro", null, [76, 77], VivoGaiaProfile.FamilyV4, true, 3, true, false, false, false),
        new("iqoo-tws-air-pro", "iQOO TWS Air Pro", "iQOO TWS Air Pro", null, [84, 85], VivoGaiaProfile.FamilyV4, true, 2, true, false, false, false),
        new("vivo-tws-x1", "vivo TWS X1", "vivo TWS X1", "DPD2205B", [88, 89], VivoGaiaProfile.FamilyV4, true, 3, true, false, false, false),
        new("iqoo-tws-1", "iQOO TWS 1", "iQOO TWS 1", "DPD2205C", [96, 97, 98], VivoGaiaProfile.FamilyV4, true, 2, true, false, false, false),
        new("vivo-tws-air2", "vivo TWS Air2", "vivo TWS Air2", "DPD2313AB", [100, 101], VivoGaiaProfile.FamilyV4, false, 4, true, false, false, false),
        new("vivo-tws-a2", "vivo TWS A2", "vivo TWS A2", "DPD2313AC", [104], VivoGaiaProfile.FamilyV4, false, 6, true, false, false, false),
        new("iqoo-tws-air2", "iQOO TWS Air2", "iQOO TWS Air2", "DPD2313B", [108, 109], VivoGaiaProfile.FamilyV4, false, 5, true, false, false, false),
        new("vivo-tws-3e", "vivo TWS 3e", "vivo TWS 3e", "DPD2321A", [112, 113], VivoGaiaProfile.Tws3e, true, 4, true, false, false, false),
        new("iqoo-tws-1e", "iQOO TWS 1e", "iQOO TWS 1e", "DPD2321B", [116, 117], VivoGaiaProfile.FamilyV4, true, 5, true, false, false, false),
        new("vivo-tws-4", "vivo TWS 4", "vivo TWS 4", "DPD2327A", [120, 121], VivoGaiaProfile.FamilyV4, true, 4, true, true, false, false),
        new("iqoo-tws-2", "iQOO TWS 2", "iQOO TWS 2", "DPD2327B", [124, 125], VivoGaiaProfile.FamilyV4, true, 5, true, true, false, false),
        new("vivo-tws-4-hi-fi", "vivo TWS 4 Hi-Fi", "vivo TWS 4 Hi-Fi", "DPD2328A", [128, 129], VivoGaiaProfile.FamilyV4, true, 4, true, true, false, false),
        new("vivo-tws-3i", "vivo TWS 3i", "vivo TWS 3i", "DPD2407A", [132, 133], VivoGaiaProfile.FamilyV4, false, 4, true, false, false, false),
        new("iqoo-tws-1i", "iQOO TWS 1i", "iQOO TWS 1i", "DPD2407B", [136, 137], VivoGaiaProfile.FamilyV4, false, 5, true, false, false, false),
        new("vivo-tws-a3", "vivo TWS A3", "vivo TWS A3", "DPD2407AB", [140], VivoGaiaProfile.FamilyV4, false, 6, true, false, false, false),
        new("vivo-tws-3i-long-battery", "vivo TWS 3i 长续航", "vivo TWS 3i (Long Battery)", "DPD2407AC", [144, 145], VivoGaiaProfile.FamilyV4, false, 4, true, false, false, false),
        new("vivo-tws-air3", "vivo TWS Air3", "vivo TWS Air3", "DPD2430A", [156, 157, 158], VivoGaiaProfile.FamilyV4, false, 4, true, true, false, false),
        new("iqoo-tws-air3", "iQOO TWS Air3", "iQOO TWS Air3", "DPD2430B", [160, 161], VivoGaiaProfile.FamilyV4, false, 5, true, true, false, false),
        new("vivo-tws-a4", "vivo TWS A4", "vivo TWS A4", "DPD2430AB", [164], VivoGaiaProfile.FamilyV4, false, 6, true, true, false, false),
        new("vivo-tws-air3-pro", "vivo TWS Air3 Pro", "vivo TWS Air3 Pro", "DPD2431A", [168, 169, 170], VivoGaiaProfile.Air3Pro, true, 4, true, true, false, false),
        new("iqoo-tws-air3-pro", "iQOO TWS Air3 Pro", "iQOO TWS Air3 Pro", "DPD2431B", [172, 173], VivoGaiaProfile.Air3Pro, true, 5, true, true, false, false),
        new("vivo-tws-air3-pro-long-battery", "vivo TWS Air3 Pro 长续航", "vivo TWS Air3 Pro (Long Battery)", "DPD2431AC", [188, 189, 190], VivoGaiaProfile.Air3Pro, true, 4, true, true, false, false),
        new("vivo-tws-5", "vivo TWS 5", "vivo TWS 5", "DPD2523A", [192, 193, 194], VivoGaiaProfile.FamilyV4, true, 12, true, true, false, true),
        new("vivo-tws-5-hi-fi", "vivo TWS 5 Hi-Fi", "vivo TWS 5 Hi-Fi", "DPD2523AB", [196, 197], VivoGaiaProfile.FamilyV4, true, 28, true, true, false, true),
        new("iqoo-tws-5", "iQOO TWS 5", "iQOO TWS 5", "DPD2523B", [200, 201], VivoGaiaProfile.FamilyV4, true, 13, true, true, false, true),
        new("vivo-tws-5i", "vivo TWS 5i", "vivo TWS 5i", "DPD2543A", [204, 205, 206], VivoGaiaProfile.FamilyV4, false, 4, true, true, false, true),
        new("vivo-tws-a5", "vivo TWS A5", "vivo TWS A5", "DPD2543AB", [208], VivoGaiaProfile.FamilyV4, false, 6, true, true, false, true),
        new("iqoo-tws-5i", "iQOO TWS 5i", "iQOO TWS 5i", "DPD2543B", [212, 213], VivoGaiaProfile.FamilyV4, false, 5, true, true, false, true),
        new("iqoo-tws-5e", "iQOO TWS 5e", "iQOO TWS 5e", "DPD2545B", [216], VivoGaiaProfile.FamilyV4, true, 5, true, true, false, true),
        new("vivo-tws-5e", "vivo TWS 5e", "vivo TWS 5e", "DPD2546A", [220, 221, 222], VivoGaiaProfile.FamilyV4, true, 12, true, true, false, true),
        new("vivo-tws-5-pro", "vivo TWS 5 Pro", "vivo TWS 5 Pro", "DPD2524A", [256, 257], VivoGaiaProfile.FamilyV4, true, 28, true, true, false, true),
        new("vivo-headphones", "vivo Headphones", "vivo Headphones", "DPD2534B", [260, 261], VivoGaiaProfile.FamilyV4, true, 12, true, true, true, true),
        new("iqoo-headphones", "iQOO Headphones", "iQOO Headphones", "DPD2534A", [264], VivoGaiaProfile.FamilyV4, true, 13, true, true, true, true)
    ];

    /// <summary>
    /// Shares FamilyV4 with most of the roster and has an empty number list, no codename, the
    /// number 0 and every flag false. These are the same settings as vivo-tws-1 apart from the id,
    /// names and list. It is not part of All.
    /// </summary>
    public static VivoModel Generic { get; } = new(
        "vivo-generic", "vivo / iQOO earbuds", "vivo / iQOO earbuds", null, [],
        VivoGaiaProfile.FamilyV4, false, 0, false, false, false, false);
}
