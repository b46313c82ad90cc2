/*
 * Keeps one device's control channel open while its link is up. A single loop does all the work:
 * it opens the profile's control services through the connector, creates the brand controller
 * from the profile and initializes it, publishes it as Controller and then waits until the
 * controller's session closes, the link drops, the transport changes or a reconnect is asked for.
 * A failed open is retried after the policy's backoff, a closed session is reopened, and a dropped
 * link tears the session down. Events and requests only set flags and wake the loop, so every
 * open and teardown happens on the loop, one at a time. The store is written only through
 * TryUpdate with this device's id, so a store that moved on to another device is left alone.
 */
using EncoDeck.Bluetooth.LeAudio;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Connection;
using EncoDeck.Core.Devices;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Oppo;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Bluetooth.Control;

public sealed class ControlChannelSupervisor : IAsyncDisposable
{
    private readonly DeviceIdentity _identity;
    private readonly IControllableProfile _profile;
    private readonly ILinkStateSource _link;
    private readonly IChannelConnector _connector;
    private readonly IDeviceStateStore _store;
    private readonly ReconnectPolicy _policy;
    private readonly Func<bool> _allowExperimental;
    private readonly ILoggerFactory _loggers;
    private readonly IProtocolTrace? _trace;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Completed to wake the loop and replaced each time, so the loop captures it before it reads
    /// the flags and no request is lost between the read and the wait.
    /// </summary>
    private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>1 when the open session should be dropped and opened again at once.</summary>
    private int _reopen;
    /// <summary>1 when one open attempt is wanted even though the link is down.</summary>
    private int _page;
    private volatile bool _held;
    private IDeviceController? _controller;
    private Task? _loop;
    private int _disposed;

    public ControlChannelSupervisor(DeviceIdentity identity, IControllableProfile profile, ILinkStateSource link,
        IChannelConnector connector, IDeviceStateStore store, ReconnectPolicy policy, Func<bool> allowExperimental,
        ILoggerFactory loggers, IProtocolTrace? trace = null)
    {
        _identity = identity;
        _profile = profile;
        _link = link;
        _connector = connector;
        _store = store;
        _policy = policy;
        _allowExperimental = allowExperimental;
        _loggers = loggers;
        _trace = trace;
        _logger = loggers.CreateLogger<ControlChannelSupervisor>();
    }

    /// <summary>The ready controller, or null while no control session is open.</summary>
    public IDeviceController? Controller => Volatile.Read(ref _controller);

    /// <summary>Raised each time a control session becomes ready.</summary>
    public event EventHandler? LinkConnected;

    /// <summary>Forwarded from the current controller.</summary>
    public event EventHandler? CaseLidOpened;

    public void Start()
    {
        if (_loop is not null) return;
        _link.ConnectionChanged += OnConnectionChanged;
        _link.LinkDetailsChanged += OnLinkDetailsChanged;
        _link.TransportChanged += OnTransportChanged;
        CopyLinkDetails();
        _loop = Task.Run(() => RunAsync(_lifetime.Token));
    }

    /// <summary>Drops the current session, if any, and opens again now. Ignored while the link is down.</summary>
    public void RequestReconnect()
    {
        _held = false;
        Interlocked.Exchange(ref _reopen, 1);
        Wake();
    }

    /// <summary>Makes one open attempt even though the link is down (an LE-bonded device Windows left stranded).</summary>
    public void RequestPage()
    {
        Interlocked.Exchange(ref _page, 1);
        Wake();
    }

    /// <summary>Stops reopening on its own; the open session stays until it closes.</summary>
    public void HoldReconnects() => _held = true;

    private void OnConnectionChanged(object? sender, bool connected) => Wake();

    private void OnLinkDetailsChanged(object? sender, EventArgs e) => CopyLinkDetails();

    /// <summary>The control channel may need another path now (OPPO picks GATT or RFCOMM by the LE link).</summary>
    private void OnTransportChanged(object? sender, EventArgs e)
    {
        CopyLinkDetails();
        Interlocked.Exchange(ref _reopen, 1);
        Wake();
    }

    private void CopyLinkDetails() =>
        _store.TryUpdate(_identity.DeviceId, s => s with
        {
            IsLeAudio = _link.IsLeAudio,
            IsLeAudioBonded = _link.IsLeAudioBonded,
            LeAudioLinks = _link.LeAudioLinks ?? LeAudioLinkState.Empty,
            LinkViaBridge = _link.IsViaBridge,
        });

