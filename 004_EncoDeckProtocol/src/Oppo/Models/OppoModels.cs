/*
 * Defines the OPPO model catalog as static data: a fully described Enco X4 with its verified
 * capability notes, noise modes, equalizer presets, feature switches and gesture rows, and a
 * generic fallback limited to three read-only capabilities. All puts EncoX4 first and then appends
 * the catalog's non-generic definitions. FindByProductId returns the first model in All whose
 * ProductIds contains the ID, or null when none does. Because EncoX4 comes first, it wins over any
 * catalog entry that shares its product ID, and GenericOppo, which is not in All, is never
 * returned by the lookup. Static property initializers run in textual order, so All must stay
 * below EncoX4 or it would capture null.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Oppo.Models;

/// <summary>
/// Catalog of OPPO model definitions.
/// </summary>
public static class OppoModels
{
    /// <summary>
    /// Interpolated into the EncoX4 capability notes for features exercised on a physical earbud.
    /// It is only ever used as note text and is never parsed, so rewording it changes nothing but
    /// the notes.
    /// </summary>
    private const string X4Hw = "Verified on Enco X4 (fw 116/116/100)";
    /// <summary>
    /// Prefix for notes whose evidence is the official client rather than direct hardware testing.
    /// Several notes combine both prefixes; NoiseLevels, for example, cites hardware for High/Low
    /// and this source for Moderate/Auto.
    /// </summary>
    private const string X4Official = "Official client implementation for 06EC10";

    /// <summary>
    /// The lists refer to each other by number. NoiseCycleIndices [1, 11, 2, 0] holds exactly the
    /// parent values in NoiseModeParents and the keys of NoiseCycleLabels, so those three must be
    /// kept in step. The Adaptive parent carries the id "standard", the same id as the Standard
    /// entry in NoiseModes, whose byte list also contains 11. Every FeatureSwitches number also
    /// appears in FeatureStatusIds, for example HeadGestures 59 and BassEngine 29. Every GestureRows row
    /// allows 0, and each call row sets DefaultFunction to its only other allowed value, 29 or 28.
    /// </summary>
    public static OppoModelDefinition EncoX4 { get; } = new()
    {
        ModelId = "oppo-enco-x4",
        SupportsLeAudioPairing = true,
        RejectsNoiseChangeOnLeAudio = true,
        DisplayName = "OPPO Enco X4",
        ImageKey = "enco-x4",
        ProductIds = [0x06EC10],
        BluetoothNames = ["OPPO Enco X4", "OPPO Enco Bohr"],
        ServiceUuids = [OppoServiceUuids.Secondary],
        Capabilities = DeviceCapabilities.CreateBuilder()
            .Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported, $"{X4Hw}: 0x0106 query and 0x0204/01 events.")
            .Set(DeviceCapability.InEarDetection, CapabilitySupport.Supported, $"{X4Hw}: bit 7 of each battery entry.")
            .Set(DeviceCapability.NoiseCancellation, CapabilitySupport.Supported, $"{X4Hw}: 0x0404 set, 0x8404 ack, 0x010C read-back, 0x0204/03 events.")
            .Set(DeviceCapability.NoiseCancellationLevel, CapabilitySupport.Supported, $"{X4Hw}: High/Low written and read back; {X4Official} for Moderate/Auto.")
            .Set(DeviceCapability.AdaptiveNoiseCancellation, CapabilitySupport.Supported, $"{X4Hw}: Adaptive/Standard written and read back; {X4Official} for Less/More noise.")
            .Set(DeviceCapability.FirmwareInformation, CapabilitySupport.Supported, $"{X4Hw}: 0x0105 version CSV.")
            .Set(DeviceCapability.Equalizer, CapabilitySupport.Supported, $"{X4Official}: 0x0406 preset + 0x010F read-back; presets observed on hardware.")
            .Set(DeviceCapability.CustomEqualizer, CapabilitySupport.Supported, $"{X4Official}: 0x0418 add/select/edit/delete + 0x0122 read-back; list read on hardware.")
            .Set(DeviceCapability.SpatialAudio, CapabilitySupport.Supported, $"{X4Official}: 0x012A / 0x0422 (off, fixed, head tracking).")
            .Set(DeviceCapability.HeadTracking, CapabilitySupport.Supported, $"{X4Official}: spatial mode 2 (follow head).")
            .Set(DeviceCapability.GamingMode, CapabilitySupport.Supported, $"{X4Official}: master feature 40, low latency feature 6, game sound 0x012B/0x0423.")
            .Set(DeviceCapability.InEarDetection, CapabilitySupport.Supported, $"{X4Official}: feature 4; wear state verified on hardware.")
            .Set(DeviceCapability.TouchCustomization, CapabilitySupport.Supported, $"{X4Official}: 0x0401 per earbud + 0x0108 read-back; mapping read on hardware.")
            .Set(DeviceCapability.DualDeviceConnection, CapabilitySupport.Supported, $"{X4Official}: feature 17, 0x0112 list, 0x0429 operations, 0x0132 preferred device.")
            .Set(DeviceCapability.FindMyEarbuds, CapabilitySupport.Supported, $"{X4Official}: 0x0400 start/stop, 50 s auto-stop.")
            .Set(DeviceCapability.FitTest, CapabilitySupport.Supported, $"{X4Official}: 0x0405 start/stop, result event 04 (offered by the X4).")
            .Set(DeviceCapability.PromptVolume, CapabilitySupport.Supported, $"{X4Official}: 0x0130 read, 0x0427 set (1-10).")
            .Set(DeviceCapability.BassEngine, CapabilitySupport.Supported, $"{X4Official}: feature 29 switch, 0x0124 read, 0x041B level.")
            .Build(),
        NoiseModeParents = new Dictionary<NoiseControlMode, OppoNoiseParent>
        {
            [NoiseControlMode.Off] = new(0, CapabilitySupport.Supported, null),
            [NoiseControlMode.NoiseCancellation] = new(1, CapabilitySupport.Supported, null),
            [NoiseControlMode.Transparency] = new(2, CapabilitySupport.Supported, null),
            [NoiseControlMode.Adaptive] = new(11, CapabilitySupport.Supported, "standard")
        },
        NoiseModes =
        [
            new(new NoiseControlOption(NoiseControlMode.Off, null, "Off", "NoiseMode_Off", CapabilitySupport.Supported), 0, [3, 0]),
            new(new NoiseControlOption(NoiseControlMode.NoiseCancellation, "smart", "Auto", "NoiseLevel_Smart", CapabilitySupport.Supported), 7, [7]),
            new(new NoiseControlOption(NoiseControlMode.NoiseCancellation, "deep", "High", "NoiseLevel_Deep", CapabilitySupport.Supported), 4, [4]),
            new(new NoiseControlOption(NoiseControlMode.NoiseCancellation, "medium", "Moderate", "NoiseLevel_Medium", CapabilitySupport.Supported), 5, [5]),
            new(new NoiseControlOption(NoiseControlMode.NoiseCancellation, "light", "Low", "NoiseLevel_Light", CapabilitySupport.Supported), 6, [6]),
            new(new NoiseControlOption(NoiseControlMode.Adaptive, "less", "Less noise", "NoiseLevel_AdaptiveLess", CapabilitySupport.Supported), 12, [12]),
            new(new NoiseControlOption(NoiseControlMode.Adaptive, "standard", "Standard", "NoiseLevel_AdaptiveStandard", CapabilitySupport.Supported), 13, [13, 11]),
            new(new NoiseControlOption(NoiseControlMode.Adaptive, "more", "More noise", "NoiseLevel_AdaptiveMore", CapabilitySupport.Supported), 14, [14]),
            new(new NoiseControlOption(NoiseControlMode.Transparency, null, "Transparency", "NoiseMode_Transparency", CapabilitySupport.Supported), 2, [8, 2])
        ],
        NoiseCycleIndices = [1, 11, 2, 0],
        EqualizerPresets = new Dictionary<byte, EqualizerPreset>
        {
            [0] = new("dynaudio-original", "Dynaudio original sound", "Eq_DynaudioOriginal", CapabilitySupport.Supported, false),
            [7] = new("dynaudio-hires", "Dynaudio high-resolution", "Eq_DynaudioHiRes", CapabilitySupport.Supported, false),
            [2] = new("pure-vocals", "Pure vocals", "Eq_PureVocals", CapabilitySupport.Supported, false),
            [1] = new("crisp-highs", "Crisp highs", "Eq_CrispHighs", CapabilitySupport.Supported, false),
            [3] = new("thundering-bass", "Thundering bass", "Eq_ThunderingBass", CapabilitySupport.Supported, false)
        },
        CustomEqualizer = new OppoCustomEqualizerSpec([31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000], -6, 6, 3),
        FeatureSwitches =
        [
            new(DeviceToggle.GamingMode, 40, CapabilitySupport.Supported),
            new(DeviceToggle.LowLatency, 6, CapabilitySupport.Supported),
            new(DeviceToggle.InEarDetection, 4, CapabilitySupport.Supported),
            new(DeviceToggle.DualDeviceConnection, 17, CapabilitySupport.Supported),
            new(DeviceToggle.SleepDetection, 58, CapabilitySupport.Supported),
            new(DeviceToggle.SwiftPair, 55, CapabilitySupport.Supported),
            new(DeviceToggle.VoiceCommands, 25, CapabilitySupport.Supported),
            new(DeviceToggle.HeadGestures, 59, CapabilitySupport.Supported),
            new(DeviceToggle.BassEngine, 29, CapabilitySupport.Supported),
            new(DeviceToggle.HiRes, 24, CapabilitySupport.Supported)
        ],
        FeatureStatusIds = [5, 4, 11, 15, 17, 19, 24, 25, 6, 27, 29, 28, 30, 34, 35, 36, 60, 39, 40, 50, 55, 59, 61, 58],
        GestureRows =
        [
            new(GestureAction.SingleSqueeze, false, [0, 1], "Gesture_Single"),
            new(GestureAction.DoubleSqueeze, false, [0, 1, 5, 6, 3, 17], "Gesture_Double"),
            new(GestureAction.TripleSqueeze, false, [0, 5, 6, 3, 17], "Gesture_Triple"),
            new(GestureAction.Slide, false, [0, 7, 10], "Gesture_Slide"),
            new(GestureAction.SqueezeAndHold, false, [0, 8, 3, 17], "Gesture_Hold") { EditsNoiseCycle = true },
            new(GestureAction.SingleSqueeze, true, [0, 29], "Gesture_CallSingle") { DefaultFunction = 29 },
            new(GestureAction.DoubleSqueeze, true, [0, 28], "Gesture_CallDouble") { DefaultFunction = 28 }
        ],
        NoiseCycleLabels = new Dictionary<int, string>
        {
            [1] = "NoiseMode_NoiseCancellation", [11] = "NoiseMode_Adaptive",
            [2] = "NoiseMode_Transparency", [0] = "NoiseMode_Off"
        },
        GameSoundTypes = [3, 0],
        SpatialTypes = [0, 1, 2],
        HasSpatialAudioV2 = true,
        SpatialHiResMutex = true,
        TimeReplyIncludesOffset = true
    };

    /// <summary>
    /// Fallback for OPPO devices that no entry matches. IsGeneric is set, and it declares no
    /// product IDs, Bluetooth names or service UUIDs. Only battery, in-ear status and firmware
    /// version are marked verified, and their notes describe them as read-only queries shared
    /// across OPPO models. SubscribedEvents holds only 1, while EncoX4 leaves that property unset.
    /// All filters out generic definitions and FindByProductId searches only All, so a caller must
    /// choose this definition explicitly.
    /// </summary>
    public static OppoModelDefinition GenericOppo { get; } = new()
    {
        ModelId = "oppo-generic",
        DisplayName = "OPPO earbuds (unverified model)",
        ImageKey = "generic",
        IsGeneric = true,
        Capabilities = DeviceCapabilities.CreateBuilder()
            .Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported, "Shared OPPO battery query 0x0106 (read only).")
            .Set(DeviceCapability.InEarDetection, CapabilitySupport.Supported, "Shared OPPO battery query 0x0106 (read only).")
            .Set(DeviceCapability.FirmwareInformation, CapabilitySupport.Supported, "Shared OPPO version query 0x0105 (read only).")
            .Build(),
        SubscribedEvents = [1]
    };

    /// <summary>All known models.</summary>
    public static IReadOnlyList<OppoModelDefinition> All { get; } = new List<OppoModelDefinition> { EncoX4 }
        .Concat(OppoCatalog.Definitions.Where(d => !d.IsGeneric))
        .ToList();

    /// <summary>Exact lookup by product ID only.</summary>
    public static OppoModelDefinition? FindByProductId(uint productId)
        => All.FirstOrDefault(m => m.ProductIds.Contains(productId));
}
