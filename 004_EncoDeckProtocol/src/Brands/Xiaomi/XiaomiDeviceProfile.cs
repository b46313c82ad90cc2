/*
 * Describes one Xiaomi or Redmi earbud model: how it is recognised by Bluetooth name and product
 * id, and which settings may be offered. Name and product-id lookups attach catalog data (_model,
 * _community), but a feature is switched on only once its config id is in _confirmed, the set of
 * configs the earbuds answered. Instances are immutable. ForDevice, WithProductId, WithConfig and
 * WithGamingMode each return a new profile whose constructor recomputes Capabilities, or the same
 * instance when nothing changes. CreateController hands the current profile to the controller it
 * builds.
 */
using System.Linq;
using EncoDeck.Core;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Xiaomi;

/// <summary>
/// A Xiaomi device. The identification matches what the hardware was seen to
/// listen on: two SPP channels and the MMA GATT service.
/// </summary>
public sealed partial class XiaomiDeviceProfile : IControllableProfile, IDeviceProfile, IBrandGestureProfile
{
    // Everything a community model catalog enables remains an expectation until
    // a live readback confirms it (see _confirmed).
    private const string
        ProtocolNote = "Community protocol notes (BudsLink, redmi-buds-bar, mebuds); enabled after a live readback.";

    public IReadOnlyList<Guid> ControlServiceUuids { get; } =
    [
        XiaomiProtocol.FastConnectSppUuid,
        XiaomiProtocol.XiaoAiSppUuid,
        XiaomiProtocol.MmaGattServiceUuid,
    ];

    private readonly string[] _nameMarkers;
    private readonly int _score;
    private readonly XiaomiModelFeatures? _model;
    private readonly XiaomiCommunityModel? _community;
    private readonly IReadOnlySet<ushort> _confirmed;

    /// <summary>
    /// Capabilities are fixed here from the confirmed configs and the catalog data; SupportIf maps an unmet
    /// condition to Unknown rather than Enabled.
    /// </summary>
    private XiaomiDeviceProfile(string modelId, string displayName, string[] nameMarkers, int score,
                                bool gamingMode, XiaomiModelFeatures? model = null,
                                XiaomiCommunityModel? community = null, IReadOnlySet<ushort>? confirmed = null)
    {
        CapabilitySupport SupportIf(bool on) => on ? CapabilitySupport.Supported : CapabilitySupport.Unknown;
        _score = score;
        ModelId = modelId;
        DisplayName = displayName;
        _nameMarkers = nameMarkers;
        HasGamingMode = gamingMode;
        _model = model;
        _community = community;
        // Configs the device itself reported answering, whatever the model.
        _confirmed = confirmed ?? new HashSet<ushort>();
        var builder = DeviceCapabilities.CreateBuilder()
            .Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported,
                 "Device-info record 7: left, right, case (community captures).")
            .Set(DeviceCapability.ChargingStatus, CapabilitySupport.Supported, "Bit 7 of each battery byte (community captures).")
            .Set(DeviceCapability.NoiseCancellation, SupportIf(HasNoiseControl),
                 "Config 11 readback on a model with noise control; the firmware also answers on models without ANC.")
            .Set(DeviceCapability.NoiseCancellationLevel, SupportIf(HasNoiseControl && (_model?.NoiseLevels.Length ?? 0) > 0),
                 "Levels from the regional product catalogs.")
            .Set(DeviceCapability.AdaptiveNoiseCancellation, SupportIf(HasAdaptiveAnc), $"Config 37 (adaptive noise cancellation) readback. {ProtocolNote}")
            .Set(DeviceCapability.Equalizer, SupportIf(HasEqualizer), "Catalog EQ preset list and config 7 readback.")
            .Set(DeviceCapability.CustomEqualizer, SupportIf(HasCustomEqualizer), $"Config 55 custom curve readback. {ProtocolNote}")
            .Set(DeviceCapability.DualDeviceConnection, SupportIf(HasConfig(XiaomiProtocol.DualConnectionId)), "Config 4, confirmed by live response.")
            .Set(DeviceCapability.InEarDetection, SupportIf(HasConfig(XiaomiProtocol.WearDetectionId)), "Config 29 bit 0.")
            .Set(DeviceCapability.AutoAnswerCalls, SupportIf(HasConfig(XiaomiProtocol.WearDetectionId)), "Config 29 bit 3.")
            .Set(DeviceCapability.PromptVolume, SupportIf(HasConfig(XiaomiProtocol.PromptVolumeId)), "Config 161 with device-reported bounds.")
            .Set(DeviceCapability.TouchCustomization, SupportIf(HasGestures), $"Config 2 per-earbud gestures. {ProtocolNote}")
            .Set(DeviceCapability.AutomaticEarbudSwitching, SupportIf(HasConfig(XiaomiProtocol.WearDetectionDeviceApiId)), $"Run-info record 10 (inverted). {ProtocolNote}")
            .Set(DeviceCapability.FindMyEarbuds, SupportIf(HasFind), $"Config 9; refused while config 12 reports an earbud in the ear. {ProtocolNote}");

