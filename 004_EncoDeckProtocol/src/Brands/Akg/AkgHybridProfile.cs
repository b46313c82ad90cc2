/*
 * Describes the AKG N5 Hybrid (earbuds) and N9 Hybrid (headphones) to the device layer. It claims
 * matching Classic devices by name, builds their controller, and turns the controller's last
 * noise-control probe into capabilities and options. The controller replaces the profile with a
 * new one whenever the probe changes, so these properties are derived from Anc on each read and
 * need no mutable state.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Akg;

/// <summary>Where the noise-control probe stands; NotProbed is the default.</summary>
public enum AkgAncStatus
{
    NotProbed,
    NeedsOptIn,
    Ready,
    Failed,
}

/// <summary>
/// ANC probe outcome on AKG Hybrid bands.
/// </summary>
public sealed record AkgAncProbe(AkgAncStatus Status, bool Ambient = false, string Detail = "")
{
    /// <summary>
    /// The starting outcome for a profile created before any probe, shown as Unknown support.
    /// </summary>
    public static AkgAncProbe NotProbed { get; } = new(AkgAncStatus.NotProbed);
}

// `earbuds` = true selects the N5 Hybrid; false, the N9 Hybrid.
public sealed class AkgHybridProfile(bool earbuds, AkgAncProbe? anc = null) : IControllableProfile
{
    public AkgAncProbe Anc { get; } = anc ?? AkgAncProbe.NotProbed;
    public string Brand => "akg";
    public string ModelId => earbuds ? "akg-n5hybrid" : "akg-n9hybrid";
    public string DisplayName => earbuds ? "AKG N5 Hybrid" : "AKG N9 Hybrid";
    public string ImageKey => ModelId;
    public DeviceForm Form => earbuds ? DeviceForm.Earbuds : DeviceForm.Headphones;
    public bool IsGeneric => false;

    /// <summary>
    /// Noise-control support follows the probe: Ready is Supported, NeedsOptIn is Experimental,
    /// Failed is Unsupported and NotProbed is Unknown. The note is the probe's Detail except for
    /// the two fixed texts.
    /// </summary>
    public IDeviceCapabilities Capabilities => DeviceCapabilities.CreateBuilder()
        .Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported,
            "RACE battery 0x0CD6 / charging 0x0009 / case 0x000B, observed on a real N9 Hybrid (example-user/example-app); Windows validation pending.")
        .Set(DeviceCapability.ChargingStatus, CapabilitySupport.Supported,
            "RACE GET_CHARGE_INFO 0x0009 per role.")
        .Set(DeviceCapability.NoiseCancellation, Anc.Status switch
        {
            AkgAncStatus.Ready => CapabilitySupport.Supported,
            AkgAncStatus.NeedsOptIn => CapabilitySupport.Experimental,
            AkgAncStatus.Failed => CapabilitySupport.Unsupported,
            _ => CapabilitySupport.Unknown,
        }, Anc.Status switch
            {
                AkgAncStatus.NotProbed => "Queried once the headset is connected and the experimental features are enabled.",
                AkgAncStatus.NeedsOptIn => "Experimental: enable the AKG Hybrid experimental features, then reconnect, to query noise control (Airoha RACE 0x0901 module 5 / 0x0E06; not yet confirmed on an AKG headset).",
                _ => Anc.Detail,
            })
        .Build();

    private static readonly NoiseControlOption OffOption = new(NoiseControlMode.Off, null, "Off", "NoiseMode_Off", CapabilitySupport.Supported);
    private static readonly NoiseControlOption AncOption = new(NoiseControlMode.NoiseCancellation, null, "Noise cancelling", "NoiseMode_NoiseCancellation", CapabilitySupport.Supported);
    private static readonly NoiseControlOption AmbientOption = new(NoiseControlMode.Transparency, null, "Ambient sound", "NoiseMode_Transparency", CapabilitySupport.Supported);

    /// <summary>
    /// No options are offered unless the probe is Ready, and Ambient is added only when the probe
    /// found a known pass-through filter.
    /// </summary>
    public IReadOnlyList<NoiseControlOption> NoiseControlOptions =>
        Anc.Status != AkgAncStatus.Ready
            ? []
            : Anc.Ambient
                ? [OffOption, AncOption, AmbientOption]
                : [OffOption, AncOption];

    public IReadOnlyList<EqualizerPreset> EqualizerPresets => [];
    // The RACE SPP service, the plain SPP service and the RACE GATT service.
    public IReadOnlyList<Guid> ControlServiceUuids => [
        AkgBleUuids.RaceSpp,
        AkgBleUuids.Spp,
        AkgBleUuids.RaceService];

    public int MatchScore(DeviceIdentity identity)
    {
        // Only Classic connections are claimed; a score of 0 means no match.
        if (identity.Transport != DeviceTransport.Bluetooth)
            return 0;

        // Example: "AKG N9 Hybrid" normalizes to akgn9hybrid and matches the headphone profile,
        // and "AKG N5" gives akgn5 and matches the earbud profile; any other name scores 0.
        string name = Normalize(identity.Name);
        string expected = earbuds ? "akgn5" : "akgn9";
        if (name != expected && name != expected + "hybrid")
            return 0;
        return 110;
    }

    /// <summary>
    /// Lowercases with invariant rules and drops spaces, hyphens and every other character that is
    /// not a letter or digit.
    /// </summary>
    private static string Normalize(string value) => new(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context) =>
        new AkgHybridController(channel, context, earbuds);
}
