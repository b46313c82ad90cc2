/*
 * Holds the current DeviceState. TryUpdate applies a mutate function and returns a bool for
 * whether it was applied.
 */
namespace EncoDeck.Core.State;

public interface IDeviceStateStore
{
    DeviceState Current { get; }
    event EventHandler<DeviceStateChangedEventArgs>? StateChanged;
    bool TryUpdate(string? expectedDeviceId, Func<DeviceState, DeviceState> mutate);
    void Reset(DeviceState state);
}
