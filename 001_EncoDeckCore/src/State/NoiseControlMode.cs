/*
 * Noise control modes. Off is value 0, so the default is Off.
 */
namespace EncoDeck.Core.State;

public enum NoiseControlMode
{
    Off,
    NoiseCancellation,
    Transparency,
    Adaptive
}
