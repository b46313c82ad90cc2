/*
 * Describes one model of earbuds to the rest of the app: which features it offers, its noise modes
 * and equalizer presets, how it is matched to a discovered device, and which controller receives
 * the byte channel. Battery, case battery and power control are always Supported. Noise control
 * and equalizer report Unknown, with empty option lists, until the profile is rebuilt through
 * WithConfirmed. Capabilities are built once in the constructor, so a change in confirmation needs
 * a new instance.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Nothing;

public sealed class NothingProfile : IControllableProfile
{
    /// <summary>
    /// Shared by every instance, but exposed only once noise control is confirmed, so callers see
    /// no modes before then.
    /// </summary>
    private static readonly IReadOnlyList<NoiseControlOption> Options = [
        new NoiseControlOption(NoiseControlMode.Off, null, "Off", "NoiseMode_Off", CapabilitySupport.Supported),
        new NoiseControlOption(NoiseControlMode.NoiseCancellation, null, "Noise cancelling", "NoiseMode_NoiseCancellation", CapabilitySupport.Supported),
        new NoiseControlOption(NoiseControlMode.Transparency, null, "Transparency", "NoiseMode_Transparency", CapabilitySupport.Supported),
        new NoiseControlOption(NoiseControlMode.NoiseCancellation, "medium", "Medium", "NoiseLevel_Medium", CapabilitySupport.Supported),
        new NoiseControlOption(NoiseControlMode.NoiseCancellation, "low", "Low", "NoiseLevel_Low", CapabilitySupport.Supported),
        new NoiseControlOption(NoiseControlMode.Adaptive, null, "Adaptive", "NoiseMode_Adaptive", CapabilitySupport.Supported),
    ];
    private const string Evidence = "HeyBuds Nothing / CMF port (swift-nothing-ear, nothing-x-macos protocol facts); not hardware verified.";
    internal NothingProfile(NothingModel model, bool noiseConfirmed = false, bool eqConfirmed = false)
    {
        Model = model;
        NoiseConfirmed = noiseConfirmed;
        EqConfirmed = eqConfirmed;
        // The confirmation flags choose between Supported and Unknown, never Unsupported, so
        // unconfirmed features stay open rather than ruled out.
        Capabilities = DeviceCapabilities.CreateBuilder().Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported, Evidence).Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported, Evidence)
            .Set(DeviceCapability.NoiseCancellation, noiseConfirmed ? CapabilitySupport.Supported : CapabilitySupport.Unknown, Evidence)
            .Set(DeviceCapability.Equalizer, eqConfirmed ? CapabilitySupport.Supported : CapabilitySupport.Unknown, Evidence)
            .Set(DeviceCapability.AutoPowerOff, CapabilitySupport.Supported, Evidence)
            .Set(DeviceCapability.InEarDetection, CapabilitySupport.Unsupported, "Not offered by the HeyBuds profile.")
            .Set(DeviceCapability.GamingMode, CapabilitySupport.Unsupported, "Not offered by the HeyBuds profile.")
            .Set(DeviceCapability.CustomEqualizer, CapabilitySupport.Unsupported, "Advanced / custom EQ is not implemented.").Build();
    }
    internal NothingModel Model { get; }
    internal bool NoiseConfirmed { get; }
    internal bool EqConfirmed { get; }
    /// <summary>
    /// Returns this same instance when neither flag changes, so reference equality shows whether
    /// anything moved. Otherwise it builds a new profile, because Capabilities cannot change after
    /// construction.
    /// </summary>
    internal NothingProfile WithConfirmed(bool noise, bool eq) => noise != NoiseConfirmed || eq != EqConfirmed ? new NothingProfile(Model, noise, eq) : this;
    public string Brand => "nothing"; public bool IsGeneric => false; public string ModelId => Model.ModelId; public string DisplayName => Model.DisplayName; public string ImageKey => ModelId;
    /// <summary>
    /// A model reporting a single battery is presented as headphones rather than a pair of earbuds.
    /// </summary>
    public DeviceForm Form => Model.SingleBattery ? DeviceForm.Headphones : DeviceForm.Earbuds;
    public IDeviceCapabilities Capabilities { get; }
    public IReadOnlyList<NoiseControlOption> NoiseControlOptions => NoiseConfirmed ? Options : Array.Empty<NoiseControlOption>();
    /// <summary>
    /// Preset ids are positional: the indexed Select replaces each model id with its position in
    /// PresetIds, so the third preset gets id "2" whatever its model id. The resource key appends
    /// the label with its spaces removed, so "Bass Boost" ends in "BassBoost".
    /// </summary>
    public IReadOnlyList<EqualizerPreset> EqualizerPresets => EqConfirmed ? [.. Model.PresetIds.Select(id => Model.PresetLabel(id)).Select((label, id) => new EqualizerPreset(id.ToString(), label, "Nothing_Eq_" + label.Replace(" ", "", StringComparison.Ordinal), CapabilitySupport.Supported))] : [];
    public IReadOnlyList<Guid> ControlServiceUuids => [NothingModel.ServiceId];
    /// <summary>
    /// Scores 100 only when looking up the advertised name returns this very model instance; any
    /// other result, including a different model with equal data, scores 0.
    /// </summary>
    public int MatchScore(DeviceIdentity identity) => ReferenceEquals(NothingModel.Named(identity.Name), Model) ? 100 : 0;
    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context) => new NothingDeviceController(channel, context, this);
    public override string ToString() => ModelId;
}
