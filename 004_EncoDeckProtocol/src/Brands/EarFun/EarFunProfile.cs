/*
 * Adapts one catalog model into the app's device profile, deriving everything from the model
 * record. The capability table, toggle list, noise options, gesture slots and band equalizer are
 * recomputed on every property read rather than cached. Fixed capabilities are always supported,
 * and feature-gated ones come from the model's Has checks. Name matching is all-or-nothing, and
 * each controller is created for one channel with this profile passed in.
 */
namespace EncoDeck.Protocol.Brands.EarFun;

using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

/// <summary>One EarFun model as a device profile.</summary>
#pragma warning disable CA1724, MA0048
public sealed class EarFunProfile(EarFunModel model, System.Collections.Generic.IReadOnlySet<ushort>? observed = null)
#pragma warning restore CA1724, MA0048
    : IControllableProfile, IBrandGestureProfile, IBandEqualizerProfile
{
    /// <summary>Evidence note attached to every capability.</summary>
    private const string Evidence = "EarKit protocol port, by model.";

    /// <summary>The model this profile describes.</summary>
    public EarFunModel Model { get; } = model;

    /// <inheritdoc />
    public string Brand => "earfun";

    /// <inheritdoc />
    public bool IsGeneric => false;

    /// <summary><see cref="EarFunModel.ModelId"/>.</summary>
    public string ModelId => Model.ModelId;

    /// <inheritdoc />
    public string DisplayName => Model.Name;

    /// <inheritdoc />
    public string ImageKey => ModelId;

    /// <inheritdoc />
    public DeviceForm Form => Model.Headphones ? DeviceForm.Headphones : DeviceForm.Earbuds;

    /// <inheritdoc />
    public System.Collections.Generic.IReadOnlyList<System.Guid> ControlServiceUuids => [new System.Guid("00001101-0000-1000-8000-00805f9b34fb")];

    /// <inheritdoc />
    public bool ManagesLeAudioLink => false;

    /// <inheritdoc />
    public bool Confirmed(ushort command) => observed?.Contains(command) ?? false;

    /// <inheritdoc />
    public System.Collections.Generic.IReadOnlyList<BrandGestureSlot> GestureSlots => EarFunGestures.Slots(Model);

    /// <inheritdoc />
    public IDeviceCapabilities Capabilities
    {
        get
        {
            // Battery, device info, equalizer and firmware version are marked supported for every
            // model, whatever its feature string says.
            var b = DeviceCapabilities.CreateBuilder()
                .Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported, Evidence)
                .Set(DeviceCapability.FirmwareInformation, CapabilitySupport.Supported, Evidence)
                .Set(DeviceCapability.Equalizer, CapabilitySupport.Supported, Evidence)
                .Set(DeviceCapability.FirmwareInformation, CapabilitySupport.Supported, Evidence);
            // Each pair maps a capability to the feature key checked by Has. Every listed
            // capability is set explicitly, so a missing key yields Unsupported instead of leaving
            // the capability unset. For example, a model with no "noise" token gets NoiseCancellation
            // Unsupported, and "keys" is false only for HP1000.
            foreach (var (cap, feature) in new[]
            {
                (DeviceCapability.NoiseCancellation, "noise"), (DeviceCapability.GamingMode, "game"),
                (DeviceCapability.DualDeviceConnection, "dual"), (DeviceCapability.InEarDetection, "ear"),
                (DeviceCapability.PromptVolume, "prompt"), (DeviceCapability.FindMyEarbuds, "find"),
                (DeviceCapability.SpatialAudio, "spatial"), (DeviceCapability.TouchCustomization, "keys"),
                (DeviceCapability.Ldac, "ldac"),
            })
            {
                b.Set(cap, Model.Has(feature) ? CapabilitySupport.Supported : CapabilitySupport.Unsupported, Evidence);
            }

            return b.Build();
        }
    }

    /// <inheritdoc />
    public System.Collections.Generic.IReadOnlyCollection<DeviceToggle> Toggles
    {
        get
        {
            // A new list is built on each read, in a fixed order: game mode, dual connection, in-ear
            // detection, then the codec toggles from the settings table. Empty arrays keep a
            // missing feature from adding anything.
            var t = new System.Collections.Generic.List<DeviceToggle>();
            t.AddRange(Model.Has("game") ? new[] { DeviceToggle.GamingMode } : []);
            t.AddRange(Model.Has("dual") ? new[] { DeviceToggle.DualDeviceConnection } : []);
            t.AddRange(Model.Has("ear") ? new[] { DeviceToggle.InEarDetection } : []);
            t.AddRange(EarFunSettings.CodecBits(Model).Keys);
            return t;
        }
    }

    /// <inheritdoc />
    public System.Collections.Generic.IReadOnlyList<NoiseControlOption> NoiseControlOptions => [.. EarFunSettings.NoiseModes(Model).Select(p => new NoiseControlOption(
        p.Level.Mode,
        p.Level.LevelId,
        p.Name,
        p.SemanticId,
        CapabilitySupport.Supported))];

    /// <summary>EarFun models have no preset EQ, only the slider equalizer (see <see cref="BandEqualizer"/>).</summary>
    public System.Collections.Generic.IReadOnlyList<EqualizerPreset> EqualizerPresets { get; } = [];

    /// <inheritdoc />
    public BandEqualizerSpec? BandEqualizer => EarFunEqualizer.Spec(Model);

    /// <inheritdoc />
    public int MatchScore(DeviceIdentity identity) => EarFunProfiles.Named(identity.Name) == Model ? 100 : 0;

    /// <inheritdoc />
    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context) => new EarFunDeviceController(channel, context, this);
}
