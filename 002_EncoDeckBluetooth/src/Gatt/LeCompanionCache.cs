/*
 * Remembers which unbonded LE companion identity served a GATT endpoint for a Classic device, so
 * the next open goes straight to it instead of scanning again.
 */
namespace EncoDeck.Bluetooth.Gatt;

internal sealed class LeCompanionCache
{
    private readonly Lock _gate = new();
    private readonly Dictionary<(ulong Address, Guid Service), LeTarget> _companions = [];

    public static LeCompanionCache Shared { get; } = new();

    public LeTarget? Find(ulong address, Guid service)
    {
        lock (_gate) return _companions.GetValueOrDefault((address, service));
    }

    public void Remember(ulong address, Guid service, LeTarget target)
    {
        lock (_gate) _companions[(address, service)] = target;
    }

    public void Forget(ulong address, Guid service)
    {
        lock (_gate) _companions.Remove((address, service));
    }
}
