/*
 * Describes one earphone model and turns its catalog entry, plus any feature numbers found on the
 * device, into capability levels, noise and gain byte maps, toggles, equalizer presets and a
 * name-match score. The constructor works all of this out once and stores it in read-only fields.
 * Before discovery the features set is null, and the answers come from the catalog alone.
 * WithFeatures, WithCodec and WithEqualizer never change an instance; they return a new profile
 * built from the merged inputs, or the same instance when nothing would change.
 */
using System.Buffers.Binary;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Commands;
using EncoDeck.Protocol.Transport;
using EncoDeck.Core.State;
namespace EncoDeck.Protocol.Brands.Moondrop;
/// <summary>
/// Immutable, so a controller can hold an instance while the With methods replace it.
/// </summary>
public sealed class MoondropProfile :
    IControllableProfile,
    IBandEqualizerProfile
{
    /// <summary>
    /// Maps a noise option's position in NoiseControlOptions to the byte written to the device, so
    /// its order must match CreateNoiseOptions.
    /// </summary>
    private readonly byte[]? _setMap;
    /// <summary>
    /// Maps a byte read from the device to an option index; it is null when the catalog ANC feature
    /// was not the one chosen.
    /// </summary>
    private readonly byte[]? _getMap;
    private readonly CapabilitySupport _noiseSupport;
    /// <summary>
    /// Null means discovery has not run yet, which is a different case from an empty set with
    /// nothing supported.
    /// </summary>
    private readonly MoondropModel _model; private readonly IReadOnlySet<int>? _features;
    private readonly byte[]? _gainMap;
    private readonly MoondropEqualizerInfo? _equalizer;
    private readonly IReadOnlySet<DeviceToggle> _codecs;
    internal MoondropProfile(MoondropModel model, IReadOnlySet<int>? features = null,
        IReadOnlySet<DeviceToggle>? codecs = null, MoondropEqualizerInfo? equalizer = null)
    {
        // A fresh empty set, so the field is never null and WithCodec can copy it.
        _codecs = codecs ?? new HashSet<DeviceToggle>();
        _model=model;
        // Copied, so later changes to the caller's set cannot change this profile.
        _features = features?.ToHashSet();
        // An equalizer description is kept only when feature 5 was discovered, so passing one to
        // an undiscovered profile has no effect.
        _equalizer = _features?.Contains(5) == true ? equalizer : null;
        // Unknown before discovery or when feature 5 is present without equalizer data,
        // Unsupported when the discovered features lack 5, and otherwise Supported or Experimental
        // according to PeqVerified.
        var equalizerSupport = _equalizer is null
            ? _features is not null && !_features.Contains(5) ? CapabilitySupport.Unsupported : CapabilitySupport.Unknown
            : model.PeqVerified ? CapabilitySupport.Supported : CapabilitySupport.Experimental;
        // Maps the UI gain level 0/1/2 (low/mid/high) to the device byte, and the two model groups
        // use opposite orders: level 0 is 0x02 on "pudding" but 0x00 on "voyager". Models not
        // listed get no gain support.
        _gainMap = (model.Id)switch {
            "pudding" or "golden_ages_2" or "space_travel_2" or "golden_ages" or "space_travel_2_ultra"
                => [0x02, 0x01, 0x00],
            "voyager" or "edge" or "moca" or "pill" or "nekocake" or "ultrasonic"
            or "robin" or "alice" or "edge2" or "sparks" or "space_travel" => [0x00, 0x01, 0x02],
            _ => null
        };
        // Trusts the catalog ANC feature before discovery or when the device reports it. Otherwise
        // it falls back to 8, then 32, then 2. If the catalog has no ANC feature and features is
        // null, the result is null.
        var ancFeature = features is null || (model.AncFeature is int confirmed && features.Contains(confirmed))
            ? model.AncFeature
            : features.Contains(8) ? 8
            : features.Contains(32) ? 32
            : features.Contains(2) ? 2
            : (int?)null;
        AncFeature = ancFeature;
        // True also when both sides are null, and only then are the catalog byte tables used.
        var discovered = ancFeature == model.AncFeature;
        // The fallback tables give six modes for feature 32, Off/NC for feature 2, and four modes
        // with bytes 1 to 4 otherwise.
        _setMap = discovered ? model.AncSetMap : ancFeature == 32 ? [0,1,2,3,4,5]
            : ancFeature == 2 ? [0,1] : [1, 2, 3, 4];
        _getMap = discovered ? model.AncGetMap : null;
        _noiseSupport = ancFeature is null ? (features is null ? CapabilitySupport.Unknown : CapabilitySupport.Unsupported)
            : model.Verified && discovered ? CapabilitySupport.Supported : CapabilitySupport.Experimental;
        // The number of options equals the number of SET bytes, so index i in both refers to the
        // same mode.
        NoiseControlOptions = CreateNoiseOptions(_setMap.Length, _noiseSupport);
        Capabilities = DeviceCapabilities.CreateBuilder()
            .Set(DeviceCapability.BatteryLevel, FeatureSupport(13, confirmed: model.Verified, hint: true), Evidence("GAIA battery feature 13"))
            .Set(DeviceCapability.NoiseCancellation, _noiseSupport, Evidence("Model-specific ANC GET and SET mappings"))
            .Set(DeviceCapability.Transparency, _setMap.Length >= 3? _noiseSupport : CapabilitySupport.Unsupported,  Evidence("ANC mode table"))
            .Set(DeviceCapability.NoiseCancellationLevel, _setMap.Length >= 4 ? _noiseSupport : CapabilitySupport.Unsupported,
                Evidence("Anti-wind ANC mode"))
            .Set(DeviceCapability.PromptVolume, FeatureSupport(14, model.Id == "pudding", model.PromptVolume),
                Evidence("GAIA voice configuration; percentage volume"))
            .Set(DeviceCapability.DualDeviceConnection, FeatureSupport(20, model.Id is "edge" or "pudding", model.DualConnection),
                Evidence("GAIA ONEBRINGTWO"))
            .Set(DeviceCapability.Gain, _gainMap is null ? CapabilitySupport.Unsupported : DiscoveredSupport(15, model.Verified),
                Evidence("Catalogued UI low/mid/high to DAC_GAIN device mapping"))
            .Set(DeviceCapability.IndicatorLight, DiscoveredSupport(19, model.Id == "pudding"),
                Evidence("GAIA LED GET/SET 1/2"))
            .Set(DeviceCapability.PromptTone, DiscoveredSupport(14, model.Id == "pudding"),
                Evidence("Complete three-byte VoiceConf read-modify-write"))
            .Set(DeviceCapability.Equalizer, _equalizer is null ? equalizerSupport : _equalizer.FactoryPresets.Count > 0 ? equalizerSupport : CapabilitySupport.Unsupported,
                Evidence("GAIA Music Processing (feature 5) factory presets, confirmed by readback of the active preset"))
            .Set(DeviceCapability.CustomEqualizer, _equalizer is null ? equalizerSupport : _equalizer is { UserCurve: true, Curve: not null }
                    ? equalizerSupport : CapabilitySupport.Unsupported,
                Evidence("Feature 5 user PEQ curve (frequency / Q / filter / gain per band); gains written and confirmed by byte-exact readback"))
            .Set(DeviceCapability.SpatialAudio, DiscoveredSupport(18, false),
                Evidence("GAIA SPATIAL_AUDIO GET/SET 1/2; protocol implementation, not hardware-verified"))
            .Set(DeviceCapability.HeadTracking, DiscoveredSupport(18, false),
                Evidence("GAIA SPATIAL_AUDIO head-tracking GET/SET 3/4; protocol implementation, not hardware-verified"))
            .Set(DeviceCapability.AutoNoiseControl, DiscoveredSupport(17, false),
                Evidence("GAIA LIGHT_SENSOR GET/SET 1/2; protocol implementation, not hardware-verified"))
            .Set(DeviceCapability.BassEngine, DiscoveredSupport(27, false),
                Evidence("GAIA DYBASS GET/SET 1/2; protocol implementation, not hardware-verified"))
            .Set(DeviceCapability.ChannelSwap, DiscoveredSupport(30, false),
                Evidence("GAIA LR_CHANNEL GET/SET 1/2; protocol implementation, not hardware-verified"))
            .Set(DeviceCapability.HiResCodec, CodecSupport(DeviceToggle.Lhdc),
                Evidence("GAIA CODEC_TYPE LHDC GET/SET 5/6; enabled only after a valid LHDC response"))
            .Set(DeviceCapability.Ldac, CodecSupport(DeviceToggle.Ldac),
                Evidence("GAIA CODEC_TYPE LDAC GET/SET 2/4; enabled only after a valid LDAC response"))
            .Set(DeviceCapability.Lc3, CodecSupport(DeviceToggle.Lc3),
                Evidence("GAIA CODEC_TYPE LC3 GET/SET 1/3; enabled only after a valid LC3 response"))
            .Set(DeviceCapability.TouchCustomization, DiscoveredSupport(22, model.Id == "pudding"),
                Evidence("Five-byte TOUCHV2 both-ear configuration; action IDs 4/5 are inferred"))
            .Build();
        // Empty before discovery. Codec toggles appear only when feature 16 is present, and each
        // other toggle only when its feature number was discovered.
        Toggles = features is null ? [] : [.. features.Contains(16) ? _codecs.ToArray() : [],
            .. features.Contains(20) ? new[] { DeviceToggle.DualDeviceConnection } : [],
            .. features.Contains(19) ? new[] { DeviceToggle.IndicatorLight } : [],
            .. features.Contains(14) ? new[] { DeviceToggle.PromptTone } : [],
            .. features.Contains(17) ? new[] { DeviceToggle.AutoNoiseControl } : [],
            ..features.Contains(18) ? new[]{DeviceToggle.SpatialAudio,DeviceToggle.HeadTracking} : [],
            .. features.Contains(27) ? new[] { DeviceToggle.BassEngine } : [],
            .. features.Contains(30) ? new[] { DeviceToggle.ChannelSwap } : []];
        // For example "<model id>/0,5,13" plus an equalizer suffix. The features are sorted, so
        // the same set gives the same key whatever order it arrived in.
        ProfileKey = ModelId + (features is null ? string.Empty : "/" + string.Join(',', features.Order())) +
            (_equalizer is null ? string.Empty : $"/eq:{string.Join(',', _equalizer.FactoryPresets)}:{_equalizer.UserCurve}:{_equalizer.Curve}");
        // Each factory preset byte becomes a preset with a one-based label, so id 0 is shown as
        // "Preset 1".
        EqualizerPresets = _equalizer is null || equalizerSupport == CapabilitySupport.Unsupported
            ? [] : [.. _equalizer.FactoryPresets.Select(id => new EqualizerPreset(
                FactoryPresetId(id), $"Preset {id + 1}", $"Eq_DevicePreset:{id + 1}", equalizerSupport))];
    }
    public string Brand => "moondrop";
    public bool IsGeneric => _model.Id == "generic";
    /// <summary>
    /// The brand prefix plus the catalog id with underscores turned into hyphens, so
    /// "golden_ages_2" ends in "golden-ages-2".
    /// </summary>
    public string ModelId => "moondrop-" + _model.Id.Replace('_', '-');
    public string DisplayName => _model.Name;
    public string ImageKey => ModelId;
    public DeviceForm Form => _model.Form;
    public bool Verified => _model.Verified;
    public bool SingleDeviceBattery => _model.SingleDeviceBattery;
    public CapabilitySupport LhdcSupport => FeatureSupport(
        16, _model.Id == "pudding", _model.Lhdc);
    public int? AncFeature { get; }
    public string ProfileKey { get; }
    public IDeviceCapabilities Capabilities { get; }
    public IReadOnlyList<NoiseControlOption> NoiseControlOptions { get; }
    public IReadOnlyList<EqualizerPreset> EqualizerPresets { get; }
    /// <summary>
    /// Non-null only when the equalizer reports a user curve and carries its band spec.
    /// </summary>
    public BandEqualizerSpec? BandEqualizer => _equalizer is { UserCurve: true, Curve: { } curve } ? curve : null;
    internal static string FactoryPresetId(byte id) => "moondrop-eq-" + id;
    public IReadOnlyList<Guid> ControlServiceUuids => _model.Services;
    public uint? RfcommChannel => _model.RfcommChannel;
    public IReadOnlyCollection<DeviceToggle> Toggles { get; }
    /// <summary>
    /// Any toggle not listed, here DualDeviceConnection, maps to DualDeviceConnection.
    /// </summary>
    public static DeviceCapability ToggleCapability(DeviceToggle toggle) => toggle switch {
        DeviceToggle.AutoNoiseControl => DeviceCapability.AutoNoiseControl,
        DeviceToggle.BassEngine => DeviceCapability.BassEngine,
        DeviceToggle.ChannelSwap => DeviceCapability.ChannelSwap,
        DeviceToggle.SpatialAudio => DeviceCapability.SpatialAudio,
        DeviceToggle.HeadTracking => DeviceCapability.HeadTracking,
        DeviceToggle.PromptTone => DeviceCapability.PromptTone,
        DeviceToggle.IndicatorLight => DeviceCapability.IndicatorLight,
        DeviceToggle.Lhdc => DeviceCapability.HiResCodec,
        DeviceToggle.Ldac => DeviceCapability.Ldac,
        DeviceToggle.Lc3 => DeviceCapability.Lc3,
        _ => DeviceCapability.DualDeviceConnection,
    };
    /// <summary>
    /// The uint cast makes negative levels out of range too, so -1 returns null instead of
    /// throwing.
    /// </summary>
    public byte? EncodeGain(int level) => _gainMap is not null && (uint)level < (uint)_gainMap.Length ? _gainMap[level] : null;
    /// <summary>
    /// Reverse lookup of EncodeGain. A byte not in the map, or a model without a map, gives null.
    /// </summary>
    public int? DecodeGain(byte value) { var i = _gainMap is null ? -1 : Array.IndexOf(_gainMap, value); return i < 0 ? null : i; }
    public bool HasFeature(int feature) => _features?.Contains(feature) == true;
    /// <summary>
    /// Features the catalog implies without asking the device: 0 and 13 always, plus ANC, gain,
    /// LHDC, prompt volume and dual connection as the model entry allows.
    /// </summary>
    internal IReadOnlySet<int> CatalogFeatures() {
        var features = new HashSet<int> { 0, 13 };
        if (_model.AncFeature is int anc) features.Add(anc);
        if (_gainMap is not null) features.Add(15);
        if (_model.Lhdc) features.Add(16);
        if (_model.PromptVolume) features.Add(14);
        if (_model.DualConnection) features.Add(20);
        if (_model.Id == "pudding") features.UnionWith([19, 22]);
        return features;
    }
    /// <summary>
    /// Unknown before discovery, Unsupported when the feature is absent, and Supported only when the
    /// caller passes confirmed.
    /// </summary>
    private CapabilitySupport DiscoveredSupport(int feature, bool confirmed) =>
        _features is null ? CapabilitySupport.Unknown :
        _features.Contains(feature) ? confirmed ? CapabilitySupport.Supported : CapabilitySupport.Experimental :
        CapabilitySupport.Unsupported;
    /// <summary>
    /// LHDC takes the catalog hint into account; LDAC and LC3 depend only on discovered feature 16.
    /// </summary>
    private CapabilitySupport CodecSupport(DeviceToggle codec) =>
        codec == DeviceToggle.Lhdc ? LhdcSupport : DiscoveredSupport(16, false);
    /// <summary>
    /// Carries the codecs and equalizer over, but the new constructor drops the equalizer if the
    /// new features lack 5.
    /// </summary>
    public MoondropProfile WithFeatures(IReadOnlySet<int> features) =>
        _features is null || !_features.SetEquals(features) ? new MoondropProfile(_model, features, _codecs, _equalizer) : this;
    public MoondropProfile WithCodec(DeviceToggle codec) {
        // Only the three codec toggles are accepted, and adding one already present returns this
        // same instance.
        if (codec is not (DeviceToggle.Lhdc or DeviceToggle.Ldac or DeviceToggle.Lc3) ||
            _codecs.Contains(codec)) return this;
        // Copies the set so the current profile's codecs stay unchanged.
        var codecs = new HashSet<DeviceToggle>(_codecs) { codec };
        return new MoondropProfile(_model, _features, codecs, _equalizer);
    }

    /// <summary>
    /// Has no effect before discovery, because the constructor would discard the equalizer anyway.
    /// </summary>
    internal MoondropProfile WithEqualizer(MoondropEqualizerInfo equalizer) =>
        _features is not null && !Equals(_equalizer, equalizer) ? new MoondropProfile(_model, _features, _codecs, equalizer) : this;
    public NoiseControlState? DecodeNoise(byte value)
    {
        if (AncFeature is null) return null;
        // Feature 2 uses the raw byte as the option index, so only 0 (Off) and 1 (NC) decode.
        if (AncFeature == 2) {
            if (value > 1) return null;
            return NoiseControlOptions[value].ToState();
        }
        // With a GET map, the byte is an index into it. Otherwise the byte is looked up among the
        // SET bytes, so with [1,2,3,4] a value of 3 gives index 2, which is Transparency.
        var index = _getMap is not null
            ? value < _getMap.Length ? _getMap[value] : -1 : Array.IndexOf(_setMap!, value);
        return index >= 0 && index < NoiseControlOptions.Count ? NoiseControlOptions[index].ToState() : null;
    }
    public byte? EncodeNoise(NoiseControlState state)
    {
        if (AncFeature is null) return null;
        // The first matching option wins, and its position picks the SET byte. Transparency at
        // index 2 encodes as 3 in the four-mode fallback.
        for (var i = 0; i < NoiseControlOptions.Count; i++)
        {
            if (NoiseControlOptions[i].Matches(state)) return _setMap![i];
        }
        return null;
    }
    public int MatchScore(DeviceIdentity identity)
    {
        var normalized = MoondropProfiles.Normalize(identity.Name);
        var hasBrand = normalized.Contains("moondrop", StringComparison.Ordinal) || normalized.Contains("水月雨", StringComparison.Ordinal);
        // A generic profile scores 10 on brand text, below any specific match, which starts at
        // 101.
        if (IsGeneric) return hasBrand ? 10 : 0;
        // The brand words are removed so the rest can be compared with aliases that are stored
        // with or without them.
        var device = normalized.Replace("moondrop", "", StringComparison.Ordinal).Replace("水月雨", "", StringComparison.Ordinal);
        var best = 0;
        foreach (var alias in _model.Aliases)
        {
            var normalizedAlias = MoondropProfiles.Normalize(alias).Replace("moondrop", "", StringComparison.Ordinal);
            // An exact match always counts. A substring match counts only when the name carried
            // the brand, so short aliases do not match other makers' devices.
            if (device == normalizedAlias || (hasBrand && device.Contains(normalizedAlias, StringComparison.Ordinal)))
                best = Math.Max(best, normalizedAlias.Length);
        }
        // The longest matching alias wins: a 12-character match gives 112. An alias that
        // normalizes to nothing never raises the score.
        return best == 0 ? 0 : 100 + best;
    }
    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context) =>
        new MoondropDeviceController(channel, context, this);

    /// <summary>
    /// Before discovery, confirmed gives Supported and a catalog hint gives Experimental (never for
    /// the generic model). After discovery the feature must be present.
    /// </summary>
    private CapabilitySupport FeatureSupport(int feature, bool confirmed, bool hint) =>
        _features is null ? confirmed ? CapabilitySupport.Supported : hint && !IsGeneric ? CapabilitySupport.Experimental : CapabilitySupport.Unknown :
        _features.Contains(feature) ? confirmed ? CapabilitySupport.Supported : CapabilitySupport.Experimental : CapabilitySupport.Unsupported;
    private string Evidence(string detail) => _model.Verified
        ? $"MiuixMoondrop model catalog (hardware-verified model); {detail}. Individual features require device discovery."
        : $"MiuixMoondrop chip-level inference, not hardware-verified for this model; {detail}.";

    /// <summary>
    /// The order is fixed because the SET and GET maps refer to positions in it, and count must be
    /// between 0 and 6.
    /// </summary>
    private static IReadOnlyList<NoiseControlOption> CreateNoiseOptions(int count, CapabilitySupport support)
    {
        NoiseControlOption[] options =
        [
            new NoiseControlOption(NoiseControlMode.Off, null, "Off", "NoiseMode_Off", support),
            new NoiseControlOption(NoiseControlMode.NoiseCancellation, null, "Noise cancelling", "NoiseMode_NoiseCancellation", support),
            new NoiseControlOption(NoiseControlMode.Transparency, null, "Transparency", "NoiseMode_Transparency", support),
            new NoiseControlOption(NoiseControlMode.NoiseCancellation, "anti-wind", "Anti-wind", "NoiseLevel_AntiWind", support),
            new NoiseControlOption(NoiseControlMode.Adaptive, null, "Adaptive", "NoiseMode_Adaptive", support),
            new NoiseControlOption(NoiseControlMode.Transparency, "live", "Live", "", support),
        ];
        return options[..count];
    }
}
