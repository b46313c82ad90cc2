/*
 * Records one earbud pair's bond and connection flags, from which BothConnected is computed.
 */
namespace EncoDeck.Bluetooth.LeAudio;

/// <summary>
/// Snapshot of the bond and connection state of a paired LE Audio device:
/// primary and secondary bonds, the classic bond, and the inspected audio endpoints.
/// </summary>
public sealed record LeAudioBondState(bool PrimaryBonded, bool PrimaryConnected, bool SecondaryBonded, bool ClassicBonded)
{
    /// <summary>
    /// Set only through an initializer, so it stays false unless given.
    /// </summary>
    public bool SecondaryConnected { get; init; }

    /// <summary>
    /// Computed on each read, so it follows later init changes.
    /// </summary>
    public bool BothConnected => PrimaryConnected && SecondaryConnected;

    public LeAudioEndpointInspection AudioEndpoints { get; init; }
}
