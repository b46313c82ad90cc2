namespace EncoDeck.Core.State;

/// Summary of the current game-sound preset and the presets supported by current buds.
public sealed record GameSoundState(
    int SelectedType,
    IReadOnlyList<int> SupportedTypes);
