namespace EncoDeck.Core.State;

/// State of the LE Audio switch.
public sealed record LeAudioSwitchState(
    bool Enabled,
    bool Owner,
    bool ResetFlag);
