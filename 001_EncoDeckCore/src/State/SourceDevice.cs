namespace EncoDeck.Core.State;

/// Paired source device retained by the earbuds.
public sealed record SourceDevice(
    byte[] Address,
    string Name,
    int State,
    bool IsThisDevice,
    bool IsAudioActive,
    int DeviceType = 0)
{
    /// Whether the reported connection state is connected (2).
    public bool IsConnected => State == SourceDeviceState.Connected;

    /// Address in display's uppercase colon-separated form.
    public string AddressText => string.Join(':', Address.Select(b => b.ToString("X2")));
}

/// Values of <see cref="SourceDevice.State"/>; only Connected (2) counts as connected.
public static class SourceDeviceState
{
    public const int Disconnected = 0;
    public const int Connecting = 1;
    public const int Connected = 2;
}
