/*
 * What LeAudioPairing reports: the stage a switch is in (through IProgress), how it ended, and the
 * result that carries the ending with its detail and the last audio endpoint inspection.
 */
namespace EncoDeck.Bluetooth.LeAudio;

/// <summary>Steps of a switch to or from LE Audio, in the order they are reported.</summary>
public enum LeAudioPairingStage
{
    DisablingMultipoint,
    WaitingForPairingMode,
    RemovingPairings,
    WaitingForCleanup,
    PairingPrimary,
    ReportingLeTransport,
    PairingSecondary,
    WaitingForLinks,
    ChangingWindowsAudio,
    ReconnectingLeAudio,
    RestoringClassicAudio,
    WaitingForAudio
}

/// <summary>How a switch, transport change or removal ended.</summary>
public enum LeAudioPairingOutcome
{
    MultipointNotDisabled,
    PairingModeNotSeen,
    PairingFailed,
    PrimaryOnly,
    PairedWaitingForLinks,
    PairedWithClassicAudio,
    PairedButLeAudioEndpointMissing,
    Paired,
    NotSetUp,
    NeedsServiceAccess,
    ClassicRestored,
    ClassicAudioEndpointRestoreFailed,
    Removed
}

public sealed record LeAudioPairingResult(
    LeAudioPairingOutcome Outcome,
    string? Detail = null,
    LeAudioEndpointInspection? Inspection = null);

/// <summary>
/// Windows' Bluetooth audio transport preference, read and written as an int through the audio
/// service's slots.
/// </summary>
public enum AudioTransportPreference
{
    Classic = 0,
    LeAudio = 1
}
