/*
 * Describes one Samsung earbud generation as a controllable profile. The constructor fixes the
 * model and three confirmation flags, then derives a capability table from them. The
 * noise-control, equalizer and toggle lists are rebuilt from the same flags on every read, so they
 * always agree with that table. Matching and display data come from SamsungProfiles, and
 * CreateController hands the channel to a SamsungDeviceController.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Samsung;

/// <summary>Samsung Galaxy Buds SPP profile. Capability evidence comes from HeyBuds/GalaxyBudsClient facts (simulated-device tests only, no hardware verification).</summary>
public sealed class SamsungProfile : IControllableProfile
{
    /// <summary>
    /// Shared evidence text for every capability that has no more specific reason of its own.
    /// </summary>
    private const string Evidence = "Galaxy Buds SPP protocol as implemented by HeyBuds (Budsy / GalaxyBudsClient facts); simulated-device tests only, no hardware verification.";

    /// <summary>
    /// Tuples of preset id, label and localization key. The ids run from "0" to "5" in this order,
    /// and EqualizerPresets projects them unchanged.
    /// </summary>
    internal static readonly (string id, string label, string key)[] Presets =
    [
        ("0", "Normal", "Samsung_Eq_Normal"),
        ("1", "Bass boost", "Samsung_Eq_BassBoost"),
        ("2", "Soft", "Samsung_Eq_Soft"),
        ("3", "Dynamic", "Samsung_Eq_Dynamic"),
        ("4", "Clear", "Samsung_Eq_Clear"),
        ("5", "Treble boost", "Samsung_Eq_TrebleBoost"),
    ];

    /// <summary>Creates a profile; the confirmed flags gate status-derived capabilities on fixture-backed device facts.</summary>
    internal SamsungProfile(SamsungModel model, bool statusConfirmed = false, bool equalizerConfirmed = false, bool ancLevelConfirmed = false)
    {
        Model = model;
        StatusConfirmed = statusConfirmed;
        // The equalizer and ANC-level flags only count when status is confirmed. For example,
        // statusConfirmed false with equalizerConfirmed true still leaves EqualizerConfirmed
        // false.
        EqualizerConfirmed = statusConfirmed && equalizerConfirmed;
        // ANC levels are further restricted to Buds4Pro, so the same arguments on Buds2 always
        // give false.
        AncLevelConfirmed = statusConfirmed && ancLevelConfirmed && model == SamsungModel.Buds4Pro;
        Capabilities = DeviceCapabilities.CreateBuilder()
            .Set(
                DeviceCapability.ChargingStatus,
                model == SamsungModel.Buds4Pro ? CapabilitySupport.Unsupported : CapabilitySupport.Supported,
                model == SamsungModel.Buds4Pro ? "No confirmed charge field for this generation." : "Charge flags on Buds2 revision 10+ / Buds2 Pro revision 11+ only.")
            .Set(DeviceCapability.InEarDetection, Confirmed(StatusConfirmed), Evidence)
            .Set(DeviceCapability.NoiseCancellation, Confirmed(StatusConfirmed), Evidence)
            .Set(DeviceCapability.NoiseCancellationLevel, model == SamsungModel.Buds4Pro ? Confirmed(AncLevelConfirmed) : CapabilitySupport.Unsupported, Evidence)
            .Set(DeviceCapability.Equalizer, Confirmed(EqualizerConfirmed), Evidence)
            .Set(DeviceCapability.FirmwareInformation, CapabilitySupport.Unsupported, "Not implemented.")
            .Build();

        // An unconfirmed feature is reported as Unknown rather than Unsupported.
        static CapabilitySupport Confirmed(bool value) => value ? CapabilitySupport.Supported : CapabilitySupport.Unknown;
    }

    /// <summary>The Samsung generation this profile describes.</summary>
    public SamsungModel Model { get; }

    /// <summary>True when status payload support is confirmed; gates every status-derived capability.</summary>
    internal bool StatusConfirmed { get; }

    /// <summary>True when the equalizer preset getter/setter is confirmed; presets are hidden otherwise.</summary>
    internal bool EqualizerConfirmed { get; }

    /// <summary>True when the Buds4 Pro numeric ANC level setter/status index group is confirmed; level options are hidden otherwise.</summary>
    internal bool AncLevelConfirmed { get; }

    /// <summary>
    /// The profile a status message confirms: any status confirms the status settings, its
    /// equalizer and ANC level confirm theirs, and null clears all three. Returns this same
    /// instance when no flag changes.
    /// </summary>
    internal SamsungProfile WithStatus(SamsungStatus? status)
    {
        var next = new SamsungProfile(Model, status is not null, status?.Equalizer is not null, status?.AncLevel is not null);
        return next.StatusConfirmed == StatusConfirmed && next.EqualizerConfirmed == EqualizerConfirmed
            && next.AncLevelConfirmed == AncLevelConfirmed ? this : next;
    }

    public string Brand => "samsung";

    public bool IsGeneric => false;

    /// <summary>
    /// Buds2 and Buds2Pro have their own arms; any other value falls to the Buds4Pro id.
    /// </summary>
    public string ModelId => Model switch
    {
        SamsungModel.Buds2 => "samsung-buds2",
        SamsungModel.Buds2Pro => "samsung-buds2-pro",
        _ => "samsung-buds4-pro",
    };

    public string DisplayName => SamsungProfiles.DisplayName(Model);

    public string ImageKey => ModelId;

    public DeviceForm Form => DeviceForm.Earbuds;

    public IDeviceCapabilities Capabilities { get; }

    /// <summary>
    /// The touch lock is offered only on confirmed non-Buds4Pro models. Otherwise the list is
    /// empty.
    /// </summary>
    public IReadOnlyCollection<Core.State.DeviceToggle> Toggles =>
        StatusConfirmed && Model != SamsungModel.Buds4Pro
            ? new[] { Core.State.DeviceToggle.TouchControls }
            : Array.Empty<Core.State.DeviceToggle>();

    /// <summary>
    /// The order is Off, noise cancelling, then levels 1–5 when AncLevelConfirmed, then ambient
    /// sound, then Adaptive on Buds4Pro only. Buds4Pro with every flag confirmed gives nine
    /// options, while confirmed Buds2 gives three.
    /// </summary>
    public IReadOnlyList<NoiseControlOption> NoiseControlOptions =>
        StatusConfirmed
            ?
            [
                new(Core.State.NoiseControlMode.Off, null, "Off", "NoiseMode_Off", CapabilitySupport.Supported),
                new(Core.State.NoiseControlMode.NoiseCancellation, null, "Noise cancelling", "NoiseMode_NoiseCancellation", CapabilitySupport.Supported),
                .. AncLevelConfirmed ? Enumerable.Range(1, 5).Select(i => new NoiseControlOption(Core.State.NoiseControlMode.NoiseCancellation, $"level{i}", $"Level {i}", $"Samsung_AncLevel_{i}", CapabilitySupport.Supported)) : Array.Empty<NoiseControlOption>(),
                new(Core.State.NoiseControlMode.Transparency, null, "Ambient sound", "NoiseMode_Transparency", CapabilitySupport.Supported),
                .. Model == SamsungModel.Buds4Pro ? new[] { new NoiseControlOption(Core.State.NoiseControlMode.Adaptive, null, "Adaptive", "NoiseMode_Adaptive", CapabilitySupport.Supported) } : Array.Empty<NoiseControlOption>(),
            ]
            : [];

    /// <summary>
    /// A new list is built from Presets on each access, and it is empty unless the equalizer is
    /// confirmed.
    /// </summary>
    public IReadOnlyList<EqualizerPreset> EqualizerPresets =>
        EqualizerConfirmed ? [ .. Presets.Select(p => new EqualizerPreset(p.id, p.label, p.key, CapabilitySupport.Supported)) ] : [];

    public IReadOnlyList<Guid> ControlServiceUuids => [SamsungProfiles.ServiceId];

    /// <summary>
    /// Scoring is all-or-nothing: 100 when the device name resolves to this profile's model,
    /// otherwise 0.
    /// </summary>
    public int MatchScore(DeviceIdentity identity) => SamsungProfiles.Named(identity.Name) == Model ? 100 : 0;

    /// <summary>
    /// The controller receives a profile built from Model alone, so its confirmation flags stay at
    /// their false defaults.
    /// </summary>
    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context) =>
        new SamsungDeviceController(channel, context, new SamsungProfile(Model));

    public override string ToString() => ModelId;
}
