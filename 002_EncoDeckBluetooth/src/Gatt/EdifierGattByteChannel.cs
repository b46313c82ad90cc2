/*
 * Opens a duplex byte channel over a BLE GATT service. OpenAsync finds the device endpoint by its
 * public address, gets the device and service, checks both characteristics and subscribes to the
 * read one, then hands the device and service to a new instance. The ValueChanged handler queues
 * each notification into an unbounded channel. ReadAsync drains that queue one notification at a
 * time into caller buffers and returns 0 once a disconnect or disposal completes the queue.
 * DisposeAsync runs once: it unhooks the handlers, tries to clear the subscription, and releases
 * the service and device.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using EncoDeck.Protocol.Brands.Edifier;
using EncoDeck.Protocol.Transport;
namespace EncoDeck.Bluetooth.Gatt;

/// <summary>Bridges EDIFIER's notification/write GATT contract onto the shared byte-channel boundary.</summary>
internal sealed class EdifierGattByteChannel : IDuplexByteChannel
{
    private readonly BluetoothLEDevice _device;
    private readonly GattDeviceService _service;
    private readonly GattCharacteristic _read;
    private readonly GattCharacteristic _write;
    /// <summary>
    /// The queue is unbounded, so the event handler's TryWrite never waits for a slow reader;
    /// OnValueChanged fills it and ReadAsync drains it.
    /// </summary>
    private readonly System.Threading.Channels.Channel<byte[]> _incoming = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
    /// <summary>
    /// _pending and _offset hold the notification being consumed across ReadAsync calls, so one
    /// notification can be split over several reads.
    /// </summary>
    private byte[]? _pending;
    private int _offset;
    /// <summary>
    /// The value is 0 while open and 1 once DisposeAsync has begun; it is only set through
    /// Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    private EdifierGattByteChannel(BluetoothLEDevice device, GattDeviceService service, GattCharacteristic read, GattCharacteristic write)
    {
        _device = device; _service = service; _read = read; _write = write;
        // Both handlers are attached as soon as the instance exists, before the subscription is
        // written, and DisposeAsync detaches them.
        read.ValueChanged += OnValueChanged;
        device.ConnectionStatusChanged += OnConnectionStatusChanged;
    }

    public string Description => "EDIFIER GATT";

    internal static async Task<ChannelOpenResult> OpenAsync(ulong address, Guid serviceId, CancellationToken cancellationToken)
    {
        BluetoothLEDevice? device = null;
        GattDeviceService? service = null;
        EdifierGattByteChannel? instance = null;
        // Linking the sources lets either the caller's token or the 15-second cap cancel every
        // awaited step, including discovery's own 6-second wait.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            operation.CancelAfter(TimeSpan.FromSeconds(15));
            string? endpoint = await DiscoverEndpointAsync(address, operation.Token).ConfigureAwait(false);
            if (endpoint is null)
                return ChannelOpenResult.Failed(ChannelOpenStatus.NotFound, "EDIFIER BLE endpoint not found at the selected address.");
            device = await BluetoothLEDevice.FromIdAsync(endpoint).AsTask(operation.Token).ConfigureAwait(false);
            if (device is null) return ChannelOpenResult.Failed(ChannelOpenStatus.Unavailable, "EDIFIER BLE device not found.");
            if (await device.RequestAccessAsync().AsTask(operation.Token).ConfigureAwait(false) != DeviceAccessStatus.Allowed)
                return ChannelOpenResult.Failed(ChannelOpenStatus.AccessDenied, "EDIFIER BLE access denied.");
            GattDeviceServicesResult services = await device.GetGattServicesForUuidAsync(serviceId, BluetoothCacheMode.Uncached).AsTask(operation.Token).ConfigureAwait(false);
            // Only the first matching service is kept; any extra ones are disposed at once, and a
            // kept service on a failed status is released by the finally block.
            foreach (GattDeviceService candidate in services.Services)
                if (service is null) service = candidate; else candidate.Dispose();
            if (services.Status != GattCommunicationStatus.Success || service is null)
                return ChannelOpenResult.Failed(ChannelOpenStatus.Unavailable, $"EDIFIER GATT service: {services.Status}");
            GattCharacteristicsResult characteristics = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask(operation.Token).ConfigureAwait(false);
            if (characteristics.Status != GattCommunicationStatus.Success)
                return ChannelOpenResult.Failed(ChannelOpenStatus.Failed, $"EDIFIER GATT characteristics: {characteristics.Status}");
            GattCharacteristic? read = characteristics.Characteristics.FirstOrDefault(c => c.Uuid == EdifierConstants.GattReadId);
            GattCharacteristic? write = characteristics.Characteristics.FirstOrDefault(c => c.Uuid == EdifierConstants.GattWriteId);
            // The write characteristic must allow a write with or without response; whether the
            // read one can notify is checked next.
            if (read is null || write is null || (write.CharacteristicProperties & (GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse)) == 0)
                return ChannelOpenResult.Failed(ChannelOpenStatus.Unavailable, "EDIFIER read/write characteristic missing.");

            // Notify is preferred over Indicate when the characteristic offers both.
            GattClientCharacteristicConfigurationDescriptorValue cccd =
                read.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify) ? GattClientCharacteristicConfigurationDescriptorValue.Notify :
                read.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate) ? GattClientCharacteristicConfigurationDescriptorValue.Indicate :
                GattClientCharacteristicConfigurationDescriptorValue.None;
            if (cccd == GattClientCharacteristicConfigurationDescriptorValue.None)
                return ChannelOpenResult.Failed(ChannelOpenStatus.Failed, "EDIFIER read characteristic cannot notify.");

            instance = new EdifierGattByteChannel(device, service, read, write);
            // Ownership moves to the instance here, and clearing the locals keeps the finally
            // block from disposing them a second time; from here on, failures dispose the instance
            // instead.
            device = null; service = null;
            GattCommunicationStatus subscription = await read.WriteClientCharacteristicConfigurationDescriptorAsync(cccd).AsTask(operation.Token).ConfigureAwait(false);
            if (subscription != GattCommunicationStatus.Success)
                return ChannelOpenResult.Failed(ChannelOpenStatus.Failed, $"EDIFIER GATT subscription: {subscription}");
            // A disconnect during the subscription write has already completed the queue through
            // the status handler, so opening fails rather than returning a dead channel.
            if (instance._device.ConnectionStatus != BluetoothConnectionStatus.Connected)
                return ChannelOpenResult.Failed(ChannelOpenStatus.Unavailable, "EDIFIER disconnected during subscription.");
            var opened = new ChannelOpenResult(ChannelOpenStatus.Success, instance, serviceId);
            // Cleared so the finally block does not dispose the channel being returned.
            instance = null;
            return opened;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        { return ChannelOpenResult.Failed(ChannelOpenStatus.Failed, "EDIFIER GATT connection timed out."); }
        catch (UnauthorizedAccessException) { return ChannelOpenResult.Failed(ChannelOpenStatus.AccessDenied, "EDIFIER GATT access denied."); }
        catch (Exception e) when (e is not OperationCanceledException) { return ChannelOpenResult.Failed(ChannelOpenStatus.Failed, $"EDIFIER GATT: 0x{e.HResult:X8}"); }
        finally
        {
            // The finally block runs on every exit, including when the caller's own cancellation
            // passes out as OperationCanceledException, so partial resources are always released.
            if (instance is not null) await instance.DisposeAsync().ConfigureAwait(false);
            service?.Dispose(); device?.Dispose();
        }
    }

    private static async Task<string?> DiscoverEndpointAsync(ulong address, CancellationToken cancellationToken)
    {
        var found = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The watcher asks for association endpoints that match the public address, with no extra
        // properties requested.
        DeviceWatcher watcher = DeviceInformation.CreateWatcher(BluetoothLEDevice.GetDeviceSelectorFromBluetoothAddress(address, BluetoothAddressType.Public), Array.Empty<string>(), DeviceInformationKind.AssociationEndpoint);
        // The first Added event wins; a Stopped event before any match completes the wait with
        // null.
        TypedEventHandler<DeviceWatcher, DeviceInformation> onAdded = (_, info) => found.TrySetResult(info.Id);
        TypedEventHandler<DeviceWatcher, object> onStopped = (_, _) => found.TrySetResult(null);
        watcher.Added += onAdded;
        watcher.Stopped += onStopped;
        // A 6-second timeout means not found (null), while cancellation by the token propagates to
        // OpenAsync.
        try { watcher.Start(); return await found.Task.WaitAsync(TimeSpan.FromSeconds(6), cancellationToken).ConfigureAwait(false); }
        catch (TimeoutException) { return null; }
        finally { watcher.Added -= onAdded; watcher.Stopped -= onStopped;
            // Stop is only called in the two states where the watcher is running or has finished
            // enumerating.
            switch (watcher.Status) { case DeviceWatcherStatus.Started: case DeviceWatcherStatus.EnumerationCompleted: watcher.Stop(); break; } }
    }

    /// <summary>
    /// Each payload is copied into its own array; after the queue is completed, TryWrite just
    /// returns false and the data is dropped.
    /// </summary>
    private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args) => _incoming.Writer.TryWrite(args.CharacteristicValue.ToArray());
    /// <summary>
    /// Completing the writer lets ReadAsync drain what is already queued and then return 0.
    /// </summary>
    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    { if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected) _incoming.Writer.TryComplete(); }

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // An empty buffer returns 0 without touching the queue, so callers cannot tell it apart
        // from end of stream.
        if (buffer.IsEmpty) return 0;
        while (_pending is null)
        {
            // WaitToReadAsync returns false only when the queue is completed and empty, which
            // ReadAsync reports as 0.
            if (!await _incoming.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false)) return 0;
            // Zero-length notifications are discarded, so a 0 result only ever means end of
            // stream, and _offset restarts at 0 for each new notification.
            if (!_incoming.Reader.TryRead(out _pending) || _pending.Length == 0) _pending = null; _offset = 0;
        }
        // For a 12-byte notification read with a 5-byte buffer, the counts are 5, 5 and 2, and
        // _offset goes from 0 to 5 to 10 to 12, which clears _pending.
        int count = Math.Min(buffer.Length, _pending.Length - _offset);
        _pending.AsMemory(_offset, count).CopyTo(buffer);
        _offset += count; if (_offset == _pending.Length) _pending = null; return count;
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Write with response is used whenever the characteristic supports it, even if it also
        // allows writes without response.
        GattWriteOption option = _write.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write) ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse;
        // Data over 20 bytes is rejected before anything is sent, so a command is never split
        // across writes.
        if (data.Length > 20) throw new IOException("EDIFIER command exceeds the supported ATT payload.");
        GattCommunicationStatus result = await _write.WriteValueAsync(data.ToArray().AsBuffer(), option).AsTask(cancellationToken).ConfigureAwait(false);
        if (result != GattCommunicationStatus.Success) throw new IOException($"EDIFIER GATT write: {result}");
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call gets past this check; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Completing first lets waiting readers finish with 0 before the handlers are removed.
        _incoming.Writer.TryComplete();
        _read.ValueChanged -= OnValueChanged;
        _device.ConnectionStatusChanged -= OnConnectionStatusChanged;
        // Clearing the subscription is best effort: it gets at most 2 seconds and its errors are
        // ignored. The nested finally disposes the device even if disposing the service throws.
        try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _read.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None).AsTask(timeout.Token).ConfigureAwait(false); }
        catch (Exception) { }
        finally { try { _service.Dispose(); } finally { _device.Dispose(); } }
    }
}
