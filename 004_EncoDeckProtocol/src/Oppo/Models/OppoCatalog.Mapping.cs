/*
 * Turns a catalog model into the shapes the protocol layer uses: assignable gesture rows, the
 * status ids to request, equalizer preset names, and Realme noise and equalizer data that the
 * catalog entry lacks. Gestures walks regular controls and then call controls. It filters them by
 * action code and support bits, then maps each one through WireAction, the label helpers and the
 * SupportBits table. StatusIds builds its list from model flags. Realme entries go through
 * WithRealmeFacts, which fills only empty fields, and ApplyRealmeConfidence then marks the
 * matching capabilities with the table's confidence.
 */
using System.Collections.Immutable;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.State;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Oppo.Models;

/// <summary>
/// Translates a catalog model (literal data) into its device shape. Pure and
/// stateless: no packets, no transport.
/// </summary>
internal static partial class OppoCatalog
{
    /// <summary>
    /// Returns a resource key and an English fallback for a mode type, or null for unknown types.
    /// altNames changes only modes 1 to 3, while mode 4 depends on the exact model name. Arms are
    /// tried in order, so 28 and 29 get their own names before the range arm. For example, type 7
    /// gives Eq_Mode7 and "Preset 7", while 23 or 37 give null.
    /// </summary>
    private static (string Key, string Fallback)? EqualizerName(int modeType, bool altNames, string modelName) => modeType switch
    {
        1 => altNames ? ("Eq_Mode1Alt", "Nature Balance") : ("Eq_Mode1", "Classic"),
        2 => altNames ? ("Eq_Mode2Alt", "Bass boost") : ("Eq_Mode2", "Dynamic bass"),
        3 => altNames ? ("Eq_Mode3Alt", "Clear vocals") : ("Eq_Mode3", "Clear vocals"),
        4 => modelName == "OPPO Enco R"
            ? ("Eq_Mode4Alt", "Gentle") : ("Eq_Mode4", "Clear"),
        28 => ("Eq_PureVocals", "Pure vocals"),
        29 => ("Eq_ThunderingBass", "Thundering bass"),
        42 => ("Eq_DynaudioOriginal", "Dynaudio original sound"),
        43 => ("Eq_DynaudioHiRes", "Dynaudio high-resolution"),
        46 => ("Eq_CrispHighs", "Crisp highs"),
        // Realme presets.
        RealmeEqPureRaw => ("Eq_RealmePureRaw", "Pure Raw"),
        RealmeEqDeepBass => ("Eq_RealmeDeepBass", "Deep Bass"),
        RealmeEqPureVoice => ("Eq_PureVocals", "Pure vocals"),
        RealmeEqPureBass => ("Eq_RealmePureBass", "Pure Bass"),
        (>= 5 and <= 22) or (>= 25 and <= 35) or 40 or 41 => ($"Eq_Mode{modeType}", $"Preset {modeType}"),
        _ => null,
    };

