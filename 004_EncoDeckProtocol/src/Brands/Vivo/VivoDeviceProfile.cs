/*
 * Describes one earbud or headphone model to the app. It scores how well a Bluetooth name matches
 * the model, builds the model's capability table, exposes its toggles, gesture slots, noise modes
 * and equalizer presets, and creates the controller that drives it. Everything is fixed at
 * construction from the catalog model, the generic flag and the VivoConfirmed flags. Features that
 * the earbuds only report later are therefore added by building a new profile through
 * WithConfirmed. The generic profile scores below every real model and marks undeclared features
 * Unknown instead of Unsupported.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Vivo;

/// <summary>
/// The constructor parameters feed the initializers below. isGeneric marks the fallback profile,
/// confirmed holds the features the earbuds have reported, and offerExperimental lets unverified
/// features appear on models other than the two tested ones.
/// </summary>
public sealed class VivoDeviceProfile(
    VivoModel model,
    bool isGeneric = false,
    VivoConfirmed confirmed = VivoConfirmed.None,
    bool offerExperimental = false
) : IControllableProfile, IBrandGestureProfile
{
    /// <summary>
    /// Evidence texts attached to capability entries in BuildCapabilities. The two model-specific
    /// texts are used only when IsTws3e or IsTws5 holds; other models get ProtocolOnlyEvidence
    /// instead.
    /// </summary>
    private const string CatalogEvidence = "Declared by the official vivo model configuration.";
    private const string ProtocolEvidence = "Implemented for every vivo GAIA device.";
    private const string Tws3eEvidence = "Community btsnoop replay on vivo TWS 3e fw 2.5.9 (TWS-Pods-PC); offered after the earbuds report the setting.";
    private const string Tws5Evidence = "Community real-device test on vivo TWS 5 fw 2.11.1 (vivopods-mac); offered after the earbuds report the list.";
    private const string ProtocolOnlyEvidence = "Same command as the community-tested model; not verified on this model, so experimental after read-back.";

    /// <summary>
    /// Normalized once here so MatchScore compares against stored forms. A null project name means
    /// the project-token rule never applies.
    /// </summary>
    private readonly string _normalizedName = VivoModel.Normalize(model.Name);
    private readonly string? _normalizedProject = model.ProjectName is null
        ? null : VivoModel.Normalize(model.ProjectName);
    /// <summary>
    /// Used only by WithConfirmed and OffersWearDetectionSwitch; it never enters the capability
    /// table.
    /// </summary>
    private readonly bool _offerExperimental = offerExperimental;

    public VivoModel Model { get; } = model;
    public VivoConfirmed Confirmed { get; } = confirmed;

    public string Brand => "vivo";
    public bool IsGeneric { get; } = isGeneric;
    public string ModelId => Model.ModelId;
    public string DisplayName => Model.DisplayName;
    public string ImageKey => Model.ModelId;
    public DeviceForm Form => Model.Headphones ? DeviceForm.Headphones : DeviceForm.Earbuds;
    /// <summary>
    /// Computed once at construction, so a change in Confirmed needs a new profile, which
    /// WithConfirmed provides.
    /// </summary>
    public IDeviceCapabilities Capabilities { get; } = BuildCapabilities(model, isGeneric, confirmed);

    public IReadOnlyCollection<DeviceToggle> Toggles
    {
        get
        {
            // The low-latency switch appears only for Supported. A generic profile whose model
            // does not declare low latency gets Unknown and so no switch. The result puts switches
            // before wear detection, so both present gives [LowLatency, InEarDetection].
            DeviceToggle[] switches = Capabilities.Get(DeviceCapability.GamingMode).Support
                == CapabilitySupport.Supported
                ? [DeviceToggle.LowLatency]
                : [];
            DeviceToggle[] wear = OffersWearDetectionSwitch
                ? [DeviceToggle.InEarDetection]
                : [];
            return [.. switches, .. wear];
        }
    }

    // Offered once the earbuds report the setting: on the TWS 3e as is, on other models
    // only when experimental features are allowed.
    internal bool OffersWearDetectionSwitch =>
        Confirmed.HasFlag(VivoConfirmed.WearDetectionSwitch)
        && (IsTws3e(Model) || _offerExperimental);

    // Public only because it implements a public interface; reached through the profile.
    public IReadOnlyList<BrandGestureSlot> GestureSlots { get; } = model.Headphones || isGeneric
        ? []
        : VivoGestures.Slots;

    /// <summary>
    /// Returns the same instance when neither input changed, which avoids rebuilding the capability
    /// table. Otherwise a new profile keeps the model and generic flag and recomputes capabilities
    /// from the new flags.
    /// </summary>
    internal VivoDeviceProfile WithConfirmed(VivoConfirmed confirmed, bool offerExperimental)
    {
        if (confirmed == Confirmed && offerExperimental == _offerExperimental)
        {
            return this;
        }

        return new VivoDeviceProfile(Model, IsGeneric, confirmed, offerExperimental);
    }

    // Only real dual-connection models; beyond the TWS 5 only when experimental
    // features are allowed.
    internal bool MayQuerySourceDevices(bool allowExperimental) =>
        Model.DualConnection && !IsGeneric && (IsTws5(Model) || allowExperimental);

    /// <summary>
    /// Model identity is decided by exact ModelId. These two models are the only ones whose
    /// reported features count as Supported rather than Experimental.
    /// </summary>
    private static bool IsTws3e(VivoModel model) => model.ModelId == "vivo-tws-3e";

    private static bool IsTws5(VivoModel model) => model.ModelId == "vivo-tws-5";

    public IReadOnlyList<Guid> ControlServiceUuids { get; } =
        [VivoConstants.ServiceUuid, VivoConstants.GattServiceUuid];

    /// <summary>
    /// The three noise modes are all-or-nothing on model.Noise. A model without it gets an empty
    /// list, matching the NoiseControl capability built below.
    /// </summary>
    public IReadOnlyList<NoiseControlOption> NoiseControlOptions { get; } = model.Noise
        ? [
            new NoiseControlOption(NoiseControlMode.Off, null, "Off", "NoiseMode_Off",
                CapabilitySupport.Supported),
            new NoiseControlOption(NoiseControlMode.NoiseCancellation, null, "Noise cancelling", "NoiseMode_NoiseCancellation",
                CapabilitySupport.Supported),
            new NoiseControlOption(NoiseControlMode.Transparency, null, "Transparency", "NoiseMode_Transparency",
                CapabilitySupport.Supported),
        ]
        : [];

    /// <summary>
    /// One preset per effect id, in catalog order, with its id and names resolved through
    /// VivoCatalog. A model with no effect ids gets an empty list.
    /// </summary>
    public IReadOnlyList<EqualizerPreset> EqualizerPresets { get; } = model.AudioEffectIds
        .Select(id =>
        {
            (string name, string nameKey) = VivoCatalog.EffectName(id);
            return new EqualizerPreset(VivoCatalog.PresetId(id), name, nameKey,
                CapabilitySupport.Supported);
        })
        .ToArray();

    public int MatchScore(DeviceIdentity identity)
    {
        // All rules work on the normalized name. An empty result scores 0 before any rule runs,
        // including for the generic profile.
        string name = VivoModel.Normalize(identity.Name);
        if (name.Length == 0)
        {
            return 0;
        }

        if (IsGeneric)
        {
            // Only recognisable vivo and iQOO family names qualify.
            if (!IsFamilyName(name))
            {
                return 0;
            }

            // Below every real model.
            return 5;
        }

        // Scores are ranked: exact match 100, project token 80, substring 40 to 70, generic 5. A
        // real model's nonzero score therefore always beats the generic profile. Among substring
        // matches, a longer contained name wins, up to 30 characters.
        if (name == _normalizedName)
        {
            return 100;
        }

        // The project token still matches a renamed device to the model it was built as.
        if (_normalizedProject is not null && Tokens(identity.Name).Contains(_normalizedProject))
        {
            return 80;
        }

        if (name.Contains(_normalizedName, StringComparison.Ordinal))
        {
            // The cap keeps this rule at most 70, below the project-token score. Example: a
            // normalized model name of length 8 found inside the device name scores 48.
            return 40 + Math.Min(_normalizedName.Length, 30);
        }

        return 0;
    }

    /// <summary>
    /// The controller receives this profile instance, so it sees the Confirmed flags and
    /// capabilities of the profile it was created from.
    /// </summary>
    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context)
    {
        return new VivoDeviceController(channel, context, this);
    }

    /// <summary>
    /// Expects an already normalized name. Only these four prefixes let the generic profile claim a
    /// device.
    /// </summary>
    internal static bool IsFamilyName(string normalized) =>
        normalized.StartsWith("vivotws", StringComparison.Ordinal)
        || normalized.StartsWith("iqootws", StringComparison.Ordinal)
        || normalized.StartsWith("vivoheadphones", StringComparison.Ordinal)
        || normalized.StartsWith("iqooheadphones", StringComparison.Ordinal);

    // Splits on whitespace only; each token is then normalized on its own.
    private static HashSet<string> Tokens(string value)
    {
        // An ordinal set collapses duplicate tokens, and its Contains compares exactly against the
        // normalized project name.
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        foreach (string token in value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            string normalized = VivoModel.Normalize(token);
            // Tokens that normalize to nothing are dropped so they can never match.
            if (normalized.Length > 0)
            {
                tokens.Add(normalized);
            }
        }

        return tokens;
    }

    private static DeviceCapabilities BuildCapabilities(
        VivoModel model,
        bool isGeneric,
        VivoConfirmed confirmed
    )
    {
        // Maps a catalog flag to a support level. True gives Supported. False gives Unknown for
        // the generic profile, whose real model is not known, and Unsupported for a catalogued
        // model.
        CapabilitySupport Declared(bool yes) =>
            yes
                ? CapabilitySupport.Supported
                : isGeneric ? CapabilitySupport.Unknown : CapabilitySupport.Unsupported;

        // Capabilities are known from the model alone; live state comes from the read-backs.
        var builder = DeviceCapabilities.CreateBuilder()
            .Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported, ProtocolEvidence)
            .Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported, ProtocolEvidence)
            .Set(DeviceCapability.AutoPowerOff, CapabilitySupport.Supported, ProtocolEvidence)
            .Set(DeviceCapability.AdaptiveNoiseCancellation, CapabilitySupport.Unsupported,
                "No adaptive mode in the vivo protocol.")
            .Set(DeviceCapability.NoiseCancellationLevel, CapabilitySupport.Unsupported,
                "Not implemented for vivo.")
            .Set(DeviceCapability.NoiseCancellation, CapabilitySupport.Unsupported,
                "Not implemented for vivo.")
            .Set(DeviceCapability.SpatialAudio, CapabilitySupport.Unsupported,
                "Not implemented for vivo.")
            .Set(DeviceCapability.FitTest, CapabilitySupport.Unsupported,
                "Not implemented for vivo.")
            .Set(DeviceCapability.DualDeviceConnection, CapabilitySupport.Unsupported,
                "Not implemented for vivo.")
            .Set(DeviceCapability.DualDeviceConnection, CapabilitySupport.Unsupported,
                "Not implemented for vivo.")
            .Set(DeviceCapability.ChannelSwap, CapabilitySupport.Unsupported,
                "Not implemented for vivo.");

        // Battery health is claimed only for catalogued earbuds; headphones and the generic
        // profile get Unknown.
        builder.Set(DeviceCapability.BatteryHealth,
            model.Headphones || isGeneric
                ? CapabilitySupport.Unknown
                : CapabilitySupport.Supported,
            ProtocolEvidence);

        builder.Set(DeviceCapability.NoiseCancellation, Declared(model.Noise), CatalogEvidence);
        builder.Set(DeviceCapability.Equalizer, Declared(model.AudioEffect > 0), CatalogEvidence);
        builder.Set(DeviceCapability.FindMyEarbuds, Declared(model.Find), CatalogEvidence);
        builder.Set(DeviceCapability.GamingMode, Declared(model.LowLatency), CatalogEvidence);

        // Device controls need reported gesture settings, and any one of the DoubleTap, LongPress
        // or NoiseCycle flags suffices. Example: an earbud where IsTws3e is false, with only
        // LongPress confirmed, gets Experimental with ProtocolOnlyEvidence.
        if (model.Headphones || isGeneric)
        {
            builder.Set(DeviceCapability.TouchCustomization, CapabilitySupport.Unknown,
                "No gesture evidence for this model.");
        }
        else if (confirmed.HasFlag(VivoConfirmed.DoubleTap)
                 || confirmed.HasFlag(VivoConfirmed.LongPress)
                 || confirmed.HasFlag(VivoConfirmed.NoiseCycle))
        {
            bool evidenced = IsTws3e(model);
            builder.Set(DeviceCapability.TouchCustomization,
                evidenced ? CapabilitySupport.Supported : CapabilitySupport.Experimental,
                evidenced ? Tws3eEvidence : ProtocolOnlyEvidence);
        }
        else
        {
            builder.Set(DeviceCapability.TouchCustomization, CapabilitySupport.Unknown,
                "Offered after the earbuds report their gesture settings.");
        }

        // The connected-device list follows the same pattern. A model without DualConnection is
        // Unsupported and the generic profile is Unknown. A reported list is Supported only when
        // IsTws5 holds and Experimental otherwise.
        if (!model.DualConnection || isGeneric)
        {
            builder.Set(DeviceCapability.DualDeviceConnection,
                isGeneric ? CapabilitySupport.Unknown : CapabilitySupport.Unsupported,
                "No manageable dual connection list declared.");
        }
        else if (confirmed.HasFlag(VivoConfirmed.SourceDevices))
        {
            bool evidenced = IsTws5(model);
            builder.Set(DeviceCapability.DualDeviceConnection,
                evidenced ? CapabilitySupport.Supported : CapabilitySupport.Experimental,
                evidenced ? Tws5Evidence : ProtocolOnlyEvidence);
        }
        else
        {
            builder.Set(DeviceCapability.DualDeviceConnection, CapabilitySupport.Unknown,
                "Offered after the earbuds report the device list.");
        }

        return builder.Build();
    }
}
