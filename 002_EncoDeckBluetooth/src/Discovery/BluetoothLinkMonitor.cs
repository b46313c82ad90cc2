/*
 * Monitors one Bluetooth audio unit, either a Classic device with its bonded LE identities or an
 * LE-only unit, and raises events when the overall connection, the per-earbud link state or the LE
 * audio transport changes. CreateAsync resolves the devices, with the primary LE identity first.
 * The constructor subscribes to status changes and starts background work: GATT session upkeep,
 * polling whether LE audio is the active output, and a retried search for a second earbud bonded
 * later. Every status callback funnels into OnConnectionStatusChanged, which recomputes state
 * under _gate and raises events after releasing it. Dispose cancels the shared lifetime token and
 * releases devices and sessions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EncoDeck.Bluetooth.Control;
using EncoDeck.Bluetooth.LeAudio;
using EncoDeck.Core.State;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace EncoDeck.Bluetooth.Discovery;

public sealed class BluetoothLinkMonitor : ILinkStateSource, IDisposable
{
    /// <summary>
    /// The first search attempt runs at once and each later one waits this long, so 8 attempts span
    /// about 7 × 15 = 105 seconds.
    /// </summary>
    private static readonly TimeSpan SecondaryRetry = TimeSpan.FromSeconds(15);
    private const int SecondaryAttempts = 8;
    private static readonly TimeSpan OutputPoll = TimeSpan.FromSeconds(5);

    private readonly Lock _gate = new();
    private readonly CancellationTokenSource _lifetime = new();
    private BluetoothDevice? _device;
    private ImmutableArray<BluetoothLEDevice> _leDevices;
    private volatile bool _connected;
    private volatile bool _leAudio;
    private volatile bool _leAudioOutput;
    /// <summary>
    /// Is 1 while a secondary search runs and 0 otherwise; it lets only one search run at a time.
    /// </summary>
    private int _searching;
    /// <summary>
    /// Sessions kept here belong to the monitor and are disposed by ReleaseMaintainedLinks or
    /// Dispose.
    /// </summary>
    private ImmutableArray<GattSession> _sessions = ImmutableArray<GattSession>.Empty;
    private bool _disposed;
    private readonly bool _singleUnit;
    private readonly bool _managesLe;
    private bool _released;
    private LeAudioLinkState _leLinks = LeAudioLinkState.Empty;
    /// <summary>
    /// Completed by OnAudioOutputChanged to cut the output poll short, and replaced each time so
    /// every signal wakes the loop once.
    /// </summary>
    private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private BluetoothLinkMonitor(
        BluetoothDevice? device,
        ImmutableArray<BluetoothLEDevice> leDevices,
        bool singleUnit,
        bool managesLe)
    {
        _device = device;
        _leDevices = leDevices;
        _singleUnit = singleUnit;
        _managesLe = managesLe;
        // Initial state is computed before any handler is attached, so the first event reflects a
        // real change from this baseline.
        _connected = Evaluate();
        _leAudio = EvaluateLe();
        _leLinks = EvaluateLinks();
        if (_device is not null)
        {
            _device.ConnectionStatusChanged += OnConnectionStatusChanged;
        }

        foreach (var le in leDevices)
        {
            le.ConnectionStatusChanged += OnConnectionStatusChanged;
        }

        if (managesLe)
        {
            _ = MaintainAsync(leDevices);
        }

        // Output tracking only starts when there is at least one LE identity, since the inspection
        // targets the primary's address.
        if (!leDevices.IsDefaultOrEmpty)
        {
            LeAudioLink.AudioOutputChanged += OnAudioOutputChanged;
            _ = WatchLeAudioOutputAsync();
        }

        // With one LE identity on a unit that is not single, a second earbud may have bonded
        // later, so a background search begins.
        if (leDevices.Length == 1 && !singleUnit)
        {
            _ = FindSecondaryAsync(SecondaryAttempts);
        }
    }

    public bool IsConnected => _connected;

    public event EventHandler<bool>? ConnectionChanged;

    /// <summary>True only while the earbud itself is the active output, not merely linked.</summary>
    public bool IsLeAudio => _leAudio;

    /// <summary>Per-earbud link state, so a one-sided link can be named plainly.</summary>
    public LeAudioLinkState LeAudioLinks =>
        Volatile.Read(ref _leLinks);

    public event EventHandler? LinkDetailsChanged;

    /// <summary>Whether this monitor manages LE identities that are bonded for the device.</summary>
    public bool IsLeAudioBonded => _managesLe && !_leDevices.IsDefaultOrEmpty;

    public event EventHandler? TransportChanged;

    public static async Task<BluetoothLinkMonitor?> CreateAsync(
        string deviceId,
        bool singleUnit,
        bool managesLe,
        CancellationToken cancellationToken)
    {
        // The LE-only path is taken only when Find returns a unit and it has bonded identities;
        // otherwise the Classic lookup below runs.
        if (LeAudioOnlyDevices.Find(deviceId) is { } leOnly
            && await BondedLeIdentitiesAsync(leOnly.Address, cancellationToken)
                .ConfigureAwait(false) is { IsDefaultOrEmpty: false } leIdentities)
        {
            return new BluetoothLinkMonitor(null, leIdentities, singleUnit, managesLe);
        }

        // A stale id raises rather than returning null.
        BluetoothDevice? device;
        try
        {
            device = await BluetoothDevice.FromIdAsync(deviceId).AsTask(cancellationToken);
        }
        catch (ArgumentException)
        {
            return null;
        }

        if (device is null)
        {
            return null;
        }

        try
        {
            var leDevices = await BondedLeIdentitiesAsync(device.BluetoothAddress, cancellationToken)
                .ConfigureAwait(false);
            return new BluetoothLinkMonitor(device, leDevices, singleUnit, managesLe);
        }
        catch
        {
            device.Dispose();
            throw;
        }
    }

    /// <summary>Both bonded endpoints of one unit, primary first.</summary>
    private static async Task<ImmutableArray<BluetoothLEDevice>> BondedLeIdentitiesAsync(
        ulong address,
        CancellationToken cancellationToken)
    {
        BluetoothLEDevice? primary;
        try
        {
            primary = await BluetoothLEDevice.FromBluetoothAddressAsync(
                    address,
                    BluetoothAddressType.Public)
                .AsTask(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or COMException)
        {
            // A failed lookup yields no LE identities, so the monitor can still run on the Classic
            // link alone.
            return [];
        }

        if (primary is null)
        {
            return [];
        }

        bool bonded;
        try
        {
            bonded = await LeAudioLink.IsBondedAsync(address, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            primary.Dispose();
            throw;
        }

        if (!bonded)
        {
            primary.Dispose();
            return [];
        }

        try
        {
            var secondaries = await LeAudioPairing.FindSecondaryBondsAsync(
                    address,
                    primary.Name,
                    cancellationToken)
                .ConfigureAwait(false);
            // The primary always goes in slot 0. With one secondary found the array is [primary,
            // secondary], which is the order EvaluateLinks relies on.
            var identities = new BluetoothLEDevice[1 + secondaries.Count];
            var count = 0;
            identities[count++] = primary;
            ReadOnlySpan<BluetoothLEDevice> copied = CollectionsMarshal.AsSpan(secondaries);
            copied.CopyTo(identities.AsSpan(count, copied.Length));
            count += copied.Length;
            // The array is wrapped without a copy, so it must not be written after this point.
            return ImmutableCollectionsMarshal.AsImmutableArray(identities);
        }
        // A failed enumeration costs the secondary identity, never the primary already resolved.
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or COMException)
        {
            return ImmutableCollectionsMarshal.AsImmutableArray(new[] { primary });
        }
        catch
        {
            primary.Dispose();
            throw;
        }
    }

    private async Task FindSecondaryAsync(int attempts)
    {
        // The previous flag value shows whether another search already holds it; if so, this call
        // returns at once.
        if (Interlocked.Exchange(ref _searching, 1) != 0)
        {
            return;
        }

        try
        {
            var token = _lifetime.Token;
            for (var attempt = 0; attempt < attempts && !token.IsCancellationRequested; attempt++)
            {
                if (attempt > 0)
                {
                    await Task.Delay(SecondaryRetry, token).ConfigureAwait(false);
                }

                var devices = _leDevices;

                // The search stops once the count is no longer 1, either because a secondary was
                // added or because Dispose emptied the list.
                if (devices.Length != 1)
                {
                    return;
                }

                List<BluetoothLEDevice> secondaries;
                try
                {
                    secondaries = await LeAudioPairing.FindSecondaryBondsAsync(
                            devices[0].BluetoothAddress,
                            devices[0].Name,
                            token)
                        .ConfigureAwait(false);
                }
                // Left to the remaining attempts to retry.
                catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or COMException
                    or ObjectDisposedException)
                {
                    continue;
                }

                if (secondaries.Count == 0)
                {
                    continue;
                }

                // The secondaries are adopted only while the monitor is alive. Clearing the list
                // hands them over, so the loop below disposes them only when the monitor was
                // already disposed.
                lock (_gate)
                {
                    if (!_disposed)
                    {
                        _leDevices = _leDevices.AddRange(secondaries);
                        foreach (var device in secondaries)
                        {
                            device.ConnectionStatusChanged += OnConnectionStatusChanged;
                        }

                        secondaries.Clear();
                    }
                }

                foreach (var device in secondaries)
                {
                    device.Dispose();
                }

                if (_managesLe)
                {
                    // Only the newly added identities get sessions, because the primary was
                    // already handled by the constructor.
                    _ = MaintainAsync(_leDevices.Skip(1));
                }

                // State is recomputed so listeners see the new secondary link at once.
                OnConnectionStatusChanged(this, EventArgs.Empty);
                return;
            }
        }
        catch (OperationCanceledException)
        {
            // Dispose cancelled the link while the search was working.
            return;
        }
        finally
        {
            // Resetting the flag on every exit lets later status changes start a new search.
            Volatile.Write(ref _searching, 0);
        }
    }

    private async Task MaintainAsync(IEnumerable<BluetoothLEDevice> devices)
    {
        // A snapshot is taken so later changes to the source do not disturb the iteration.
        foreach (var device in devices.ToList())
        {
            GattSession? session = null;
            try
            {
                session = await GattSession
                    .FromDeviceIdAsync(device.BluetoothDeviceId)
                    .AsTask(_lifetime.Token)
                    .ConfigureAwait(false);
                if (session is null)
                {
                    continue;
                }

                // Keeps the radio's GATT link alive independently of audio.
                session.MaintainConnection = true;
                lock (_gate)
                {
                    // A session is kept only if the monitor is neither disposed nor released.
                    // Setting it to null moves ownership to _sessions; otherwise the finally block
                    // disposes it.
                    if (!_disposed && !_released)
                    {
                        _sessions = _sessions.Add(session);
                        session = null;
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException
                or ArgumentException or UnauthorizedAccessException or COMException)
            {
            }
            finally
            {
                session?.Dispose();
            }
        }
    }

    /// <summary>Connected while the Classic link or any LE link is up.</summary>
    private bool Evaluate() => _device?.ConnectionStatus is BluetoothConnectionStatus.Connected
        || IsLeLinkUp();

    private bool IsLeLinkUp() => _leDevices.Any(le => le.ConnectionStatus is BluetoothConnectionStatus.Connected);

    /// <summary>True only while a link carries LE audio to the earbud itself rather than to a routing
    /// device beside it.</summary>
    private bool EvaluateLe() => IsLeLinkUp() && _leAudioOutput;

    private async Task WatchLeAudioOutputAsync()
    {
        var token = _lifetime.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The wake task is captured before inspection, so a signal that arrives during the
                // await still ends the next wait at once.
                var wake = Volatile.Read(ref _wake).Task;
                var active = false;
                var devices = _leDevices;
                // With no LE link up, active stays false, which clears the output flag.
                if (!devices.IsDefaultOrEmpty && IsLeLinkUp())
                {
                    try
                    {
                        active = (await LeAudioClassicAudioEndpoint
                                .InspectAsync(devices[0].BluetoothAddress, token)
                                .ConfigureAwait(false))
                            .LeAudioRender is { IsStateKnown: true, IsActive: true, IsDisabled: false };
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException and not ObjectDisposedException)
                    {
                        // An inspection failure keeps the last known value, so a failed probe does
                        // not flip the transport.
                        active = _leAudioOutput;
                    }
                }

                if (active != _leAudioOutput)
                {
                    _leAudioOutput = active;
                    // The shared recompute path raises TransportChanged when the output flag
                    // changes the result of EvaluateLe.
                    OnConnectionStatusChanged(this, EventArgs.Empty);
                }

                // Each pass waits until either the 5-second poll ends or an output-change signal
                // completes the wake task.
                await Task.WhenAny(Task.Delay(OutputPoll, token), wake).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private void OnAudioOutputChanged(ulong address)
    {
        var devices = _leDevices;
        // Only signals for the primary's address wake the loop, since that is the address the poll
        // inspects.
        if (devices.IsDefaultOrEmpty || devices[0].BluetoothAddress != address)
        {
            return;
        }

        // The old source is swapped out and completed. Because it runs continuations
        // asynchronously, the poll loop does not run on the signalling thread.
        Interlocked.Exchange(
                ref _wake,
                new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously))
            .TrySetResult();
    }

    private LeAudioLinkState EvaluateLinks()
    {
        var devices = _leDevices;
        var primaryConnected = devices.Length > 0
            && devices[0].ConnectionStatus is BluetoothConnectionStatus.Connected;
        // A single unit never reports a secondary. Otherwise the secondary exists when there are
        // two or more identities and is up when any identity after the primary is connected.
        return _singleUnit
            ? new LeAudioLinkState(devices.Length > 0, primaryConnected, false, false)
            : new LeAudioLinkState(
                devices.Length > 0,
                primaryConnected,
                devices.Length > 1,
                devices.Skip(1)
                    .Any(le => le.ConnectionStatus is BluetoothConnectionStatus.Connected));
    }

    private void OnConnectionStatusChanged(object? sender, object args)
    {
        bool connected;
        bool leAudio;
        LeAudioLinkState links;
        LeAudioLinkState previous;
        bool transportChanged;
        bool connectionChanged;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Reading a device's status after Dispose released it throws, and that case leaves the
            // state unchanged.
            try
            {
                connected = Evaluate();
                leAudio = EvaluateLe();
                links = EvaluateLinks();
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // The exchange publishes the new link state to lock-free readers of LeAudioLinks and
            // returns the old state for comparison.
            previous = Interlocked.Exchange(ref _leLinks, links);
            transportChanged = leAudio != _leAudio;
            connectionChanged = connected != _connected;
            _leAudio = leAudio;
            _connected = connected;
        }

        // All events are raised outside the lock, so handlers that call back into the monitor do
        // not deadlock.
        if (links != previous)
        {
            LinkDetailsChanged?.Invoke(this, EventArgs.Empty);
        }

        // A change on an LE link gives the search one more attempt while only one identity is
        // known; the _searching guard skips it if a search is already running.
        if (sender is BluetoothLEDevice && _leDevices.Length == 1 && !_singleUnit)
        {
            _ = FindSecondaryAsync(1);
        }

        if (transportChanged)
        {
            TransportChanged?.Invoke(this, EventArgs.Empty);
        }

        if (connectionChanged)
        {
            ConnectionChanged?.Invoke(this, connected);
        }
    }

    /// <summary>Release the GATT sessions that maintain the transport link.</summary>
    public void ReleaseMaintainedLinks()
    {
        ImmutableArray<GattSession> sessions;
        lock (_gate)
        {
            // From now on, sessions opened later by MaintainAsync are disposed instead of kept.
            _released = true;
            sessions = _sessions;
            _sessions = ImmutableArray<GattSession>.Empty;
        }

        foreach (var session in sessions)
        {
            session.Dispose();
        }
    }

    public void Dispose()
    {
        ImmutableArray<BluetoothLEDevice> leDevices;
        ImmutableArray<GattSession> sessions;
        BluetoothDevice? device;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // State is swapped out under the lock, so concurrent callbacks and searches see the
            // disposed flag and an empty device list.
            _disposed = true;
            leDevices = _leDevices;
            _leDevices = ImmutableArray<BluetoothLEDevice>.Empty;
            sessions = _sessions;
            _sessions = ImmutableArray<GattSession>.Empty;
        }

        // Outside the lock: cancellation runs inline continuations that re-enter OnConnectionStatusChanged,
        // which takes this same lock.
        _lifetime.Cancel();
        // Unsubscribing stops output-change signals from touching a disposed monitor.
        LeAudioLink.AudioOutputChanged -= OnAudioOutputChanged;

        foreach (var session in sessions)
        {
            session.Dispose();
        }

        foreach (var le in leDevices)
        {
            le.ConnectionStatusChanged -= OnConnectionStatusChanged;
            le.Dispose();
        }

        // The exchange makes sure only one caller takes the Classic device to detach and dispose
        // it.
        device = Interlocked.Exchange(ref _device, null);
        if (device is not null)
        {
            device.ConnectionStatusChanged -= OnConnectionStatusChanged;
            device.Dispose();
        }
    }
}