    /// <summary>
    /// Regular rows are added before call rows, so call rows always come last in the list.
    /// </summary>
    private static List<OppoGestureRow> Gestures(CatalogModel model)
    {
        var rows = new List<OppoGestureRow>();
        // Read once here and used below to clear bit 16 for actions 3 and 18 when the flag equals
        // 3.
        var zen = model.Flag("zenMode");
        foreach (var control in model.Controls)
        {
            if (InfoActions.Contains(control.Action))
            {
                continue; // display-only rows
            }
            if (NoiseCycleActions.Contains(control.Action))
            {
                // When the model has no noise modes, the noise-cycle control gets no row at all
                // rather than an empty one.
                if (model.Noise.Count != 0)
                {
                    // These functions come from LongPressBits filtered by the longPressType flag,
                    // not from the control's own support mask.
                    var functions = LongPressBits
                        .Where(b => (model.Flag("longPressType") & b.Bit) != 0)
                        .Select(b => b.Function)
                        .ToArray();
                    rows.Add(new(WireAction(control.Action), false, functions,
                        ControlLabel(control.Action))
                    { BothEars = control.ShowEar == 1, EditsNoiseCycle = true });
                }
                continue;
            }
            var support = control.Support;
            // With zenMode equal to 3, actions 3 and 18 lose bit 16, so the SupportBits entry for
            // that bit is not offered for them.
            if (control.Action is 3 or 18 && zen == 3)
            {
                support &= ~ZenBit;
            }
            // Action 4 is dropped when longPressVolume is 1; the same flag adds status id 53 in
            // StatusIds.
            if (control.Action == 4 && model.Flag("longPressVolume") == 1)
            {
                continue;
            }
            var supportFunctions = Functions(support);
            // Functions never returns null, so this test only drops controls whose mask matches no
            // SupportBits entry.
            if (supportFunctions is { Count: > 0 })
            {
                rows.Add(new(WireAction(control.Action), false, supportFunctions,
                    ControlLabel(control.Action))
                { BothEars = control.ShowEar == 1, DefaultFunction = DefaultFunction(control.DefaultFunction) });
            }
        }
        foreach (var control in model.CallControls)
        {
            // 30/34 with the AI-summary bit set are skipped here.
            if (control.Action is 30 or 34 && (control.Support & AiSummaryBit) != 0)
            {
                continue;
            }
            var functions = Functions(control.Support);
            if (functions is not { Count: > 0 })
            {
                continue;
            }
            // Call actions 28 and above go on button 6 and lower ones on button 1, so action 4
            // gets 1 and 35 gets 6. Every call row is marked for both ears, whatever its ShowEar
            // value.
            var button = control.Action >= 28 ? 6 : 1;
            rows.Add(new(WireAction(control.Action), true, functions,
                CallLabel(control.Action))
            { Button = button, BothEars = true, DefaultFunction = DefaultFunction(control.DefaultFunction) });
        }
        return rows;
    }

    /// <summary>
    /// Lists the function of each SupportBits entry whose bit is set, in table order. A zero mask
    /// gives an empty list, never null.
    /// </summary>
    private static List<int>? Functions(int support) =>
        SupportBits.Where(b => (support & b.Bit) != 0).Select(b => b.Function).ToList();

    /// <summary>
    /// Matches on equality, not on a bit test, so a value with several bits set yields null instead
    /// of picking one of them.
    /// </summary>
    private static int? DefaultFunction(int bit) =>
        SupportBits.Where(b => b.Bit == bit).Select(b => (int?)b.Function).FirstOrDefault();

    // Folds the device's overlapping action codes onto the shared gesture actions.
    internal static GestureAction WireAction(int action) => action switch
    {
        11 or 19 or 20 or 27 => GestureAction.SqueezeAndHold,
        16 or 28 or 32 => GestureAction.SingleSqueeze,
        17 or 26 or 29 or 33 or 36 => GestureAction.DoubleSqueeze,
        18 or 30 or 34 => GestureAction.TripleSqueeze,
        22 or 31 or 35 => GestureAction.LongHold,
        _ => (GestureAction)action,
    };

    /// <summary>
    /// Several codes share a key, for example 4, 11 and 27 all give Gesture_TapHold. Unknown codes
    /// fall back to Gesture_Other.
    /// </summary>
    private static string ControlLabel(int action) => action switch
    {
        1 => "Gesture_Tap1",
        2 => "Gesture_Tap2",
        3 => "Gesture_Tap3",
        4 or 11 or 27 => "Gesture_TapHold",
        5 => "Gesture_Slide",
        6 => "Gesture_TapLongHold",
        16 => "Gesture_Single",
        17 => "Gesture_Double",
        18 => "Gesture_Triple",
        19 or 20 => "Gesture_Hold",
        22 => "Gesture_LongHold",
        25 => "Gesture_ButtonHold",
        26 => "Gesture_ButtonDouble",
        _ => "Gesture_Other",
    };

    /// <summary>
    /// Codes 1 and 36 share a key, as do 4 and 37. Anything not listed gives Gesture_Other.
    /// </summary>
    private static string CallLabel(int action) => action switch
    {
        1 or 36 => "Gesture_CallButton",
        4 or 37 => "Gesture_CallButtonHold",
        28 => "Gesture_CallTap1",
        29 => "Gesture_CallTap2",
        30 => "Gesture_CallTap3",
        31 => "Gesture_CallTapLongHold",
        32 => "Gesture_CallSingle",
        33 => "Gesture_CallDouble",
        34 => "Gesture_CallTriple",
        35 => "Gesture_CallLongHold",
        _ => "Gesture_Other",
    };

