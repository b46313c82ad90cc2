/*
 * Describes one earbud model of the brand, with battery, charging and firmware always supported,
 * while noise control and the equalizer are switched on only by the two confirmation flags. The
 * flags are fixed at construction and copied through With, so a profile never changes once built.
 * The capability table, noise options and preset list are all derived from those flags. MatchScore
 * decides whether a reported device name belongs to this model, and CreateController hands the
 * channel, the context and this profile to the controller that drives the device.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Google;

public sealed class GoogleProfile : IControllableProfile
{
    public string Brand => "google";
    public bool IsGeneric => false;
    public string ModelId { get; }
    public string DisplayName { get; }
    public string ImageKey => ModelId;
    public DeviceForm Form => DeviceForm.Earbuds;
    public IDeviceCapabilities Capabilities { get; }
    internal bool NoiseConfirmed { get; }
    internal bool EqualizerConfirmed { get; }
    /// <summary>
    /// Returns a new profile instead of changing this one; a null argument keeps the current flag,
    /// so With(noiseConfirmed: true) leaves the equalizer flag as it was and rebuilds the capability
    /// table.
    /// </summary>
    internal GoogleProfile With(bool? noiseConfirmed = null, bool? equalizerConfirmed = null)
        => new(ModelId, DisplayName, noiseConfirmed ?? NoiseConfirmed, equalizerConfirmed ?? EqualizerConfirmed);
    /// <summary>
    /// Empty until noise control is confirmed, so no mode is offered for an unconfirmed model;
    /// Adaptive is never listed here even though GoogleMaestro can read and write it.
    /// </summary>
    public IReadOnlyList<NoiseControlOption> NoiseControlOptions => NoiseConfirmed ? Options : [];
    private static readonly IReadOnlyList<NoiseControlOption> Options =
    [new(NoiseControlMode.Off, null, "Off", "NoiseMode_Off", CapabilitySupport.Supported),
        new(NoiseControlMode.NoiseCancellation, null, "Noise cancelling",
            "NoiseMode_NoiseCancellation", CapabilitySupport.Supported),
        new(NoiseControlMode.Transparency, null, "Transparency", "NoiseMode_Transparency",
            CapabilitySupport.Supported)];
    internal static readonly (string Name, string Label)[] PresetNames =
    [
        ("Balanced", "Google_Eq_Balanced"), ("Heavy bass", "Google_Eq_HeavyBass"),
        ("Vocal boost", "Google_Eq_VocalBoost"), ("Treble boost", "Google_Eq_TrebleBoost"),
        ("Light bass", "Google_Eq_LightBass")];

    /// <summary>
    /// Preset ids are the index strings "0" to "4", the same indices GoogleMaestro.Preset returns
    /// for a band curve; a new array is built on every read.
    /// </summary>
    public IReadOnlyList<EqualizerPreset> EqualizerPresets => EqualizerConfirmed
        ? PresetNames.Select((p, i) => new EqualizerPreset(
            i.ToString(), p.Name, p.Label, CapabilitySupport.Supported, false)).ToArray()
        : [];
    public IReadOnlyList<Guid> ControlServiceUuids => [GoogleMaestro.ServiceUuid];

    internal GoogleProfile(string modelId, string displayName, bool noiseConfirmed = false,
        bool equalizerConfirmed = false)
    {
        ModelId = modelId;
        DisplayName = displayName;
        NoiseConfirmed = noiseConfirmed;
        EqualizerConfirmed = equalizerConfirmed;
        Capabilities = DeviceCapabilities.CreateBuilder()
            .Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported, Evidence)
            .Set(DeviceCapability.ChargingStatus, CapabilitySupport.Supported, Evidence)
            .Set(DeviceCapability.NoiseCancellation, noiseConfirmed
                ? CapabilitySupport.Supported : CapabilitySupport.Unsupported, Evidence)
            .Set(DeviceCapability.Equalizer, CapabilitySupport.Unknown,
                "Not opened by the reference implementation.")
            .Set(DeviceCapability.BassEngine, CapabilitySupport.Unknown, "Not implemented.")
            .Set(DeviceCapability.Equalizer, equalizerConfirmed
                ? CapabilitySupport.Supported : CapabilitySupport.Unsupported, Evidence)
            .Set(DeviceCapability.CustomEqualizer, CapabilitySupport.Unsupported,
                "Arbitrary curves are not offered.")
            .Set(DeviceCapability.FirmwareInformation, CapabilitySupport.Supported, Evidence)
            .Build();
    }
    const string Evidence = "Maestro protocol as ported by HeyBuds (PixelBudsMacOS / pbpctrl facts); not hardware verified.";

    /// <summary>
    /// Scores 100 when the device name, reduced to lowercase letters and digits, equals the reduced
    /// display name with or without a leading "google"; any other name scores 0, and a null or
    /// empty name always does. Example: display name "Ab 1" and device name "AB-1" both reduce to
    /// "ab1" and score 100.
    /// </summary>
    public int MatchScore(DeviceIdentity identity)
    {
        var normalizedName = GoogleProfiles.Normalize(identity.Name);
        var product = GoogleProfiles.Normalize(DisplayName);
        return normalizedName.Length == 0
            || (normalizedName != product && normalizedName != "google" + product) ? 0 : 100;
    }

    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context) =>
        new GoogleDeviceController(channel, context, this);
    public override string ToString() => ModelId;
}
