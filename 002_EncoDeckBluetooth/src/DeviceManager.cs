/*
 * Keeps one device under control at a time and routes every setting command from the UI to it.
 * Changes from the paired Bluetooth watcher, the USB watcher, the bridge device list and the end
 * of an LE pairing all run TrackConnections, which records connection order, and then
 * ReselectAsync. ReselectAsync holds _selectionGate while it picks a device by a fixed order of
 * preference, tears down the previous ActiveDevice or stops USB polling, and builds the
 * replacement. A Bluetooth choice gets a link monitor, or a NoWindowsLink when Windows cannot open
 * it but the bridge can reach it, plus a ControlChannelSupervisor whose controller serves
 * commands. A USB choice gets a battery poll every 30 seconds and, for one product, a settings
 * controller. Commands try _usbSettings first, then the controller, and answer NotConnected when
 * neither exists; watchers raise nothing until Start is called.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using EncoDeck.Bluetooth.Control;
using EncoDeck.Bluetooth.Discovery;
using EncoDeck.Bluetooth.LeAudio;
using EncoDeck.Bluetooth.Link;
using EncoDeck.Bluetooth.Rfcomm;
using EncoDeck.Bluetooth.Usb;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Connection;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Privacy;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Usb;
using EncoDeck.Protocol.Oppo;
using EncoDeck.Protocol.Oppo.Models;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Windows.Devices.Bluetooth;

namespace EncoDeck.Bluetooth;

/// <summary>
/// The single active connection, and the only thing the UI asks about devices.
/// </summary>
/// <remarks>
/// One device at a time: the device the user connected most recently wins, then the chosen one,
/// then a connected one, then the active one, and finally the best profile match.
/// </remarks>
public sealed class DeviceManager : IDeviceCommandService, IAdvancedDeviceCommands, IAsyncDisposable
{
    // The USB product whose settings interface is driven here.
    private const ushort SettingsProductId = RazerPaSettings.BarracudaX;

    /// <summary>
    /// Watches paired Bluetooth devices. Its IsEnumerated flag decides whether a change may trigger
    /// a reselect and whether startup connection tracking may end.
    /// </summary>
    private readonly PairedDeviceWatcher _watcher;
    private readonly IDeviceProfileRegistry _profiles;
    private readonly IDeviceStateStore _store;
    private readonly IChannelConnector _connector;
    /// <summary>
    /// Called on every reselect that has no manual selection, so the preferred id can change
    /// between calls without notifying this class.
    /// </summary>
    private readonly Func<string?> _preferredDeviceId;
    /// <summary>
    /// Passed unevaluated to each supervisor, which reads the current value itself.
    /// </summary>
    private readonly Func<bool> _allowExperimental;
    private readonly ReconnectPolicy _policy;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger _logger;
    private readonly IProtocolTrace? _trace;
    /// <summary>
    /// Ids the user disconnected here. A Bluetooth device in this set is still listed and
    /// selectable, but it gets no supervisor and shows DisconnectedByUser.
    /// </summary>
    private readonly IUserDisconnectedDevices _disconnected;
    /// <summary>
    /// The current Bluetooth device. It is replaced or cleared only while _selectionGate is held,
    /// and it is always nulled before it is disposed, so readers see either a live device or none.
    /// </summary>
    private ActiveDevice? _active;
    /// <summary>
    /// Non-null exactly while a USB device is active. It takes precedence over _active when the
    /// active id is worked out, and it sends RefreshAsync and ReconnectAsync down the USB path.
    /// </summary>
    private DeviceIdentity? _usbIdentity;
    /// <summary>
    /// Linked to _lifetime. Cancelling it ends _usbPoll, and its token also bounds every settings
    /// transaction of _usbSettings.
    /// </summary>
    private CancellationTokenSource? _usbStop;
    private Task? _usbPoll;
    /// <summary>
    /// Created on the first status read that reports SettingsProductId. While set, it takes
    /// equalizer, toggle and option commands ahead of any Bluetooth controller.
    /// </summary>
    private UsbHeadsetSettingsController? _usbSettings;
    /// <summary>
    /// Null means automatic choice. A non-null id overrides _preferredDeviceId on every later
    /// reselect.
    /// </summary>
    private string? _manualSelection;
    /// <summary>
    /// One counter for both selection stamps and connection stamps, so the two can be compared.
    /// Always incremented under _connectionGate.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Sequence value at the last explicit selection. NewestConnection ignores any connection
    /// stamped at or below it.
    /// </summary>
    private long _selectedAt;
    /// <summary>
    /// Stays false while the watchers are still enumerating. Until it turns true, connections get
    /// stamp 0 and are never treated as the user's latest choice.
    /// </summary>
    private bool _startupTracked;
    private long _startedAt;
    /// <summary>
    /// One-shot request to rebuild the active device even when the same device is chosen again.
    /// Each reselect that gets the gate reads it and resets it.
    /// </summary>
    private volatile bool _reopenActive;
    /// <summary>
    /// Serialises selection and teardown. SemaphoreSlim is not reentrant, so code that holds it
    /// must release it before calling ReselectAsync.
    /// </summary>
    private readonly SemaphoreSlim _selectionGate = new(1, 1);
    /// <summary>
    /// Cancelled only in DisposeAsync. Fire-and-forget reselects, USB polling and USB reads all
    /// observe it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly UsbHeadsetWatcher _usbWatcher = new();
    /// <summary>
    /// Serialises USB HID access between battery reads and the settings controller, which receives
    /// the same semaphore.
    /// </summary>
    private readonly SemaphoreSlim _usbReadGate = new(1, 1);
    /// <summary>
    /// Guards _sequence, _selectedAt and _connectedAt.
    /// </summary>
    private readonly object _connectionGate = new();
    /// <summary>
    /// Maps device id to the sequence stamp of its current connection; 0 marks a connection already
    /// present at startup.
    /// </summary>
    private readonly Dictionary<string, long> _connectedAt = new();
    // Devices the bridge offers for control that Windows does not list itself.
    private IReadOnlyList<PairedDevice> _bridgeDevices = [];

    /// <summary>
    /// Subscribes to both watchers and to the static LeAudioLink event; DisposeAsync undoes all
    /// three. The static subscription keeps this instance reachable until it is disposed. No
    /// watcher starts here.
    /// </summary>
    public DeviceManager(IDeviceProfileRegistry profiles, IDeviceStateStore store, IChannelConnector connector,
        Func<string?> preferredDeviceId, Func<bool> allowExperimental, ILoggerFactory? loggers = null,
        ReconnectPolicy? policy = null, IProtocolTrace? trace = null, IUserDisconnectedDevices? disconnected = null)
    {
        // The fallback set lives only in memory, so user disconnections are forgotten when the
        // process ends.
        _disconnected = disconnected ?? new InMemoryDisconnectedDevices();
        _profiles = profiles;
        _store = store;
        _connector = connector;
        _preferredDeviceId = preferredDeviceId;
        _allowExperimental = allowExperimental;
        _loggers = loggers ?? NullLoggerFactory.Instance;
        _logger = _loggers.CreateLogger<DeviceManager>();
        _policy = policy ?? ReconnectPolicy.Default;
        _trace = trace;
        _watcher = new PairedDeviceWatcher(_loggers.CreateLogger<PairedDeviceWatcher>());
        _watcher.Changed += OnPairedDevicesChanged;
        _usbWatcher.Changed += OnPairedDevicesChanged;
        LeAudioLink.PairingOperationEnded += OnLePairingOperationEnded;
    }

    /// <summary>Every device worth offering: those with a model profile registered for control.</summary>
    public IReadOnlyList<KnownDevice> KnownDevices
    {
        get
        {
            // A device stays listed while disconnected: the user still needs it to connect. A
            // generic profile is offered only for a device Windows reports as audio.
            var activeId = _usbIdentity?.DeviceId ?? _active?.Identity.DeviceId;
            // Snapshot of the Bluetooth list, taken once so the bridge filter and the
            // concatenation below see the same devices.
            var paired = _watcher.Devices;
            // Bridge devices that Windows does not list already; they are offered only when bridgeable.
            var bridgeOnly = _bridgeDevices.Where(b => !paired.Any(p => p.Identity.Address == b.Identity.Address)).ToList();
            // Each device is kept only if a profile matches. A bridge-only device also needs an
            // RFCOMM-capable profile, a USB device needs a UsbHeadsetProfile, and a generic
            // profile needs Windows to report audio. For example, a USB device matched to a
            // Bluetooth profile is dropped, and a bridge device whose address Windows already
            // lists appears once, from the paired list.
            return
            [
                .. paired.Concat(bridgeOnly).Concat(_usbWatcher.Devices)
                    .Select(d => (d, Profile: _profiles.Match(d.Identity)))
                    .Where(x => x.Profile is not null)
                    .Where(x => !bridgeOnly.Contains(x.d) || IsBridgeable(x.Profile!))
                    // A USB device is offered only when a headset profile drives it.
                    .Where(x => x.d.Identity.Transport != DeviceTransport.Usb || x.Profile is UsbHeadsetProfile)
                    .Where(x => !IsGeneric(x.Profile!) || x.d.IsAudioDevice)
                    .Select(x => new KnownDevice(x.d.Identity, x.Profile!, x.d.IsConnected,
                        x.d.Identity.DeviceId == activeId,
                        x.d.Identity.Transport == DeviceTransport.Bluetooth && _disconnected.Contains(x.d.Identity.DeviceId)))
            ];
        }
    }

    // Both the paired-device watcher and the USB watcher raise this when they change.
    /// <summary>Fires when the list of offered devices changes.</summary>
    public event EventHandler? KnownDevicesChanged;

    /// <summary>The source of audio for controllable devices whose sound Windows cannot see.</summary>
    public IChannelConnector? BridgeConnector { get; set; }

    /// <summary>Tells the manager which unpaired TWS members the companion bridge offers for control.</summary>
    public void SetBridgeDevices(IReadOnlyList<PairedDevice> devices)
    {
        // Compares element by element with default equality, so resending an unchanged list
        // triggers neither an event nor a reselect.
        if (devices.SequenceEqual(_bridgeDevices))
        {
            return;
        }

        _bridgeDevices = devices;
        // Reuses the watcher handler, so a bridge change goes through the same tracking,
        // notification and reselection.
        OnPairedDevicesChanged(this, EventArgs.Empty);
    }

    /// <summary>Raised when the active device's control link connects.</summary>
    public event EventHandler<DeviceIdentity>? ActiveDeviceLinkConnected;

    /// <summary>Raised when the active device reports its case lid opened.</summary>
    public event EventHandler<DeviceIdentity>? ActiveDeviceCaseLidOpened;

    /// <summary>Starts listening for paired and connected devices.</summary>
    public void Start()
    {
        // Recorded before the watchers start, because TrackConnections measures its 10-second
        // startup window from this moment.
        _startedAt = Environment.TickCount64;
        _watcher.Start();
        _usbWatcher.Start();
    }

#region Selection

    /// <summary>Selects the device to connect, or with <see langword="null"/> picks one automatically.</summary>
    public async Task SelectDeviceAsync(string? deviceId, CancellationToken cancellationToken = default)
    {
        // Stored before the stamp below. A null id returns the choice to the automatic order.
        _manualSelection = deviceId;
        lock (_connectionGate)
        {
            // A fresh stamp makes every existing connection older than the selection. For example,
            // with A stamped 3 and B stamped 5, the selection takes 6, so NewestConnection returns
            // nothing until a device connects after this call.
            _selectedAt = ++_sequence;
        }

        await ReselectAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops the active device with the given Classic address, waits up to 15 seconds for its link
    /// to go down, and then selects a device again.
    /// </summary>
    public async Task ReconnectClassicLinkAsync(ulong address, CancellationToken cancellationToken = default)
    {
        // Holding the gate keeps any reselect from rebuilding the device while its link is being
        // torn down.
        await _selectionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Does nothing, not even a reselect, unless the active Bluetooth device has this
            // address. The return leaves the whole method, and the finally releases the gate.
            if (_active is not { } active || active.Identity.Address.Value != address)
            {
                return;
            }

            // Cleared before disposal, so commands that arrive meanwhile get NotConnected instead
            // of using a closing supervisor.
            _active = null;
            await active.DisposeAsync().ConfigureAwait(false);

            // Polls every 250 ms for at most 15 seconds until Windows reports the link down. A
            // null device skips the loop and is logged as unknown.
            using (var device = await BluetoothDevice.FromBluetoothAddressAsync(address)
                       .AsTask(cancellationToken).ConfigureAwait(false))
            {
                var stopwatch = Stopwatch.StartNew();
                while (device is not null
                    && device.ConnectionStatus == BluetoothConnectionStatus.Connected
                    && stopwatch.Elapsed < TimeSpan.FromSeconds(15))
                {
                    await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                }

                _logger.LogInformation("Classic link {State} after {Ms} ms; opening the earbuds again",
                    device?.ConnectionStatus.ToString() ?? "unknown", stopwatch.ElapsedMilliseconds);
            }
        }
        finally
        {
            _selectionGate.Release();
        }

        // Runs after the gate is released, because ReselectAsync takes the gate itself and would
        // otherwise wait forever.
        await ReselectAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The system just woke: the active device reconnects, and a stranded one is paged.</summary>
    public void NotifySystemResumed()
    {
        // Both steps affect only a Bluetooth device with a supervisor. A USB device or no device
        // makes this call do nothing.
        _active?.Supervisor?.RequestReconnect();
        PageIfStranded();
    }

    // An LE Audio bonded device whose link is down, on a model that supports LE Audio pairing,
    // is paged by the supervisor.
    private void PageIfStranded()
    {
        // Pages only when the link is down but LE Audio bonded, a supervisor exists, and the
        // matched profile declares LE Audio pairing support.
        if (_active is { Link: { IsConnected: false, IsLeAudioBonded: true } link } active &&
            active.Supervisor is { } supervisor &&
            _profiles.Match(active.Identity) is OppoDeviceProfile { Definition.SupportsLeAudioPairing: true })
        {
            supervisor.RequestPage();
        }
    }

    /// <summary>
    /// Raised from the static LeAudioLink event. Addresses other than the active device's are
    /// ignored.
    /// </summary>
    private void OnLePairingOperationEnded(ulong address)
    {
        if (_active is not { } active || active.Identity.Address.Value != address)
        {
            return;
        }

        // The flag is set before the reselect starts, so that reselect rebuilds the same device
        // instead of leaving it alone. The task is not awaited; its errors are logged inside
        // ReselectAsync.
        _reopenActive = true;
        _ = ReselectAsync(_lifetime.Token);
    }

    private void OnPairedDevicesChanged(object? sender, EventArgs e)
    {
        // Connection stamps are updated before the reselect starts, so NewestConnection sees a
        // device that has just connected.
        TrackConnections();
        KnownDevicesChanged?.Invoke(this, EventArgs.Empty);
        // Listeners are told about every change, but no device is chosen before Bluetooth
        // enumeration finishes, so a partial list cannot displace the right device.
        if (!_watcher.IsEnumerated)
        {
            return;
        }

        _ = ReselectAsync(_lifetime.Token);
    }

    private void TrackConnections()
    {
        lock (_connectionGate)
        {
            // Only offered devices are tracked. A connected device with no matching profile never
            // gets a stamp.
            var connected = KnownDevices.Where(d => d.IsConnected).Select(d => d.Identity.DeviceId).ToHashSet();
            // Connections already present while starting up carry no order: only later ones count
            // as the user's choice.
            var startup = !_startupTracked;
            // For example, if Bluetooth finishes enumerating at 4 s and USB never does, the phase
            // ends at the first change after 10 s. If both finish at 2 s, it ends at that call.
            _startupTracked |= _watcher.IsEnumerated && (_usbWatcher.IsEnumerated
                || Environment.TickCount64 - _startedAt > 10_000);

            // A device that dropped loses its stamp, so a later reconnection gets a fresh, newer
            // one. ToList copies the keys before any are removed.
            foreach (var id in _connectedAt.Keys.Where(id => !connected.Contains(id)).ToList())
            {
                _connectedAt.Remove(id);
            }

            foreach (var id in connected)
            {
                // TryAdd keeps the stamp of a connection that is still up. A startup stamp of 0
                // never beats _selectedAt, which is never negative, so it never counts as newest.
                _connectedAt.TryAdd(id, startup ? 0 : ++_sequence);
            }
        }
    }

    /// <summary>
    /// Devices that are not connected count as order 0. For example, with _selectedAt 6, A stamped
    /// 7 and B stamped 9, B is returned; with only A at 5, nothing is.
    /// </summary>
    private KnownDevice? NewestConnection(IReadOnlyList<KnownDevice> candidates)
    {
        lock (_connectionGate)
        {
            // Only a connection made since the last selection counts.
            return candidates
                .Select(c => (Device: c, Order: c.IsConnected && _connectedAt.TryGetValue(c.Identity.DeviceId, out var order) ? order : 0))
                .Where(x => x.Order > _selectedAt)
                .OrderByDescending(x => x.Order)
                .Select(x => x.Device)
                .FirstOrDefault();
        }
    }

    private async Task ReselectAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation while waiting returns at once. The gate was never taken, which is why
            // the release sits in a separate try.
            await _selectionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // One snapshot serves every rule below, so the rules cannot disagree.
            var known = KnownDevices;
            var preferred = _manualSelection ?? _preferredDeviceId();
            // Order of preference: the newest connection since the last selection, then the manual
            // or preferred id even if that device is away, then any connected device with
            // Bluetooth before USB and the higher match score first, then the current device, then
            // the best-scoring known device.
            var choice =
                // Whatever the user just connected wins.
                NewestConnection(known) ??
                // Otherwise the chosen device, even while it is away.
                known.FirstOrDefault(c => c.Identity.DeviceId == preferred) ??
                // Then a connected device, Bluetooth before USB, best match first.
                known.Where(c => c.IsConnected).OrderBy(c => c.Identity.Transport == DeviceTransport.Usb)
                    .ThenByDescending(c => c.Profile.MatchScore(c.Identity)).FirstOrDefault() ??
                known.FirstOrDefault(c => c.Identity.DeviceId == _active?.Identity.DeviceId) ??
                known.OrderByDescending(c => c.Profile.MatchScore(c.Identity)).FirstOrDefault();

            // Read and reset while the gate is held, so one reopen request drives exactly one
            // rebuild.
            var reopenActive = _reopenActive;
            _reopenActive = false;
            var candidateId = choice?.Identity.DeviceId;
            // USB comes first because _active is null while a USB device is active. For example,
            // if the same device is chosen again, its monitor is a NoWindowsLink after a refusal,
            // and the link reports down, it is rebuilt, which retries the Windows open.
            var activeId = _usbIdentity?.DeviceId ?? _active?.Identity.DeviceId;
            // The same device again is left alone, unless Windows could not open it and its link
            // is down, or a reopen was asked for.
            if (candidateId == activeId &&
                _active is not { WindowsUnavailable: true, BridgeOnly: false, Link.IsConnected: false } &&
                !reopenActive)
            {
                return;
            }

            // Both kinds of active device are torn down before the new one is built. StopUsbAsync
            // only clears fields when no USB device was active.
            await StopUsbAsync().ConfigureAwait(false);
            if (_active is not null)
            {
                var previous = _active;
                _active = null;
                await previous.DisposeAsync().ConfigureAwait(false);
            }

            // With no candidate, the store is emptied and nothing stays active.
            if (choice is null)
            {
                _store.Reset(DeviceState.Empty);
                return;
            }

            if (choice.Identity.Transport == DeviceTransport.Usb && choice.Profile is UsbHeadsetProfile usbProfile)
            {
                _logger.LogInformation("Active USB device: {Model}", usbProfile.ModelId);
                _usbIdentity = choice.Identity;
                // Linked to _lifetime, so disposing the manager also stops this device's polling
                // and settings traffic.
                _usbStop = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                _store.Reset(DeviceState.Empty with
                {
                    Device = choice.Identity,
                    Profile = usbProfile,
                    Connection = DeviceConnectionState.UsbReceiverConnected
                });
                // Battery stays Unknown until the first read below fills it in.
                _store.TryUpdate(choice.Identity.DeviceId, s => s with { Battery = BatteryStatus.Unknown });
                // The first read runs inline while the selection gate is held; its own 8-second
                // ceiling keeps the selection from hanging.
                await RefreshUsbAsync(_usbStop.Token).ConfigureAwait(false);
                // Started after the first read, so the next read comes 30 seconds later and does
                // not overlap it.
                _usbPoll = PollUsbAsync(_usbStop.Token);
                KnownDevicesChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            _logger.LogInformation("Active device: {Device} ({Model})", choice.Identity, choice.Profile.ModelId);
            // The store is reset first, so that Remember below reads state that belongs to the new
            // device.
            _store.Reset(DeviceState.Empty with
            {
                Device = choice.Identity,
                Profile = choice.Profile,
                Connection = choice.IsConnected ? DeviceConnectionState.AudioConnected : DeviceConnectionState.PairedNotConnected
            });

            // The profile may carry remembered settings from the current state.
            var profile = choice.Profile;
            if (profile is IControllableProfile controlProfileForMemory)
            {
                // Remember returns the same instance when it has nothing to carry over. Any other
                // instance replaces the profile for every later step: bridgeability, monitor
                // options and the supervisor.
                var remembered = controlProfileForMemory.Remember(_store.Current);
                if (!ReferenceEquals(remembered, controlProfileForMemory))
                {
                    profile = remembered;
                    _store.TryUpdate(choice.Identity.DeviceId, s => s with { Profile = remembered });
                }
            }

            // A device the user disconnected gets a NoWindowsLink and no supervisor, so its
            // commands answer NotConnected. Later reselects leave it alone unless a reopen is
            // requested.
            if (choice.Identity.Transport == DeviceTransport.Bluetooth && _disconnected.Contains(choice.Identity.DeviceId))
            {
                _logger.LogInformation("{Device} was disconnected in EncoDeck: leaving it alone", choice.Identity);
                _store.TryUpdate(choice.Identity.DeviceId, s => s with { Connection = DeviceConnectionState.DisconnectedByUser });
                _active = new ActiveDevice(choice.Identity, new NoWindowsLink(), null);
                KnownDevicesChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // The bridged alternative is used once Windows has refused the device outright.
            var bridgeable = BridgeConnector is not null && IsBridgeable(profile);
            // A device that Windows does not offer at all opens no monitor.
            var bridgeOnly = _bridgeDevices.Any(d => d.Identity.DeviceId == choice.Identity.DeviceId);
            ILinkStateSource? link;
            // Any device the bridge lists skips the Windows monitor. A COMException is absorbed
            // only when the bridge can serve the device; otherwise it reaches the outer catch, and
            // nothing is left active.
            try
            {
                link = bridgeOnly ? null : await BluetoothLinkMonitor.CreateAsync(choice.Identity.DeviceId,
                    singleUnit: profile.Form == DeviceForm.Headphones,
                    managesLe: profile.ManagesLeAudioLink,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (COMException ex) when (bridgeable)
            {
                _logger.LogWarning("Windows cannot open {Device} (0x{HResult:X8}): control only through BlueCaster",
                    choice.Identity, ex.HResult);
                link = null;
            }

            // True for a refused open and also for a bridge-only device the bridge can serve. For
            // example, a bridge-only device with an RFCOMM profile gets a NoWindowsLink with
            // WindowsUnavailable and BridgeOnly both set, so reselecting it rebuilds nothing.
            var windowsUnavailable = link is null && bridgeable;
            if (windowsUnavailable)
            {
                link = new NoWindowsLink();
            }

            // Still null when no monitor was made and the bridge cannot serve the device. The
            // store records the error and _active stays null.
            if (link is null)
            {
                _logger.LogWarning("Could not open {Device} for link monitoring", choice.Identity);
                _store.TryUpdate(choice.Identity.DeviceId, s => s with
                {
                    Connection = DeviceConnectionState.ControlUnavailable,
                    LastError = new DeviceError("Windows could not open the Bluetooth device.", CommandStatus.Failed, DateTimeOffset.UtcNow)
                });
                return;
            }

            // A profile without control only gets its monitor disposed. Nothing becomes active,
            // and the store keeps the Connected or Paired state set above.
            if (profile is not IControllableProfile controlProfile)
            {
                link.Dispose();
                return;
            }

            ILinkStateSource linkForController = link;
            var connector = _connector;
            // RFCOMM control goes through the bridge whenever a bridge connector is set, even for
            // a device Windows opened.
            if (BridgeConnector is { } bridge &&
                controlProfile.ControlServiceUuids.Any(RfcommChannelConnector.IsRfcommService))
            {
                // RFCOMM control goes through the bridge when it is present, with a link state
                // that the bridge can also report.
                var bridgedLink = new BridgedLinkState(link, _store, choice.Identity.DeviceId);
                linkForController = bridgedLink;
                connector = new BridgeRoutingConnector(_connector, bridge, bridgedLink);
            }

            // The supervisor gets the bridged link and connector when they exist, so it follows
            // link state that the bridge can also report.
            var supervisor = new ControlChannelSupervisor(choice.Identity, controlProfile, linkForController, connector,
                _store, _policy, _allowExperimental, _loggers, trace: _trace);
            var identity = choice.Identity;
            // The identity is captured here, so the events name this device even if they fire
            // after it is replaced.
            supervisor.LinkConnected += (_, _) => ActiveDeviceLinkConnected?.Invoke(this, identity);
            supervisor.CaseLidOpened += (_, _) => ActiveDeviceCaseLidOpened?.Invoke(this, identity);
            // Assigned before Start, because PageIfStranded below reads _active, and events raised
            // during start then refer to a device that is already visible.
            _active = new ActiveDevice(identity, linkForController, supervisor, windowsUnavailable, bridgeOnly);
            supervisor.Start();
            PageIfStranded();
            KnownDevicesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The previous device was already disposed, so after a failure nothing is active until
            // the next reselect.
            _logger.LogError(ex, "Device selection failed");
        }
        finally
        {
            _selectionGate.Release();
        }
    }

    private static bool IsGeneric(IDeviceProfile profile) => profile is IControllableProfile { IsGeneric: true };

    // Only a controllable profile with an RFCOMM control service can be reached through the bridge.
    private static bool IsBridgeable(IDeviceProfile profile) =>
        profile is IControllableProfile && profile.ControlServiceUuids.Any(RfcommChannelConnector.IsRfcommService);

#endregion

#region Control

    /// <summary>
    /// Null when no Bluetooth device is active, when it has no supervisor, or when the supervisor
    /// has no controller yet.
    /// </summary>
    private IDeviceController? Controller => _active?.Supervisor?.Controller;

    /// <summary>Applies the requested device settings.</summary>
    public Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken = default)
    {
        // Read once, so the device cannot change between the null check and the call.
        var controller = Controller;
        return controller is null ? Task.FromResult(CommandResult.NotConnected) : controller.SetNoiseControlAsync(target, cancellationToken);
    }

    /// <inheritdoc />
    public Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken cancellationToken = default) =>
        _usbSettings is { } usb ? usb.SetEqualizerPresetAsync(presetId, cancellationToken)
            : Controller is { } controller ? controller.SetEqualizerPresetAsync(presetId, cancellationToken) : Task.FromResult(CommandResult.NotConnected);

    /// <summary>Applies the requested device settings.</summary>
    public Task<CommandResult> SetEqualizerBandsAsync(IReadOnlyList<int> bands, CancellationToken cancellationToken = default)
    {
        var controller = Controller;
        return controller is null ? Task.FromResult(CommandResult.NotConnected) : controller.SetEqualizerBandsAsync(bands, cancellationToken);
    }

    /// <summary>Toggles the requested device setting.</summary>
    public Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken cancellationToken = default) =>
        _usbSettings is { } usb ? usb.SetToggleAsync(toggle, enabled, cancellationToken)
            : Controller is { } controller ? controller.SetToggleAsync(toggle, enabled, cancellationToken) : Task.FromResult(CommandResult.NotConnected);

    /// <summary>Refreshes the device state.</summary>
    public Task<CommandResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // The Bluetooth path is taken only when no USB device is active.
        if (_usbIdentity is null)
        {
            var controller = Controller;
            return controller is null ? Task.FromResult(CommandResult.NotConnected)
                : controller.RefreshAsync(cancellationToken);
        }

        // forceSettings asks the settings controller for a full resync, not only a battery read.
        return RefreshUsbAsync(cancellationToken, forceSettings: true);
    }

    // The shared resolve-then-act shape every command below follows: either there is a controller
    // and the action runs, or there is not and the call reports that instead.
    private Task<CommandResult> WithController(Func<IDeviceController, Task<CommandResult>> action)
    {
        // Read once, for the same reason as in SetNoiseControlAsync.
        var controller = Controller;
        return controller is null ? Task.FromResult(CommandResult.NotConnected) : action(controller);
    }

    /// <inheritdoc />
    public Task<CommandResult> SetSpatialAudioAsync(SpatialAudioMode mode, CancellationToken cancellationToken = default) =>
        WithController(c => c.SetSpatialAudioAsync(mode, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> SetLeBrSwitchAsync(bool enabled, CancellationToken cancellationToken = default) =>
        WithController(c => c.SetLeBrSwitchAsync(enabled, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> ReportLeAudioTransportAsync(CancellationToken cancellationToken = default) =>
        WithController(c => c.ReportLeAudioTransportAsync(cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> SetGameSoundAsync(int type, CancellationToken cancellationToken = default) =>
        WithController(c => c.SetGameSoundAsync(type, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> RefreshGameModeAsync(CancellationToken cancellationToken = default) =>
        WithController(c => c.RefreshGameModeAsync(cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> SetPromptVolumeAsync(int level, CancellationToken cancellationToken = default) =>
        WithController(c => c.SetPromptVolumeAsync(level, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> SetGainAsync(int level, CancellationToken cancellationToken = default) =>
        WithController(c => c.SetGainAsync(level, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> SetBassEngineLevelAsync(int level, CancellationToken cancellationToken = default) =>
        WithController(c => c.SetBassEngineLevelAsync(level, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> SetKeyFunctionAsync(KeyFunction assignment, CancellationToken cancellationToken = default) =>
        WithController(c => c.SetKeyFunctionAsync(assignment, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> SetNoiseCycleAsync(EarSide side, uint modeMask, CancellationToken cancellationToken = default) =>
        WithController(c => c.SetNoiseCycleAsync(side, modeMask, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> SetHeadMotionTypeAsync(int type, CancellationToken cancellationToken = default) =>
        WithController(c => c.SetHeadMotionTypeAsync(type, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> FindEarbudsAsync(bool ring, CancellationToken cancellationToken = default) =>
        WithController(c => c.FindEarbudsAsync(ring, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> RunFitTestAsync(CancellationToken cancellationToken = default) =>
        WithController(c => c.RunFitTestAsync(cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> MultiConnectAsync(MultiConnectOperation operation, byte[] address,
        CancellationToken cancellationToken = default) =>
        WithController(c => c.MultiConnectAsync(operation, address, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> SetPreferredDeviceAsync(byte[] address, CancellationToken cancellationToken = default) =>
        WithController(c => c.SetPreferredDeviceAsync(address, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> SelectCustomEqualizerAsync(int id, CancellationToken cancellationToken = default) =>
        _usbSettings is { } settings ? settings.SelectCustomEqualizerAsync(id, cancellationToken)
            : WithController(c => c.SelectCustomEqualizerAsync(id, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> SaveCustomEqualizerAsync(CustomEqualizer preset, CancellationToken cancellationToken = default) =>
        _usbSettings is { } settings ? settings.SaveCustomEqualizerAsync(preset, cancellationToken)
            : WithController(c => c.SaveCustomEqualizerAsync(preset, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> AddCustomEqualizerAsync(CancellationToken cancellationToken = default) =>
        WithController(c => c.AddCustomEqualizerAsync(cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> DeleteCustomEqualizerAsync(int id, CancellationToken cancellationToken = default) =>
        WithController(c => c.DeleteCustomEqualizerAsync(id, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> SetOptionAsync(string id, int value, CancellationToken cancellationToken = default) =>
        _usbSettings is { } settings ? settings.SetOptionAsync(id, value, cancellationToken)
            : WithController(c => c.SetOptionAsync(id, value, cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> FactoryResetAsync(CancellationToken cancellationToken = default) =>
        WithController(c => c.FactoryResetAsync(cancellationToken));

    /// <inheritdoc />
    public Task<CommandResult> ReconnectAsync(CancellationToken cancellationToken = default)
    {
        // For a USB device, reconnecting means a forced refresh, because there is no link to
        // reopen.
        if (_usbIdentity is not null)
        {
            return RefreshUsbAsync(cancellationToken, forceSettings: true);
        }

        var supervisor = _active?.Supervisor;
        if (supervisor is null)
        {
            return Task.FromResult(CommandResult.NotConnected);
        }

        // Ok reports that the request was queued, not that the device reconnected.
        supervisor.RequestReconnect();
        // A manual connect also pages a stranded device.
        PageIfStranded();
        return Task.FromResult(CommandResult.Ok);
    }

    /// <summary>Releases the current device but leaves it paired - its profiles simply let go.</summary>
    public async Task<CommandResult> DisconnectDeviceAsync(string deviceId, bool handedOver = false, CancellationToken cancellationToken = default)
    {
        // Only offered devices can be found. An unknown id, or a USB one, answers NotConnected.
        var device = KnownDevices.FirstOrDefault(d => d.Identity.DeviceId == deviceId);
        // Only a Bluetooth device can be disconnected here.
        if (device?.Identity is not { Transport: DeviceTransport.Bluetooth })
        {
            return CommandResult.NotConnected;
        }

        _logger.LogInformation("Disconnecting {Device} at the user's request{HandedOver}", device.Identity, handedOver ? " (handed over to another device)" : "");
        // Unless handed over, the audio endpoints are released first.
        var address = device.Identity.Address.Value;
        // A handed-over device is already leaving, so its audio endpoints are not released here.
        if (!handedOver)
        {
            var endpoints = await AudioEndpointIdsAsync(address, cancellationToken).ConfigureAwait(false);
            // The driver requests run on a worker thread. The token only stops them from starting.
            var results = await Task.Run(() => BluetoothAudioLink.Send(endpoints, BluetoothAudioLinkRequest.Disconnect), cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Audio disconnect requests: {Results}", Describe(results));
            // Waits 1.5 s only when at least one endpoint accepted the request, giving the audio
            // profiles time to let go.
            if (results.Any(r => r.IsSuccess))
            {
                await Task.Delay(AudioReleaseGrace, cancellationToken).ConfigureAwait(false);
            }
        }

        // Flagged before the reselect, so the reselect either picks another device or rebuilds
        // this one as DisconnectedByUser with no supervisor.
        _disconnected.Set(deviceId, true);
        await _selectionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Disposes the device only if it is still the active one; another device that became
            // active meanwhile is kept.
            var active = _active;
            if (active is not null && active.Identity.DeviceId == deviceId)
            {
                _active = null;
                await active.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _selectionGate.Release();
        }

        // Called outside the gate, because ReselectAsync takes the gate itself.
        await ReselectAsync(cancellationToken).ConfigureAwait(false);
        KnownDevicesChanged?.Invoke(this, EventArgs.Empty);

        // Then the Classic link itself is released.
        return await ReleaseClassicLinkAsync(device.Identity, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Disconnects the set, asking the device to connect to another address first.</summary>
    public async Task<CommandResult> HandOverAsync(string deviceId, byte[] otherDevice, CancellationToken cancellationToken = default)
    {
        // Needs the named device to be active and to have a live controller; otherwise nothing is
        // sent.
        if (_active is not { Supervisor: { Controller: { } controller } supervisor } active || active.Identity.DeviceId != deviceId)
        {
            return CommandResult.NotConnected;
        }

        _logger.LogInformation("Handing {Device} over to another device", active.Identity);
        // This drop is requested: it is not one to surface or to retry.
        _disconnected.Set(deviceId, true);
        // Reconnects are held and maintained links released before the move command, so the
        // supervisor does not fight the device leaving.
        supervisor.HoldReconnects();
        active.Link.ReleaseMaintainedLinks();
        var result = await controller.MultiConnectAsync(MultiConnectOperation.MoveKnownDevice,
            otherDevice, cancellationToken).ConfigureAwait(false);
        // Success, Failed and MalformedResponse all count as the device having moved. If the link
        // is already down, the device is treated as leaving whatever the result.
        var moved = result.IsSuccess || result.Status is CommandStatus.Failed or CommandStatus.MalformedResponse;
        var connectionReleased = moved || !active.Link.IsConnected;
        _logger.LogInformation("Hand-over command: {Result}; the earbuds are {State}",
            result, connectionReleased ? "leaving" : "staying");
        // The earbuds stayed, so the disconnect flag is cleared and the same device is rebuilt
        // through a reopen.
        if (!connectionReleased)
        {
            _disconnected.Set(deviceId, false);
            _reopenActive = true;
            await ReselectAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }

        // handedOver true skips the audio release. The caller gets Ok whatever the Classic release
        // reports.
        await DisconnectDeviceAsync(deviceId, true, cancellationToken).ConfigureAwait(false);
        return CommandResult.Ok;
    }

    /// <summary>Lets EncoDeck connect a device the user disconnected itself: re-selects it and connects its audio.</summary>
    public async Task<CommandResult> ConnectDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        // Only offered devices can be found. An unknown id, or a USB one, answers NotConnected.
        var device = KnownDevices.FirstOrDefault(d => d.Identity.DeviceId == deviceId);
        // Only a Bluetooth device can be connected here.
        if (device?.Identity is not { Transport: DeviceTransport.Bluetooth })
        {
            return CommandResult.NotConnected;
        }

        _logger.LogInformation("Connecting {Device} at the user's request", device.Identity);
        // Both the flag and the reopen request are set before selecting, so the device is rebuilt
        // with a supervisor instead of left alone as DisconnectedByUser.
        _disconnected.Set(deviceId, false);
        // The selection path reopens the control link.
        _reopenActive = true;
        // Also stamps the selection, so an older connection elsewhere cannot displace this device.
        await SelectDeviceAsync(deviceId, cancellationToken).ConfigureAwait(false);

        // The control link for the device we just restored.
        if (_active is { Supervisor: { } supervisor } active && active.Identity.DeviceId == deviceId)
        {
            // Pages only when the device ended up active with a supervisor; the audio connect
            // below runs in any case.
            supervisor.RequestPage();
        }

        // The result reports the request, not whether the drivers found an endpoint.
        var endpoints = await AudioEndpointIdsAsync(device.Identity.Address.Value, cancellationToken).ConfigureAwait(false);
        // Sent to whatever endpoints were found; an empty list sends nothing and is logged as no
        // audio driver.
        var results = await Task.Run(() => BluetoothAudioLink.Send(endpoints, BluetoothAudioLinkRequest.Connect), cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Audio connect requests: {Results}", Describe(results));
        KnownDevicesChanged?.Invoke(this, EventArgs.Empty);

        // Always Ok once the device was found, whatever the audio drivers answered.
        return CommandResult.Ok;
    }

    /// <summary>
    /// ClassicReleaseGrace bounds the wait for the Classic link to drop before it is forced;
    /// AudioReleaseGrace is the pause after a successful audio release.
    /// </summary>
    private static readonly TimeSpan ClassicReleaseGrace = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan AudioReleaseGrace = TimeSpan.FromSeconds(1.5);

    private async Task<CommandResult> ReleaseClassicLinkAsync(DeviceIdentity identity, CancellationToken cancellationToken)
    {
        var address = identity.Address.Value;
        // A device found in LeAudioOnlyDevices has no Classic link to wait for, so it reports
        // success at once.
        if (LeAudioOnlyDevices.Find(identity.DeviceId) is not null)
        {
            return CommandResult.Ok; // LE-only hardware has no BR/EDR link to release.
        }

        try
        {
            using var device = await BluetoothDevice.FromBluetoothAddressAsync(address)
                .AsTask(cancellationToken).ConfigureAwait(false);

            var stopwatch = Stopwatch.StartNew();
            // Polls every 250 ms for up to 5 seconds. A null device ends the loop at once.
            while (device?.ConnectionStatus == BluetoothConnectionStatus.Connected
                && stopwatch.Elapsed < ClassicReleaseGrace)
            {
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }

            // Also true for a null device, because the null-conditional comparison yields null,
            // which is not Connected.
            if (device?.ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                _logger.LogInformation("Classic link down after {Ms} ms", stopwatch.ElapsedMilliseconds);
                return CommandResult.Ok;
            }

            // The link outlived the grace period: it is dropped directly.
            var result = BluetoothAudioLink.DisconnectLink(address);
            // DisconnectLink returns 0 on success; any other code becomes a Failed result that
            // includes the number.
            _logger.LogInformation("Classic link still up after {Ms} ms; forced disconnect: {Error}",
                stopwatch.ElapsedMilliseconds, result);
            return result == 0 ? CommandResult.Ok : new CommandResult(CommandStatus.Failed, $"Bluetooth disconnect failed ({result}).");
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or COMException)
        {
            // These lookup failures still report Ok, so the user's disconnect as a whole does not
            // fail.
            _logger.LogWarning("Could not check the Classic link: 0x{HResult:X8}", ex.HResult);
            return CommandResult.Ok;
        }
    }

    /// <summary>
    /// Both render and capture endpoints are collected, then converted to MM device ids for the
    /// driver requests.
    /// </summary>
    private static async Task<List<string>> AudioEndpointIdsAsync(ulong address, CancellationToken cancellationToken)
    {
        var platform = new WindowsAudioEndpointPlatform();
        var render = await platform.GetRenderEndpointsAsync(cancellationToken).ConfigureAwait(false);
        var capture = await platform.GetCaptureEndpointsAsync(cancellationToken).ConfigureAwait(false);
        return
        [
            .. render.Concat(capture).Where(e => e.BelongsTo(address))
                .Select(e => WindowsAudioEndpointPlatform.ToMmDeviceId(e.InstanceId))
        ];
    }

    /// <summary>
    /// An empty result list means no audio driver answered, which is logged as such.
    /// </summary>
    private static string Describe(IReadOnlyList<BluetoothAudioLinkResult> results) =>
        results.Count == 0 ? "no audio driver" : string.Join(", ", results.Select(r => $"0x{r.HResult:X8}"));

    /// <summary>Disposes resources owned by this instance.</summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelled first, so reselects still waiting for the gate and USB reads in flight end
        // before teardown waits for the gate.
        _lifetime.Cancel();
        LeAudioLink.PairingOperationEnded -= OnLePairingOperationEnded;
        _watcher.Changed -= OnPairedDevicesChanged;
        _watcher.Dispose();
        _usbWatcher.Changed -= OnPairedDevicesChanged;
        _usbWatcher.Dispose();

        // Waits without a token, so teardown of the active device always happens once any running
        // selection finishes.
        await _selectionGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopUsbAsync().ConfigureAwait(false);
            if (_active is not null)
            {
                var active = _active;
                _active = null;
                await active.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _selectionGate.Release();
        }
    }

    /// <summary>
    /// The identity is cleared first, so commands stop taking the USB path before polling ends.
    /// </summary>
    private async Task StopUsbAsync()
    {
        _usbIdentity = null;
        _usbSettings?.Clear();
        _usbSettings = null;
        if (_usbStop is null)
        {
            return;
        }

        // Cancels, then awaits the poll task, which swallows its own cancellation. The source is
        // disposed only after the poll has stopped using its token.
        await _usbStop.CancelAsync().ConfigureAwait(false);
        if (_usbPoll is not null)
        {
            await _usbPoll.ConfigureAwait(false);
        }

        _usbStop.Dispose();
        _usbStop = null;
        _usbPoll = null;
    }

    /// <summary>
    /// Reads the current USB identity once, so a StopUsbAsync running at the same time cannot
    /// change it partway through.
    /// </summary>
    private async Task<CommandResult> RefreshUsbAsync(CancellationToken ct, bool forceSettings = false)
    {
        var identity = _usbIdentity;
        // The watcher's container id for the device is needed; if the device has vanished, the
        // result is NotConnected.
        if (identity is null || _usbWatcher.Container(identity.DeviceId) is not { } container)
        {
            return CommandResult.NotConnected;
        }

        // Holds the gate shared with the settings controller, so battery and settings HID traffic
        // never overlap.
        await _usbReadGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            const int AttemptTimeoutSeconds = 8;

            // Limits each read to 8 seconds, and it also ends when the caller or the manager is
            // cancelled.
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
            bounded.CancelAfter(TimeSpan.FromSeconds(AttemptTimeoutSeconds));
            var status = await UsbHidBattery.ReadStatusAsync(container, bounded.Token, _logger).ConfigureAwait(false);
            _logger.LogInformation("USB headset status: battery={Battery}, cable={Cable}, radio={Radio}",
                status.Level, status.IsCharging, status.IsConnected);
            var level = status.Level;
            // Battery becomes Unknown only when both level and charging are null, and
            // LastResponseAt is null only when both level and radio state are null. For example,
            // level 80 with no radio state gives UsbReceiverConnected, a known battery and a fresh
            // response time.
            _store.TryUpdate(identity.DeviceId, s => s with
            {
                Connection = status.IsConnected == true ? DeviceConnectionState.UsbHeadsetConnected : DeviceConnectionState.UsbReceiverConnected,
                Profile = s.Profile is UsbHeadsetProfile profile ? profile.WithBattery(level is not null) : s.Profile,
                Battery = level is null && status.IsCharging is null
                    ? BatteryStatus.Unknown
                    : new BatteryStatus(Observed.From(new BatteryReading(level, status.IsCharging), DateTimeOffset.UtcNow, StateSource.Read), null, null),
                LastResponseAt = level is null && status.IsConnected is null ? null : DateTimeOffset.UtcNow
            });
            // Created once, and only while _usbStop exists, so a read finishing after StopUsbAsync
            // cannot bring back a settings controller.
            if (status.Product == SettingsProductId && _usbStop is { } settingsStop && _usbSettings is null)
            {
                _usbSettings = CreateUsbSettings(identity.DeviceId, container, settingsStop.Token);
            }

            // Settings are active only for the settings product when the radio is connected and a
            // level was read.
            if (_usbSettings is { } settings)
            {
                // No battery value means the headset is off: this is how the panel blanks.
                await settings.SyncAsync(status.Product == SettingsProductId && status.IsConnected == true && level is not null, forceSettings, ct).ConfigureAwait(false);
            }

            // A read without a level counts as Unsupported, even though the store was still
            // updated above.
            return level is null
                ? CommandResult.Unsupported("No valid battery reply from a documented receiver query or standard HID percentage report.")
                : CommandResult.Ok;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && !_lifetime.IsCancellationRequested)
        {
            // Reached only when the 8-second bound fired, not when the caller or the manager
            // cancelled. The stale reading is then cleared.
            ClearUsbReading(identity);
            return new CommandResult(CommandStatus.Timeout, "USB battery read timed out.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // Any other failure also clears the reading. OutOfMemoryException and cancellation are
            // left to propagate.
            ClearUsbReading(identity);
            _logger.LogWarning("USB battery read failed: 0x{HResult:X8}", ex.HResult);
            return new CommandResult(CommandStatus.Failed, "USB battery access is unavailable.");
        }
        finally
        {
            // Always released, so a failed or timed-out read cannot block the settings controller.
            _usbReadGate.Release();
        }
    }

    /// <summary>
    /// The controller receives _usbReadGate together with read and write delegates fixed to this
    /// container and SettingsProductId. Each call is bounded by BoundUsbTransaction.
    /// </summary>
    private UsbHeadsetSettingsController CreateUsbSettings(string deviceId, Guid container, CancellationToken stop) =>
        new(deviceId, _store, _usbReadGate,
            (settings, token) => BoundUsbTransaction(ct =>
                UsbHeadsetSettings.ReadAsync(container, SettingsProductId, settings, ct), token, stop),
            (setting, values, token) => BoundUsbTransaction(ct =>
                UsbHeadsetSettings.WriteAsync(container, SettingsProductId, setting, values, ct), token, stop),
            _logger);

    // The bounded shape of USB settings traffic: a 12-second ceiling linked to the caller's, the
    // settings controller's and the manager's own tokens, so a hung access frees the gate.
    private async Task<T> BoundUsbTransaction<T>(Func<CancellationToken, Task<T>> action, CancellationToken token, CancellationToken stop)
    {
        // Linked to the caller's token, the controller's stop token and the manager's lifetime,
        // with a 12-second ceiling, so a hung HID access frees the gate.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(token, stop, _lifetime.Token);
        bounded.CancelAfter(TimeSpan.FromSeconds(12));
        return await action(bounded.Token).ConfigureAwait(false);
    }

    // Polls the USB headset every 30 seconds until stopped.
    private async Task PollUsbAsync(CancellationToken ct)
    {
        try
        {
            // The first tick comes 30 seconds after start. Cancelling the token ends the wait with
            // OperationCanceledException, which is swallowed below.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                await RefreshUsbAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other error ends polling for this device until the next selection starts a new
            // poll.
            _logger.LogWarning(ex, "USB monitoring stopped");
        }
    }

    /// <summary>
    /// Returns the device to the state of a receiver with no headset: battery Unknown, profile
    /// without battery, and no response time.
    /// </summary>
    private void ClearUsbReading(DeviceIdentity identity)
    {
        _usbSettings?.Clear();
        _store.TryUpdate(identity.DeviceId, s => s with
        {
            Connection = DeviceConnectionState.UsbReceiverConnected,
            Profile = s.Profile is UsbHeadsetProfile profile ? profile.WithBattery(false) : s.Profile,
            Battery = BatteryStatus.Unknown,
            LastResponseAt = null
        });
    }

    /// <summary>
    /// Used when no persistent store is supplied.
    /// </summary>
    private sealed class InMemoryDisconnectedDevices : IUserDisconnectedDevices
    {
        /// <summary>
        /// Ids are compared case-insensitively, so ids that differ only in case count as the same
        /// device.
        /// </summary>
        private readonly HashSet<string> _ids = new(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string deviceId)
        {
            lock (_ids) { return _ids.Contains(deviceId); }
        }
        public void Set(string deviceId, bool disconnected)
        {
            lock (_ids) { if (disconnected) _ids.Add(deviceId); else _ids.Remove(deviceId); }
        }
    }

    /// <summary>
    /// Bundles the link and its supervisor so they are disposed together. WindowsUnavailable and
    /// BridgeOnly feed the same-device check in ReselectAsync.
    /// </summary>
    private sealed record ActiveDevice(DeviceIdentity Identity, ILinkStateSource Link, ControlChannelSupervisor? Supervisor,
        bool WindowsUnavailable = false, bool BridgeOnly = false) : IAsyncDisposable
    {
        /// <summary>
        /// The supervisor is disposed before the link it watches, so it does not react to the link
        /// closing underneath it.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Supervisor is not null)
            {
                await Supervisor.DisposeAsync().ConfigureAwait(false);
            }

            Link.Dispose();
        }
    }

#endregion
}
