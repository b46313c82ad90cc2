/*
 * Holds a bud's band-equalizer facts: its gain range with a scale factor that defaults to 10, and
 * built-in curve presets given as gains per band with a variant number.
 */
namespace EncoDeck.Core.Profiles;

/// <summary>
/// Device facts for the band equalizer path.
/// </summary>
public sealed record BandEqualizerSpec(int MinGain, int MaxGain, int GainScale = 10)
{
    public IReadOnlyList<BandCurvePreset> Presets { get; init; } = [];

    /// <summary>The bud only takes band writes; it never reports its curve back.</summary>
    public bool WriteOnly { get; init; }
}

public sealed record BandCurvePreset(string LabelKey, int Variant, IReadOnlyList<int> Gains);
