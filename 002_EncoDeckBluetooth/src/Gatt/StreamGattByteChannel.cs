/*
 * Opens a duplex byte channel to earbuds over a GATT service, then carries bytes both ways on it.
 * OpenAsync takes one of two routes: on the bonded route it collects connected LE identities and
 * tries them one at a time, and on the other route a companion resolver calls OpenAtAsync with
 * targets found by an advertisement scan. OpenAtAsync connects, finds the service and its write
 * and notify characteristics, builds the channel and subscribes. The channel queues notifications
 * for ReadAsync and splits WriteAsync data into chunks sized from the session PDU. A shared stall
 * registry links instances across opens: a cancelled write marks its identity stalled, and the
 * first notification marks it healthy again.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Channels;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Bluetooth.Gatt;

/// <summary>
/// Byte channel over a GATT service: <see cref="WriteAsync"/> sends to the
/// write characteristic, and notifications or indications from the notify
/// characteristic are queued for <see cref="ReadAsync"/>.
/// </summary>
internal sealed class StreamGattByteChannel : IDuplexByteChannel
{
    /// <summary>ATT_MTU 23 minus opcode and handle.</summary>
    private const int MinimumAttPayload = 20;

    private readonly BluetoothLEDevice _device;
    private readonly GattDeviceService _service;
    private readonly GattCharacteristic _notify;
    private readonly GattCharacteristic _write;
    /// <summary>
    /// Fixed at construction by ChooseWriteOption. It also decides how WriteAsync chunks data: one
    /// write with response, or PDU-sized pieces without.
    /// </summary>
    private readonly GattWriteOption _writeOption;
    /// <summary>
    /// Address under which stalls and health are recorded. It is null on the companion resolver
    /// route, and then WriteAsync and OnValueChanged never touch the stall registry.
    /// </summary>
    private readonly ulong? _stallKey;
    private readonly LeTarget _target;
    private readonly ILogger _logger;

    /// <summary>Starts false on each open: goes true at the first
    /// notification (the target is then marked healthy).</summary>
    private int _answered;
    /// <summary>
    /// Unbounded, so the notification handler never waits and never drops a value while the channel
    /// is open. It is completed on disconnect or dispose; ReadAsync then drains what is queued and
    /// returns 0.
    /// </summary>
    private readonly Channel<byte[]> _incoming = Channel.CreateUnbounded<byte[]>();
    /// <summary>
    /// Holds the notification value being handed out across ReadAsync calls, and _offset is how far
    /// into it reads have got. Null means the next read takes a fresh value from the queue.
    /// </summary>
    private byte[]? _pending;
    private int _offset;
    /// <summary>
    /// 0 while open and 1 once DisposeAsync has started. It is set with Interlocked.Exchange so
    /// that teardown runs once.
    /// </summary>
    private int _disposed;

    public string Description { get; }

    private StreamGattByteChannel(
        BluetoothLEDevice device,
        GattDeviceService service,
        GattCharacteristic notify,
        GattCharacteristic write,
        GattStreamEndpoint endpoint,
        LeTarget target,
        ulong? stallKey,
        ILogger logger)
    {
        // The instance takes ownership of device and service here, and DisposeAsync disposes both.
        _device = device;
        _service = service;
        _notify = notify;
        _write = write;
        _target = target;
        _stallKey = stallKey;
        _logger = logger;
        Description = endpoint.Name;
        _writeOption = ChooseWriteOption(
            write.CharacteristicProperties,
            endpoint.PreferUnacknowledgedWrites);

        // Handlers are attached before OpenAtAsync writes the CCCD. Values that arrive as soon as
        // the subscription takes effect are therefore already queued.
        notify.ValueChanged += OnValueChanged;
        device.ConnectionStatusChanged += OnConnectionStatusChanged;
    }

    /// <summary>
    /// Uses an ATT command (no Write Response wait) when the characteristic
    /// has no acknowledged write, or when unacknowledged writes are preferred
    /// and supported.
    /// </summary>
    internal static GattWriteOption ChooseWriteOption(
        GattCharacteristicProperties properties,
        bool preferUnacknowledged)
    {
        // With both Write and WriteWithoutResponse set, preferring unacknowledged gives
        // WriteWithoutResponse and not preferring it gives WriteWithResponse. With only
        // WriteWithoutResponse the result is WriteWithoutResponse either way. With only Write it
        // is WriteWithResponse even when unacknowledged writes are preferred.
        bool acknowledged = properties.HasFlag(GattCharacteristicProperties.Write);
        bool unacknowledged = properties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse);
        return (!acknowledged || (preferUnacknowledged && unacknowledged))
            ? GattWriteOption.WriteWithoutResponse
            : GattWriteOption.WriteWithResponse;
    }

    internal static Task<ChannelOpenResult> OpenAsync(
        ulong address,
        string? name,
        GattStreamEndpoint endpoint,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // The bonded route passes the address as stall key for every attempt. The resolver route
        // passes no stall key, so its channels never record stalls or health.
        if (endpoint.BondedLeIdentities)
        {
            return OpenOnBondedLeAsync(address, name, endpoint, logger, cancellationToken);
        }

        return LeCompanionResolver.OpenAsync(
            address,
            name,
            endpoint,
            LeCompanionCache.Shared,
            (target, expectedName, ct) =>
                OpenAtAsync(address, target, expectedName, endpoint, stallKey: null, logger, ct),
            ScanAsync,
            logger,
            cancellationToken);
    }

    /// <summary>
    /// Collects the LE advertisements seen during the scan window, with their
    /// local names and advertised service UUIDs.
    /// </summary>
    private static async Task<IReadOnlyList<LeAdvertisement>> ScanAsync(
        CancellationToken cancellationToken)
    {
        // Advertisement-side evidence gathered during the scan window.
        var seen = new Dictionary<(ulong Address, bool IsRandom), (string? Name, HashSet<Guid> Uuids)>();
        // Received fires on other threads while the scan runs. The dictionary is therefore only
        // touched under this lock, including the final snapshot.
        object gate = new();
        var watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active,
        };
        TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> onReceived = (sender, args) =>
        {
            // Keyed by address and address type, so one address seen as both public and random
            // stays as two entries.
            var key = (args.BluetoothAddress, IsRandom: args.BluetoothAddressType == BluetoothAddressType.Random);
            lock (gate)
            {
                // The tuple is a copy, so a Name change only lands through the store back into
                // seen, while the HashSet is shared by reference. The last non-empty LocalName
                // wins, and UUIDs build up across every advertisement from that key.
                var entry = seen.TryGetValue(key, out var existing)
                    ? existing
                    : (Name: (string?)null, Uuids: new HashSet<Guid>());
                if (!string.IsNullOrEmpty(args.Advertisement.LocalName))
                {
                    entry.Name = args.Advertisement.LocalName;
                }
                foreach (var uuid in args.Advertisement.ServiceUuids)
                {
                    entry.Uuids.Add(uuid);
                }
                seen[key] = entry;
            }
        };
        watcher.Received += onReceived;
        try
        {
            watcher.Start();
            // The scan lasts the full window unless cancelled. Cancellation throws out of here
            // after the finally stops the watcher, so no partial list is returned.
            await Task.Delay(LeCompanionResolver.ScanWindow, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The handler is removed before stopping, so no late event reaches the dictionary.
            watcher.Received -= onReceived;
            if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                watcher.Stop();
            }
        }

        lock (gate)
        {
            // UUIDs are copied into arrays, so the returned list shares no sets with the handler.
            return seen
                .Select(e => new LeAdvertisement(
                    new LeTarget(e.Key.Address, e.Key.IsRandom),
                    e.Value.Name,
                    [.. e.Value.Uuids]))
                .ToArray();
        }
    }
    /// <summary>
    /// Resolves the device id of the LE association endpoint at a public
    /// Bluetooth address, or null when none shows up within six seconds.
    /// </summary>
    private static async Task<string?> DiscoverEndpointAsync(ulong address, CancellationToken cancellationToken)
    {
        // The selector matches only a public address, and the watcher reports association
        // endpoints for it.
        var selector = BluetoothLEDevice.GetDeviceSelectorFromBluetoothAddress(address, BluetoothAddressType.Public);
        var watcher = DeviceInformation.CreateWatcher(
            selector,
            Array.Empty<string>(),
            DeviceInformationKind.AssociationEndpoint);
        // The first Added event wins and yields the device id, and Stopped ends the wait with
        // null. Later events are ignored because TrySetResult only succeeds once. Asynchronous
        // continuations keep the awaiting code off the watcher's event thread.
        var done = new TaskCompletionSource<String?>(TaskCreationOptions.RunContinuationsAsynchronously);
        TypedEventHandler<DeviceWatcher, DeviceInformation> onAdded = (_, info) => done.TrySetResult(info.Id);
        TypedEventHandler<DeviceWatcher, object> onStopped = (_, _) => done.TrySetResult(null);
        watcher.Added += onAdded;
        watcher.Stopped += onStopped;
        try
        {
            watcher.Start();
            // A six-second timeout becomes null. Cancellation of the caller's token is not caught
            // and propagates.
            return await done.Task
                .WaitAsync(TimeSpan.FromSeconds(6), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            watcher.Added -= onAdded;
            watcher.Stopped -= onStopped;
            // Stop is called only while the watcher is running or has finished enumerating; other
            // states are left alone.
            if (watcher.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)
            {
                watcher.Stop();
            }
        }
    }

    private static async Task<ChannelOpenResult> OpenOnBondedLeAsync(
        ulong address,
        string? name,
        GattStreamEndpoint endpoint,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Candidates are listed in the order they will be tried: the selected public address first
        // if it is connected, then every connected secondary bond.
        var targets = new List<LeTarget>();
        try
        {
            if (!await EncoDeck.Bluetooth.LeAudio.LeAudioLink
                .IsBondedAsync(address, cancellationToken).ConfigureAwait(false))
            {
                // Without an LE bond there is nothing to try, which is reported as Disconnected
                // rather than Failed.
                return ChannelOpenResult.Failed(ChannelOpenStatus.Disconnected, $"{endpoint.Name}: the earbuds are not bonded over LE.");
            }

            var deviceAtSelectedAddress = await BluetoothLEDevice
                .FromBluetoothAddressAsync(address, BluetoothAddressType.Public)
                .AsTask(cancellationToken).ConfigureAwait(false);
            // These device objects are opened only to read connection status and address, and are
            // disposed at once. OpenAtAsync opens its own device for each target.
            using (deviceAtSelectedAddress)
            {
                if (deviceAtSelectedAddress != null &&
                    deviceAtSelectedAddress.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    targets.Add(new LeTarget(address, false));
                }
            }

            // The bond record that a GATT attempt may ride can sit under a
            // different identity than the ACL wears: every connected bond of
            // the identity is a candidate.
            foreach (var device in await EncoDeck.Bluetooth.LeAudio.LeAudioPairing
                .FindSecondaryBondsAsync(address, name, cancellationToken).ConfigureAwait(false))
            {
                using (device)
                {
                    if (device.ConnectionStatus == BluetoothConnectionStatus.Connected)
                    {
                        targets.Add(new LeTarget(
                            device.BluetoothAddress,
                            device.BluetoothAddressType == BluetoothAddressType.Random));
                    }
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or COMException)
        {
            // Errors while collecting candidates map to Failed, with the HResult shown as eight
            // hex digits.
            return ChannelOpenResult.Failed(ChannelOpenStatus.Failed, $"{endpoint.Name}: 0x{ex.HResult:X8}");
        }

        ChannelOpenResult? lastFailure = null;
        // RecentlyStalled is asked with the current tick count, and its answer, if any, feeds
        // Order. The log names the stalled identity only when it is still among the candidates.
        var stalledTarget = GattWriteStallRegistry.Shared.RecentlyStalled(
            address, Environment.TickCount64);
        IReadOnlyList<LeTarget> ordered = GattWriteStallRegistry.Order(targets, stalledTarget);
        logger.LogInformation(
            "{Endpoint}: {Count} connected LE Audio identities{Stalled}",
            endpoint.Name,
            ordered.Count,
            stalledTarget is not null && ordered.Contains(stalledTarget)
                ? $", {Describe(stalledTarget)} last (write stalled recently)"
                : "");

        // Attempts run one at a time in order and stop at the first Success. Each passes the
        // address as stall key, so a later write stall on the opened channel is recorded against
        // that identity.
        foreach (var target in ordered)
        {
            var result = await OpenAtAsync(
                address, target, expectedName: null, endpoint, stallKey: address, logger, cancellationToken)
                .ConfigureAwait(false);
            if (result.Status == ChannelOpenStatus.Success)
            {
                return result;
            }
            logger.LogInformation(
                "{Endpoint} on LE identity {Identity} failed: {Detail}",
                endpoint.Name, Describe(target), result.Detail);
            lastFailure = result;
        }
        // The detail from the last identity tried is returned. An empty candidate list gives
        // Disconnected.
        return lastFailure ?? ChannelOpenResult.Failed(
            ChannelOpenStatus.Disconnected,
            $"{endpoint.Name}: no LE Audio link is up.");
    }

    private static async Task<ChannelOpenResult> OpenAtAsync(
        ulong address,
        LeTarget? target,
        string? expectedName,
        GattStreamEndpoint endpoint,
        ulong? stallKey,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // These locals track what this method still owns, and finally disposes whatever is
        // non-null. Each is nulled when ownership moves on.
        BluetoothLEDevice? device = null;
        GattDeviceService? service = null;
        StreamGattByteChannel? channel = null;
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // The 15-second limit covers the whole attempt. The catch below tells this timeout
            // apart from the caller's own cancellation.
            attempt.CancelAfter(TimeSpan.FromSeconds(15));
            if (target is not null)
            {
                device = await BluetoothLEDevice.FromBluetoothAddressAsync(target.Address, target.IsRandom ? BluetoothAddressType.Random : BluetoothAddressType.Public)
                    .AsTask(attempt.Token).ConfigureAwait(false);
                if (device == null)
                {
                    return ChannelOpenResult.Failed(ChannelOpenStatus.NotFound, $"{endpoint.Name}: LE companion not found.");
                }
                // The name check runs only when a name is expected and the device reports one, so
                // a blank device name passes. A mismatch is Unsupported, which lets the caller
                // treat this endpoint as the wrong device rather than a broken link.
                if (expectedName != null && !string.IsNullOrEmpty(device.Name) && !LeCompanionResolver.NameMatches(expectedName, device.Name))
                {
                    // This LE endpoint serves the address but reports a
                    // different name.
                    return ChannelOpenResult.Failed(ChannelOpenStatus.Unsupported, $"{endpoint.Name}: LE companion reports a different name.");
                }
            }
            else
            {
                // Without a target, an association endpoint id found within six seconds is
                // preferred. When none is found, the plain address lookup is used instead.
                device = await DiscoverEndpointAsync(address, attempt.Token).ConfigureAwait(false) is { } endpointId
                    ? await BluetoothLEDevice.FromIdAsync(endpointId).AsTask(attempt.Token).ConfigureAwait(false)
                    : await BluetoothLEDevice.FromBluetoothAddressAsync(address).AsTask(attempt.Token).ConfigureAwait(false);
                if (device == null)
                {
                    return ChannelOpenResult.Failed(ChannelOpenStatus.NotFound, $"{endpoint.Name}: LE endpoint not found at the selected address.");
                }
            }
            if (await device.RequestAccessAsync().AsTask(attempt.Token).ConfigureAwait(false) != DeviceAccessStatus.Allowed)
            {
                return ChannelOpenResult.Failed(ChannelOpenStatus.AccessDenied, $"{endpoint.Name}: access denied.");
            }
            // Uncached, so services are read from the device rather than from a stored copy.
            var servicesResult = await device.GetGattServicesForUuidAsync(endpoint.Service, BluetoothCacheMode.Uncached)
                .AsTask(attempt.Token).ConfigureAwait(false);
            // Only the first matching service is kept. Extra instances are disposed here because
            // nothing else holds them.
            foreach (var candidate in servicesResult.Services)
            {
                if (service == null)
                {
                    service = candidate;
                }
                else
                {
                    candidate.Dispose();
                }
            }
            if (servicesResult.Status != GattCommunicationStatus.Success || service == null)
            {
                // A successful query that returns no service means the device lacks it, which is
                // Unsupported. Any other status is Failed.
                var status = servicesResult.Status == GattCommunicationStatus.Success
                    ? ChannelOpenStatus.Unsupported
                    : ChannelOpenStatus.Failed;
                return ChannelOpenResult.Failed(status, $"{endpoint.Name} service: {servicesResult.Status}");
            }

            var charResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask(attempt.Token).ConfigureAwait(false);
            if (charResult.Status != GattCommunicationStatus.Success)
            {
                return ChannelOpenResult.Failed(ChannelOpenStatus.Failed, $"{endpoint.Name} characteristics: {charResult.Status}");
            }
            // Each characteristic is picked by its configured UUID when that one has a suitable
            // property. Otherwise the first characteristic with any write (or notify/indicate)
            // property is used.
            var write = charResult.Characteristics.FirstOrDefault(c => c.Uuid == endpoint.Write && (c.CharacteristicProperties & (GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse)) != 0)
                ?? charResult.Characteristics.FirstOrDefault(c => (c.CharacteristicProperties & (GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse)) != 0);
            var notify = charResult.Characteristics.FirstOrDefault(c => c.Uuid == endpoint.Notify && (c.CharacteristicProperties & (GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate)) != 0)
                ?? charResult.Characteristics.FirstOrDefault(c => (c.CharacteristicProperties & (GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate)) != 0);
            if (write == null || notify == null || (write.CharacteristicProperties & (GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse)) == 0 || (notify.CharacteristicProperties & (GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate)) == 0)
            {
                return ChannelOpenResult.Failed(ChannelOpenStatus.Unsupported, $"{endpoint.Name}: write or notify characteristic missing.");
            }

            // Notify is chosen when offered, and Indicate only when Notify is absent.
            var configuration = notify.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify)
                ? GattClientCharacteristicConfigurationDescriptorValue.Notify
                : GattClientCharacteristicConfigurationDescriptorValue.Indicate;
            // On the resolver route without a target, the identity is recorded as the public
            // address.
            var resolvedTarget = target ?? new LeTarget(address, IsRandom: false);
            // From here the channel owns device and service. Nulling the locals stops finally from
            // disposing them twice, while any later failure disposes them through
            // channel.DisposeAsync.
            channel = new StreamGattByteChannel(device, service, notify, write, endpoint, resolvedTarget, stallKey, logger);
            device = null;
            service = null;

            var subscribe = await notify.WriteClientCharacteristicConfigurationDescriptorAsync(configuration).AsTask(attempt.Token).ConfigureAwait(false);
            if (subscribe != GattCommunicationStatus.Success)
            {
                return ChannelOpenResult.Failed(ChannelOpenStatus.Failed, $"{endpoint.Name} subscription: {subscribe}");
            }

            // The link can drop while the CCCD write is in flight. Checking after it keeps a dead
            // link from being returned as opened.
            if (channel._device.ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                return ChannelOpenResult.Failed(ChannelOpenStatus.Disconnected, $"{endpoint.Name}: disconnected during subscription.");
            }
            logger.LogInformation(
                "{Endpoint} opened on LE identity {Identity}: write {WriteOption} (properties {WriteProperties}), notify {NotifyProperties}, max PDU {MaxPdu}",
                endpoint.Name,
                Describe(resolvedTarget),
                channel._writeOption,
                write.CharacteristicProperties,
                notify.CharacteristicProperties,
                channel.MaxPduSize());
            var opened = new ChannelOpenResult(ChannelOpenStatus.Success, channel, endpoint.Service);
            // Cleared so that finally does not dispose the channel handed to the caller.
            channel = null;
            return opened;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the attempt's own 15-second timer fired. If the caller cancelled,
            // the exception propagates, because the remaining catches do not take it.
            return ChannelOpenResult.Failed(ChannelOpenStatus.Failed, $"{endpoint.Name}: connection timed out.");
        }
        catch (UnauthorizedAccessException)
        {
            return ChannelOpenResult.Failed(ChannelOpenStatus.AccessDenied, $"{endpoint.Name}: access denied.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other error becomes Failed, carrying the HResult in hex.
            return ChannelOpenResult.Failed(ChannelOpenStatus.Failed, $"{endpoint.Name}: 0x{ex.HResult:X8}");
        }
        finally
        {
            // On any early return after construction, this tears down the subscription, the
            // service and the device.
            if (channel != null)
            {
                await channel.DisposeAsync().ConfigureAwait(false);
            }
            service?.Dispose();
            device?.Dispose();
        }
    }

    /// <summary>
    /// Used only in log lines. It formats the address through BluetoothAddress and appends its
    /// kind.
    /// </summary>
    private static string Describe(LeTarget target)
        => $"{new EncoDeck.Core.Privacy.BluetoothAddress(target.Address)} ({(target.IsRandom ? "random" : "public")})";

    private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        // Empty values are never queued.
        if (args.CharacteristicValue.Length == 0)
        {
            return;
        }
        // The target answered: it is healthy, so any remembered stall for it
        // is dropped.
        if (_stallKey is { } stallAddress && Interlocked.Exchange(ref _answered, 1) == 0)
        {
            // The exchange lets only the first non-empty notification of this instance reach
            // MarkHealthy, even if events overlap.
            GattWriteStallRegistry.Shared.MarkHealthy(stallAddress, _target);
        }
        // The value is copied out of the IBuffer into an array. TryWrite fails only after the
        // writer is completed, so values that arrive after disconnect or dispose are dropped.
        _incoming.Writer.TryWrite(args.CharacteristicValue.ToArray());
    }

    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
        {
            // Completion lets ReadAsync hand out values already queued and then return 0 as end of
            // stream.
            _incoming.Writer.TryComplete();
        }
    }

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // An empty buffer returns 0 at once. This is the same value that marks end of stream.
        if (buffer.IsEmpty)
        {
            return 0;
        }
        // Loops until a non-empty value is taken. If TryRead finds nothing after WaitToReadAsync
        // reported data, the loop simply waits again.
        while (_pending == null)
        {
            if (!await _incoming.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // False here means the writer was completed and the queue is empty.
                return 0;
            }
            if (!_incoming.Reader.TryRead(out var value) || value.Length == 0)
            {
                continue;
            }
            _pending = value;
            _offset = 0;
        }
        // Each call copies from one value only and never joins two notifications. Example: a
        // 30-byte notification read into a 16-byte buffer gives 16 bytes, then 14 on the next
        // call, and then _pending is cleared.
        int remaining = _pending.Length - _offset;
        int count = Math.Min(buffer.Length, remaining);
        _pending.AsMemory(_offset, count).CopyTo(buffer);
        _offset += count;
        if (_offset == _pending.Length)
        {
            _pending = null;
        }
        return count;
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // With response, the whole payload goes in one write. Without response, it is cut to the
        // payload size. Empty data sets the chunk to 1, but the loop never runs, so nothing is
        // written.
        int chunk = _writeOption == GattWriteOption.WriteWithResponse
            ? Math.Max(data.Length, 1)
            : UnacknowledgedPayload();
        int offset = 0;
        while (offset < data.Length)
        {
            // Example: 50 bytes with a 20-byte chunk give writes of 20, 20 and 10 at offsets 0, 20
            // and 40. The offset then steps to 60 and the loop ends.
            var length = Math.Min(chunk, data.Length - offset);
            var part = data.Slice(offset, length);
            IBuffer buffer;
            // Array-backed memory is wrapped without copying. Any other memory is copied into a
            // new array first.
            if (MemoryMarshal.TryGetArray(part, out var array))
            {
                buffer = array.Array!.AsBuffer(array.Offset, array.Count);
            }
            else
            {
                buffer = part.ToArray().AsBuffer();
            }
            GattWriteResult result;
            try
            {
                result = await _write.WriteValueWithResultAsync(buffer, _writeOption)
                    .AsTask(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Remember the exact identity whose write consumed the
                // deadline so the next open tries a different one first.
                if (_stallKey is { } stallAddress)
                {
                    // Only cancellation records a stall. A write that completes with a bad status
                    // throws IOException below without touching the registry, and this exception
                    // is rethrown after logging.
                    GattWriteStallRegistry.Shared.MarkStalled(
                        stallAddress, _target, Environment.TickCount64);
                }
                _logger.LogWarning(
                    "{Endpoint} write ({WriteOption}, {Length} bytes) on LE identity {Identity} did not complete",
                    Description,
                    _writeOption,
                    part.Length,
                    Describe(_target));
                throw;
            }
            if (result.Status != GattCommunicationStatus.Success)
            {
                // ProtocolError, when present, is the ATT error code and is shown as two hex
                // digits.
                var detail = result.ProtocolError is { } attError
                    ? $"{Description} write: {result.Status}, ATT error 0x{attError:X2}"
                    : $"{Description} write: {result.Status}";
                throw new IOException(detail);
            }
            offset += chunk;
        }
    }

    /// <summary>ATT payload ceiling ≈ negotiated MTU − 3, floored at the
    /// 23-byte-MTU default.</summary>
    private int UnacknowledgedPayload()
    {
        // Example: a MaxPduSize of 247 gives 244 bytes per write, and 23 gives 20. Any value below
        // 23, or an unreadable session, gives the 20-byte floor.
        var pdu = MaxPduSize();
        return pdu == null ? MinimumAttPayload : Math.Max(MinimumAttPayload, pdu.Value - 3);
    }

    private int? MaxPduSize()
    {
        try
        {
            // The session may be gone or disposed. Those errors become null rather than throwing
            // into WriteAsync or the open log.
            return _service.Session.MaxPduSize;
        }
        catch (Exception ex) when (ex is COMException or ObjectDisposedException or InvalidOperationException)
        {
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Second and later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        // Completing first ends pending and future reads before the handlers are detached.
        _incoming.Writer.TryComplete();
        _notify.ValueChanged -= OnValueChanged;
        _device.ConnectionStatusChanged -= OnConnectionStatusChanged;
        // Bounded and best effort: a peer may have vanished mid-session, and
        // unsubscription must not wedge the teardown chain.
        try
        {
            // Capped at two seconds, and any exception, timeout included, is swallowed.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _notify
                .WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None)
                .AsTask(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        finally
        {
            try
            {
                // The nested finally disposes the device even if disposing the service throws.
                _service.Dispose();
            }
            finally
            {
                _device.Dispose();
            }
        }
    }
}
