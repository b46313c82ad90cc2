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
			{ Origin: DeviceResourceOrigin.BundledPack or DeviceResourceOrigin.ImportedPack })
			return file;
		var name = Path.GetFileName(file.Path);
		// A file named "case.reconnect.webp" is allowed for PopupAnimation but not for DeviceAnimation.
		var allowed = role switch
		{
			DeviceResourceRole.PopupAnimation or DeviceResourceRole.PopupAnimationDark => name.Contains(".reconnect.", StringComparison.OrdinalIgnoreCase),
			DeviceResourceRole.DeviceAnimation or DeviceResourceRole.DeviceAnimationDark => name.EndsWith(".device-once.mp4", StringComparison.OrdinalIgnoreCase),
			_ => true
		};
		return allowed ? file : null;
	}
}
