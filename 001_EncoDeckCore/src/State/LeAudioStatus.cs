/*
 * Derives two LE Audio conditions from a DeviceState snapshot without changing it. IsMissingEarbud
 * filters through the connection, the device form and live wear readings before deciding, while
 * IsWaitingForLeAudio combines slot bonding with the current connection kind.
 */
using EncoDeck.Core.Devices;

namespace EncoDeck.Core.State;

/// <summary>Derived LE Audio conditions the shell and summaries share.</summary>
public static class LeAudioStatus
{
    /// <summary>
    /// One earbud of a pair is missing: only one is connected over LE Audio
    /// and neither is known to be in the case.
    /// </summary>
    /// <remarks>
    /// A bonded second slot that reads false with nothing in the case
    /// is the ordinary state for a single bud and must not be shown as a
    /// problem. The shell supplies <paramref name="warnWithoutWear"/>: true
    /// assumes a pair is fitted, for vendors with no readable wear.
    /// </remarks>
    public static bool IsMissingEarbud(DeviceState state, bool warnWithoutWear)
    {
        // Requires an LE Audio or ControlReady connection with exactly one slot connected; zero or
        // two connected slots never count as a missing bud.
        if (!state.IsLeAudio || state.LeAudioLinks.ConnectedEarbuds != 1)
        {
            return false;
        }

        // Headphones have no separate buds, so one connected slot is never a missing bud.
        if (state.Profile?.Form == Profiles.DeviceForm.Headphones)
        {
            return false;
        }

        // Wear loaded from cache is ignored, so only this session's readings can clear or confirm
        // the warning.
        WearStatus? wear = state.Wear is { Source: not StateSource.Cache } observed
            ? observed.Value
            : null;

        // A bud reported in the case accounts for the single connected slot.
        if (wear is not null &&
            (wear.LeftInCase == true || wear.RightInCase == true))
        {
            return false;
        }

        if (!warnWithoutWear)
        {
            // Without the override, this warns only when a second slot is bonded and both buds are
            // explicitly out of the case. Null in-case values, or no live wear reading, give
            // false.
            return state.LeAudioLinks.SecondaryBonded &&
                   wear is
                   {
                       LeftInCase: false,
                       RightInCase: false
                   };
        }

        // With the override, reaching this point is enough, even with no wear reading at all.
        return true;
    }

    /// <summary>
    /// LE Audio is bonded but not up yet, and control either needs it or
    /// has no link at all.
    /// </summary>
    public static bool IsWaitingForLeAudio(DeviceState state,
                                           bool controlNeedsLeAudio) =>
        state.IsLeAudioBonded &&
        !state.IsLeAudio &&
        state.Connection != DeviceConnectionState.ControlReady &&
        (controlNeedsLeAudio ||
         !state.Connection.IsLinkUp());
}
