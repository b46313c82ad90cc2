/*
 * Lists paired Bluetooth devices through Windows device enumeration, opening each one briefly to
 * copy its name, address, connection state and raw class-of-device value. For one device id, it
 * lists RFCOMM services under a single cache mode and, on request, reads each service's raw SDP
 * attributes and decodes them with SdpRecordInfo. Every WinRT device and service object is
 * disposed once its values are copied, so the returned records hold only copied values. The two
 * methods share no state and can be called in any order.
 */
namespace EncoDeck.Bluetooth.Discovery;

using System.Runtime.InteropServices.WindowsRuntime;
using EncoDeck.Bluetooth.Sdp;
using EncoDeck.Core.Privacy;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;

/// <summary>
/// Catalog for discovering paired Bluetooth devices and their RFCOMM services.
/// </summary>
public sealed class BluetoothDeviceCatalog
{
    private const string IsConnectedProperty = "System.Devices.Aep.IsConnected";

    /// <summary>
    /// Gets a list of all paired classic Bluetooth devices.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Async task with list of paired devices.</returns>
    public async Task<IReadOnlyList<PairedDeviceInfo>> GetPairedClassicDevicesAsync(CancellationToken cancellationToken = default)
    {
        // Passing true limits the query to devices that are already paired.
        var selector = BluetoothDevice.GetDeviceSelectorFromPairingState(true);
        var found = await DeviceInformation.FindAllAsync(selector, [IsConnectedProperty]).AsTask(cancellationToken);
        var result = new List<PairedDeviceInfo>(found.Count);
        foreach (var info in found)
        {
            // Cancellation is checked before each device is opened, so a long list can stop
            // partway.
            cancellationToken.ThrowIfCancellationRequested();
            BluetoothDevice? device;
            try
            {
                device = await BluetoothDevice.FromIdAsync(info.Id).AsTask(cancellationToken);
            }
            catch (ArgumentException)
            {
                continue;
            }
            if (device is null)
            {
                continue;
            }
            using (device)
            {
                result.Add(new PairedDeviceInfo(
                    info.Id,
                    device.Name,
                    new BluetoothAddress(device.BluetoothAddress),
                    device.ConnectionStatus == BluetoothConnectionStatus.Connected,
                    device.ClassOfDevice?.RawValue ?? 0));
            }
        }
        return result;
    }

    /// <summary>
    /// Gets RFCOMM services available on a Bluetooth device.
    /// </summary>
    /// <param name="deviceId">Device ID.</param>
    /// <param name="uncached">Whether to bypass platform cache.</param>
    /// <param name="includeSdpRecords">Whether to include SDP records.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Async task with RFCOMM service query result.</returns>
    public async Task<RfcommServiceQueryResult> GetRfcommServicesAsync(
        string deviceId,
        bool uncached,
        bool includeSdpRecords,
        CancellationToken cancellationToken = default)
    {
        // Unlike the listing above, a missing device here is an error, not a skip.
        using var device = await BluetoothDevice.FromIdAsync(deviceId).AsTask(cancellationToken)
            ?? throw new InvalidOperationException("Bluetooth device not found.");

        // The same mode is used for the service list and for every SDP read.
        var mode = uncached ? BluetoothCacheMode.Uncached : BluetoothCacheMode.Cached;
        var services = await device.GetRfcommServicesAsync(mode).AsTask(cancellationToken);
        var list = new List<RfcommServiceInfo>(services.Services.Count);
        foreach (var service in services.Services)
        {
            using (service)
            {
                SdpRecordInfo? record = null;
                string? sdpError = null;
                if (includeSdpRecords)
                {
                    try
                    {
                        var raw = await service.GetSdpRawAttributesAsync(mode).AsTask(cancellationToken);
                        // Each attribute buffer is copied into its own byte array, keyed by
                        // attribute id, before the service is disposed.
                        var bytes = raw.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
                        record = SdpRecordInfo.FromRawAttributes(bytes);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // HResult prints as eight uppercase hex digits, so -2147467259 becomes
                        // 0x80004005.
                        sdpError = $"{ex.GetType().Name}: 0x{ex.HResult:X8}";
                    }
                }
                list.Add(new RfcommServiceInfo(service.ServiceId.Uuid, service.ServiceId.AsString(), record, sdpError));
            }
        }
        // The platform's error is returned alongside the list, which may be empty when that error
        // is set.
        return new RfcommServiceQueryResult(services.Error, list);
    }
}
