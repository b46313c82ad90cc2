/*
 * Carries one classification from Inspect together with the endpoints it chose, and derives yes/no
 * answers from them. LeAudioRenderPresent demands a known, active, enabled LE endpoint; the
 * Classic checks treat unknown state as not disabled.
 */
namespace EncoDeck.Bluetooth.LeAudio;

public sealed record LeAudioEndpointInspection(
    LeAudioAudioEndpointState State,
    AudioEndpointInfo? LeAudioRender = null,
    AudioEndpointInfo? ClassicA2dpRender = null,
    AudioEndpointInfo? ClassicHfpRender = null,
    string? Detail = null)
{
    public bool LeAudioRenderPresent => LeAudioRender is
    {
        IsDisabled: false,
        IsActive: true,
        IsStateKnown: true
    };

    public bool ClassicA2dpPresent => ClassicA2dpRender is not null;

    public bool ClassicA2dpDisabled => ClassicA2dpRender?.IsDisabled == true;

    public bool HasResidualClassicAudio => ClassicA2dpRender is { IsDisabled: false } ||
                                           ClassicHfpRender is { IsDisabled: false };
}
