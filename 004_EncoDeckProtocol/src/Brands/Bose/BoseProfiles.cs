/*
 * Describes the two supported headphone models as controllable profiles and matches discovered
 * devices to them by advertised name. CreateBuiltIn yields one profile per model with noise
 * control unconfirmed. WithNoiseConfirmed returns a copy that reports noise control as confirmed
 * and exposes the Quiet and Aware options. MatchScore runs the device name through Named, and
 * CreateController passes the channel, context and this profile to the controller.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Bose;

public static class BoseProfiles
{
    public static readonly Guid BmapServiceUuid = Guid.Parse("00000000-DECA-FADE-DECA-DEAFDECACAFF");

    public static IReadOnlyList<IDeviceProfile> CreateBuiltIn() => [new BoseProfile(BoseModel.QuietComfort45), new BoseProfile(BoseModel.QuietComfortUltraHeadphones2)];

    public static BoseModel? Named(string name)
    {
        // Lowercases the name and keeps only letters and digits, so spaces, dashes and parentheses
        // vanish and a null name becomes empty. For example, "QC-45" becomes "qc45", and a leading
        // brand prefix is then stripped.
        var value = new string((name ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (value.StartsWith("bose", StringComparison.Ordinal))
        {
            value = value[4..];
        }
        return value switch
        {
            "qc45" or "quietcomfort45" => BoseModel.QuietComfort45,
            "qcultraheadphones2ndgen" or "qcultraheadphones2ndgeneration" or "qcultraheadphones2" or "quietcomfortultraheadphones2" or "quietcomfortultraheadphones2ndgen" or "quietcomfortultraheadphones2ndgeneration" => BoseModel.QuietComfortUltraHeadphones2,
            _ => null
        };
    }
}

public sealed class BoseProfile : IControllableProfile
{
    /// <summary>
    /// This evidence note is shared by the battery and noise capabilities.
    /// </summary>
    private const string Evidence = "BMAP protocol facts via HeyBuds (bosectl / bozo); simulated device tests only, not hardware verified.";
    private static readonly IReadOnlyList<NoiseControlOption> Options =
    [
        new(NoiseControlMode.NoiseCancellation, null, "Quiet", "NoiseMode_NoiseCancellation", CapabilitySupport.Supported),
        new(NoiseControlMode.Transparency, null, "Aware", "NoiseMode_Transparency", CapabilitySupport.Supported)
    ];
    internal BoseProfile(BoseModel model, bool noiseConfirmed = false)
    {
        Model = model;
        NoiseConfirmed = noiseConfirmed;
    }
    public BoseModel Model { get; }
    internal bool NoiseConfirmed { get; }
    /// <summary>
    /// Returns the same instance when the flag is unchanged, otherwise a new profile for the same
    /// model.
    /// </summary>
    internal BoseProfile WithNoiseConfirmed(bool confirmed) => confirmed == NoiseConfirmed ? this : new BoseProfile(Model, confirmed);
    public string Brand => "bose";
    public bool IsGeneric => false;
    /// <summary>
    /// Every model except the first enum member falls through to the second model's id and display
    /// name.
    /// </summary>
    public string ModelId => Model == BoseModel.QuietComfort45 ? "bose-qc45" : "bose-qc-ultra-headphones-2";
    public string DisplayName => Model == BoseModel.QuietComfort45 ? "Bose QuietComfort 45" : "Bose QuietComfort Ultra Headphones (2nd Gen)";
    public string ImageKey => ModelId;
    public DeviceForm Form => DeviceForm.Headphones;
    public IDeviceCapabilities Capabilities => DeviceCapabilities.CreateBuilder()
        .Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported, Evidence)
        .Set(DeviceCapability.ChargingStatus, CapabilitySupport.Unsupported, "Charging is not reported by the battery component.")
        .Set(DeviceCapability.NoiseCancellation, NoiseConfirmed ? CapabilitySupport.Supported : CapabilitySupport.Unknown, Evidence)
        .Set(DeviceCapability.NoiseCancellationLevel, CapabilitySupport.Unsupported, "Not implemented.")
        .Set(DeviceCapability.NoiseCancellationLevel, CapabilitySupport.Unsupported, "CNC level is not implemented.")
        .Set(DeviceCapability.Equalizer, CapabilitySupport.Unsupported, "Not implemented.").Build();
    /// <summary>
    /// Without confirmation no options are offered, which matches the Unknown support level set
    /// above.
    /// </summary>
    public IReadOnlyList<NoiseControlOption> NoiseControlOptions => NoiseConfirmed ? Options : Array.Empty<NoiseControlOption>();
    public IReadOnlyList<EqualizerPreset> EqualizerPresets => Array.Empty<EqualizerPreset>();
    public IReadOnlyList<Guid> ControlServiceUuids => [BoseProfiles.BmapServiceUuid];
    /// <summary>
    /// Scores 100 only when the normalized name maps to exactly this profile's model, and 0
    /// otherwise.
    /// </summary>
    public int MatchScore(EncoDeck.Core.Devices.DeviceIdentity identity) =>
        BoseProfiles.Named(identity.Name) == Model ? 100 : 0;
    public IDeviceController CreateController(EncoDeck.Protocol.Transport.IDuplexByteChannel channel, ControllerContext context) => new BoseDeviceController(channel, context, this);
    public override string ToString() => ModelId;
}
