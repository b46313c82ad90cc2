/*
 * Describes the complete observed state of a paired device as an immutable record: identity
 * strings, headset, case and per-earbud battery and charging, noise and wear controls, and LE
 * Audio slot links. Unreported values stay null, and each reading is an Observed value carrying
 * its time and source, so cache-loaded values can be told apart from live ones. Derived properties
 * classify the connection, and HeadsetBatteryPercent reads across the earbuds. IsContinuationOf
 * holds when this revision is equal to or higher than the other by at most one, so 8
 * continues 7 but 7 does not continue 8.
 */
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;

namespace EncoDeck.Core.State;

/// <summary>
/// Complete observed state of the paired device.
/// </summary>
/// <remarks>
/// Treated as immutable: every change produces a new record, which makes
/// store subscribers and the view events safe to hand to another thread.
/// Values the device did not report are null, never defaulted.
/// </remarks>
public sealed record DeviceState
{
    /// <summary>
    /// Empty has Revision 0, no observations, a Disconnected connection and empty links, so the
    /// first change applied through the store gives Revision 1.
    /// </summary>
    public static DeviceState Empty { get; } = new();

    /// <summary>
    /// Monotonic. Bumped on every applied change so summaries and the
    /// GUI are cheap to compare and never need to lock record internals.
    /// </summary>
    public long Revision { get; init; }

    /// <summary>
    /// Supplies the DeviceId that TryUpdate compares when a caller passes an expected id; while
    /// this is null, every id-checked update is refused.
    /// </summary>
    public DeviceSnapshot? Device { get; init; }
    public DeviceProfile? Profile { get; init; }
    /// <summary>
    /// Defaults to Disconnected, so IsLeAudio and IsLinkUp are both false on a fresh state.
    /// </summary>
    public DeviceConnectionState Connection { get; init; } =
        DeviceConnectionState.Disconnected;

    // Hardware identity
    public Observed<string>? FirmwareVersion { get; init; }
    public Observed<string>? SerialNumber { get; init; }
    public Observed<string>? ProductName { get; init; }
    public Observed<string>? Manufacturer { get; init; }

    // Battery
    public Observed<int>? HeadsetBattery { get; init; }
    public Observed<bool>? HeadsetCharging { get; init; }
    public EarbudState? Left { get; init; }
    public EarbudState? Right { get; init; }
    public EarbudState? Primary { get; init; }
    public EarbudState? Secondary { get; init; }
    public Observed<int>? CaseBattery { get; init; }
    public Observed<bool>? CaseCharging { get; init; }

    // Controls
    public Observed<NoiseControlState>? NoiseControl { get; init; }
    public Observed<WearStatus>? Wear { get; init; }
    public Observed<bool>? SpatialAudio { get; init; }
    public Observed<bool>? AdaptiveVolumeControl { get; init; }
    public Observed<int>? Volume { get; init; }
    /// <summary>
    /// Never null: it defaults to the empty link state, so the counts can be read without a null
    /// check.
    /// </summary>
    public LeAudioLinkState LeAudioLinks { get; init; } = LeAudioLinkState.Empty;

    // Configuration
    public Observed<IReadOnlyList<EncoDeck.Core.Controls.DeviceSettingValue>>? Settings
    {
        get;
        init;
    }
    public Observed<IReadOnlyList<EncoDeck.Core.Controls.NoiseProfile>>? NoiseProfiles
    {
        get;
        init;
    }

    /// <summary>
    /// Devices with no readable case still report the earbuds as
    /// LE Audio connected; this distinguishes a replaced bud (still in
    /// the case, controlled through it) from a bud left out on the desk.
    /// </summary>
    public bool LeAudioActive =>
        Profile?.Family == EncoDeck.Core.Profiles.VendorFamily.Bowers ||
        Left is not null || Right is not null;

    /// <summary>
    /// Revision continuity: true when the other state was produced by
    /// applying one change to this one. A resynchronized full snapshot
    /// has a revision value far outside that window and must not be
    /// treated as the predecessor of the current state.
    /// </summary>
    public bool IsContinuationOf(DeviceState predecessor) =>
        Revision >= predecessor.Revision &&
        Revision - predecessor.Revision <= 1;

    /// <summary>
    /// ControlReady counts as LE Audio here; it also counts as link-up below, together with BrEdr,
    /// LeAudio and CaseDockedReady.
    /// </summary>
    public bool IsLeAudio => Connection == DeviceConnectionState.LeAudio ||
                             Connection == DeviceConnectionState.ControlReady;

    /// <summary>BR/EDR link is up.</summary>
    public bool IsLinkUp => Connection is DeviceConnectionState.BrEdr or
        DeviceConnectionState.LeAudio or DeviceConnectionState.ControlReady or
        DeviceConnectionState.CaseDockedReady;

    /// <summary>At least one LE Audio earbud slot is bonded.</summary>
    public bool IsLeAudioBonded => LeAudioLinks.BondedEarbuds > 0;

    /// <summary>Finds the most recent confirmed battery percentage.</summary>
    /// <returns>
    /// The best earbud reading for the headset. The cached
    /// headset value is never used: it loads from the encrypted store on
    /// every launch and a stale figure must not read as a fresh one. Returns
    /// null when no live bud has reported this session.
    /// </returns>
    public int? HeadsetBatteryPercent()
    {
        // Checks the buds in fixed priority order and returns the first reading not loaded from
        // cache, regardless of timestamps. With Primary cached at 80 and Left at 75 from an Event,
        // the result is 75. OptimisticWrite readings count as live here.
        foreach (EarbudState? bud in new[] { Primary, Left, Right, Secondary })
        {
            if (bud?.Battery is { Source: not StateSource.Cache } reading)
            {
                return reading.Value;
            }
        }

        // Also reached when all four buds are null or hold only cached readings; HeadsetBattery is
        // not consulted at any point.
        return null;
    }
}