    private void Wake() =>
        Interlocked.Exchange(ref _wake, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously))
            .TrySetResult();

    private Task WakeTask => Volatile.Read(ref _wake).Task;

    private async Task RunAsync(CancellationToken ct)
    {
        var failures = 0;
        var linkWasUp = false;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var wake = WakeTask;
                var page = Interlocked.Exchange(ref _page, 0) != 0;
                // Any pending reopen is served by the open below.
                Interlocked.Exchange(ref _reopen, 0);
                if (!_link.IsConnected && !page)
                {
                    if (linkWasUp)
                    {
                        linkWasUp = false;
                        failures = 0;
                        SetConnection(DeviceConnectionState.PairedNotConnected);
                    }
                    await wake.WaitAsync(ct).ConfigureAwait(false);
                    continue;
                }

                linkWasUp |= _link.IsConnected;
                // While held, or while an LE pairing change is under way for this device, nothing
                // is opened; the loop waits for the next request or link change.
                if ((_held && !page) || LeAudioLink.IsPairingChanging(_identity.Address.Value))
                {
                    await wake.WaitAsync(ct).ConfigureAwait(false);
                    continue;
                }

                var controller = await OpenAsync(ct).ConfigureAwait(false);
                if (controller is null)
                {
                    failures++;
                    // A page is a single attempt: with the link still down the loop goes back to
                    // waiting for the link.
                    if (!_link.IsConnected) continue;
                    // The wake captured before the open also ends the wait, so a request made
                    // during the attempt is served at once.
                    await Task.WhenAny(Task.Delay(_policy.Delay(failures), ct), wake).ConfigureAwait(false);
                    continue;
                }

                failures = 0;
                var closedByDevice = await WatchAsync(controller, page && !_link.IsConnected, ct).ConfigureAwait(false);
                wake = WakeTask;
                await TearDownAsync().ConfigureAwait(false);
                if (closedByDevice && _link.IsConnected && !_held)
                {
                    SetConnection(DeviceConnectionState.Reconnecting);
                    await Task.WhenAny(Task.Delay(_policy.Delay(1), ct), wake).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Control channel supervision of {Device} stopped", _identity);
        }
    }

    /// <summary>
    /// Waits while the session is open. True when the controller's session closed; false when the
    /// link dropped or a reopen was asked for. A session a page opened while the link was down
    /// stays until the link has come up and dropped again.
    /// </summary>
    private async Task<bool> WatchAsync(IDeviceController controller, bool paged, CancellationToken ct)
    {
        while (true)
        {
            var wake = WakeTask;
            if (controller.Closed.IsCompleted) return true;
            paged &= !_link.IsConnected;
            if ((!_link.IsConnected && !paged) || Interlocked.Exchange(ref _reopen, 0) != 0) return false;
            // A page while a session is open has nothing to do.
            Interlocked.Exchange(ref _page, 0);
            await Task.WhenAny(controller.Closed, wake).WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Opens the channel and brings the controller up; null when either step failed.</summary>
    private async Task<IDeviceController?> OpenAsync(CancellationToken ct)
    {
        SetConnection(DeviceConnectionState.ControlConnecting);
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        attempt.CancelAfter(_policy.OpenTimeout);
        IDuplexByteChannel? channel = null;
        IDeviceController? controller = null;
        try
        {
            var opened = await _connector.OpenAsync(_identity.DeviceId, _profile.ControlServiceUuids, attempt.Token)
                .ConfigureAwait(false);
            if (opened.Status != ChannelOpenStatus.Success || opened.Channel is null)
            {
                if (opened.Channel is not null) await opened.Channel.DisposeAsync().ConfigureAwait(false);
                Fail(opened.Status switch
                {
                    ChannelOpenStatus.Timeout => CommandStatus.Timeout,
                    ChannelOpenStatus.Unsupported => CommandStatus.Unsupported,
                    _ => CommandStatus.TransportError,
                }, opened.Detail ?? $"The control channel could not be opened ({opened.Status}).");
                return null;
            }

            channel = opened.Channel;
            _logger.LogInformation("Control channel to {Device} opened: {Channel}", _identity, channel.Description);
            controller = _profile.CreateController(channel, new ControllerContext(
                _identity, _store, _allowExperimental, _loggers, TimeProvider.System, _trace));
            // From here the controller owns the channel and disposes it with itself.
            channel = null;
            if (!await controller.InitializeAsync(attempt.Token).ConfigureAwait(false))
            {
                Fail(CommandStatus.NoAck, "The device did not answer the control session start.");
                return null;
            }

            controller.CaseLidOpened += OnCaseLidOpened;
            Volatile.Write(ref _controller, controller);
            var ready = controller;
            controller = null;
            SetConnection(DeviceConnectionState.ControlReady);
            LinkConnected?.Invoke(this, EventArgs.Empty);
            return ready;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Fail(CommandStatus.Timeout, "Opening the control channel timed out.");
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Opening the control channel to {Device} failed", _identity);
            Fail(CommandStatus.TransportError, ex.Message);
            return null;
        }
        finally
        {
            if (controller is not null) await controller.DisposeAsync().ConfigureAwait(false);
            if (channel is not null) await channel.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void OnCaseLidOpened(object? sender, EventArgs e) => CaseLidOpened?.Invoke(this, EventArgs.Empty);

    private async Task TearDownAsync()
    {
        var controller = Interlocked.Exchange(ref _controller, null);
        if (controller is null) return;
        controller.CaseLidOpened -= OnCaseLidOpened;
        try
        {
            await controller.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Closing the control session of {Device} failed", _identity);
        }
    }

    private void Fail(CommandStatus status, string message)
    {
        _logger.LogInformation("Control channel to {Device} unavailable: {Detail}", _identity, message);
        _store.TryUpdate(_identity.DeviceId, s => s with
        {
            Connection = DeviceConnectionState.ControlUnavailable,
            LastError = new DeviceError(message, status, DateTimeOffset.UtcNow),
        });
    }

    private void SetConnection(DeviceConnectionState state) =>
        _store.TryUpdate(_identity.DeviceId, s => s with { Connection = state });

    /// <summary>Stops the loop, then closes the controller; the link itself belongs to the caller.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _link.ConnectionChanged -= OnConnectionChanged;
        _link.LinkDetailsChanged -= OnLinkDetailsChanged;
        _link.TransportChanged -= OnTransportChanged;
        await _lifetime.CancelAsync().ConfigureAwait(false);
        if (_loop is not null) await _loop.ConfigureAwait(false);
        await TearDownAsync().ConfigureAwait(false);
        _lifetime.Dispose();
    }
}
