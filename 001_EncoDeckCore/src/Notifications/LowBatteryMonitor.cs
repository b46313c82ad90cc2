/*
 * Reports each bud once when its battery falls to the threshold. A bud is re-armed only when it
 * charges or rises above threshold plus Hysteresis. The set of notified buds persists across calls
 * and is guarded by a lock.
 */
using EncoDeck.Core.State;

namespace EncoDeck.Core.Notifications;

public sealed class LowBatteryMonitor
{
    private readonly Lock _gate = new();
    private readonly HashSet<BatteryComponent> _notified = [];

    public const int Hysteresis = 5;

    public IReadOnlyList<(BatteryComponent Component, int Level)> Evaluate(BatteryStatus status, int threshold)
    {
        List<(BatteryComponent, int)> fired = new();
        lock (_gate)
        {
            foreach (var component in new[] { BatteryComponent.Left, BatteryComponent.Right })
            {
                var reading = status.Get(component);
                // Cached readings and readings without a level are skipped and leave that bud's
                // notified state unchanged.
                if (reading is not { Source: not StateSource.Cache, Value.HasLevel: true })
                {
                    continue;
                }

                var level = reading.Value.Level!.Value;
                // Example with threshold 20: a reading of 18 fires once, 22 neither fires nor
                // re-arms, and 26 re-arms so a later 18 fires again.
                if (reading.Value.IsCharging == true || level > threshold + Hysteresis)
                {
                    _notified.Remove(component);
                    continue;
                }

                if (level <= threshold && _notified.Add(component))
                {
                    fired.Add((component, level));
                }
            }
        }

        return fired;
    }

    public void Reset()
    {
        lock (_gate)
        {
            _notified.Clear();
        }
    }
}
