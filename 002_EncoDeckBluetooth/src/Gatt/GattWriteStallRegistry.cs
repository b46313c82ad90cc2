/*
 * Remembers, per earbud set (keyed by its public address), the LE identity whose GATT write last
 * stalled, so the next open tries the other identities first. A stall is forgotten when that
 * identity answers again, or once it is older than StallMemoryMs. Times are Environment.TickCount64
 * values passed in by the caller.
 */
namespace EncoDeck.Bluetooth.Gatt;

internal sealed class GattWriteStallRegistry
{
    private const long StallMemoryMs = 10 * 60 * 1000;

    private readonly Lock _gate = new();
    private readonly Dictionary<ulong, (LeTarget Target, long At)> _stalls = [];

    public static GattWriteStallRegistry Shared { get; } = new();

    public void MarkStalled(ulong address, LeTarget target, long now)
    {
        lock (_gate) _stalls[address] = (target, now);
    }

    /// <summary>Forgets the stall only when it was recorded for this same identity.</summary>
    public void MarkHealthy(ulong address, LeTarget target)
    {
        lock (_gate)
            if (_stalls.TryGetValue(address, out var stall) && stall.Target == target)
                _stalls.Remove(address);
    }

    public LeTarget? RecentlyStalled(ulong address, long now)
    {
        lock (_gate)
            return _stalls.TryGetValue(address, out var stall) && now - stall.At < StallMemoryMs ? stall.Target : null;
    }

    /// <summary>The targets in their order, with the stalled one (if among them) moved last.</summary>
    public static IReadOnlyList<LeTarget> Order(IReadOnlyList<LeTarget> targets, LeTarget? stalled) =>
        stalled is null ? targets : [.. targets.Where(t => t != stalled), .. targets.Where(t => t == stalled)];
}
