/*
 * Holds the one current DeviceState and swaps in a new record under a lock for each change, then
 * raises StateChanged with the before and after snapshots once the lock is released. TryUpdate
 * runs a caller transform on the current state, optionally only when the connected device id
 * matches. It skips both the revision bump and the event when the result differs only in Revision.
 * Reset installs a given state unconditionally. Current reads the reference under the same lock,
 * so readers always get a whole record.
 */
using EncoDeck.Core.Devices;

namespace EncoDeck.Core.State;

/// <summary>Raised after the state changes.</summary>
public sealed class DeviceStateChangedEventArgs : EventArgs
{
    public DeviceStateChangedEventArgs(DeviceState previous, DeviceState current)
    {
        Previous = previous;
        Current = current;
    }

    public DeviceState Previous { get; }
    public DeviceState Current { get; }
}

/// <summary>The single mutable holder of device state.</summary>
/// <remarks>
/// Transport and lifecycle code write it; the shell reads snapshots. A
/// fresh record is installed on every change, so readers never observe a
/// half-updated state and never need to lock.
/// </remarks>
public sealed class DeviceStateStore : IDeviceStateStore
{
    /// <summary>
    /// Guards _current only; handlers are never invoked while it is held, so a slow subscriber does
    /// not block writers.
    /// </summary>
    private readonly Lock _gate = new();
    private DeviceState _current = DeviceState.Empty;

    /// <summary>The current confirmed state.</summary>
    public DeviceState Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    /// <summary>Raised after each applied change.</summary>
    /// <remarks>
    /// A single subscriber is the intended model: the desktop shell owns
    /// the store and drains the pending change onto the main thread from
    /// its own idle loop, so the store needs no marshaling and the
    /// dispatcher's invoke-queue keeps one bounded coalesced entry rather
    /// than one per native change. Do not subscribe from a native event
    /// callback.
    /// </remarks>
    public event EventHandler<DeviceStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Applies a change atomically and raises <see cref="StateChanged"/>
    /// once, however many sub-updates the transform performs.
    /// </summary>
    public bool TryUpdate(
        string? expectedDeviceId,
        Func<DeviceState, DeviceState> mutate)
    {
        DeviceState previous;
        DeviceState current;
        lock (_gate)
        {
            previous = _current;
            // A null expected id skips the check. Otherwise the update is refused, with no
            // transform run and no event, when no device is set or its id differs by ordinal
            // comparison.
            if (expectedDeviceId is not null &&
                !string.Equals(previous.Device?.DeviceId, expectedDeviceId,
                    StringComparison.Ordinal))
            {
                return false;
            }

            // The transform runs while the lock is held, so other writers and Current readers wait
            // until it returns.
            current = mutate(previous);
            // Equality ignores Revision by copying the new revision onto the previous state before
            // comparing. A transform that rebuilds identical values counts as no change, returns
            // true and raises nothing.
            if (ReferenceEquals(current, previous) || current == previous with
                {
                    Revision = current.Revision
                })
            {
                return true;
            }

            // Any revision the transform set is overwritten, so a previous revision of 7 always
            // yields 8.
            current = current with { Revision = previous.Revision + 1 };
            _current = current;
        }

        // Previous and current are exactly the records swapped in, so subscribers can diff them.
        StateChanged?.Invoke(this, new DeviceStateChangedEventArgs(previous, current));
        return true;
    }

    /// <summary>Replaces the state outright, for example on startup.</summary>
    public void Reset(DeviceState state)
    {
        DeviceState previous;
        DeviceState current;
        lock (_gate)
        {
            previous = _current;
            // The incoming Revision is discarded and numbering continues from the previous state.
            // The event is raised even when the new state equals the old.
            current = state with { Revision = previous.Revision + 1 };
            _current = current;
        }

        StateChanged?.Invoke(this, new DeviceStateChangedEventArgs(previous, current));
    }
}
