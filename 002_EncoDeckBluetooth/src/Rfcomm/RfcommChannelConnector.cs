/*
 * The Windows connector: opens a device's control channel on the first of the profile's service
 * UUIDs that answers. It resolves the device id to a Classic device (or to an LE-only set through
 * LeAudioOnlyDevices), then picks the channel class by UUID: the OPPO service goes through the
 * router (GATT when LE-bonded, RFCOMM otherwise), Sony's BLE service through SonyGattByteChannel,
 * a registered GATT stream endpoint through StreamGattByteChannel, an EDIFIER GATT service through
 * EdifierGattByteChannel, and anything else is RFCOMM: a raw socket on the profile's fixed channel
 * when it names one, otherwise a WinRT stream socket on the service found through SDP. RFCOMM
 * descriptions start with "RFCOMM", which some controllers use to detect their framing.
 */
using EncoDeck.Bluetooth.Control;
using EncoDeck.Bluetooth.Gatt;
using EncoDeck.Bluetooth.LeAudio;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Privacy;
using EncoDeck.Core.Profiles;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Edifier;
using EncoDeck.Protocol.Brands.Moondrop;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging.Abstractions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;

namespace EncoDeck.Bluetooth.Rfcomm;

public sealed class RfcommChannelConnector : IChannelConnector
{
    private readonly IDeviceProfileRegistry _profiles;

    public RfcommChannelConnector(IDeviceProfileRegistry profiles) => _profiles = profiles;

    /// <summary>True for every service UUID that is not opened over GATT only.</summary>
    public static bool IsRfcommService(Guid uuid) =>
        uuid != SonyGattByteChannel.ServiceUuid
        && GattStreamEndpoints.Find(uuid) is null
        && !EdifierConstants.IsGattService(uuid);

    public async Task<ChannelOpenResult> OpenAsync(string deviceId, IReadOnlyList<Guid> serviceUuids,
        CancellationToken cancellationToken)
    {
        BluetoothDevice? device = null;
        try
        {
            try
            {
                device = await BluetoothDevice.FromIdAsync(deviceId).AsTask(cancellationToken).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
            }

            ulong address;
            string name;
            if (device is not null)
            {
                address = device.BluetoothAddress;
                name = device.Name;
            }
            else if (LeAudioOnlyDevices.Find(deviceId) is { } leOnly)
            {
                address = leOnly.Address;
                name = leOnly.Name;
            }
            else
            {
                return ChannelOpenResult.Failed(ChannelOpenStatus.NotFound, "Windows does not know the Bluetooth device.");
            }

            var profile = _profiles.Match(new DeviceIdentity(deviceId, name, new BluetoothAddress(address)));
            ChannelOpenResult? last = null;
            foreach (var uuid in serviceUuids)
            {
                var result = await OpenServiceAsync(device, address, name, uuid, profile, cancellationToken).ConfigureAwait(false);
                if (result.Status == ChannelOpenStatus.Success) return result;
                last = result;
            }
            return last ?? ChannelOpenResult.Failed(ChannelOpenStatus.Unsupported, "The profile names no control service.");
        }
        finally
        {
            device?.Dispose();
        }
    }

    private static Task<ChannelOpenResult> OpenServiceAsync(BluetoothDevice? device, ulong address, string name,
        Guid uuid, IDeviceProfile? profile, CancellationToken ct)
    {
        if (uuid == OppoGattByteChannel.ServiceId)
        {
            return OppoControlChannelRouter.OpenAsync(
                () => LeAudioLink.IsBondedAsync(address, ct),
                () => OppoGattByteChannel.OpenAsync(address, ct),
                () => OpenRfcommAsync(device, address, uuid, profile, ct),
                () => device?.DeviceInformation.Pairing.IsPaired == true);
        }
        if (uuid == SonyGattByteChannel.ServiceUuid)
        {
            return SonyGattByteChannel.OpenAsync(address, ct);
        }
        if (GattStreamEndpoints.Find(uuid) is { } endpoint)
        {
            return StreamGattByteChannel.OpenAsync(address, name, endpoint, NullLogger.Instance, ct);
        }
        if (EdifierConstants.IsGattService(uuid))
        {
            return EdifierGattByteChannel.OpenAsync(address, uuid, ct);
        }
        return OpenRfcommAsync(device, address, uuid, profile, ct);
    }

    private static async Task<ChannelOpenResult> OpenRfcommAsync(BluetoothDevice? device, ulong address, Guid uuid,
        IDeviceProfile? profile, CancellationToken ct)
    {
        // A profile that names a fixed RFCOMM channel is reached with a raw socket, without SDP.
        if (profile is MoondropProfile { RfcommChannel: { } channel })
        {
            try
            {
                return await BluetoothSocketByteChannel.OpenAsync(address, channel, ct).ConfigureAwait(false);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                return ChannelOpenResult.Failed(ChannelOpenStatus.Failed, $"RFCOMM channel {channel}: {ex.Message}");
            }
        }

        if (device is null)
        {
            return ChannelOpenResult.Failed(ChannelOpenStatus.Unavailable, $"RFCOMM {uuid}: the device has no Classic link.");
        }

        var services = await device.GetRfcommServicesForIdAsync(RfcommServiceId.FromUuid(uuid), BluetoothCacheMode.Uncached)
            .AsTask(ct).ConfigureAwait(false);
        var service = services.Services.FirstOrDefault();
        if (services.Error != BluetoothError.Success || service is null)
        {
            foreach (var s in services.Services) s.Dispose();
            return ChannelOpenResult.Failed(
                services.Error == BluetoothError.Success ? ChannelOpenStatus.Unsupported : ChannelOpenStatus.Unavailable,
                $"RFCOMM {uuid}: {services.Error}");
        }

        var socket = new StreamSocket();
        try
        {
            await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName,
                SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication).AsTask(ct).ConfigureAwait(false);
            var opened = new ChannelOpenResult(ChannelOpenStatus.Success, new RfcommByteChannel(socket, $"RFCOMM {uuid}"), uuid, $"RFCOMM {uuid}");
            socket = null;
            return opened;
        }
        catch (UnauthorizedAccessException)
        {
            return ChannelOpenResult.Failed(ChannelOpenStatus.AccessDenied, $"RFCOMM {uuid}: access denied.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ChannelOpenResult.Failed(ChannelOpenStatus.Failed, $"RFCOMM {uuid}: 0x{ex.HResult:X8}");
        }
        finally
        {
            socket?.Dispose();
            foreach (var s in services.Services) s.Dispose();
        }
    }
}
