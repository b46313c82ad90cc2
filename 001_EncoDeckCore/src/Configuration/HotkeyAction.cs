/*
 * Actions a global hotkey can run, all concerning noise control.
 */
namespace EncoDeck.Core.Configuration;

public enum HotkeyAction
{
    ToggleNoise,
    CycleNoise,
    NoiseCancellation,
    Adaptive,
    Transparency,
    NoiseOff
}
