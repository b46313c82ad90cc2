/*
 * Result of a suppress or restore call, with an optional inspection snapshot.
 */
namespace EncoDeck.Bluetooth.LeAudio;

public sealed record LeAudioEndpointResult(
    LeAudioEndpointOutcome Outcome,
    string? Detail = null,
    LeAudioEndpointInspection? Inspection = null);
