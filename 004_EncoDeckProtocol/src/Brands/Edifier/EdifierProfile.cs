/*
 * Scores how well a device's normalized name fits one model. From the model's spec and the
 * features the headset has confirmed, it works out every capability, noise-control option, preset,
 * toggle and service UUID the app may offer. The constructor computes every derived list once,
 * except Toggles and ControlServiceUuids, which are rebuilt on each read. The profile never
 * changes after construction: as the headset answers queries, WithConfirmed, WithNoiseConfirmed
 * and WithSpec produce new profiles. The controller made by CreateController is handed the profile
 * it came from.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Edifier;

/// <summary>
/// An EDIFIER profile: matches a device by its normalized name and derives the offered
/// capabilities, noise-control options, presets and gesture slots from the model's spec and the
/// features the headset confirmed.
/// </summary>
public sealed class EdifierProfile : IControllableProfile, IBrandGestureProfile
{
    /// <summary>
    /// Normalized model key compared against the device name in MatchScore; a generic profile only
    /// needs it to appear as a substring.
    /// </summary>
    private readonly string _nameKey;
    /// <summary>
    /// Opt-in that lets Offers return true for features the spec marks experimental; every With
    /// method carries it over.
    /// </summary>
    private readonly bool _offerExperimental;

    internal EdifierProfile(string modelId, string displayName, string nameKey,
        bool isGeneric = false, bool isTws = false, bool hasSpp = true, bool noiseConfirmed = false,
        string? serviceUuid = null, EdifierSpec? spec = null, string? legacyServiceUuid = null,
        EdifierFeatures confirmed = EdifierFeatures.None, bool offerExperimental = false)
    {
        ModelId = modelId;
        DisplayName = displayName;
        _nameKey = nameKey;
        IsGeneric = isGeneric;
        IsTws = isTws;
        HasSpp = hasSpp;
        GattService = serviceUuid;
        AlternateGattService = legacyServiceUuid;
        // Spec and Confirmed are assigned before the Build calls below because both builders read
        // them; without a spec, the TWS flag picks the preset.
        Spec = spec ?? (isTws ? EdifierSpec.LegacyTws : EdifierSpec.LegacyHeadphones);
        // The noiseConfirmed flag is folded into the confirmed features once.
        Confirmed = noiseConfirmed ? confirmed | EdifierFeatures.Noise : confirmed;
        _offerExperimental = offerExperimental;
        Capabilities = BuildCapabilities();
        NoiseControlOptions = BuildNoiseOptions();
        // Presets need SoundEffect confirmed by the headset, whereas gesture slots below only need
        // KeyControl listed in the spec, so slots exist before any read-back.
        EqualizerPresets = Confirmed.HasFlag(EdifierFeatures.SoundEffect)
            ? EdifierSettings.SoundEffects : Array.Empty<EqualizerPreset>();
        GestureSlots = Spec.Features.HasFlag(EdifierFeatures.KeyControl)
            ? [EdifierSettings.KeyControlSlot] : Array.Empty<BrandGestureSlot>();
    }

    public string Brand => "edifier";

    public bool IsGeneric { get; }

    public bool IsTws { get; }

    internal bool HasSpp { get; }

    internal EdifierSpec Spec { get; }

    /// <summary>Features the headset answered.</summary>
    public EdifierFeatures Confirmed { get; }

    internal bool NoiseConfirmed => Confirmed.HasFlag(EdifierFeatures.Noise);

    internal string? GattService { get; }

    internal string? AlternateGattService { get; }

    /// <summary>
    /// Clears the Noise bit and sets it again only if requested, keeping the other confirmed
    /// features; for example, Noise|GameMode with false gives GameMode alone.
    /// </summary>
    internal EdifierProfile WithNoiseConfirmed(bool confirmed = true) =>
        WithConfirmed((Confirmed & ~EdifierFeatures.Noise) | (confirmed ? EdifierFeatures.Noise : 0),
            _offerExperimental);

    /// <summary>
    /// Returns this same instance when neither the features nor the opt-in change, which avoids
    /// rebuilding every derived list. noiseConfirmed is passed as false because the Noise bit
    /// already travels inside confirmed.
    /// </summary>
    internal EdifierProfile WithConfirmed(EdifierFeatures confirmed, bool offerExperimental) =>
        confirmed == Confirmed && offerExperimental == _offerExperimental ? this
        : new EdifierProfile(ModelId, DisplayName, _nameKey, IsGeneric, IsTws, HasSpp,
            noiseConfirmed: false, GattService, Spec, AlternateGattService, confirmed, offerExperimental);

    /// <summary>Rebuilds the profile for another spec; confirmed features are reset.</summary>
    internal EdifierProfile WithSpec(EdifierSpec spec) =>
        new(ModelId, DisplayName, _nameKey, IsGeneric, IsTws, HasSpp, noiseConfirmed: false,
            GattService, spec, AlternateGattService, EdifierFeatures.None, _offerExperimental);

    /// <summary>Whether a feature is actually offered: it must be confirmed, and an experimental
    /// one additionally needs the experimental opt-in.</summary>
    internal bool Offers(EdifierFeatures feature) =>
        Confirmed.HasFlag(feature) && (!Spec.Experimental.HasFlag(feature) || _offerExperimental);

    public string ModelId { get; }

    public string DisplayName { get; }

    public string ImageKey => ModelId;

    public DeviceForm Form => IsTws ? DeviceForm.Earbuds : DeviceForm.Headphones;

    public IDeviceCapabilities Capabilities { get; }

    public IReadOnlyList<NoiseControlOption> NoiseControlOptions { get; }

    public IReadOnlyList<EqualizerPreset> EqualizerPresets { get; }

    public IReadOnlyList<BrandGestureSlot> GestureSlots { get; }

    /// <summary>
    /// Rebuilt on every read; each toggle appears only when Offers passes, so an experimental
    /// feature stays out without the opt-in, and GamingMode always comes before InEarDetection.
    /// </summary>
    public IReadOnlyCollection<DeviceToggle> Toggles =>
        [.. (Offers(EdifierFeatures.GameMode) ? new[] { DeviceToggle.GamingMode } : Array.Empty<DeviceToggle>()),
         .. (Offers(EdifierFeatures.InEarSwitch) ? new[] { DeviceToggle.InEarDetection } : Array.Empty<DeviceToggle>())];

    /// <summary>
    /// The order is the SPP service, then the primary and then the alternate GATT service. The GATT
    /// strings go through Guid.Parse on every read, which throws FormatException if one is not a
    /// valid GUID.
    /// </summary>
    public IReadOnlyList<Guid> ControlServiceUuids => [.. (HasSpp ? new[] { EdifierConstants.SppServiceId } : []), .. (GattService is { } service ? new[] { Guid.Parse(service) } : Array.Empty<Guid>()), .. (AlternateGattService is { } alt ? new[] { Guid.Parse(alt) } : Array.Empty<Guid>())];

    public int MatchScore(DeviceIdentity identity)
    {
        string device = EdifierProfiles.Normalize(identity.Name);
        if (device.Length == 0)
        {
            return 0;
        }

        // A generic profile scores 10 when the key appears anywhere in the name, well below the 90
        // and 100 that specific profiles give.
        if (IsGeneric)
        {
            return device.Contains(_nameKey, StringComparison.Ordinal) ? 10 : 0;
        }

        // Up to three brand prefixes are stripped in this fixed order, each at most once; any one
        // of them marks the name as tagged for RequireBrand.
        bool tagged = false;
        string suffix = device;
        if (suffix.StartsWith("edifier", StringComparison.Ordinal))
        {
            suffix = suffix["edifier".Length..];
            tagged = true;
        }

        if (suffix.StartsWith("漫步者", StringComparison.Ordinal))
        {
            suffix = suffix[3..];
            tagged = true;
        }

        if (suffix.StartsWith("花再", StringComparison.Ordinal))
        {
            suffix = suffix[2..];
            tagged = true;
        }

        if (Spec.RequireBrand && !tagged)
        {
            return 0;
        }

        // TWS models need an exact key match after the spelling loli is widened to lolli; they get
        // no partial 90 score and ignore Aliases.
        if (IsTws)
        {
            return suffix.Replace("loli", "lolli", StringComparison.Ordinal) == _nameKey ? 100 : 0;
        }

        // Headphones score 100 when the stripped suffix exactly matches the key or an alias;
        // otherwise they score 90 if the key appears anywhere in the full name. For example, with
        // key x5 and normalized name edifierx5pro, the suffix x5pro misses, but the name contains
        // x5, so the score is 90.
        if (suffix != _nameKey && Spec.Aliases?.Contains(suffix) != true)
        {
            return device.Contains(_nameKey, StringComparison.Ordinal) ? 90 : 0;
        }

        return 100;
    }

    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context) =>
        new EdifierDeviceController(channel, context, this);

    /// <summary>The model ID, for diagnostic logs.</summary>
    public override string ToString() => ModelId;

    private DeviceCapabilities BuildCapabilities()
    {
        string evidence = Spec.Evidence;
        var builder = DeviceCapabilities.CreateBuilder()
            .Set(DeviceCapability.ChargingStatus, CapabilitySupport.Unsupported,
                "No per-component charging evidence.")
            .Set(DeviceCapability.FitTest, CapabilitySupport.Unsupported, "Not implemented.")
            .Set(DeviceCapability.FirmwareInformation, CapabilitySupport.Unsupported, "Not implemented.");

        // A feature the model does not list is not supported; a listed one is pending until the
        // headset confirms it, and experimental-listed features are marked as such.
        void Feature(DeviceCapability capability, EdifierFeatures feature)
        {
            if (!Spec.Features.HasFlag(feature))
            {
                builder.Set(capability, CapabilitySupport.Unsupported, "Not implemented for this model.");
                return;
            }

            if (!Confirmed.HasFlag(feature))
            {
                builder.Set(capability, CapabilitySupport.Unknown,
                    "Offered after the headset answers the query.");
                return;
            }

            bool experimental = Spec.Experimental.HasFlag(feature);
            builder.Set(capability,
                experimental ? CapabilitySupport.Experimental : CapabilitySupport.Supported,
                experimental ? evidence + "; no reply samples, so experimental after read-back." : evidence);
        }

        // A model without noise control is reported as not supported here; any other kind is
        // supported once noise is confirmed and pending until then.
        CapabilitySupport noiseSupport = Spec.Anc switch
        {
            EdifierAnc.None => CapabilitySupport.Unsupported,
            _ when Spec.StaticNoise && !IsTws => CapabilitySupport.Supported,
            _ => NoiseConfirmed ? CapabilitySupport.Supported : CapabilitySupport.Unknown,
        };
        builder.Set(DeviceCapability.NoiseCancellation, noiseSupport, evidence);

        // Ambient levels need noise confirmed first, then either a confirmed AmbientLevel
        // read-back or one of the three slot kinds, whose extra options BuildNoiseOptions always
        // appends.
        bool offersLevels = NoiseConfirmed && (Confirmed.HasFlag(EdifierFeatures.AmbientLevel)
            || Spec.Anc is EdifierAnc.SlotEvo or EdifierAnc.SlotW860 or EdifierAnc.SlotW830);
        builder.Set(DeviceCapability.TransparencyLevel,
            offersLevels ? CapabilitySupport.Supported : CapabilitySupport.Unsupported,
            offersLevels ? evidence : "No level read back.");

        Feature(DeviceCapability.GamingMode, EdifierFeatures.GameMode);
        Feature(DeviceCapability.TouchCustomization, EdifierFeatures.KeyControl);
        Feature(DeviceCapability.InEarDetection, EdifierFeatures.InEarSwitch);
        Feature(DeviceCapability.Equalizer, EdifierFeatures.SoundEffect);
        return builder.Build();
    }

    private IReadOnlyList<NoiseControlOption> BuildNoiseOptions()
    {
        // The list stays empty for a model without noise control and, for the other kinds, until
        // the headset confirms noise control.
        if (Spec.Anc == EdifierAnc.None || !NoiseConfirmed && (!Spec.StaticNoise || IsTws))
        {
            return Array.Empty<NoiseControlOption>();
        }

        // Every kind that passes starts from the same three base modes with no level. The switch
        // appends level variants, so SlotEvo ends with 4 options, SlotW860 with 6 and SlotW830
        // with 3 + 4 + 7 = 14.
        var options = new List<NoiseControlOption>
        {
            Option(NoiseControlMode.Off, null, "Off", "NoiseMode_Off"),
            Option(NoiseControlMode.NoiseCancellation, null, "Noise cancelling", "NoiseMode_NoiseCancellation"),
            Option(NoiseControlMode.Transparency, null, "Transparency", "NoiseMode_Transparency"),
        };

        switch (Spec.Anc)
        {
            case EdifierAnc.V1:
                if (Confirmed.HasFlag(EdifierFeatures.AmbientLevel))
                {
                    for (int level = EdifierConstants.AmbientLevelMin; level <= EdifierConstants.AmbientLevelMax; level++)
                    {
                        options.Add(Option(NoiseControlMode.Transparency, EdifierSettings.AmbientLevelId(level), level.ToString("+0;-0;0", System.Globalization.CultureInfo.InvariantCulture), string.Empty));
                    }
                }

                break;
            case EdifierAnc.SlotW860:
                options.Add(Option(NoiseControlMode.NoiseCancellation, "deep", "Deep", "NoiseLevel_Deep"));
                options.Add(Option(NoiseControlMode.NoiseCancellation, "comfort", "Comfort", "Edifier_AncComfort"));
                options.Add(Option(NoiseControlMode.NoiseCancellation, "anti-wind", "Anti-wind", "NoiseLevel_AntiWind"));
                break;
            case EdifierAnc.SlotEvo:
                options.Add(Option(NoiseControlMode.NoiseCancellation, "anti-wind", "Anti-wind", "NoiseLevel_AntiWind"));
                break;
            case EdifierAnc.SlotW830:
                options.Add(Option(NoiseControlMode.NoiseCancellation, "deep", "Deep", "NoiseLevel_Deep"));
                options.Add(Option(NoiseControlMode.NoiseCancellation, "comfort", "Comfort", "Edifier_AncComfort"));
                options.Add(Option(NoiseControlMode.NoiseCancellation, "broadband", "Broadband", "Edifier_AncBroadband"));
                options.Add(Option(NoiseControlMode.NoiseCancellation, "anti-wind", "Anti-wind", "NoiseLevel_AntiWind"));
                // Seven transparency levels from -3 to 3; the format string writes positives with
                // a plus, so the names read -3 to -1, 0, then +1 to +3, each with an empty
                // resource key.
                for (int level = EdifierConstants.AmbientLevelMin; level <= EdifierConstants.AmbientLevelMax; level++)
                {
                    options.Add(Option(NoiseControlMode.Transparency, EdifierSettings.AmbientLevelId(level), level.ToString("+0;-0;0", System.Globalization.CultureInfo.InvariantCulture), string.Empty));
                }

                break;
        }

        return options;
    }

    /// <summary>
    /// Every option is created as Supported; whether any options exist at all is decided by
    /// BuildNoiseOptions, not here.
    /// </summary>
    internal static NoiseControlOption Option(NoiseControlMode mode, string? level, string name, string resxKey) =>
        new(mode, level, name, resxKey, CapabilitySupport.Supported);
}
