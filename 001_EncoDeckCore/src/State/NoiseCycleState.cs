namespace EncoDeck.Core.State;

/// Noise-control mode bits for each ear.
public sealed record NoiseCycleState(
    uint LeftMask,
    uint RightMask);
