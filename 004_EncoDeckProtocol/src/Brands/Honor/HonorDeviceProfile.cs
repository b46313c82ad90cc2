/*
 * Describes one earbud model to the rest of the app. The model's flags decide which capabilities,
 * toggles, noise-control options and control service UUIDs are offered, and equalizer presets also
 * depend on preset ids the earbuds report. Matching scores a connected device's normalized
 * Bluetooth name: 100 for the model whose alias fits best, and 1 for the generic fallback on a
 * brand prefix. All fields are read-only, so presets start empty until WithEq returns a new
 * profile carrying the reported ids. The chosen profile passes itself, with the byte channel and
 * context, to a new HonorDeviceController.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Honor;

public sealed class HonorDeviceProfile : IControllableProfile
{
    private readonly HonorModel _model;
    /// <summary>
    /// Preset ids the earbuds reported. While this is null, EqualizerPresets stays empty and the
    /// Equalizer capability is Unsupported.
    /// </summary>
    private readonly IReadOnlyList<byte>? _reportedEq;

    public HonorDeviceProfile(HonorModel model, IReadOnlyList<byte>? reportedEq = null)
    {
        _model = model;
        _reportedEq = reportedEq;
    }

    /// <summary>
    /// Source note attached to every capability entry, picked by the Choice flag.
    /// </summary>
    private string Evidence => _model.Choice
        ? "Community HONOR CHOICE notes (community-dev-a/honor-earbuds, community-dev-b/HonorEarbuds); not verified by EncoDeck."
        : "Official HONOR audio plugin 7.0.1.495; not hardware verified.";
    public HonorModel Model => _model;
    public string Brand => "honor";
    public bool IsGeneric => _model.ProductId == "generic";
    /// <summary>
    /// Lower-cases the product id, so for example "ZB05" gives "honor-zb05". ImageKey reuses this
    /// value.
    /// </summary>
    public string ModelId => $"honor-{_model.ProductId.ToLowerInvariant()}";
    public string DisplayName => _model.DisplayName;
    public string ImageKey => ModelId;
    /// <summary>
    /// Only Mbb models expose a control service, the standard Bluetooth Serial Port Profile UUID.
    /// Other models get an empty list.
    /// </summary>
    public IReadOnlyList<Guid> ControlServiceUuids => _model.Mbb
        ? [new("00001101-0000-1000-8000-00805f9b34fb")]
        : Array.Empty<Guid>();

    /// <summary>
    /// Each spread adds its toggle only when both flags hold, so the collection holds zero, one or
    /// both toggles.
    /// </summary>
    public IReadOnlyCollection<DeviceToggle> Toggles => [
        .. _model.Mbb && _model.Wear ? new[] { DeviceToggle.InEarDetection } : Array.Empty<DeviceToggle>(),
        .. _model.Mbb && _model.Dual ? new[] { DeviceToggle.DualDeviceConnection } : Array.Empty<DeviceToggle>()
    ];

    /// <summary>
    /// Every entry requires Mbb. Equalizer instead follows EqualizerPresets, which needs Mbb, Eq
    /// and reported ids, so a profile built without reported ids shows it as Unsupported.
    /// </summary>
    public IDeviceCapabilities Capabilities => DeviceCapabilities.CreateBuilder()
        .Set(DeviceCapability.BatteryLevel, Support(_model.Mbb), Evidence)
        .Set(DeviceCapability.BatteryLevel, Support(_model.Mbb), Evidence)
        .Set(DeviceCapability.NoiseCancellation, Support(_model.Mbb && _model.Noise), Evidence)
        .Set(DeviceCapability.NoiseCancellationLevel, Support(_model.Mbb && _model.Noise && _model.AncLevels), Evidence)
        .Set(DeviceCapability.InEarDetection, Support(_model.Mbb && _model.Wear), Evidence)
        .Set(DeviceCapability.DualDeviceConnection, Support(_model.Mbb && _model.Dual), Evidence)
        .Set(DeviceCapability.Equalizer, Support(EqualizerPresets.Count > 0), Evidence)
        .Build();

    private static CapabilitySupport Support(bool supported) =>
        supported ? CapabilitySupport.Supported : CapabilitySupport.Unsupported;

    /// <summary>
    /// Built as Off, then either the four named cancelling levels when AncLevels holds or one plain
    /// cancelling entry, then Transparency. That gives six or three options, or none unless both
    /// Mbb and Noise hold.
    /// </summary>
    public IReadOnlyList<NoiseControlOption> NoiseControlOptions =>
        _model.Mbb && _model.Noise
            ? new[]
            {
                new NoiseControlOption(NoiseControlMode.Off, null, "Off", "NoiseMode_Off", CapabilitySupport.Supported)
            }
            .Concat(_model.AncLevels
                ? new[]
                {
                    new NoiseControlOption(NoiseControlMode.NoiseCancellation, "cozy", "Comfortable", "Honor_Anc_Cozy", CapabilitySupport.Supported),
                    new NoiseControlOption(NoiseControlMode.NoiseCancellation, "general", "Moderate", "Honor_Anc_General", CapabilitySupport.Supported),
                    new NoiseControlOption(NoiseControlMode.NoiseCancellation, "ultra", "Deep", "Honor_Anc_Ultra", CapabilitySupport.Supported),
                    new NoiseControlOption(NoiseControlMode.NoiseCancellation, "dynamic", "Intelligent", "Honor_Anc_Dynamic", CapabilitySupport.Supported)
                }
                : new[]
                {
                    new NoiseControlOption(NoiseControlMode.NoiseCancellation, null, "Noise cancelling", "NoiseMode_NoiseCancellation", CapabilitySupport.Supported)
                })
            .Concat(new[]
            {
                new NoiseControlOption(NoiseControlMode.Transparency, null, "Transparency", "NoiseMode_Transparency", CapabilitySupport.Supported)
            })
            .ToArray()
            : Array.Empty<NoiseControlOption>();

    /// <summary>
    /// Known preset ids with display names and resource keys. Reported ids that are missing here
    /// never become presets.
    /// </summary>
    internal static readonly (byte Id, string Name, string Key)[] EqNames =
    {
        (0, "Standard", "Honor_Eq_Standard"),
        (1, "Vocals", "Honor_Eq_Vocals"),
        (2, "Pop", "Honor_Eq_Pop"),
        (3, "Subwoofer", "Honor_Eq_Subwoofer"),
        (4, "Default", "Honor_Eq_Default"),
        (5, "Bass boost", "Honor_Eq_Bass"),
        (6, "Treble boost", "Honor_Eq_Treble"),
        (7, "Classic", "Honor_Eq_Classic"),
        (8, "Deep bass", "Honor_Eq_DeepBass"),
        (9, "Warm vocals", "Honor_Eq_WarmVocals"),
        (10, "Bright treble", "Honor_Eq_BrightTreble")
    };

    /// <summary>
    /// Walks EqNames, so presets come out in id-table order rather than reported order, with the id
    /// as a string.
    /// </summary>
    public IReadOnlyList<EqualizerPreset> EqualizerPresets =>
        _model.Mbb && _model.Eq && _reportedEq is not null
            ? EqNames.Where(p => _reportedEq.Contains(p.Id)).Select(p => new EqualizerPreset(p.Id.ToString(), p.Name, p.Key, CapabilitySupport.Supported)).ToArray()
            : Array.Empty<EqualizerPreset>();

    /// <summary>
    /// Removes duplicates and returns a new profile, leaving this one unchanged. Example: reported
    /// [5, 0, 5, 42] becomes [5, 0, 42], and EqualizerPresets then yields Standard and Bass boost,
    /// dropping unknown id 42.
    /// </summary>
    internal HonorDeviceProfile WithEq(byte[] values) =>
        new(_model, values.Distinct().ToArray());

    public int MatchScore(DeviceIdentity identity)
    {
        var name = Normalize(identity.Name);
        // The generic profile scores 1 on a brand-prefixed name, so any specific model scoring 100
        // wins over it.
        if (IsGeneric)
            return name.StartsWith("honorearbuds", StringComparison.Ordinal) ||
                   name.StartsWith("荣耀earbuds", StringComparison.Ordinal)
                ? 1
                : 0;

        // Longest aliases are tried first, and an alias counts only when it is the whole name or
        // is followed by '('. Example: "honorearbudsx3i(l" is not prefixed by "honorearbudsx3(",
        // so it matches the X3i alias and not X3.
        var match = HonorProfiles.Models.SelectMany(m => m.Aliases.Select(a => (Model: m, Alias: Normalize(a))))
            .OrderByDescending(x => x.Alias.Length)
            .FirstOrDefault(x => name == x.Alias || name.StartsWith(x.Alias + "(", StringComparison.Ordinal));
        // When nothing matches, the default tuple has a null Model, so the score is 0.
        return match.Model == _model ? 100 : 0;
    }

    /// <summary>
    /// Lower-cases the name and keeps only letters, digits and '(', so spaces, case and ')' don't
    /// affect matching. char.IsLetterOrDigit also keeps CJK characters.
    /// </summary>
    private static string Normalize(string value) =>
        new(value.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == '(').ToArray());

    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context) =>
        new HonorDeviceController(channel, context, this);
}
