/*
 * Per-earbud types shared by the device state: which earbud a reading refers to, one earbud's
 * battery and charging, and the LE Audio bonding and connection of each earbud slot.
 */
namespace EncoDeck.Core.State;

/// <summary>Which earbud a reading refers to.</summary>
public enum Side
{
    /// <summary>
    /// Each value matches one of the four earbud properties on DeviceState, which are set and read
    /// independently of each other.
    /// </summary>
    Left,
    Right,
    Primary,
    Secondary
}

/// <summary>State of one earbud, distinct from the headset.</summary>
/// <remarks>
/// Charging is per-earbud AND for the case; the two are independent.
/// Battery and wear are optional because the device may omit them.
/// </remarks>
public sealed record EarbudState(
    Side Side,
    Observed<int>? Battery,
    Observed<bool>? Charging)
{
    /// <summary>
    /// Only the battery is tested, so a bud with a charging reading but no battery still reports
    /// false.
    /// </summary>
    public bool HasBattery => Battery is not null;
}

/// <summary>
/// LE Audio bonding and connection per earbud slot.
/// </summary>
/// <remarks>
/// LE Audio is what makes wear readable (wear supersedes the legacy
/// high-trust source), so "both earbuds connected" is a real state, not
/// an assumption. This is a value object separate from the BR/EDR link
/// on <see cref="DeviceRuntime"/>, which is true only for one peer.
/// Vendor ranges are not proof of LE Audio.
/// </remarks>
public sealed record LeAudioLinkState(
    bool PrimaryBonded,
    bool PrimaryConnected,
    bool SecondaryBonded,
    bool SecondaryConnected)
{
    /// <summary>
    /// Shared default for DeviceState, meaning no slot is bonded or connected; every count below is
    /// then zero.
    /// </summary>
    public static LeAudioLinkState Empty { get; } = new(false, false, false, false);

    /// <summary>
    /// Each flag adds one, so the counts range from 0 to 2; PrimaryBonded true with SecondaryBonded
    /// false gives 1.
    /// </summary>
    public int BondedEarbuds => (PrimaryBonded ? 1 : 0) + (SecondaryBonded ? 1 : 0);
    public int ConnectedEarbuds => (PrimaryConnected ? 1 : 0) + (SecondaryConnected ? 1 : 0);
    public bool BothConnected => PrimaryConnected && SecondaryConnected;
}
