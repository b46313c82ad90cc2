/*
 * Turns one parsed catalog model into the definition the driver uses. ToDefinition starts from
 * battery, charging and firmware capabilities that every model gets. It then asks Noise, Equalizer
 * and Gestures for the model's noise-mode tree, presets and gesture rows, and reads flags to add
 * feature switches and capability evidence. Capabilities gather in one builder and switches in one
 * list through local helpers, and both are read only when the record is assembled at the end.
 * Noise flattens the device's noise nodes into modes, parent entries and cycle labels. Equalizer
 * merges three preset lists by their order value.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Oppo.Models;

internal static partial class OppoCatalog
{
    private const string Official = "Official client configuration";
    // Bit n of a control's support mask (and of the longPressType flag) offers function n.
    private static readonly (int Bit, int Function)[] SupportBits = [.. Enumerable.Range(0, 31).Select(f => (1 << f, f))];

    private static readonly (int Bit, int Function)[] LongPressBits = SupportBits;

    private const int AiSummaryBit = 1 << 17;
    private const int ZenBit = 1 << 16;

    private static readonly HashSet<int> InfoActions = [];

    // The hold codes that WireAction folds onto the hold gesture, the one that edits the cycle.
    private static readonly HashSet<int> NoiseCycleActions = [11, 19, 20, 27];

    // The official models, then supplement and hand-added models whose product id is not yet listed.
    private static readonly Lazy<OppoModelDefinition[]> LazyDefinitions = new(() =>
        [.. Models.Concat(SupplementModels).Concat(RealmeExtraModels).DistinctBy(m => m.ProductIdValue)
            .Select(WithRealmeFacts).Select(ToDefinition)]);

    public const long SourceVersion = 117006008;
    public const long SupplementSourceVersion = 16007000;

    internal const int RealmeEqPureRaw = 101;
    internal const int RealmeEqDeepBass = 102;
    internal const int RealmeEqPureVoice = 103;
    internal const int RealmeEqPureBass = 104;

    private static readonly Dictionary<uint, RealmeFacts> RealmeTable = new()
    {
        [0x067852] = new(RealmeNoise.Plain, true, false, false),
    };

    /// <summary>
    /// The first read runs the lazy factory, and every later read returns that same array.
    /// </summary>
    public static IReadOnlyList<OppoModelDefinition> Definitions => LazyDefinitions.Value;

    public static OppoModelDefinition ToDefinition(CatalogModel model)
    {
        // These three are set for every model, so even a model with no flags reports battery,
        // charging and firmware.
        var capabilities = DeviceCapabilities.CreateBuilder()
            .Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported, "Shared OPPO battery query 0x0106.")
            .Set(DeviceCapability.ChargingStatus, CapabilitySupport.Supported, "Shared OPPO battery query 0x0106.")
            .Set(DeviceCapability.FirmwareInformation, CapabilitySupport.Supported, "Shared OPPO version query 0x0105.");
        // Prefixes the evidence with the Official text, giving for example "Official client
        // configuration: wear detection feature 4.", and always marks the capability Supported.
        void Offer(DeviceCapability capability, string evidence) => capabilities.Set(capability, CapabilitySupport.Supported, $"{Official}: {evidence}");

        var noise = Noise(model);
        if (noise.Modes.Count > 0)
        {
            Offer(DeviceCapability.NoiseCancellation, "noise-control tree, 0x0404 / 0x010C.");
            // Only modes added with a non-null level id count: children of a type-5 node, or
            // top-level types 3, 4 and 7. A childless type-5 node has no level id, so it alone
            // does not offer adjustment.
            if (noise.Modes.Any(m => m.Option.Mode == NoiseControlMode.NoiseCancellation && m.Option.LevelId is not null))
                Offer(DeviceCapability.NoiseCancellationLevel, "noise-cancelling levels.");
            if (noise.Modes.Any(m => m.Option.Mode == NoiseControlMode.Adaptive))
                Offer(DeviceCapability.AdaptiveNoiseCancellation, "adaptive noise cancelling.");
        }

        var switches = new List<OppoFeatureSwitch>();
        // Pairs a toggle with the feature index the headset uses for it. One index can serve two
        // toggles: 6 is low latency when game sound types exist, and game mode otherwise.
        void Switch(DeviceToggle toggle, byte index) => switches.Add(new OppoFeatureSwitch(toggle, index, CapabilitySupport.Supported));

        var eq = Equalizer(model);
        if (eq.Presets.Count > 0) Offer(DeviceCapability.Equalizer, "EQ presets, 0x0406 + 0x010F.");

        // Takes whether any noise modes and presets were found, so it must run after Noise and
        // Equalizer.
        ApplyRealmeConfidence(model, capabilities, noise.Modes.Count > 0, eq.Presets.Count > 0);

        OppoCustomEqualizerSpec? custom = null;
        if (model.Flag("customEqualizer") == 1)
        {
            var frequencies = model.List("customEqFrequency");
            // An absent or empty frequency list falls back to six bands from 62 Hz to 16 kHz. Gain
            // is fixed at -6 to 6, and the customEqMax flag defaults to 3 when missing.
            custom = new OppoCustomEqualizerSpec(frequencies is not { Count: > 0 } ? [62, 250, 1000, 4000, 8000, 16000] : frequencies,
                -6, 6, model.Flags.TryGetValue("customEqMax", out var max) ? max : 3);
            Offer(DeviceCapability.CustomEqualizer, "custom EQ, 0x0418 + 0x0122.");
        }

        var game = model.GameSoundTypes;
        var gameAvailable = model.Flag("gameMode") == 1 || model.Has("gameModeList");
        // With game sound types, game mode goes on feature 40 and low latency on 6. Without them,
        // game mode alone goes on 6 if the gameMode flag is 1 or a gameModeList key exists.
        // Otherwise no game switch is added.
        if (game.Count > 0) { Switch(DeviceToggle.GamingMode, 40); Switch(DeviceToggle.LowLatency, 6); Offer(DeviceCapability.GamingMode, "game mode 40, low latency 6, game sound 0x0423."); }
        else if (gameAvailable) { Switch(DeviceToggle.GamingMode, 6); Offer(DeviceCapability.GamingMode, "game mode feature 6."); }
        // Flags matched with "is 1 or 2" treat both values as enabled, while the others need
        // exactly 1.
        if (model.Flag("wearDetection") is 1 or 2) { Switch(DeviceToggle.InEarDetection, 4); Offer(DeviceCapability.InEarDetection, "wear detection feature 4."); }
        if (model.Flag("multiDevicesConnect") is 1 or 2) { Switch(DeviceToggle.DualDeviceConnection, 17); Offer(DeviceCapability.DualDeviceConnection, "feature 17, 0x0112, 0x0429, 0x0132."); }
        // These switches appear in FeatureSwitches but add no capability, because Offer is not
        // called.
        if (model.Flag("sleepDetection") == 1) Switch(DeviceToggle.SleepDetection, 58);
        if (model.Flag("swiftPair") == 1) Switch(DeviceToggle.SwiftPair, 55);
        if (model.Flag("voiceCommand") is 1 or 2) Switch(DeviceToggle.VoiceCommands, 25);
        if (model.Flag("headMotion") == 1) Switch(DeviceToggle.HeadGestures, 59);
        if (model.Flag("bassEngineSupport") == 1) { Switch(DeviceToggle.BassEngine, 29); Offer(DeviceCapability.BassEngine, "feature 29, 0x0124 / 0x041B."); }
        if (model.Flag("highToneQuality") is 1 or 2) Switch(DeviceToggle.HiRes, 24);
        if (model.Flag("controlAutoVolumeSupport") == 1) Switch(DeviceToggle.AutoVolume, 28);

        var spatial = model.List("spatialTypes");
        if (spatial.Count > 0)
        {
            Switch(DeviceToggle.SpatialAudio, 27);
            Offer(DeviceCapability.SpatialAudio, "spatial audio, 0x0422 / 0x012A or feature 27.");
            // Spatial type 2 also adds head tracking on top of the spatial capability.
            if (spatial.Contains(2)) Offer(DeviceCapability.HeadTracking, "spatial mode 2 (follow head).");
        }
        if (model.Has("heyFindDevice") || model.Has("findDevice")) Offer(DeviceCapability.FindMyEarbuds, "0x0400 start/stop.");
        if (model.Flag("fitDetection") == 1) Offer(DeviceCapability.FitTest, "0x0405 + event 04.");
        if (model.Flag("promptVolume") == 1) Offer(DeviceCapability.PromptVolume, "0x0130 / 0x0427.");

        var gestures = Gestures(model);
        // Input binding is offered only if at least one gesture row is written. Rows that only
        // edit the noise cycle still enable the cycle indices below.
        if (gestures.Any(g => g.IsWritten)) Offer(DeviceCapability.TouchCustomization, "0x0401 + 0x0108.");
        var customActions = gestures.Any(g => g.EditsNoiseCycle);
        var longPress = model.Flag("longPressType");
        // The first control whose action is in NoiseCycleActions sets the minimum, but only if its
        // MinSelectCount is positive. Otherwise the minimum is 1 when the brand differs from the
        // compared one, ignoring case, and longPressType is zero or below. Every other case gives
        // 2. Example: another brand with longPressType 0 gives 1, and with longPressType 1 gives
        // 2.
        var customMinimum = model.Controls.FirstOrDefault(c => NoiseCycleActions.Contains(c.Action))?.MinSelectCount is { } min && min > 0
            ? min
            : !model.Brand.Equals("OnePlus", StringComparison.OrdinalIgnoreCase) && longPress <= 0 ? 1 : 2;
        // Reads Names[0], so a model with no Bluetooth names throws here. Only those two names get
        // labels, and only for indices 4 and 5.
        var functionLabels = model.Names[0] is "OnePlus Buds" or "OnePlus Buds Z"
            ? new Dictionary<int, string> { [4] = "Function_5", [5] = "Function_6" }
            : [];
        // Cycle indices are filled only when some gesture edits the noise cycle. NoiseCycleShared
        // is true only when longPressType is exactly 0, and the prompt volume range defaults to 1
        // to 10.
        return new()
        {
            ModelId = $"oppo-{model.ProductId.ToLowerInvariant()}",
            SupportsLeAudioPairing = model.ProductIdValue is 422928 or 453648,
            DisplayName = model.Name,
            ImageKey = "generic",
            Form = model.Type == "N" ? DeviceForm.Neckband : DeviceForm.Earbuds,
            ProductIds = [model.ProductIdValue],
            BluetoothNames = model.Names,
            ServiceUuids = ServiceUuids(model.Uuid),
            Capabilities = capabilities.Build(),
            NoiseModes = noise.Modes,
            NoiseModeParents = noise.Parents,
            NoiseCycleIndices = customActions ? [.. noise.CycleLabels.Keys] : [],
            NoiseCycleLabels = noise.CycleLabels,
            NoiseCycleShared = longPress == 0,
            NoiseCycleMinimum = customMinimum,
            EqualizerPresets = eq.Presets,
            EqualizerMinFirmware = eq.MinFirmware,
            CustomEqualizer = custom,
            FeatureSwitches = switches,
            FeatureStatusIds = StatusIds(model),
            GestureRows = gestures,
            GameSoundTypes = game,
            SpatialTypes = spatial,
            SpatialHiResMutex = model.Flag("spatialHiResMutex") == 1,
            PromptVolumeRange = model.PromptVolumeRange ?? (1, 10),
            TimeReplyIncludesOffset = model.Flag("utcTimeZone") == 1,
            FunctionLabels = functionLabels,
        };
    }

    /// <summary>
    /// The configured UUID comes first, or the primary one when none is set, followed by the other
    /// candidates without duplicating it. Guid.Parse throws on a malformed string.
    /// </summary>
    private static Guid[] ServiceUuids(string configured)
    {
        var uuid = string.IsNullOrEmpty(configured) ? OppoServiceUuids.Primary : Guid.Parse(configured);
        return [uuid, .. OppoServiceUuids.Candidates.Where(c => c != uuid)];
    }

    /// <summary>
    /// Walks the model's noise nodes once to build modes and parent entries. It then patches in
    /// loose transparency indices, adds a fallback cancelling parent, and builds cycle labels in
    /// priority order. Add appends to the shared modes list, so modes keep the node order.
    /// </summary>
    private static (List<OppoNoiseMode> Modes, Dictionary<NoiseControlMode, OppoNoiseParent> Parents, Dictionary<int, string> CycleLabels)
        Noise(CatalogModel model)
    {
        var modes = new List<OppoNoiseMode>();
        var parents = new Dictionary<NoiseControlMode, OppoNoiseParent>();
        var transparency = new List<int>();
        foreach (var node in model.Noise)
        {
            switch (node.ModeType)
            {
                case 1: AddNode(NoiseControlMode.Off, "Off", "NoiseMode_Off", node); break;
                case 2:
                    // For this product, a transparency node with a type-6 child becomes a parent
                    // with two levels. Only the standard level also reports the parent index, and
                    // the break skips the plain transparency mode.
                    if (model.ProductIdValue == 422928 && node.Children.Any(c => c.ModeType == 6))
                    {
                        parents[NoiseControlMode.Transparency] = new OppoNoiseParent(node.ProtocolIndex, CapabilitySupport.Supported, "transparency-standard");
                        foreach (var child in node.Children)
                            if (child.ModeType == 2) Add(NoiseControlMode.Transparency, "transparency-standard", "Standard", "NoiseLevel_TransparencyStandard", child.ProtocolIndex, [node.ProtocolIndex]);
                            else if (child.ModeType == 6) Add(NoiseControlMode.Transparency, "enhanced-voices", "Enhance voices", "NoiseLevel_EnhancedVoices", child.ProtocolIndex, []);
                        break;
                    }
                    AddNode(NoiseControlMode.Transparency, "Transparency", "NoiseMode_Transparency", node);
                    break;
                // Top-level type-6 nodes are not modes of their own. Their indices are added later
                // to the first transparency mode's reported indices.
                case 6: transparency.Add(node.ProtocolIndex); break;
                case 5:
                    // A childless type-5 node is one plain cancelling mode. With children it
                    // becomes a parent, with one level per known child type, and any other child
                    // types are dropped.
                    if (node.Children.Count == 0) AddNode(NoiseControlMode.NoiseCancellation, "Noise cancelling", "NoiseMode_NoiseCancellation", node);
                    else
                    {
                        parents[NoiseControlMode.NoiseCancellation] = new OppoNoiseParent(node.ProtocolIndex, CapabilitySupport.Supported, null);
                        foreach (var child in node.Children) switch (child.ModeType)
                        {
                            case 7: Add(NoiseControlMode.NoiseCancellation, "smart", "Auto", "NoiseLevel_Smart", child.ProtocolIndex, []); break;
                            case 4: Add(NoiseControlMode.NoiseCancellation, "deep", "High", "NoiseLevel_Deep", child.ProtocolIndex, []); break;
                            case 8: Add(NoiseControlMode.NoiseCancellation, "medium", "Moderate", "NoiseLevel_Medium", child.ProtocolIndex, []); break;
                            case 3: Add(NoiseControlMode.NoiseCancellation, "light", "Low", "NoiseLevel_Light", child.ProtocolIndex, []); break;
                        }
                    }
                    break;
                // Top-level types 3, 4 and 7 add cancelling levels with no parent. The fallback
                // below may then promote one of them.
                case 4: Add(NoiseControlMode.NoiseCancellation, "deep", "Max noise cancellation", "NoiseLevel_Strong", node.ProtocolIndex, []); break;
                case 3: Add(NoiseControlMode.NoiseCancellation, "light", "Noise cancellation", "NoiseLevel_Weak", node.ProtocolIndex, []); break;
                case 7: Add(NoiseControlMode.NoiseCancellation, "smart", "Smart", "NoiseLevel_SmartTop", node.ProtocolIndex, []); break;
                case 10:
                    if (node.Children.Count == 0) AddNode(NoiseControlMode.Adaptive, "Adaptive", "NoiseMode_Adaptive", node);
                    else
                    {
                        // Any type-12 child makes the group "standard". Otherwise the first
                        // child's type decides. Example: children of types 11 and 13 give "less",
                        // so the less level reports both its own and the parent index, while the
                        // more level reports only its own.
                        var group = node.Children.Any(c => c.ModeType == 12) ? "standard" : node.Children[0].ModeType switch { 11 => "less", 13 => "more", _ => "standard" };
                        parents[NoiseControlMode.Adaptive] = new OppoNoiseParent(node.ProtocolIndex, CapabilitySupport.Supported, group);
                        foreach (var child in node.Children)
                        {
                            var (option, label, key) = child.ModeType switch
                            {
                                11 => ("less", "Less noise", "NoiseLevel_AdaptiveLess"),
                                13 => ("more", "More noise", "NoiseLevel_AdaptiveMore"),
                                _ => ("standard", "Standard", "NoiseLevel_AdaptiveStandard"),
                            };
                            if (option == group) Add(NoiseControlMode.Adaptive, option, label, key, child.ProtocolIndex, [node.ProtocolIndex]);
                            else Add(NoiseControlMode.Adaptive, option, label, key, child.ProtocolIndex, []);
                        }
                    }
                    break;
            }
        }

        if (transparency.Count > 0)
        {
            var parent = modes.FirstOrDefault(m => m.Option.Mode == NoiseControlMode.Transparency);
            if (parent is not null)
            {
                var parentIndex = modes.IndexOf(parent);
                // Records are replaced through with, not changed in place. Only the first
                // transparency mode gains the indices, and with no transparency mode they are
                // dropped.
                modes[parentIndex] = parent with { ReportedIndices = [.. parent.ReportedIndices, .. transparency] };
            }
        }

        // With no cancelling parent, the first cancelling level stands in as parent at its own
        // index, marked Experimental.
        if (!parents.ContainsKey(NoiseControlMode.NoiseCancellation))
        {
            var fallback = modes.FirstOrDefault(m => m.Option.Mode == NoiseControlMode.NoiseCancellation && m.Option.LevelId is not null);
            if (fallback is not null) parents[NoiseControlMode.NoiseCancellation] = new OppoNoiseParent(fallback.SetIndex, CapabilitySupport.Experimental, fallback.Option.LevelId);
        }

        // The two orders differ only in where Off (type 1) falls. The map is filled type by type
        // in this order, so a later node sharing a protocol index overwrites the label.
        // Device-decided nodes and types not listed, such as 8, get no label, and type 10 takes
        // the adaptive label through the default arm.
        var priority = model.Flag("noiseReductionUIVersion") == 2
            ? new[] { 4, 3, 5, 7, 10, 2, 6, 1 }
            : new[] { 4, 3, 5, 7, 10, 1, 2, 6 };
        var labels = new Dictionary<int, string>();
        foreach (var type in priority)
            foreach (var node in model.Noise.Where(n => n.ModeType == type && !n.DecidedByDevice))
                labels[node.ProtocolIndex] = type switch { 1 => "NoiseMode_Off", 2 => "NoiseMode_Transparency", 3 => "NoiseLevel_Weak", 4 => "NoiseLevel_Strong", 5 => "NoiseMode_NoiseCancellation", 6 => "NoiseMode_Voice", 7 => "NoiseLevel_SmartTop", _ => "NoiseMode_Adaptive" };
        return (modes, parents, labels);

        void AddNode(NoiseControlMode mode, string label, string key, CatalogNoiseNode node) =>
            Add(mode, null, label, key, node.ProtocolIndex, []);

        void Add(NoiseControlMode mode, string? option, string label, string key, int index, int[] parentIndices)
        {
            AddNoiseMode(mode, option, label, key, index, parentIndices, modes);
        }
    }

    private static (Dictionary<byte, EqualizerPreset> Presets, Dictionary<byte, int> MinFirmware) Equalizer(CatalogModel model)
    {
        // Compat entries come first, then by-version, then plain. They are sorted by Order, with
        // the original position breaking ties, so the first entry per protocol index wins.
        var entries = model.EqualizerCompat.Concat(model.EqualizerByVersion).Concat(model.Equalizer)
            .Select((e, i) => (Value: e, Index: i)).OrderBy(x => x.Value.Order).ThenBy(x => x.Index).Select(x => x.Value);
        // Bass naming applies when the equalizer flag is 2 or the model has one of the two names
        // listed.
        var bassNames = model.Flag("equalizer") == 2 || model.Name is "OPPO Enco R" or "OPPO Enco Air2";
        var presets = new Dictionary<byte, EqualizerPreset>(); var minimum = new Dictionary<byte, int>();
        foreach (var entry in entries)
        {
            var id = (byte)entry.ProtocolIndex;
            // An id is claimed only when EqualizerName returns a name. An entry that gets no name
            // leaves its id open for a later entry.
            if (presets.ContainsKey(id)) continue;
            if (EqualizerName(entry.ModeType, bassNames, model.Name) is { } name)
            {
                presets[id] = new EqualizerPreset($"eq-{entry.ModeType}", name.Item2, name.Item1, CapabilitySupport.Supported);
                // A minimum firmware is recorded only when it is positive, so zero means no limit.
                if (entry.MinFirmware > 0) minimum[id] = entry.MinFirmware;
            }
        }
        return (presets, minimum);
    }
}
