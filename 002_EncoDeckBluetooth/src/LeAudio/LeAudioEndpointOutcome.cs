/*
 * Outcomes reported by suppressing or restoring the Classic endpoints.
 */
namespace EncoDeck.Bluetooth.LeAudio;

public enum LeAudioEndpointOutcome
{
    Enabled,
    AlreadyLeAudioOnly,
    Disabled,
    NothingToRestore,
    BlockedLeAudioEndpointMissing,
    BlockedLeLinks,
    Ambiguous,
    Failed
}
