/*
 * Decides how a device's control channel is opened. BridgedLinkState wraps the Windows link source
 * and the device state store. It counts the device connected when Windows has the link, or when
 * the store's current state shows this device's bridge streaming with control capability. It
 * raises ConnectionChanged only when that combined value flips. BridgeRoutingConnector reads
 * IsViaBridge on each open to choose the bridge or the Windows connector. NoWindowsLink reports a
 * link that is never connected.
 */
using EncoDeck.Bluetooth.Rfcomm;
using EncoDeck.Protocol.Transport;
using EncoDeck.Core.State;

namespace EncoDeck.Bluetooth.Control;

/// <summary>
/// Link state that reports connected when Windows has the link, or when this device's bridge
/// audio link is streaming and can carry control.
/// </summary>
internal sealed class BridgedLinkState : ILinkStateSource
{
    private readonly ILinkStateSource _windows;
    private readonly IDeviceStateStore _store;
    private readonly string _deviceId;
    private readonly Lock _gate = new();
    private bool _bridge;
    private bool _connected;

    public void ReleaseMaintainedLinks() => _windows.ReleaseMaintainedLinks();

    public BridgedLinkState(ILinkStateSource windows, IDeviceStateStore store, string deviceId)
    {
        _windows = windows;
        _store = store;
        _deviceId = deviceId;
        // Initial values are computed before the handlers are attached, so the first Update
        // compares against them and raises only real changes.
        _bridge = Carries(store.Current);
        _connected = windows.IsConnected || _bridge;
        _windows.ConnectionChanged += OnWindowsChanged;
        _store.StateChanged += OnStateChanged;
    }

    public bool IsConnected
    {
        get { lock (_gate) return _connected; }
    }

    /// <summary>True when the link is carried by the bridge and not by Windows.</summary>
    public bool IsViaBridge
    {
        // Windows takes precedence. While Windows reports connected this is false even if the
        // bridge streams, so OpenAsync uses the Windows connector.
        get { lock (_gate) return _bridge && !_windows.IsConnected; }
    }

    public event EventHandler<bool>? ConnectionChanged;

    public bool IsLeAudio => _windows.IsLeAudio;
    public LeAudioLinkState? LeAudioLinks => _windows.LeAudioLinks;
    public bool IsLeAudioBonded => _windows.IsLeAudioBonded;
    public event EventHandler? LinkDetailsChanged
    {
        add => _windows.LinkDetailsChanged += value;
        remove => _windows.LinkDetailsChanged -= value;
    }

    public event EventHandler? TransportChanged
    {
        add => _windows.TransportChanged += value;
        remove => _windows.TransportChanged -= value;
    }

    /// <summary>
    /// The device id must match and both bridge flags must hold. A streaming bridge that cannot
    /// carry control, or one for another device, does not count.
    /// </summary>
    private bool Carries(DeviceState state) =>
        state.Device?.DeviceId == _deviceId
        && state.Bridge is { IsStreaming: true, CanCarryControl: true };

    private void OnWindowsChanged(object? sender, bool connected) => Update();

    private void OnStateChanged(object? sender, DeviceStateChangedEventArgs e) => Update();

    /// <summary>
    /// Both event sources lead here. Suppose Windows is disconnected and the bridge starts
    /// streaming with control. Connected goes from false to true and ConnectionChanged(true) is
    /// raised. If Windows then connects too, the value stays true and nothing is raised.
    /// </summary>
    private void Update()
    {
        bool connected;
        lock (_gate)
        {
            _bridge = Carries(_store.Current);
            connected = _windows.IsConnected || _bridge;
            if (connected == _connected)
            {
                return;
            }
            _connected = connected;
        }

        // Raised after the lock is released, so handlers run without holding _gate.
        ConnectionChanged?.Invoke(this, connected);
    }

    public void Dispose()
    {
        _store.StateChanged -= OnStateChanged;
        _windows.ConnectionChanged -= OnWindowsChanged;
        // The wrapped Windows source is owned here and disposed along with this wrapper.
        _windows.Dispose();
    }
}

/// <summary>A link source for an endpoint with no Windows link; it never reports connected.</summary>
internal sealed class NoWindowsLink : ILinkStateSource
{
    public bool IsConnected => false;

    /// <summary>
    /// Add and remove do nothing because this source never changes state.
    /// </summary>
    public event EventHandler<bool>? ConnectionChanged { add { } remove { } }

    public void Dispose()
    {
    }
}

internal sealed class BridgeRoutingConnector : IChannelConnector
{
    private readonly IChannelConnector _windows;
    private readonly IChannelConnector _bridge;
    private readonly ILinkStateSource _link;

    public BridgeRoutingConnector(IChannelConnector windows, IChannelConnector bridge,
        ILinkStateSource link)
    {
        _windows = windows;
        _bridge = bridge;
        _link = link;
    }

    /// <summary>
    /// Each call checks the link again. When the bridge carries the link, only RFCOMM service UUIDs
    /// are passed on. A list with one RFCOMM UUID and one other reaches the bridge connector as the
    /// RFCOMM one alone. The Windows connector always gets the full list.
    /// </summary>
    public Task<ChannelOpenResult> OpenAsync(string deviceId, IReadOnlyList<Guid> serviceUuids,
        CancellationToken cancellationToken) =>
        _link.IsViaBridge
            ? _bridge.OpenAsync(deviceId,
                serviceUuids.Where(RfcommChannelConnector.IsRfcommService).ToArray(), cancellationToken)
            : _windows.OpenAsync(deviceId, serviceUuids, cancellationToken);
}
