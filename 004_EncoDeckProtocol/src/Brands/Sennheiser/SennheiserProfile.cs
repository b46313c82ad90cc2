/*
 * Describes one Sennheiser model. It matches Bluetooth names against the model name and its
 * aliases, and reports capabilities, toggles, noise options and equalizer presets. Static traits
 * decide which notification features are registered. A separate SennheiserLive snapshot gates what
 * is advertised as usable. WithLive swaps in a new snapshot by building a fresh profile, so an
 * instance never changes after construction. CreateController hands this profile and its form to
 * the controller.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Sennheiser;

/// <summary>
/// Sennheiser GAIA v3 models, identified by the Bluetooth name reported
/// by the firmware or one of the model's aliases.
/// </summary>
public sealed class SennheiserProfile : IControllableProfile, IBandEqualizerProfile
{
    private readonly string _code;
    private readonly string _name;
    private readonly bool _earbuds;
    private readonly string[] _aliases;
    private readonly SennheiserLive _live;

    internal SennheiserProfile(string code, string name, bool earbuds, SennheiserTraits traits,
        string[] aliases, SennheiserLive? live = null)
    {
        _code = code;
        _name = name;
        _earbuds = earbuds;
        Traits = traits;
        _aliases = aliases;
        // Without a snapshot, every live flag is false and the equalizer spec is null. Every
        // live-gated capability then reports Unsupported and the option lists come back empty;
        // only battery level stays Supported.
        _live = live ?? new SennheiserLive(false, false, false, false, false, false, false, null, false, false);
    }

    internal SennheiserTraits Traits { get; }

    public string Brand => "sennheiser";
    public string ModelId => "sennheiser-" + _code;
    public string DisplayName => _name;
    public string ImageKey => ModelId;
    public DeviceForm Form => _earbuds ? DeviceForm.Earbuds : DeviceForm.Headphones;
    public bool IsGeneric => false;
    /// <summary>
    /// Exact, case-sensitive comparison against the internal code, not the display name.
    /// </summary>
    public bool IsTw4 => _code == "tw4";
    public bool CanConnectPairedDevices
        => _live.PairedDevices && Traits.HasFlag(SennheiserTraits.ConnectPaired);
    public BandEqualizerSpec? BandEqualizer => _live.Equalizer;

    /// <summary>
    /// Returns this same instance when the snapshot compares equal with ==, so callers can use
    /// reference equality to see whether anything changed.
    /// </summary>
    internal SennheiserProfile WithLive(SennheiserLive live) => live == _live
        ? this : new SennheiserProfile(_code, _name, _earbuds, Traits, _aliases, live);

    // Device-side notification features to register, by traits.
    internal IReadOnlyList<byte> NotificationFeatures
    {
        get
        {
            // The StatusNoise trait alone drives feature 12, and it also adds feature 13, which
            // Slider can add too.
            var hasVoiceControl = Traits.HasFlag(SennheiserTraits.StatusNoise);
            // Feature 3 is always registered and the rest follow in ascending order. For example,
            // traits of only Equalizer give [3, 4, 8], and only Slider gives [3, 13].
            var features = new List<byte> { 3 };
            if (Traits.HasFlag(SennheiserTraits.Equalizer)
                || Traits.HasFlag(SennheiserTraits.LowLatency))
            {
                features.Add(4);
            }

            if (Traits.HasFlag(SennheiserTraits.Equalizer)) features.Add(8);
            if (Traits.HasFlag(SennheiserTraits.PairedDevices)) features.Add(10);
            if (hasVoiceControl) features.Add(12);
            if (hasVoiceControl || Traits.HasFlag(SennheiserTraits.Slider)) features.Add(13);
            if (Traits.HasFlag(SennheiserTraits.Find)) features.Add(22);
            return features;
        }
    }

    public IReadOnlyCollection<DeviceToggle> Toggles
    {
        get
        {
            var smartPause = _live.SmartPause ? [DeviceToggle.InEarDetection] : Array.Empty<DeviceToggle>();
            var lowLatency = _live.LowLatency ? [DeviceToggle.LowLatency] : Array.Empty<DeviceToggle>();
            // InEarDetection (Smart Pause) comes before LowLatency; the result is empty when neither live flag is
            // set.
            return [.. smartPause, .. lowLatency];
        }
    }

    /// <summary>
    /// Maps a live flag to Supported or Unsupported; no capability here is reported as partially
    /// supported.
    /// </summary>
    private static CapabilitySupport Live(bool ready) => ready ? CapabilitySupport.Supported : CapabilitySupport.Unsupported;

    /// <summary>
    /// Battery level is Supported regardless of the snapshot. Equalizer and BandEqualizer are both
    /// keyed on whether the live equalizer spec exists.
    /// </summary>
    public IDeviceCapabilities Capabilities => DeviceCapabilities.CreateBuilder()
        .Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported, "GAIA v3 battery query 0x0603.")
        .Set(DeviceCapability.InEarDetection, Live(_live.SmartPause),
            "Smart Pause 0x080C/0x080D; valid live readback required.")
        .Set(DeviceCapability.GamingMode, Live(_live.LowLatency),
            "TW4 device-side low latency; valid live readback required.")
        .Set(DeviceCapability.TouchCustomization, Live(_live.Gestures),
            "TW4 per-ear MMI mappings; only read-back slots are writable.")
        .Set(DeviceCapability.NoiseCancellation, Live(_live.Noise),
            _live.StatusNoise
                ? "Independent ANC and transparent-hearing statuses, confirmed by readback."
                : "Headband transparency endpoints only after valid live readback; no ANC-off command is inferred.")
        .Set(DeviceCapability.NoiseCancellationLevel, Live(_live.Wind),
            "Anti-wind entry of the ANC mode table (0x1A00/0x1A01).")
        .Set(DeviceCapability.AdaptiveNoiseCancellation, Live(_live.Adaptive),
            "Adaptive entry of the ANC mode table (0x1A00/0x1A01).")
        .Set(DeviceCapability.Equalizer, Live(_live.Equalizer is not null),
            "Sound mode 0x0803/0x0804; firmware 3.x and later.")
        .Set(DeviceCapability.CustomEqualizer, Live(_live.Equalizer is not null),
            "User EQ band gains 0x1001/0x1003 in 0.1 dB, confirmed by readback.")
        .Set(DeviceCapability.DualDeviceConnection, Live(_live.PairedDevices),
            "Paired-host list 0x1400/0x1401; connect only where verified.")
        .Set(DeviceCapability.FindMyEarbuds, Live(_live.Find),
            "TW4 per-earbud ring 0x2C02/0x2C01 with state query 0x2C03.")
        .Build();

    /// <summary>
    /// Order is Off (only with StatusNoise), Noise cancelling, Normal and Wind noise reduction
    /// (both only with Wind), Adaptive (only with Adaptive), then Transparency. For example, Noise
    /// and Wind set without StatusNoise or Adaptive gives Noise cancelling, Normal, Wind noise
    /// reduction, Transparency. The two extra Noise-mode entries differ by their "normal" and
    /// "anti-wind" keys.
    /// </summary>
    public IReadOnlyList<NoiseControlOption> NoiseControlOptions => !_live.Noise
        ? Array.Empty<NoiseControlOption>()
        : [
            .. _live.StatusNoise
                ? new[] { new NoiseControlOption(NoiseControlMode.Off, null, "Off",
                    "NoiseMode_Off", CapabilitySupport.Supported) }
                : Array.Empty<NoiseControlOption>(),
            new NoiseControlOption(NoiseControlMode.NoiseCancellation, null, "Noise cancelling",
                "NoiseMode_NoiseCancellation", CapabilitySupport.Supported),
            .. _live.Wind
                ? new[] { new NoiseControlOption(NoiseControlMode.NoiseCancellation, "normal", "Normal",
                    "Sennheiser_NormalAnc", CapabilitySupport.Supported) }
                : Array.Empty<NoiseControlOption>(),
            .. _live.Wind
                ? new[] { new NoiseControlOption(NoiseControlMode.NoiseCancellation, "anti-wind",
                    "Wind noise reduction", "NoiseLevel_AntiWind", CapabilitySupport.Supported) }
                : Array.Empty<NoiseControlOption>(),
            .. _live.Adaptive
                ? new[] { new NoiseControlOption(NoiseControlMode.Adaptive, null, "Adaptive",
                    "NoiseMode_Adaptive", CapabilitySupport.Supported) }
                : Array.Empty<NoiseControlOption>(),
            new NoiseControlOption(NoiseControlMode.Transparency, null, "Transparency",
                "NoiseMode_Transparency", CapabilitySupport.Supported),
        ];

    /// <summary>
    /// Presets exist only with a live equalizer spec. Off maps to "sennheiser-sound-0", and Podcast
    /// maps to "sennheiser-sound-2" when the trait allows it. Podcast is gated by traits, not by
    /// the live snapshot.
    /// </summary>
    public IReadOnlyList<EqualizerPreset> EqualizerPresets => _live.Equalizer is null
        ? Array.Empty<EqualizerPreset>()
        : [
            new EqualizerPreset(SoundModePreset(0), "Off", "Sennheiser_EqOff",
                CapabilitySupport.Supported, EditableBands: false),
            .. Traits.HasFlag(SennheiserTraits.Podcast)
                ? new[] { new EqualizerPreset(SoundModePreset(2), "Podcast", "Sennheiser_EqPodcast",
                    CapabilitySupport.Supported, EditableBands: false) }
                : Array.Empty<EqualizerPreset>(),
        ];

    internal static string SoundModePreset(int mode) => "sennheiser-sound-" + mode;

    /// <summary>
    /// A new list is built on each access, with the GATT service id last.
    /// </summary>
    public IReadOnlyList<Guid> ControlServiceUuids =>
    [
        new Guid("a2129ff3-081b-4c45-8afe-469d9c4842ec"),
        GattServiceId,
    ];

    /// <summary>Sennheiser GAIA GATT service uuid.</summary>
    public static Guid GattServiceId { get; } = new("63331337-23c1-11e5-b696-feff819cdc9f");

    public int MatchScore(DeviceIdentity identity)
    {
        // Only Bluetooth identities can match; all others score 0.
        if (identity.Transport != DeviceTransport.Bluetooth) return 0;
        var actual = Normalize(identity.Name);
        // The score is all or nothing: 100 if any of the name or aliases matches, with or without
        // a "Sennheiser " prefix, otherwise 0. For example, a reported name of "SENNHEISER Model-A
        // 2" normalizes to "sennheisermodela2" and matches a model named "Model-A 2".
        return new[] { _name }.Concat(_aliases).Any(n => actual == Normalize(n) || actual == Normalize("Sennheiser " + n)) ? 100 : 0;
    }

    /// <summary>
    /// Lower-cases with invariant culture and keeps only letters and digits, so spaces, hyphens and
    /// punctuation never affect a match.
    /// </summary>
    private static string Normalize(string value) => new(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// The controller receives this profile, so it sees the traits and live snapshot current at
    /// creation time.
    /// </summary>
    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context)
        => new SennheiserController(channel, context, this, _earbuds);
}
