/*
 * Looks up every HID collection in a device container and returns the first battery level any of
 * them yields. A collection that matches a vendor protocol is opened for read and write and read
 * through that protocol. Any collection without a vendor result is then opened read-only and
 * searched for percentage feature controls. Errors and timeouts are logged and the search moves to
 * the next collection, cancellation goes back to the caller, and a status with every field null
 * means nothing was found.
 */
using EncoDeck.Protocol.Brands.Usb;
using Microsoft.Extensions.Logging;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage;

namespace EncoDeck.Bluetooth.Usb;

/// <summary>
/// Reads a USB headset's battery level from the HID collections in its device
/// container, first through supported vendor protocols, then through the
/// standard Battery Strength and Relative State Of Charge feature usages.
/// </summary>
public static class UsbHidBattery
{
	/// <summary>
	/// Accepts only these two page and usage pairs, and only when their logical range is exactly 0
	/// to 100, so the raw value can be used directly as a percent.
	/// </summary>
	public static bool IsPercentage(ushort page, ushort usage, long minimum, long maximum)
		=> page == 6 && usage == 32 && minimum == 0 && maximum == 100 ||
			page == 133 && usage == 100 && minimum == 0 && maximum == 100;

	public static async Task<int?> ReadAsync(Guid container, CancellationToken ct)
		=> (await ReadStatusAsync(container, ct).ConfigureAwait(false)).Level;

	/// <summary>
	/// Fetches all HID interfaces and filters them by container on the client side. An unknown
	/// container gives an empty list.
	/// </summary>
	internal static async Task<IReadOnlyList<DeviceInformation>> CollectionsAsync(Guid container, CancellationToken ct)
		=> (await DeviceInformation.FindAllAsync(
			"System.Devices.InterfaceClassGuid:=\"{4d1e55b2-f16f-11cf-88cb-001111000030}\"",
			["System.Devices.ContainerId"], DeviceInformationKind.DeviceInterface).AsTask(ct).ConfigureAwait(false))
			.Where(i => i.Properties.TryGetValue("System.Devices.ContainerId", out var raw)
				&& raw is Guid id && id == container).ToList();

	public static async Task<UsbHeadsetStatus> ReadStatusAsync(Guid container, CancellationToken ct, Microsoft.Extensions.Logging.ILogger? logger = null)
	{
		var collections = 0;
		foreach (var info in await CollectionsAsync(container, ct).ConfigureAwait(false))
		{
			collections++;
			ct.ThrowIfCancellationRequested();
			try
			{
				if (UsbVendorBatteryProtocol.IsInterface(info.Id))
				{
					using var vendorDevice = await HidDevice.FromIdAsync(info.Id, FileAccessMode.ReadWrite).AsTask(ct)
						.ConfigureAwait(false);
					// Only the vendor and product part of the interface id is logged.
					if (vendorDevice is null)
						logger?.LogWarning(
							"USB vendor HID access denied or unavailable ({Hardware})",
							System.Text.RegularExpressions.Regex.Match(
								info.Id, @"VID_[0-9A-F]{4}&PID_[0-9A-F]{4}",
								System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value);
					else logger?.LogInformation(
						"USB HID VID={Vendor:X4} PID={Product:X4} usage={Page:X4}:{Usage:X4}",
						vendorDevice.VendorId, vendorDevice.ProductId,
						vendorDevice.UsagePage, vendorDevice.UsageId);
					// A status from this protocol is returned as is. The second vendor protocol
					// below falls back to the standard usages when it returns null.
					if (vendorDevice is not null
						&& BarracudaXProtocol.IsCollection(vendorDevice.VendorId, vendorDevice.ProductId,
							vendorDevice.UsagePage, vendorDevice.UsageId))
						return await BarracudaXBattery.ReadAsync(vendorDevice, ct, logger).ConfigureAwait(false);
					if (vendorDevice is not null
						&& UsbVendorBatteryProtocol.IsCollection(vendorDevice.VendorId, vendorDevice.ProductId,
							vendorDevice.UsagePage, vendorDevice.UsageId))
					{
						var status = await UsbVendorBattery.ReadAsync(vendorDevice, info.Id, ct).ConfigureAwait(false);
						if (status is not null) return status;
					}
				}
				using var device = await HidDevice.FromIdAsync(info.Id, FileAccessMode.Read).AsTask(ct).ConfigureAwait(false);
				if (device is null) continue;
				// The literals are cast to ushort because the description lookup takes ushort page
				// and usage values.
				foreach (var usage in new[] { (0x06, 0x20), (0x85, 0x64) }.Select(u => ((ushort)u.Item1, (ushort)u.Item2)))
				{
					foreach (var descriptor in device.GetNumericControlDescriptions(HidReportType.Feature, usage.Item1, usage.Item2))
					{
						if (!IsPercentage(usage.Item1, usage.Item2, descriptor.LogicalMinimum, descriptor.LogicalMaximum)) continue;
						// Each feature report read is limited to two seconds. A timeout throws and
						// is caught below, so the remaining controls of this collection are
						// skipped.
						var level = (await device.GetFeatureReportAsync(descriptor.ReportId).AsTask(ct)
							.WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false)).GetNumericControlByDescription(descriptor).Value;
						// A value outside 0 to 100 is ignored and the next control is tried.
						if (level is >= 0 and <= 100) return new((int)level, null, null, null);
					}
				}
			}
			catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
			{
				// Cancellation is excluded from this handler, so it ends the whole search instead
				// of skipping a collection.
				logger?.LogWarning("USB HID collection read failed: 0x{HResult:X8}", ex.HResult);
			}
		}
		// A count of zero means the container exposed no HID collections at all.
		logger?.LogInformation("USB battery unavailable after examining {Count} HID collections", collections);
		return new(null, null, null, null);
	}
}
