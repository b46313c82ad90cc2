/*
 * Records for a model's noise-control options and equalizer presets; each noise-control option
 * converts to, and recognises, the state it selects.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.State;

namespace EncoDeck.Core.Profiles;

public sealed record NoiseControlOption(
    NoiseControlMode Mode,
    string? LevelId,
    string DisplayName,
    string ResourceKey,
    CapabilitySupport Support)
{
    public NoiseControlState ToState()
    {
        return new NoiseControlState(Mode, LevelId);
    }

    public bool Matches(NoiseControlState state)
    {
        // Both fields must be equal, so a null LevelId matches only a state whose LevelId is also
        // null.
        return state.Mode == Mode && state.LevelId == LevelId;
    }
}

public sealed record EqualizerPreset(
    string Id,
    string DisplayName,
    string ResourceKey,
    CapabilitySupport Support,
    bool EditableBands = false);
