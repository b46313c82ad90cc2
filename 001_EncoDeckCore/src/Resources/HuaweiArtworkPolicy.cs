/*
 * Filters a resolved resource by the role it will fill, using markers in its file name.
 */
namespace EncoDeck.Core.Resources;

public static class HuaweiArtworkPolicy
{
	public static DeviceResourceFile? ForRole(DeviceResourceFile? file, DeviceResourceRole role)
	{
		// Null, built-in and imported-pack files pass through unchanged, so only files of other
		// origins are checked.
		if (file is null or
			{ Origin: DeviceResourceOrigin.BuiltIn or DeviceResourceOrigin.ImportedPack })
			return file;
		var name = Path.GetFileName(file.Path);
		// A file named "case.reconnect.webp" is allowed for Idle but not for Firmware.
		var allowed = role switch
		{
			DeviceResourceRole.Idle or DeviceResourceRole.Reconnect => name.Contains(".reconnect.", StringComparison.OrdinalIgnoreCase),
			DeviceResourceRole.Firmware or DeviceResourceRole.DeviceOnce => name.EndsWith(".device-once.mp4", StringComparison.OrdinalIgnoreCase),
			_ => true
		};
		return allowed ? file : null;
	}
}
