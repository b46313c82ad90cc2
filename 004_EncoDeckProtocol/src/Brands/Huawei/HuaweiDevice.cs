/*
 * Describes this brand's earbud and headphone models as immutable device profiles. The app uses
 * each profile to score a connected device by name, to decide which controls to show and to create
 * a controller with the right frame codec. A profile starts from a static per-model table and is
 * then narrowed by what the live device reports. Reported equalizer ids filter the presets,
 * reported toggles are added, and spatial audio appears only once confirmed, minus any modes that
 * failed. Each narrowing call returns a new profile from one private constructor, which recomputes
 * noise options, presets, spatial modes and capabilities together so they cannot disagree.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Huawei;

/// <summary>
/// HUAWEI profile built from the upstream per-model tables, narrowed by what the device reports
/// (toggles, equalizer presets and spatial audio modes).
/// </summary>
public sealed class HuaweiDeviceProfile : IControllableProfile
{
    /// <summary>
    /// Attached as the reason text to every capability that comes straight from the per-model
    /// tables.
    /// </summary>
    private const string Evidence = "OppoPodsManager/OpenFreebuds/HuaweiPods per-model tables; not verified on hardware by EncoDeck.";

    /// <summary>Model-independent default spatial modes.</summary>
    public static IReadOnlyList<SpatialAudioMode> DefaultSpatialModes { get; } =
    [
        SpatialAudioMode.Off,
        SpatialAudioMode.Fixed,
        SpatialAudioMode.HeadTracking
    ];

    /// <summary>
    /// Starts with nothing reported and no failed spatial modes, so every table preset is offered
    /// and spatial audio stays hidden unless confirmed here.
    /// </summary>
    public HuaweiDeviceProfile(HuaweiModel model, bool spatialConfirmed = false)
        : this(model, spatialConfirmed, Array.Empty<DeviceToggle>(), reportedEq: null,
               Array.Empty<SpatialAudioMode>())
    {
    }

    /// <summary>
    /// Device-reported state that the With methods carry from one profile instance to the next; a
    /// null equalizer list means the device has not reported one yet.
    /// </summary>
    private readonly IReadOnlyCollection<DeviceToggle> _reportedToggles;
    private readonly IReadOnlyList<byte>? _reportedEq;
    private readonly IReadOnlyCollection<SpatialAudioMode> _failedSpatial;

    /// <summary>
    /// Every derived list and the capability set are computed once here, so a change in reported
    /// state must go through a With method that builds a new instance.
    /// </summary>
    private HuaweiDeviceProfile(HuaweiModel model, bool spatialConfirmed,
        IReadOnlyCollection<DeviceToggle> reportedToggles, IReadOnlyList<byte>? reportedEq,
        IReadOnlyCollection<SpatialAudioMode> failedSpatial)
    {
        Model = model;
        _reportedToggles = reportedToggles;
        _reportedEq = reportedEq;
        _failedSpatial = failedSpatial;
        NoiseControlOptions = BuildNoiseOptions(model);
        // Until the device reports its preset ids, every preset of the model is offered.
        EqualizerPresets =
        [
            .. model.EqPresets
                .Where(p => reportedEq is null || reportedEq.Contains(p.ProtocolId))
                .Select(p => new EqualizerPreset(p.PresetId, p.DisplayName, p.ResourceKey,
                    CapabilitySupport.Supported, false))
        ];
        // Spatial modes stay empty until confirmed, so SpatialAudio is reported unsupported.
        // Example: confirmed, model table empty, HeadTracking failed gives Off and Fixed, so
        // SpatialAudio is supported and HeadTracking is not.
        SpatialConfirmed = spatialConfirmed;
        SpatialModes = spatialConfirmed
            ? (model.SpatialModes.Count > 0 ? model.SpatialModes : DefaultSpatialModes)
                .Where(m => !_failedSpatial.Contains(m)).ToList()
            : Array.Empty<SpatialAudioMode>();
        // Passing the filtered preset count means a reported id list that matches no table preset
        // turns the Equalizer capability off.
        Capabilities = BuildCapabilities(model, SpatialModes, hasEq: EqualizerPresets.Count > 0);
    }

    public HuaweiModel Model { get; }
    public IReadOnlyList<Guid> ControlServiceUuids { get; } = [HuaweiCommands.SppServiceUuid];
    public bool SpatialConfirmed { get; }
    public IReadOnlyList<SpatialAudioMode> SpatialModes { get; }

    /// <summary>
    /// Returns the same instance when spatial audio is already confirmed, and keeps all reported
    /// state otherwise.
    /// </summary>
    internal HuaweiDeviceProfile WithSpatial()
        => SpatialConfirmed ? this : new HuaweiDeviceProfile(
            Model, spatialConfirmed: true, _reportedToggles, _reportedEq, _failedSpatial);

    /// <summary>
    /// Off is never recorded as failed and a repeat failure is ignored, so Off stays offered
    /// whenever spatial audio is confirmed and the model lists it.
    /// </summary>
    internal HuaweiDeviceProfile WithFailedSpatial(SpatialAudioMode mode)
        => mode == SpatialAudioMode.Off || _failedSpatial.Contains(mode) ? this
            : new HuaweiDeviceProfile(Model, SpatialConfirmed, _reportedToggles, _reportedEq,
                [.. _failedSpatial, mode]);

    /// <summary>
    /// Deduplicates only against earlier reported toggles, then rebuilds the profile with the
    /// toggle appended.
    /// </summary>
    internal HuaweiDeviceProfile WithReportedToggle(DeviceToggle toggle)
        => _reportedToggles.Contains(toggle) ? this
            : new HuaweiDeviceProfile(Model, SpatialConfirmed, [.. _reportedToggles, toggle],
                _reportedEq, _failedSpatial);

    /// <summary>
    /// An identical id sequence keeps this instance. Otherwise the ids are copied, so later changes
    /// to the caller's list cannot alter this profile's preset filter.
    /// </summary>
    internal HuaweiDeviceProfile WithReportedEqualizer(IReadOnlyList<byte> ids)
        => _reportedEq is not null && _reportedEq.SequenceEqual(ids)
            ? this
            : new HuaweiDeviceProfile(
                Model,
                SpatialConfirmed,
                _reportedToggles,
                ids.ToArray(),
                _failedSpatial);

    public string Brand => "huawei";
    public bool IsGeneric => Model.IsGeneric;
    public string ModelId => Model.ModelId;
    public string DisplayName => Model.DisplayName;
    public string ImageKey => Model.ModelId;
    /// <summary>
    /// A charging case marks the model as earbuds; every other model counts as headphones.
    /// </summary>
    public DeviceForm Form => Model.HasChargingCase ? DeviceForm.Earbuds : DeviceForm.Headphones;

    public IReadOnlyCollection<DeviceToggle> Toggles
    {
        get
        {
            // Built fresh on each read: first the toggles the model table supports, in a fixed
            // order, then the device-reported ones in the order they arrived.
            var toggles = new List<DeviceToggle>();
            toggles.AddRange(Model.WearDetection ? [DeviceToggle.InEarDetection] : []);
            toggles.AddRange(Model.LowLatency ? [DeviceToggle.LowLatency] : []);
            toggles.AddRange(Model.DualConnect ? [DeviceToggle.DualDeviceConnection] : []);
            toggles.AddRange(_reportedToggles);
            return toggles;
        }
    }

    public IDeviceCapabilities Capabilities { get; }
    public IReadOnlyList<NoiseControlOption> NoiseControlOptions { get; }
    public IReadOnlyList<EqualizerPreset> EqualizerPresets { get; }

    /// <summary>Concrete name matches score 100, family matches of the same model 50; the generic
    /// model scores 1 for any family name.</summary>
    public int MatchScore(DeviceIdentity identity)
    {
        // The generic fallback accepts any family name at the lowest score, so any concrete
        // profile that matches the name outranks it.
        if (Model.IsGeneric)
            return HuaweiModels.IsFamilyName(identity.Name) ? 1 : 0;
        // Detect's out flag separates an exact model name (100) from a family-level guess that
        // resolved to this model (50); a name that resolves to another model scores 0.
        return HuaweiModels.Detect(identity.Name, out var concrete) != Model
            ? 0 : concrete ? 100 : 50;
    }

    /// <summary>
    /// Each controller gets its own codec chosen by the model's protocol, because codecs keep
    /// buffered partial frames.
    /// </summary>
    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context)
        => new HuaweiDeviceController(channel, context, this, HuaweiWire.CreateCodec(Model.Protocol));

    private static NoiseControlOption[] BuildNoiseOptions(HuaweiModel model)
    {
        // A model without usable noise control offers no options at all, not even Off.
        if (!model.NoiseControlUsable)
            return [];
        // Off always comes first. Example: two ANC levels and transparency with no levels give
        // Off, ANC level one, ANC level two and a single Transparency option.
        var options = new List<NoiseControlOption>
        {
            new(NoiseControlMode.Off, null, "Off", "NoiseMode_Off", CapabilitySupport.Supported)
        };
        if (model.AncLevels.Count > 0)
        {
            options.AddRange(model.AncLevels.Select(l => new NoiseControlOption(
                NoiseControlMode.NoiseCancellation, l.LevelId, l.DisplayName, l.ResourceKey,
                CapabilitySupport.Supported)));
        }
        else
        {
            // Without per-level data, one level-less noise-cancelling option stands for the whole
            // mode.
            options.Add(new NoiseControlOption(NoiseControlMode.NoiseCancellation, null,
                "Noise cancelling", "NoiseMode_NoiseCancellation", CapabilitySupport.Supported));
        }
        // Transparency levels are ignored unless the model also has the Transparency flag.
        if (model.Transparency && model.TransparencyLevels.Count > 0)
        {
            options.AddRange(model.TransparencyLevels.Select(l => new NoiseControlOption(
                NoiseControlMode.Transparency, l.LevelId, l.DisplayName, l.ResourceKey,
                CapabilitySupport.Supported)));
        }
        else if (model.Transparency)
        {
            options.Add(new NoiseControlOption(NoiseControlMode.Transparency, null,
                "Transparency", "NoiseMode_Transparency", CapabilitySupport.Supported));
        }
        return options.ToArray();
    }

    private static DeviceCapabilities BuildCapabilities(
        HuaweiModel model,
        IReadOnlyList<SpatialAudioMode> spatialModes,
        bool hasEq)
    {
        static CapabilitySupport S(bool on) => on ? CapabilitySupport.Supported : CapabilitySupport.Unsupported;
        // Blocking levels count as supported only when there is more than one ANC level to choose
        // between.
        var dynamicAnc = model.NoiseControlUsable && model.AncLevels.Count > 1;
        return DeviceCapabilities.CreateBuilder()
            .Set(DeviceCapability.BatteryLevel, S(model.RfcommBattery), Evidence)
            .Set(DeviceCapability.ChargingStatus, S(model.RfcommBattery), Evidence)
            .Set(DeviceCapability.NoiseCancellation, S(model.NoiseControlUsable), Evidence)
            .Set(DeviceCapability.NoiseCancellationLevel, S(dynamicAnc), Evidence)
            .Set(DeviceCapability.AdaptiveNoiseCancellation, CapabilitySupport.Unsupported,
                "Dynamic ANC is exposed as a noise-cancelling level.")
            .Set(DeviceCapability.Equalizer, S(hasEq), Evidence)
            .Set(DeviceCapability.CustomEqualizer, CapabilitySupport.Unsupported,
                "HUAWEI custom EQ is not ported; a selected custom preset is shown as its raw id.")
            .Set(DeviceCapability.InEarDetection, S(model.WearDetection), Evidence)
            .Set(DeviceCapability.GamingMode, S(model.LowLatency), Evidence)
            .Set(DeviceCapability.DualDeviceConnection, S(model.DualConnect), Evidence)
            .Set(DeviceCapability.SpatialAudio, S(spatialModes.Count > 0), "Feature 24, enabled after live readback.")
            .Set(DeviceCapability.HeadTracking, S(spatialModes.Contains(SpatialAudioMode.HeadTracking)),
                "Independent spatial audio mode 1, confirmed by device.")
            .Set(DeviceCapability.FindMyEarbuds, CapabilitySupport.Unsupported,
                "Find-device commands are unverified upstream.")
            .Build();
    }
}

/// <summary>Built-in profiles for all known HUAWEI models plus the generic fallback.</summary>
public static class HuaweiProfiles
{
    /// <summary>
    /// One profile per known model, with the generic fallback appended last.
    /// </summary>
    public static IReadOnlyList<IDeviceProfile> CreateBuiltIn()
    {
        var profiles = new List<IDeviceProfile>();
        profiles.AddRange(HuaweiModels.All.Select(m => (IDeviceProfile)new HuaweiDeviceProfile(m)));
        profiles.Add(new HuaweiDeviceProfile(HuaweiModels.Generic));
        return profiles;
    }
}
