/*
 * Opens a duplex byte stream to one earbud of a pair over a vendor GATT service. OpenAsync gathers
 * candidate devices (the primary plus any secondary bonds), hooks their connection events and
 * joins the first connected one in preferred order, leaving exactly one Endpoint that owns its
 * session, service and characteristics. Notifications flow from OnValueChanged into an unbounded
 * queue that ReadAsync hands out in caller-sized pieces, while WriteAsync sends through
 * PickTarget's endpoint in link-sized chunks. Any disconnect, failed write or silent earbud calls
 * Stop, which is final: callers must dispose and reopen, and the new open starts with the earbud
 * stored in PreferredTargets.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Channels;
using EncoDeck.Bluetooth.LeAudio;
using EncoDeck.Protocol.Transport;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace EncoDeck.Bluetooth.Gatt;

internal sealed class OppoGattByteChannel : IDuplexByteChannel
{
    public static readonly Guid ServiceId = new("0000079A-D102-11E1-9B23-00025B00A5A5");
    private static readonly Guid WriteId = new("0100079A-D102-11E1-9B23-00025B00A5A5");
    private static readonly Guid NotifyId = new("0200079A-D102-11E1-9B23-00025B00A5A5");
    /// <summary>
    /// Covers the whole of OpenAsync (device lookup, secondary search, access request, discovery
    /// and subscription), not each step separately.
    /// </summary>
    private static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Remembers, per primary address, which earbud last answered so that later
    /// connections try it first.</summary>
    private static readonly ConcurrentDictionary<ulong, ulong> PreferredTargets = new();

    private ulong _primaryAddress;
    /// <summary>
    /// The endpoint that last received a write, or that PickTarget chose; read and written with
    /// Volatile because callbacks and writers touch it from different threads.
    /// </summary>
    private Endpoint? _active;
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// The notification being handed out across several ReadAsync calls, with _pendingOffset
    /// marking how much of it has been returned; both assume a single reader.
    /// </summary>
    private byte[]? _pending;
    private int _pendingOffset;
    /// <summary>
    /// Set to 1 once by Stop and never cleared; an int rather than bool so it works with
    /// Volatile.Read.
    /// </summary>
    private int _stopped;
    /// <summary>
    /// Set through Interlocked.Exchange so DisposeAsync runs its body only once; ReadAsync and
    /// WriteAsync throw ObjectDisposedException when it is set.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Guards changes to _endpoints and _candidates and the stopped transition, so a join cannot
    /// add an endpoint after Stop has run.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Async mutual exclusion shared by TryJoinAsync, WriteAsync and DisposeAsync, so disposal
    /// waits for any join or write in flight and releases nothing they still use.
    /// </summary>
    private readonly SemaphoreSlim _endpointGate = new(1, 1);
    /// <summary>
    /// Every device whose ConnectionStatusChanged is hooked; DisposeAsync unhooks and disposes
    /// exactly this set.
    /// </summary>
    private ImmutableArray<BluetoothLEDevice> _candidates = ImmutableArray<BluetoothLEDevice>.Empty;
    /// <summary>
    /// Holds at most one endpoint, because TryJoinCoreAsync returns early once the list is
    /// non-empty.
    /// </summary>
    private ImmutableArray<Endpoint> _endpoints = ImmutableArray<Endpoint>.Empty;
    private readonly Channel<byte[]> _notifications = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true, AllowSynchronousContinuations = false });
    private readonly CancellationTokenSource _shutdown = new();

    private OppoGattByteChannel()
    {
        _shutdownToken = _shutdown.Token;
    }

    public TimeSpan? KeepAliveInterval => TimeSpan.FromSeconds(30);

    public bool IsLeAudioTransport => true;

    /// <summary>
    /// Labels each joined endpoint "primary" when its address equals the address passed to
    /// OpenAsync, otherwise "secondary".
    /// </summary>
    public string Description =>
        $"OPPO GATT 079A ({_endpoints.Length} earbud(s); joined {string.Join(", ", _endpoints.Select(
            e => e.Device.BluetoothAddress == _primaryAddress ? "primary" : "secondary"))})";

    internal static async Task<ChannelOpenResult> OpenAsync(
        ulong bluetoothAddress,
        CancellationToken cancellationToken,
        bool includeSecondary = true)
    {
        // Until ownership is handed to the caller, the finally block below disposes this instance
        // on every failure path.
        var channel = new OppoGattByteChannel { _primaryAddress = bluetoothAddress };
        using var joinCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Cancels the linked token after JoinTimeout, so an OperationCanceledException while the
        // caller's token is still uncancelled means the open ran out of time.
        joinCancellation.CancelAfter(JoinTimeout);
        try
        {
            BluetoothLEDevice? primary = await BluetoothLEDevice
                .FromBluetoothAddressAsync(bluetoothAddress, BluetoothAddressType.Public)
                .AsTask(joinCancellation.Token)
                .ConfigureAwait(false);
            // A null result returns Disconnected rather than throwing, so the caller can retry once the
            // device is known.
            if (primary is null)
                return ChannelOpenResult.Failed(ChannelOpenStatus.Disconnected,
                    "The paired LE Audio identity is not available yet.");

            // Stored before the secondary search so that, if that search or a later step throws,
            // DisposeAsync in the finally block still disposes the primary device.
            channel._candidates = ImmutableArray.Create(primary);
            var candidates = new List<BluetoothLEDevice> { primary };

            // Errors from the secondary search are swallowed, so the primary alone is still tried.
            try
            {
                if (includeSecondary)
                {
                    candidates.AddRange(await LeAudioPairing.FindSecondaryBondsAsync(
                        bluetoothAddress, primary.Name, joinCancellation.Token).ConfigureAwait(false));
                }
            }
            catch (Exception ex) when (
                ex is ArgumentException or UnauthorizedAccessException or COMException)
            {
            }

            channel._candidates = [.. candidates];
            // Hooked before joining so a disconnect during the join already reaches
            // OnConnectionStatusChanged and can stop the channel.
            foreach (BluetoothLEDevice candidate in candidates)
                candidate.ConnectionStatusChanged += channel.OnConnectionStatusChanged;

            ChannelOpenResult? lastFailure = null;
            // With no stored preference the primary address itself is preferred. OrderByDescending
            // on a bool puts the matching device first (true sorts above false) and, being stable,
            // keeps the others in discovery order.
            ulong preferred = PreferredTargets.GetValueOrDefault(
                bluetoothAddress, bluetoothAddress);
            foreach (BluetoothLEDevice candidate in candidates
                .OrderByDescending(d => d.BluetoothAddress == preferred))
            {
                if (candidate.ConnectionStatus != BluetoothConnectionStatus.Connected)
                    continue;

                // TryJoinAsync returns null on success or when it skips, so the ?? keeps the most
                // recent real failure to report if nothing joins.
                lastFailure = await channel.TryJoinAsync(candidate, joinCancellation.Token).ConfigureAwait(false)
                    ?? lastFailure;
                // Only one earbud is ever joined; the rest stay candidates that are watched for
                // connection changes.
                if (!channel._endpoints.IsEmpty) break;
            }
            if (channel._endpoints.IsEmpty)
                return lastFailure
                    ?? ChannelOpenResult.Failed(ChannelOpenStatus.Disconnected,
                        "The earbuds are not connected over LE Audio.");

            var opened = new ChannelOpenResult(
                ChannelOpenStatus.Success,
                channel,
                ServiceId,
                null);
            // Clearing the local hands ownership to the result, so the finally block no longer
            // disposes the channel being returned.
            channel = null!;
            return opened;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return ChannelOpenResult.Failed(ChannelOpenStatus.Failed,
                "OPPO GATT connection timed out or disconnected.");
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or COMException)
        {
            return ChannelOpenResult.Failed(ChannelOpenStatus.Failed, $"OPPO GATT: 0x{ex.HResult:X8}");
        }
        finally
        {
            // Runs on every failure and on caller cancellation, releasing hooked events, any
            // joined endpoint and the candidate devices.
            if (channel is not null) await channel.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task<ChannelOpenResult?> TryJoinAsync(BluetoothLEDevice device,
        CancellationToken cancellationToken)
    {
        // Takes the same gate as WriteAsync and DisposeAsync, so a join never overlaps a write or
        // a teardown.
        await _endpointGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await TryJoinCoreAsync(device, cancellationToken).ConfigureAwait(false); }
        finally { _endpointGate.Release(); }
    }

    private async Task<ChannelOpenResult?> TryJoinCoreAsync(BluetoothLEDevice device,
        CancellationToken cancellationToken)
    {
        // Returns null (meaning no failure) when the channel has stopped or an endpoint already
        // exists, which keeps the one-endpoint rule.
        using (_gate.EnterScope()) if (_stopped != 0 || !_endpoints.IsEmpty) return null;

        GattSession? session = null;
        GattDeviceService? service = null;
        GattCharacteristic? subscribedNotify = null;
        try
        {
            DeviceAccessStatus access = await device.RequestAccessAsync()
                .AsTask(cancellationToken).ConfigureAwait(false);
            if (access != DeviceAccessStatus.Allowed)
                return ChannelOpenResult.Failed(ChannelOpenStatus.Failed,
                    $"BLE device access: {access}");

            session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId)
                .AsTask(cancellationToken).ConfigureAwait(false);
            // MaintainConnection asks the system to keep the link up while this session is held;
            // the session is kept on the endpoint and disposed in ReleaseAsync.
            if (session is not null) session.MaintainConnection = true;

            // Uncached mode reads the service list from the device rather than from the system
            // cache.
            GattDeviceServicesResult services = await device.GetGattServicesForUuidAsync(
                    ServiceId, BluetoothCacheMode.Uncached)
                .AsTask(cancellationToken).ConfigureAwait(false);
            // Keeps only the first matching service and disposes the extras at once, before the
            // status check, so none is left undisposed on any return path.
            for (int i = 0; i < services.Services.Count; i++)
            {
                if (i == 0) service = services.Services[i];
                else services.Services[i].Dispose();
            }
            if (services.Status != GattCommunicationStatus.Success)
                return Failed(services.Status, "OPPO GATT service discovery");
            if (service is null)
                return ChannelOpenResult.Failed(ChannelOpenStatus.Unavailable,
                    "OPPO GATT service not found.");

            GattCharacteristicsResult characteristics = await service.GetCharacteristicsAsync(
                    BluetoothCacheMode.Uncached)
                .AsTask(cancellationToken).ConfigureAwait(false);
            if (characteristics.Status != GattCommunicationStatus.Success)
                return Failed(characteristics.Status, "OPPO GATT characteristic discovery");

            GattCharacteristic? write = characteristics.Characteristics.FirstOrDefault(
                c => c.Uuid == WriteId);
            GattCharacteristic? notify = characteristics.Characteristics.FirstOrDefault(
                c => c.Uuid == NotifyId);
            // Requires notify support on the notify characteristic and at least one write mode on
            // the write characteristic; Endpoint.WriteOption later picks between the two write
            // modes.
            if (write is null || notify is null ||
                !notify.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify) ||
                (write.CharacteristicProperties &
                    (GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse)) == 0)
                return ChannelOpenResult.Failed(ChannelOpenStatus.Unavailable,
                    "OPPO GATT write or notify characteristic is missing.");

            // The handler is attached before notifications are enabled so a notification sent
            // straight after enabling is not missed; subscribedNotify lets the finally block
            // detach it if anything below throws.
            notify.ValueChanged += OnValueChanged;
            subscribedNotify = notify;
            GattCommunicationStatus enable = await notify
                .WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify)
                .AsTask(cancellationToken).ConfigureAwait(false);
            if (enable != GattCommunicationStatus.Success)
            {
                notify.ValueChanged -= OnValueChanged;
                return Failed(enable, "OPPO GATT subscription");
            }

            // The device can drop while the descriptor write is awaited; this check catches that
            // before the endpoint is published.
            if (device.ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                notify.ValueChanged -= OnValueChanged;
                return ChannelOpenResult.Failed(ChannelOpenStatus.Disconnected,
                    "The earbud disconnected during subscription.");
            }
            var endpoint = new Endpoint(device, session, service, write, notify)
            {
                Subscribed = true,
            };
            // Rechecks _stopped under the lock because Stop may have run during any of the awaits
            // above.
            using (_gate.EnterScope())
            {
                if (_stopped == 0)
                {
                    _endpoints = _endpoints.Add(endpoint);
                    // Clearing the locals moves ownership into the endpoint, so the finally block
                    // does not dispose or unhook what the endpoint now holds.
                    session = null;
                    service = null;
                    subscribedNotify = null;
                    return null;
                }
            }

            notify.ValueChanged -= OnValueChanged;
            return ChannelOpenResult.Failed(ChannelOpenStatus.Disconnected,
                "The channel closed while an earbud joined.");
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException
                or ObjectDisposedException)
        {
            return ChannelOpenResult.Failed(ChannelOpenStatus.Failed,
                $"OPPO GATT join: 0x{ex.HResult:X8}");
        }
        finally
        {
            // Reached only while the handler is still attached on a failure or exception path;
            // removing a handler that was already removed has no effect.
            if (subscribedNotify is not null)
                subscribedNotify.ValueChanged -= OnValueChanged;
            service?.Dispose();
            session?.Dispose();
        }
    }

    /// <summary>
    /// Maps a GATT status to an open status, for example Unreachable to Disconnected and AccessDenied to
    /// AccessDenied, keeping the status text in the message such as "OPPO GATT subscription:
    /// Unreachable".
    /// </summary>
    private static ChannelOpenResult Failed(GattCommunicationStatus status, string operation) =>
        ChannelOpenResult.Failed(status switch
        {
            GattCommunicationStatus.Unreachable => ChannelOpenStatus.Disconnected,
            GattCommunicationStatus.AccessDenied => ChannelOpenStatus.AccessDenied,
            _ => ChannelOpenStatus.Failed,
        }, $"{operation}: {status}");

    private void OnValueChanged(
        GattCharacteristic sender,
        GattValueChangedEventArgs args)
    {
        // Drops notifications after Stop and empty payloads, so an empty value never reaches
        // ReadAsync, where zero bytes would read as end of stream.
        if (Volatile.Read(in _stopped) != 0 || args.CharacteristicValue.Length == 0) return;
        // Matching on the sender ignores events from any characteristic that is not a joined
        // endpoint's notify characteristic.
        Endpoint? responder = _endpoints.FirstOrDefault(e => e.Notify == sender);
        if (responder is null) return;

        // Copies the payload because the event's buffer belongs to the event.
        byte[] value = args.CharacteristicValue.ToArray();
        if (responder.Replies.Received(value))
            PreferredTargets[_primaryAddress] = responder.Device.BluetoothAddress;
        // Unbounded, so TryWrite succeeds until Stop completes the writer, after which values are
        // dropped.
        _notifications.Writer.TryWrite(value);
    }

    /// <summary>
    /// Sticky: the previous target is kept as long as it is still connected; otherwise the primary
    /// address wins, then the first live endpoint. Returns null when no endpoint is connected.
    /// </summary>
    private Endpoint? PickTarget()
    {
        var live = _endpoints.Where(
            e => e.Device.ConnectionStatus == BluetoothConnectionStatus.Connected).ToList();
        if (live.Count == 0) return null;

        Endpoint? previous = Volatile.Read(ref _active);
        if (previous is not null && live.Contains(previous)) return previous;
        Endpoint selected = live.FirstOrDefault(
            e => e.Device.BluetoothAddress == _primaryAddress) ?? live[0];
        Volatile.Write(ref _active, selected);
        return selected;
    }

    /// <summary>
    /// Raised for every candidate, not only the joined one.
    /// </summary>
    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        if (Volatile.Read(in _stopped) != 0) return;
        try
        {
            // When the joined earbud has disconnected, another connected candidate is recorded for
            // the next open before stopping. When the joined one is still up but no candidate at
            // all is connected, the channel stops too.
            if (_endpoints.FirstOrDefault() is { } joined &&
                joined.Device.ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                PreferOther(joined.Device.BluetoothAddress);
                Stop();
            }
            else if (!_candidates.Any(
                c => c.ConnectionStatus == BluetoothConnectionStatus.Connected))
                Stop();
        }
        catch (ObjectDisposedException) { Stop(); }
    }

    /// <summary>
    /// Has an effect only if another candidate is connected at that moment; otherwise the stored
    /// preference is left as it was.
    /// </summary>
    private void PreferOther(ulong current)
    {
        BluetoothLEDevice? other = _candidates.FirstOrDefault(
            c => c.BluetoothAddress != current &&
                 c.ConnectionStatus == BluetoothConnectionStatus.Connected);
        if (other is not null) PreferredTargets[_primaryAddress] = other.BluetoothAddress;
    }

    /// <summary>
    /// Idempotent and final. Cancelling the shutdown token aborts writes in flight through their
    /// linked token, and completing the writer ends ReadAsync once it next waits for data.
    /// </summary>
    private void Stop()
    {
        using (_gate.EnterScope())
        {
            if (_stopped != 0) return;
            Volatile.Write(ref _stopped, 1);
            _shutdown.Cancel();
            _notifications.Writer.TryComplete();
        }
    }

    /// <summary>
    /// The queue is created with SingleReader, so callers must not read concurrently; _pending and
    /// _pendingOffset depend on that too.
    /// </summary>
    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
        while (buffer.IsEmpty)
            return 0;

        while (_pending is null)
        {
            // Returns 0 (end of stream) once the writer is completed and the queue is empty; the
            // caller's token cancels the wait by throwing.
            if (!await _notifications.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
                return 0;
            // After Stop this returns 0 even if notifications are still queued; bytes already in
            // _pending are still handed out.
            if (_shutdownToken.IsCancellationRequested)
                return 0;
            if (_notifications.Reader.TryRead(out byte[]? value))
            {
                _pending = value;
                _pendingOffset = 0;
            }
        }

        // A notification larger than the buffer is split across calls: with a 50-byte notification
        // and a 32-byte buffer, the first call returns 32, and the next returns 18 and clears
        // _pending.
        int count = Math.Min(buffer.Length, _pending.Length - _pendingOffset);
        _pending.AsSpan(_pendingOffset, count).CopyTo(buffer.Span);
        _pendingOffset += count;
        if (_pendingOffset == _pending.Length) _pending = null;
        return count;
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
        // A stopped channel refuses writes at once; the caller must dispose it and open a new one.
        if (_shutdownToken.IsCancellationRequested)
            throw new IOException("OPPO GATT earbuds are disconnected.");
        cancellationToken.ThrowIfCancellationRequested();
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _shutdownToken);
        // Unreachable is the status reported when no connected endpoint was found to write to.
        GattCommunicationStatus last = GattCommunicationStatus.Unreachable;
        bool delivered = false;
        // Tracks whether the gate was taken, so a cancelled WaitAsync does not lead to a Release
        // without a matching wait.
        bool entered = false;

        try
        {
            await _endpointGate.WaitAsync(linked.Token).ConfigureAwait(false);
            entered = true;
            Endpoint? target = PickTarget();
            // If Replies reports the target silent at this time and another candidate is
            // connected, that candidate is recorded as preferred and the channel stops, so the
            // next open starts with the earbud that may answer.
            if (target is not null && target.Replies.IsSilent(Environment.TickCount64) &&
                _candidates.Any(c => c.BluetoothAddress != target.Device.BluetoothAddress &&
                    c.ConnectionStatus == BluetoothConnectionStatus.Connected))
            {
                PreferOther(target.Device.BluetoothAddress);
                Stop();
                throw new IOException(
                    "The control ear stopped answering; reconnect through the other earbud.");
            }
            // The target comes first and the other endpoints follow, but the loop ends after the
            // first connected endpoint, whether its write works or fails.
            IEnumerable<Endpoint> order = target is null
                ? Array.Empty<Endpoint>()
                : _endpoints.Where(e => e != target).Prepend(target);
            foreach (Endpoint endpoint in order)
            {
                if (endpoint.Device.ConnectionStatus != BluetoothConnectionStatus.Connected)
                    continue;
                // Recorded before the write so the tracker's timing starts from the attempt
                // itself.
                endpoint.Replies.Sent(data.Span, Environment.TickCount64);
                last = await WriteToAsync(endpoint, data, linked.Token).ConfigureAwait(false);
                if (last != GattCommunicationStatus.Success)
                {
                    // A failed write is final for the channel: another connected earbud is
                    // recorded for the next open and Stop ends this one.
                    PreferOther(endpoint.Device.BluetoothAddress);
                    Stop();
                    break;
                }
                delivered = true;
                Volatile.Write(ref _active, endpoint);
                break;
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new IOException("OPPO GATT earbuds disconnected during a write.");
        }
        finally { if (entered) _endpointGate.Release(); }

        // Thrown both for a failed write and when no endpoint was connected, in which case the
        // status shown is Unreachable.
        if (!delivered)
            throw new IOException($"OPPO GATT write failed: {last}");
    }

    private static async Task<GattCommunicationStatus> WriteToAsync(Endpoint endpoint,
        ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        const int AttOverhead = 3;
        const int MinPayload = 20;
        // The payload per write is the link's maximum PDU minus the 3-byte ATT header, but never
        // under 20. Without a session the 23-byte default gives 20; a PDU size of 247 gives 244,
        // so a 500-byte write goes out as 244, 244 and 12 bytes.
        int chunk = Math.Max(MinPayload, (endpoint.Session?.MaxPduSize ?? 23) - AttOverhead);
        for (int offset = 0; offset < data.Length; offset += chunk)
        {
            ReadOnlyMemory<byte> frame = data.Slice(offset, Math.Min(chunk, data.Length - offset));
            // When the memory is backed by an array, that array is wrapped without copying;
            // otherwise the frame is copied.
            IBuffer buffer = MemoryMarshal.TryGetArray(frame, out ArraySegment<byte> segment)
                ? segment.Array!.AsBuffer(segment.Offset, segment.Count)
                : frame.ToArray().AsBuffer();
            GattCommunicationStatus status;
            try
            {
                status = await endpoint.Write.WriteValueAsync(buffer, endpoint.WriteOption)
                    .AsTask(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is COMException or ObjectDisposedException)
            {
                // Treats a thrown COM or disposal error like an unreachable device, so WriteAsync
                // follows its normal failure path.
                return GattCommunicationStatus.Unreachable;
            }
            // Stops at the first failed chunk; earlier chunks have already been sent.
            if (status != GattCommunicationStatus.Success) return status;
        }
        return GattCommunicationStatus.Success;
    }

    /// <summary>
    /// Detaches the handler first so no notification arrives during teardown, then tries for up to
    /// 2 seconds to turn notifications off, ignoring errors. The nested finally disposes the
    /// session even if disposing the service throws.
    /// </summary>
    private async Task ReleaseAsync(Endpoint endpoint)
    {
        endpoint.Notify.ValueChanged -= OnValueChanged;
        try
        {
            if (endpoint.Subscribed)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try
                {
                    await endpoint.Notify.WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.None)
                        .AsTask(timeout.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                    when (ex is OperationCanceledException or InvalidOperationException
                          or UnauthorizedAccessException or COMException)
                { }
            }
        }
        finally { try { endpoint.Service.Dispose(); } finally { endpoint.Session?.Dispose(); } }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Stop runs first so callbacks return early and any write in flight is cancelled before
        // the gate is awaited.
        Stop();

        // Waits without a token for any join or write in flight to finish, so endpoints are never
        // released under a running operation.
        await _endpointGate.WaitAsync().ConfigureAwait(false);
        ImmutableArray<Endpoint> endpoints;
        ImmutableArray<BluetoothLEDevice> candidates;
        // The lists are snapshotted and cleared under the lock, so callbacks see empty lists from
        // here on.
        using (_gate.EnterScope())
        {
            endpoints = _endpoints;
            candidates = _candidates;
            _endpoints = ImmutableArray<Endpoint>.Empty;
            _candidates = ImmutableArray<BluetoothLEDevice>.Empty;
        }
        try
        {
            foreach (Endpoint endpoint in endpoints)
                await ReleaseAsync(endpoint).ConfigureAwait(false);
        }
        finally
        {
            // Runs even if releasing an endpoint throws, so every candidate is unhooked and
            // disposed.
            foreach (BluetoothLEDevice candidate in candidates)
            {
                candidate.ConnectionStatusChanged -= OnConnectionStatusChanged;
                candidate.Dispose();
            }
            _shutdown.Dispose();
            // Released after disposal so a waiting join or write can exit; one that then proceeds
            // finds the channel stopped or its token disposed.
            _endpointGate.Release();
        }
    }

    /// <summary>
    /// Owns the GATT objects of one joined earbud; ReleaseAsync disposes its service and session.
    /// </summary>
    private sealed class Endpoint(
        BluetoothLEDevice device,
        GattSession? session,
        GattDeviceService service,
        GattCharacteristic write,
        GattCharacteristic notify)
    {
        public BluetoothLEDevice Device { get; } = device;
        public GattSession? Session { get; } = session;
        public GattDeviceService Service { get; } = service;
        public GattCharacteristic Write { get; } = write;
        public GattCharacteristic Notify { get; } = notify;
        /// <summary>
        /// Uses write with response when the characteristic supports it, and falls back to write
        /// without response otherwise.
        /// </summary>
        public GattWriteOption WriteOption { get; } =
            write.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write)
                ? GattWriteOption.WriteWithResponse
                : GattWriteOption.WriteWithoutResponse;
        /// <summary>
        /// Tells ReleaseAsync whether notifications were enabled and need turning off.
        /// </summary>
        public bool Subscribed { get; set; }
        public OppoGattReplyTracker Replies { get; } = new();
    }
}
