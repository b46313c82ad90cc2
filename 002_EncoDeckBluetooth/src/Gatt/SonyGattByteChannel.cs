/*
 * Connects to a headset over Bluetooth LE GATT and exposes its control service as a duplex byte
 * stream. OpenAsync finds the device, either directly by address or through an endpoint found by a
 * watcher. It then locates the service and its write and notify characteristics, builds the
 * channel and subscribes to notifications, and the channel takes ownership of the device and
 * service only once it is built. Notifications go into a queue that ReadAsync drains, while
 * WriteAsync cuts outgoing data into chunks sized from the session's PDU limit. A disconnect, an
 * unreachable write or disposal all go through Stop, which cancels the shared shutdown token and
 * completes the queue so that reads end with 0.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Channels;
using EncoDeck.Protocol.Brands.Sony;
using EncoDeck.Protocol.Transport;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace EncoDeck.Bluetooth.Gatt;

/// <summary>
/// A Sony MDR v2 byte channel running over the headset's LE Audio control GATT service.
/// Each notification value is queued as-is and handed out to readers in order.
/// </summary>
internal sealed class SonyGattByteChannel : IDuplexByteChannel
{
    /// <summary>
    /// These UUIDs are matched against the device's services and characteristics in OpenAsync.
    /// </summary>
    internal static readonly Guid ServiceUuid = SonyAkgProfiles.BleServiceUuid;
    internal static readonly Guid WriteCharacteristicUuid = SonyAkgProfiles.BleWriteUuid;
    internal static readonly Guid NotifyCharacteristicUuid = SonyAkgProfiles.BleNotifyUuid;

    private readonly BluetoothLEDevice _device;
    private readonly GattDeviceService _service;
    private readonly GattCharacteristic _write;
    private readonly GattCharacteristic _notify;
    /// <summary>
    /// Sits between the notification event and readers. SingleReader matches ReadAsync's
    /// unsynchronized _pending state, so only one read may run at a time. With synchronous
    /// continuations off, a writer on the event thread never runs a waiting reader's continuation
    /// inline.
    /// </summary>
    private readonly Channel<byte[]> _inbound = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions
    {
        SingleReader = true,
        AllowSynchronousContinuations = false
    });
    /// <summary>
    /// Stop cancels this exactly once and also locks on it.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// Holds what is left of the last dequeued notification; _pendingOffset indexes its next unread
    /// byte.
    /// </summary>
    private byte[] _pending = Array.Empty<byte>();
    private int _pendingOffset;
    /// <summary>
    /// These flags are 0 or 1. _stopped is set under the lock in Stop and read with Volatile on
    /// event threads; _disposed is swapped with Interlocked so DisposeAsync runs once.
    /// </summary>
    private int _stopped;
    private int _disposed;

    private SonyGattByteChannel(
        BluetoothLEDevice device,
        GattDeviceService service,
        GattCharacteristic write,
        GattCharacteristic notify)
    {
        _device = device;
        _service = service;
        _write = write;
        _notify = notify;
        // The token is captured once so reads and writes can check it without reading Token from a
        // source that DisposeAsync may already have disposed.
        _shutdownToken = _shutdown.Token;
        // Asks Windows to hold the LE link open; if that call fails it is ignored and the channel
        // still opens.
        try { service.Session.MaintainConnection = true; }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
        // Handlers are attached before the descriptor write in OpenAsync so no early notification
        // is missed; DisposeAsync removes them.
        _notify.ValueChanged += OnValueChanged;
        _device.ConnectionStatusChanged += OnConnectionStatusChanged;
    }

    public string Description => "Sony MDR v2 over LE Audio GATT";

    internal static async Task<ChannelOpenResult> OpenAsync(
        ulong bluetoothAddress,
        CancellationToken cancellationToken)
    {
        // Adds a 15-second cap on top of the caller's token; the first catch tells the two apart
        // by checking only the caller's token.
        using var connectionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        BluetoothLEDevice? device = null;
        GattDeviceService? service = null;
        SonyGattByteChannel? channel = null;
        CancellationTokenSource? notificationCancellation = null;
        try
        {
            connectionCancellation.CancelAfter(TimeSpan.FromSeconds(15));
            device = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress)
                .AsTask(connectionCancellation.Token).ConfigureAwait(false);

            // When no LE device answers at the address, look for the headset's endpoint and
            // connect through its device id instead.
            if (device is null)
            {
                var endpointId = await DiscoverEndpointAsync(bluetoothAddress, connectionCancellation.Token)
                    .ConfigureAwait(false);
                if (endpointId is not null)
                    device = await BluetoothLEDevice.FromIdAsync(endpointId)
                        .AsTask(connectionCancellation.Token).ConfigureAwait(false);
            }
            if (device is null)
                return ChannelOpenResult.Failed(
                    ChannelOpenStatus.NotFound,
                    "The headset's Bluetooth LE control endpoint was not found.");
            var servicesResult = await device.GetGattServicesForUuidAsync(
                ServiceUuid, BluetoothCacheMode.Uncached)
                .AsTask(connectionCancellation.Token).ConfigureAwait(false);
            if (servicesResult.Status != GattCommunicationStatus.Success)
                return Failed(servicesResult.Status, "Sony LE Audio control service");
            if (servicesResult.Services.Count == 0)
                return ChannelOpenResult.Failed(
                    ChannelOpenStatus.Unsupported,
                    "The headset does not expose Sony's LE Audio control service in its current Bluetooth mode.");
            // Only the first matching service is used.
            service = servicesResult.Services[0];

            // Uncached makes the characteristic list come from the device rather than from a
            // stored copy.
            var characteristicsResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached)
                .AsTask(connectionCancellation.Token).ConfigureAwait(false);
            if (characteristicsResult.Status != GattCommunicationStatus.Success)
                return Failed(characteristicsResult.Status, "Sony LE Audio control characteristics");
            var write = characteristicsResult.Characteristics
                .FirstOrDefault(c => c.Uuid == WriteCharacteristicUuid);
            var notify = characteristicsResult.Characteristics
                .FirstOrDefault(c => c.Uuid == NotifyCharacteristicUuid);
            if (write is null)
                return ChannelOpenResult.Failed(
                    ChannelOpenStatus.Unsupported,
                    "The Sony LE Audio write characteristic is missing.");
            if (notify is null)
                return ChannelOpenResult.Failed(
                    ChannelOpenStatus.Unsupported,
                    "The Sony LE Audio notification characteristic is missing.");
            // At least one write mode is required; WriteAsync later prefers WriteWithoutResponse
            // when both are present.
            var properties = write.CharacteristicProperties;
            if ((properties & (GattCharacteristicProperties.Write |
                    GattCharacteristicProperties.WriteWithoutResponse)) == 0)
                return ChannelOpenResult.Failed(
                    ChannelOpenStatus.Failed,
                    "The Sony LE Audio write characteristic is not writable.");

            // From here the channel owns device and service, so the locals are cleared and finally
            // won't dispose them twice; if a later step fails, disposing the channel releases
            // them.
            channel = new SonyGattByteChannel(device, service, write, notify);
            device = null;
            service = null;

            // The subscription is abandoned on the timeout, on caller cancellation, or when a
            // disconnect has already run Stop.
            notificationCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                connectionCancellation.Token,
                channel._shutdownToken);
            var subscription = await notify.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify)
                .AsTask(notificationCancellation.Token).ConfigureAwait(false);
            if (subscription != GattCommunicationStatus.Success)
                return Failed(subscription, "Sony LE Audio notification subscription");
            // Throws if the link dropped just as the write finished; the first catch then reports
            // it as a timeout unless the caller cancelled.
            notificationCancellation.Token.ThrowIfCancellationRequested();
            var result = new ChannelOpenResult(
                ChannelOpenStatus.Success,
                channel,
                ServiceUuid,
                null);
            // Cleared so finally does not dispose the channel being returned.
            channel = null;
            return result;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Covers both the 15-second cap and a shutdown. Cancellation by the caller is not
            // caught here or below, so it propagates after finally cleans up.
            return ChannelOpenResult.Failed(
                ChannelOpenStatus.Failed,
                "The Sony LE Audio control channel timed out.");
        }
        catch (UnauthorizedAccessException ex)
        {
            return ChannelOpenResult.Failed(ChannelOpenStatus.AccessDenied, ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The HResult is shown as eight hex digits.
            return ChannelOpenResult.Failed(
                ChannelOpenStatus.Failed,
                $"Sony LE Audio GATT: 0x{ex.HResult:X8}");
        }
        finally
        {
            // Runs on every path and disposes only what this method still owns.
            notificationCancellation?.Dispose();
            if (channel is not null)
                await channel.DisposeAsync().ConfigureAwait(false);
            service?.Dispose();
            device?.Dispose();
        }
    }

    /// <summary>
    /// Watches for an LE association endpoint at the headset's address. Returns its device id,
    /// or null when the watcher stops or nothing appears within six seconds.
    /// </summary>
    private static async Task<string?> DiscoverEndpointAsync(
        ulong bluetoothAddress,
        CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so the awaiting code does not execute inside the
        // watcher's event callback.
        var found = new TaskCompletionSource<string?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var watcher = DeviceInformation.CreateWatcher(
            BluetoothLEDevice.GetDeviceSelectorFromBluetoothAddress(
                bluetoothAddress, BluetoothAddressType.Public),
            Array.Empty<string>(),
            DeviceInformationKind.AssociationEndpoint);
        watcher.Added += OnAdded;
        watcher.Stopped += OnStopped;
        try
        {
            watcher.Start();
            // WaitAsync throws TimeoutException after six seconds, which yields null; cancellation
            // throws OperationCanceledException, which passes up to OpenAsync.
            return await found.Task.WaitAsync(TimeSpan.FromSeconds(6), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            watcher.Added -= OnAdded;
            watcher.Stopped -= OnStopped;
            // Stops only a watcher that is still running, so one that already stopped is left
            // alone.
            if (watcher.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)
                watcher.Stop();
        }

        // The first Added wins; TrySetResult ignores later devices and a Stopped event that comes
        // after a match.
        void OnAdded(DeviceWatcher sender, DeviceInformation info) => found.TrySetResult(info.Id);

        void OnStopped(DeviceWatcher sender, object args) => found.TrySetResult(null);
    }

    private static ChannelOpenResult Failed(GattCommunicationStatus status, string operation)
    {
        // AccessDenied maps to AccessDenied and Unreachable to Timeout; any other status, such as
        // ProtocolError, becomes Failed, with the message "operation: ProtocolError".
        var statusCode = status switch
        {
            GattCommunicationStatus.AccessDenied => ChannelOpenStatus.AccessDenied,
            GattCommunicationStatus.Unreachable => ChannelOpenStatus.Timeout,
            _ => ChannelOpenStatus.Failed
        };
        return ChannelOpenResult.Failed(statusCode, $"{operation}: {status}");
    }

    private void OnValueChanged(
        GattCharacteristic sender,
        GattValueChangedEventArgs args)
    {
        // Empty values and anything arriving after Stop are dropped.
        if (Volatile.Read(ref _stopped) != 0 || args.CharacteristicValue.Length == 0) return;
        // The value is copied to an array because it is queued past the event. TryWrite on an
        // unbounded channel fails only once the writer is completed, so a race with Stop just
        // drops the value.
        _inbound.Writer.TryWrite(args.CharacteristicValue.ToArray());
    }

    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            Stop();
    }

    private void Stop()
    {
        // A disconnect event, a failed write and disposal may race; the lock makes cancel and
        // completion happen once.
        lock (_shutdown)
        {
            if (_stopped != 0) return;
            Volatile.Write(ref _stopped, 1);
            _shutdown.Cancel();
            _inbound.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Hands out leftover bytes first, then waits for the next notification. A 10-byte notification
    /// read with a 4-byte buffer returns 4, 4, then 2. Returns 0 once the queue is completed or
    /// shutdown is signalled.
    /// </summary>
    public async ValueTask<int> ReadAsync(
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (buffer.IsEmpty)
            throw new ArgumentException("A byte-channel read requires a nonempty buffer.", nameof(buffer));

        var copied = CopyPending(buffer.Span);
        if (copied > 0) return copied;
        while (await _inbound.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // After Stop, reads report end of stream even if notifications are still queued.
            if (_shutdownToken.IsCancellationRequested) return 0;
            if (_inbound.Reader.TryRead(out var notification))
            {
                _pending = notification;
                _pendingOffset = 0;
                copied = CopyPending(buffer.Span);
                if (copied > 0) return copied;
            }
        }
        return 0;
    }

    private int CopyPending(Span<byte> destination)
    {
        // Count is 0 when nothing is pending; once a notification is fully consumed, the fields
        // reset to an empty array.
        var count = Math.Min(destination.Length, _pending.Length - _pendingOffset);
        if (count <= 0) return 0;
        _pending.AsSpan(_pendingOffset, count).CopyTo(destination);
        _pendingOffset += count;
        if (_pendingOffset >= _pending.Length)
        {
            _pending = Array.Empty<byte>();
            _pendingOffset = 0;
        }
        return count;
    }

    public async ValueTask WriteAsync(
        ReadOnlyMemory<byte> data,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // After a disconnect, writes fail with IOException instead of being attempted.
        if (_shutdownToken.IsCancellationRequested)
            throw new IOException("The Sony LE Audio control link is disconnected.");
        cancellationToken.ThrowIfCancellationRequested();
        if (data.IsEmpty) return;

        // Chunk below the ATT payload limit: the 3-byte ATT write-request header plus a
        // 20-byte floor.
        var chunkSize = Math.Max(20, MaxPayloadSize() - 3);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _shutdownToken);
        // WriteWithoutResponse is used whenever the characteristic supports it, otherwise
        // WriteWithResponse.
        var option = _write.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse)
            ? GattWriteOption.WriteWithoutResponse
            : GattWriteOption.WriteWithResponse;

        var offset = 0;
        while (offset < data.Length)
        {
            var count = Math.Min(chunkSize, data.Length - offset);
            var chunk = data.Slice(offset, count);
            IBuffer writerBuffer;
            // An array-backed chunk is wrapped as a buffer over its slice; any other memory is
            // copied into a new array first.
            if (MemoryMarshal.TryGetArray(chunk, out var segment))
                writerBuffer = segment.Array!.AsBuffer(segment.Offset, segment.Count);
            else
                writerBuffer = chunk.ToArray().AsBuffer();
            var status = await _write.WriteValueAsync(writerBuffer, option)
                .AsTask(linked.Token).ConfigureAwait(false);
            if (status != GattCommunicationStatus.Success)
            {
                // Unreachable is treated as a lost link and runs Stop, so later reads return 0 and
                // writes throw; other failures only throw.
                if (status == GattCommunicationStatus.Unreachable)
                    Stop();
                throw new IOException($"Sony LE Audio GATT write failed: {status}");
            }
            // On the last chunk the offset passes data.Length, which ends the loop.
            offset += chunkSize;
        }
    }

    private int MaxPayloadSize()
    {
        try
        {
            // A value of 3 or less, or a failed read, falls back to 23.
            var max = _service.Session.MaxPduSize;
            if (max > 3) return max;
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
        return 23; // LE default ATT_MTU
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds. Stop runs first to wake readers, and the handlers are
        // detached before unsubscribing so no more events arrive.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Stop();
        _device.ConnectionStatusChanged -= OnConnectionStatusChanged;
        _notify.ValueChanged -= OnValueChanged;
        try
        {
            try
            {
                // Unsubscribing is best effort, limited to two seconds, and its failures are
                // swallowed.
                using var dispose = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _notify.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.None)
                    .AsTask(dispose.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException or UnauthorizedAccessException or COMException) { }
        }
        finally
        {
            // Nested finally blocks ensure the device and the token source are disposed even if an
            // earlier Dispose throws.
            try { _service.Dispose(); }
            finally
            {
                try { _device.Dispose(); }
                finally { _shutdown.Dispose(); }
            }
        }
    }
}
