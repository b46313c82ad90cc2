namespace EncoDeck.Core.State;

/// <summary>
/// Where a state value came from, ranging from device reports to optimistic and cached values.
/// </summary>
public enum StateSource
{
    DeviceNotification,
    QueryResponse,
    CommandConfirmation,
    Optimistic,
    Cache,
    Sent
}
