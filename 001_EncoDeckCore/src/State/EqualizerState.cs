namespace EncoDeck.Core.State;

/// <summary>
/// A normalized EQ state. The device's raw value is a shared EQ-mode number (Bass Boost /
/// Pop / Rock, etc. - see <c>EqMode</c>), so it is kept as <see cref="RawPresetValue" /> and
/// resolved to <see cref="ActivePresetId" /> through the model capability profile.
/// </summary>
public sealed record EqualizerState(
    string ActivePresetId,
    int? RawPresetValue,
    IReadOnlyList<int>? Bands = null);
