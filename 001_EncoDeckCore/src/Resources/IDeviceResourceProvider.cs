/*
 * Contract for resolving, replacing and clearing per-device resources by key and role, with shared
 * helpers for which media files are accepted and how each is played.
 */
namespace EncoDeck.Core.Resources;

public interface IDeviceResourceProvider
{
	event EventHandler? Changed;

	DeviceResourceFile? Resolve(
		DeviceResourceKey key,
		DeviceResourceRole role);

	Task SetCustomAsync(
		DeviceResourceKey key,
		DeviceResourceRole role,
		string sourceFile,
		CancellationToken cancellationToken = default);

	void ClearCustom(DeviceResourceKey key, DeviceResourceRole role);

	public static IReadOnlySet<string> SupportedExtensions { get; } =
		new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp",
			".mp4", ".webm", ".mov", ".m4v",
			".vfxms", ".json"
		};

	/// <summary>
	/// Classifies by the lowercased extension. Anything unmatched, including .vfxms and still
	/// images, counts as Image.
	/// </summary>
	public static DeviceResourceKind KindOf(string path) =>
		Path.GetExtension(path).ToLowerInvariant() switch
		{
			".mp4" or ".mov" or ".m4v" or ".webm" => DeviceResourceKind.Video,
			".gif" or ".apng" => DeviceResourceKind.AnimatedImage,
			".json" => DeviceResourceKind.Lottie,
			_ => DeviceResourceKind.Image
		};
}
