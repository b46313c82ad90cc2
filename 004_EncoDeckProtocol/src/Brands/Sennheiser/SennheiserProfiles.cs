/*
 * Lists the supported models as profile objects. Each profile is built from a short id, a display
 * name, a boolean, a set of SennheiserTraits flags and a list of extra name strings. Create builds
 * fresh instances on every call. Shared trait combinations are kept as constants, and several
 * models carry SennheiserTraits.None or no extra names.
 */
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Sennheiser;

/// <summary>
/// Record of per-feature booleans plus an optional equalizer spec. Every member defaults to false
/// or null, so an instance built with no arguments has every feature off.
/// </summary>
internal sealed record SennheiserLive(
    bool Noise = false, bool StatusNoise = false, bool Wind = false, bool Adaptive = false,
    bool SmartPause = false, bool LowLatency = false, bool Gestures = false,
    BandEqualizerSpec? Equalizer = null, bool PairedDevices = false, bool Find = false);

public static class SennheiserProfiles
{
    /// <summary>
    /// Combination of the status-noise, equalizer and paired-device traits.
    /// </summary>
    private const SennheiserTraits Headband = SennheiserTraits.StatusNoise | SennheiserTraits.Equalizer | SennheiserTraits.PairedDevices;
    /// <summary>
    /// Trait set used by MOMENTUM 5. The MOMENTUM 4 entry spells out the same flags and adds Slider
    /// and ConnectPaired.
    /// </summary>
    private const SennheiserTraits Momentum = SennheiserTraits.StatusNoise | SennheiserTraits.TransparencyNeedsAnc
                  | SennheiserTraits.AntiWind | SennheiserTraits.Adaptive | SennheiserTraits.SmartPause
                  | SennheiserTraits.Equalizer | SennheiserTraits.Podcast | SennheiserTraits.PairedDevices;

    /// <summary>
    /// Entries come back in the order listed. The third argument is true for MOMENTUM TW 3 and
    /// every entry after it, and false for those before. MOMENTUM TW 4 is the only entry with the
    /// Gestures, LowLatency and Find traits, and it lists two extra names.
    /// </summary>
    public static IReadOnlyList<IDeviceProfile> Create() =>
    [
        new SennheiserProfile("m4", "MOMENTUM 4", false,
            SennheiserTraits.Slider | SennheiserTraits.StatusNoise | SennheiserTraits.TransparencyNeedsAnc
            | SennheiserTraits.AntiWind | SennheiserTraits.Adaptive | SennheiserTraits.SmartPause
            | SennheiserTraits.Equalizer | SennheiserTraits.Podcast | SennheiserTraits.PairedDevices
            | SennheiserTraits.ConnectPaired, ["MOMENTUM 4 Wireless"]),
        new SennheiserProfile("m5", "MOMENTUM 5", false, Momentum, ["MOMENTUM 5 Wireless"]),
        new SennheiserProfile("ac1", "ACCENTUM", false,
            SennheiserTraits.Slider | SennheiserTraits.StatusNoise | SennheiserTraits.PairedDevices,
            ["ACCENTUM Wireless"]),
        new SennheiserProfile("acp1", "ACCENTUM Plus", false,
            SennheiserTraits.Slider | SennheiserTraits.StatusNoise | SennheiserTraits.AntiWind
            | SennheiserTraits.Adaptive | SennheiserTraits.SmartPause | SennheiserTraits.Equalizer
            | SennheiserTraits.PairedDevices, ["ACCENTUM Plus Wireless"]),
        new SennheiserProfile("hdb630", "HDB 630", false,
            SennheiserTraits.StatusNoise | SennheiserTraits.TransparencyNeedsAnc | SennheiserTraits.AntiWind
            | SennheiserTraits.Adaptive | SennheiserTraits.SmartPause | SennheiserTraits.Equalizer
            | SennheiserTraits.PairedDevices, []), new SennheiserProfile("tw3", "MOMENTUM TW 3", true, SennheiserTraits.None,
            ["MOMENTUM True Wireless 3"]),
        new SennheiserProfile("tw4", "MOMENTUM TW 4", true, SennheiserTraits.StatusNoise | SennheiserTraits.AntiWind
                                                            | SennheiserTraits.SmartPause | SennheiserTraits.LowLatency | SennheiserTraits.Gestures
                                                            | SennheiserTraits.Equalizer | SennheiserTraits.PairedDevices | SennheiserTraits.Find,
            ["MOMENTUM TW4", "MOMENTUM True Wireless 4"]),
        new SennheiserProfile("atw1", "ACCENTUM True Wireless", true, SennheiserTraits.None, ["ACCENTUM TW"]),
        new SennheiserProfile("msport1", "MOMENTUM Sport", true, SennheiserTraits.None, []),
        new SennheiserProfile("cx200", "CX True Wireless", true, SennheiserTraits.None, []), new SennheiserProfile("cx200sports", "SPORT True Wireless", true, SennheiserTraits.None, []),
        new SennheiserProfile("cx400ii", "CX Plus True Wireless", true, SennheiserTraits.None, ["CX Plus SE True Wireless"]),
        new SennheiserProfile("cx500", "CX 500", true, SennheiserTraits.None, []),
    ];
}