        // LowLatencyMode follows gamingMode, which WithConfig turns on once config 47 is
        // confirmed.
        builder = gamingMode
            ? builder.Set(DeviceCapability.GamingMode, CapabilitySupport.Supported, "The earbuds answered a read of low-latency config id 47.")
            : builder.Set(DeviceCapability.GamingMode, CapabilitySupport.Unknown, "Low-latency config id 47 has not been read from these earbuds yet.");

        // Built once per instance, so a profile's capabilities change only by creating a new
        // profile.
        Capabilities = builder.Build();
    }

    public string ModelId { get; }
    public string DisplayName { get; }
    public string Brand => "xiaomi";
    public bool IsGeneric => true;
    public string ImageKey => ModelId;
    public bool HasGamingMode { get; }

    /// <summary>
    /// Each toggle appears only after its config was confirmed, except Gaming, which follows
    /// HasGamingMode; for example, confirming only configs 4 and 3 yields MultipointConnection and
    /// NoiseReductionForCalls.
    /// </summary>
    public IReadOnlyCollection<DeviceToggle> Toggles =>
        [
            ..HasGamingMode ? new[] { DeviceToggle.GamingMode } : [],
            ..HasConfig(XiaomiProtocol.DualConnectionId) ? new[] { DeviceToggle.DualDeviceConnection } : [],
            ..HasConfig(XiaomiProtocol.WearDetectionDeviceApiId) ? new[] { DeviceToggle.AutomaticEarbudSwitching } : [],
            ..HasConfig(3) ? new[] { DeviceToggle.NoiseReductionForCalls } : [],
        ];
    /// <summary>
    /// A confirmed config 11 is not enough on its own, because the firmware also answers it on
    /// models without ANC; the model must have ANC as well.
    /// </summary>
    public bool HasNoiseControl => HasConfig(XiaomiProtocol.NoiseControlId) && ModelHasAnc;
    public bool HasAdaptiveAnc => HasNoiseControl && HasConfig(37);
    /// <summary>
    /// Both equaliser flags need config 7; presets also need a catalog list, while the custom curve
    /// needs config 55.
    /// </summary>
    public bool HasEqualizer => HasConfig(XiaomiProtocol.EqualizerPresetId) && (_model?.Equalizers.Length ?? 0) > 0;
    public bool HasCustomEqualizer => HasConfig(XiaomiProtocol.EqualizerPresetId) && HasConfig(XiaomiProtocol.CustomEqualizerId);
    public bool HasGestures => HasConfig(XiaomiProtocol.GesturesId);
    public IReadOnlyList<BrandGestureSlot> GestureSlots => XiaomiGestures.Slots;
    /// <summary>
    /// With no community entry the find command is assumed present; a community entry can switch it
    /// off.
    /// </summary>
    public bool HasFind => HasConfig(XiaomiProtocol.WearDetectionStatusId) && (_community?.FindCommand ?? true);
    public string? ModelName => _model?.Name ?? _community?.Name;
    /// <summary>
    /// A community Anc flag, when present, decides outright; otherwise any catalog noise or ambient
    /// level counts as ANC.
    /// </summary>
    private bool ModelHasAnc =>
        _community?.Anc is { } anc ? anc :
        (_model?.NoiseLevels.Length ?? 0) > 0 || (_model?.AmbientLevels.Length ?? 0) > 0;

    /// <summary>
    /// Profiles built from one another pass this set along unchanged; WithConfig copies it before
    /// adding an id, so earlier profiles keep their own view.
    /// </summary>
    internal bool HasConfig(ushort id) => _confirmed.Contains(id);
    public IDeviceCapabilities Capabilities { get; }

    /// <summary>
    /// Empty until noise control is confirmed. The three base modes come first, then Adaptive only
    /// with config 37, then one option per catalog level numbered from one, so level 0 becomes
    /// "Level 1" with id "nc-0".
    /// </summary>
    public IReadOnlyList<NoiseControlOption> NoiseControlOptions =>
        HasNoiseControl
            ? [new NoiseControlOption(NoiseControlMode.Off, null, "Off", "NoiseMode_Off", CapabilitySupport.Supported),
               new NoiseControlOption(NoiseControlMode.NoiseCancellation, null, "Noise cancelling", "NoiseMode_NoiseCancellation", CapabilitySupport.Supported),
               new NoiseControlOption(NoiseControlMode.Transparency, null, "Transparency", "NoiseMode_Transparency", CapabilitySupport.Supported),
               .. HasAdaptiveAnc
                   ? new[] { new NoiseControlOption(NoiseControlMode.Adaptive, null, "Adaptive", "NoiseMode_Adaptive", CapabilitySupport.Supported) }
                   : [],
               .. NamedLevels(_model?.NoiseLevels ?? [])
                   .Select(n => new NoiseControlOption(NoiseControlMode.NoiseCancellation, $"nc-{n}", $"Level {n + 1}",
                                                      LevelKey("Anc", n, _model!.NoiseLevels), CapabilitySupport.Supported)),
               .. NamedLevels(_model?.AmbientLevels ?? [])
                   .Select(n => new NoiseControlOption(NoiseControlMode.Transparency, $"ambient-{n}", $"Level {n + 1}",
                                                      LevelKey("Ambient", n, _model!.AmbientLevels), CapabilitySupport.Supported))]
            : [];

    // When every level lies within 0..2 the key names the kind; otherwise the
    // level keeps its ordinal key.
    private static string LevelKey(string kind, byte level, byte[] levels) =>
        levels.All(l => l <= 2) ? $"Xiaomi_{kind}_{level}" : $"Xiaomi_Level_{level}";

    /// <summary>
    /// Catalog preset numbers map directly to ids such as "xiaomi-3"; preset 10 is left out of the
    /// list.
    /// </summary>
    public IReadOnlyList<EqualizerPreset> EqualizerPresets =>
        HasEqualizer
            ? _model!.Equalizers.Where(n => n != XiaomiProtocol.CustomEqualizerSlotId).Select(n => new EqualizerPreset(
                  $"xiaomi-{n}", $"EQ {n}", $"Xiaomi_Eq_{n}", CapabilitySupport.Supported)).ToArray()
            : [];

    /// <summary>More specific profiles win at equal name match.</summary>
    public int MatchScore(EncoDeck.Core.Devices.DeviceIdentity identity)
    {
        // Only the name takes part in matching; a name that matches no marker scores 0.
        if (!Matches(identity.Name))
            return 0;
        return _score;
    }

    /// <summary>
    /// Case-insensitive substring match against any marker; null or blank names never match.
    /// </summary>
    public bool Matches(string? name) =>
        !string.IsNullOrWhiteSpace(name) &&
        _nameMarkers.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the same instance when the flag is unchanged, so Capabilities is not rebuilt.
    /// </summary>
    public XiaomiDeviceProfile WithGamingMode(bool supported) =>
        supported == HasGamingMode ? this
        : new(ModelId, DisplayName, _nameMarkers, _score, supported, _model, _community, _confirmed);

    internal XiaomiDeviceProfile ForDevice(string? name)
    {
        // A name lookup overrides the community entry already held. The model catalog is tried by
        // the Bluetooth name, then by the community name, and otherwise the current model is kept.
        var device = XiaomiCommunityModel.FindByName(name) ?? _community;
        var model = XiaomiModelFeatures.Find(name) ?? (device is null ? null : XiaomiModelFeatures.Find(device.Name)) ?? _model;
        return new(ModelId, DisplayName, _nameMarkers, _score, HasGamingMode, model, device, _confirmed);
    }

    internal XiaomiDeviceProfile WithProductId(int vendorId, int productId)
    {
        // Product ids only fill gaps: entries already found are never replaced, and an unknown id
        // leaves the profile as it is.
        if (_community is not null && _model is not null)
            return this;
        var community = _community ?? XiaomiCommunityModel.Find(vendorId, productId);
        if (community is null)
            return this;
        var model = _model ?? XiaomiModelFeatures.Find(community.Name);
        return new(ModelId, DisplayName, _nameMarkers, _score, HasGamingMode, model, community, _confirmed);
    }

    /// <summary>
    /// Record a readback the device itself answered with an OK status. Config 47 is
    /// the low-latency (gaming) flag, so answering it makes gaming mode a known
    /// feature of those earbuds rather than a guessed default.
    /// </summary>
    internal XiaomiDeviceProfile WithConfig(ushort id) =>
        HasConfig(id) && (id != XiaomiProtocol.GamingModeId || HasGamingMode)
            ? this
            : new XiaomiDeviceProfile(ModelId, DisplayName, _nameMarkers, _score,
                                      HasGamingMode || id == XiaomiProtocol.GamingModeId, _model, _community,
                                      new HashSet<ushort>(_confirmed) { id });

    /// <summary>
    /// Carries gaming mode over from a saved state that held a Gaming toggle; this never switches
    /// gaming off.
    /// </summary>
    public IControllableProfile Remember(DeviceState? known) =>
        WithGamingMode(HasGamingMode || known?.Toggles.ContainsKey(DeviceToggle.GamingMode) == true);

    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context) =>
        new XiaomiDeviceController(channel, context, this);

    /// <summary>Fallback matching any Xiaomi product. More specific profiles win at equal name match.</summary>
    public static XiaomiDeviceProfile Xiaomi { get; } = new(
        "xiaomi-earbuds", "Xiaomi earbuds",
        ["Xiaomi", "Mi Buds", "Mi True", "Mi Air", "FlipBuds"], score: 1, gamingMode: false);

    /// <summary>
    /// Example: "Xiaomi Redmi Buds" matches both built-in profiles, scoring 1 and 2, so Redmi wins.
    /// </summary>
    public static XiaomiDeviceProfile Redmi { get; } = new(
        "redmi-earbuds", "Redmi earbuds", ["Redmi"], score: 2, gamingMode: false);
}

/// <summary>
/// Both entries are the shared static instances, so they start with no confirmed configs and no
/// model data.
/// </summary>
public static class XiaomiProfiles
{
    public static IReadOnlyList<IDeviceProfile> CreateBuiltIn() => [
        XiaomiDeviceProfile.Xiaomi,
        XiaomiDeviceProfile.Redmi,
    ];
}