    // Each enabled flag adds its cap ids.
    internal static List<byte> StatusIds(CatalogModel m)
    {
        // Id 5 is always requested, so the list is never empty even when no flag is set.
        var ids = new List<byte> { 5 };
        var wear = m.Flag("wearDetection");
        // AddIf appends in call order and only when its condition holds, so the result is not
        // sorted; with only zenMode above 0 it is [5, 15]. No duplicate check is made, and each id
        // appears in just one call.
        AddIf(wear is 1 or 2, 4);
        AddIf(m.Flag("hearingEnhancement") == 1 || m.Flag("hearingEnhancementNew") == 1, 11);
        AddIf(m.Flag("personalNoise") == 1 || m.Has("personalNoiseCompat"), 12);
        AddIf(m.Flag("clickTakePic") == 1 || m.Flag("clickTakePicNew") == 1, 13);
        AddIf(m.Flag("zenMode") > 0, 15);
        AddIf(m.Flag("multiDevicesConnect") is 1 or 2, 17);
        AddIf(m.Flag("vocalEnhance") == 1, 9);
        AddIf(m.Flag("headSetSoundRecord") == 1, 19);
        AddIf(m.Flag("highToneQuality") is 1 or 2, 24);
        AddIf(m.Flag("longPowerMode") == 1, 23);
        AddIf(m.Flag("smartCall") == 1, 21);
        AddIf(m.Flag("deviceLostRemind") == 1, 22);
        AddIf(m.Flag("voiceWake") is 1 or 3, 20);
        AddIf(m.Flag("voiceCommand") is 1 or 2, 25);
        AddIf(m.Flag("gameMode") == 1 || m.Has("gameModeList"), 6);
        AddIf(m.List("spatialTypes").Count > 0, 27);
        AddIf(m.Flag("bassEngineSupport") == 1, 29);
        AddIf(m.Flag("controlAutoVolumeSupport") == 1, 28);
        AddIf(m.Flag("collectLogs") == 1, 30);
        AddIf(m.Has("gameEqPkgList"), 33);
        // A value of 1 or 2 adds three ids at once. Only 2 also adds 60 on the next line, so 2
        // yields four ids.
        AddIf(m.Flag("spineHealth") is 1 or 2, 34, 35, 36);
        AddIf(m.Flag("spineHealth") == 2, 60);
        // Any game sound type adds both 39 and 40.
        AddIf(m.GameSoundTypes.Count > 0, 39, 40);
        AddIf(m.Flag("adaptiveVolume") == 1, 48);
        AddIf(m.Flag("adaptiveEar") == 1, 49);
        AddIf(m.Flag("speechPerception") == 1, 50);
        AddIf(m.Flag("meetingAssistant") == 1, 52);
        AddIf(m.Flag("longPressVolume") == 1, 53);
        AddIf(m.Flag("swiftPair") == 1, 55);
        AddIf(m.Flag("hearingOptimize") == 1, 56);
        AddIf(m.Flag("incomingCallControl") == 1, 57);
        AddIf(m.Flag("headMotion") == 1, 59);
        AddIf(m.Flag("gmnVoiceAssist") is 1 or 2, 61);
        AddIf(m.Flag("sleepDetection") == 1, 58);
        return ids;

        // A local function that appends to the ids list of the enclosing method.
        void AddIf(bool enabled, params byte[] capIds)
        {
            if (enabled)
            {
                ids.AddRange(capIds);
            }
        }
    }

    /// <summary>
    /// Runs once, when the class is first used. An exception from the loader would surface as a
    /// type initialization failure.
    /// </summary>
    internal static IReadOnlyList<CatalogModel> Models { get; } = CatalogLoader.Load();

    /// <summary>
    /// Realme buds added to the catalog by hand.
    /// </summary>
    internal static IReadOnlyList<CatalogModel> RealmeExtraModels =>
    [
        new("067852", "realme", "T2",
            ["realme TechLife Buds T500 Pro"],
            "0000079A-D102-11E1-9B23-00025B00A5A5"),
    ];

