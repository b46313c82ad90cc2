namespace EncoDeck.Protocol.Oppo.Models;

/// <summary>
/// The customizable-EQ curve: its band frequencies, the allowed gain range and
/// the number of presets.
/// </summary>
public sealed record OppoCustomEqualizerSpec(
    IReadOnlyList<int> BandFrequencies,
    int MinGain,
    int MaxGain,
    int MaxPresets);
