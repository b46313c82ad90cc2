namespace EncoDeck.Core.State;

/// Range and current level of the bass engine.
public sealed record BassEngineState(
    int Min,
    int Max,
    int Current);