    /// <summary>
    /// Both checks must pass: the brand must match "realme" ignoring case, and the product id must
    /// be in RealmeTable. Other brands get null even if their id is listed.
    /// </summary>
    private static RealmeFacts? Realme(CatalogModel model) =>
        model.Brand.Equals("realme", StringComparison.OrdinalIgnoreCase)
        && RealmeTable.TryGetValue(model.ProductIdValue, out var facts) ? facts : null;

    /// <summary>
    /// Fills Realme noise and equalizer shapes the model does not report.
    /// </summary>
    internal static CatalogModel WithRealmeFacts(CatalogModel model)
    {
        var facts = Realme(model);
        if (facts is null)
        {
            return model;
        }
        var result = model;
        // Catalog data wins. The built tree is used only when the model lists no noise modes and
        // the table shape is not None.
        if (model.Noise.Count == 0 && facts.Noise != RealmeNoise.None)
        {
            result = result with { Noise = RealmeNoiseTree(facts.Noise) };
        }
        // All three equalizer sources must be empty. Any catalog equalizer data suppresses the
        // four presets, which carry index values 0 to 3 in order.
        if (model.Equalizer.Count == 0 && model.EqualizerCompat.Count == 0
            && model.EqualizerByVersion.Count == 0 && facts.Equalizer)
        {
            result = result with
            {
                Equalizer =
                [
                    new(RealmeEqPureRaw, 0, 0, 0, -1),
                    new(RealmeEqDeepBass, 1, 1, 0, -1),
                    new(RealmeEqPureVoice, 2, 2, 0, -1),
                    new(RealmeEqPureBass, 3, 3, 0, -1),
                ],
            };
        }
        // Updates use with-expressions, so the input is never modified. A model with no gaps comes
        // back as the same instance.
        return result;
    }

    private static IReadOnlyList<CatalogNoiseNode> RealmeNoiseTree(RealmeNoise shape)
    {
        // LevelsWithSmart puts node (7, 5) ahead of the three level nodes shared with Levels. Any
        // other shape gets no children.
        IReadOnlyList<CatalogNoiseNode> nested = shape switch
        {
            RealmeNoise.LevelsWithSmart =>
            [
                new(7, 5, []),
                new(4, 3, []),
                new(8, 4, []),
                new(3, 2, []),
            ],
            RealmeNoise.Levels =>
            [
                new(4, 3, []),
                new(8, 4, []),
                new(3, 2, []),
            ],
            _ => [],
        };
        // The top level is always these three nodes, and only the last one carries the nested
        // list.
        return
        [
            new(1, 0, []),
            new(2, 1, []),
            new(5, 3, nested),
        ];
    }

    /// <summary>
    /// Applies a Realme entry's confidence to its noise and equalizer capabilities.
    /// </summary>
    private static void ApplyRealmeConfidence(CatalogModel model, DeviceCapabilities.Builder capabilities,
        bool hasNoise, bool hasEqualizer)
    {
        var facts = Realme(model);
        if (facts is null)
        {
            return;
        }
        // The caller decides which capabilities exist. This method only sets their confidence and
        // never adds one the caller did not report.
        if (hasNoise)
        {
            var (level, source) = RealmeTableSupport(facts.NoiseConfirmed);
            capabilities.Set(DeviceCapability.NoiseCancellation, level, source);
            // AmbientSound reuses the noise confidence, but only for the two level shapes.
            if (facts.Noise is RealmeNoise.Levels or RealmeNoise.LevelsWithSmart)
            {
                capabilities.Set(DeviceCapability.Transparency, level, source);
            }
        }
        if (hasEqualizer)
        {
            var (level, source) = RealmeTableSupport(facts.EqualizerConfirmed);
            capabilities.Set(DeviceCapability.Equalizer, level, source);
        }
    }

    /// <summary>
    /// Loaded once with the class, like Models.
    /// </summary>
    internal static IReadOnlyList<CatalogModel> SupplementModels { get; } = CatalogSupplementLoader.Load();
}
