/*
 * Keys an audio device for resource lookup: FromState builds the key from device state, and the
 * brand taken from the model id picks either a product-id scheme or a name-based scheme, which
 * then decides download eligibility and the cache identity.
 */
using System.Security.Cryptography;
using System.Text;
using EncoDeck.Core.State;

namespace EncoDeck.Core.Resources;

public sealed record DeviceResourceKey(
	string ModelId,
	uint? ProductId,
	int? ColorId,
	string? DeviceName = null,
	string? ModelName = null)
{
	public string ProductIdText => ProductId is { } id ? id.ToString("X6") : string.Empty;
	/// <summary>
	/// Takes the first segment before any '-' or ':' and lowercases it, so "oppo-001A2B" gives
	/// "oppo".
	/// </summary>
	public string Brand => ModelId.Split('-', ':')[0].ToLowerInvariant();

	public bool UsesOplusId => Brand is not ("vivo" or "iqoo" or "dizo" or "sony" or "bose" or
			"huawei" or "earfun" or "xiaomi" or "realme" or "mchose" or "google" or "honor" or
			"redmi" or "dareu" or "rapoo" or "razer" or "edifier" or "samsung" or "nothing" or
			"akg" or "moondrop" or "sennheiser") &&
		!ModelId.Contains("-usb-", StringComparison.Ordinal);

	/// <summary>
	/// Product-id keys need a non-null product id up to 0xFFFFFF and a colour from 0 to 16.
	/// Name-based keys need a listed brand, a null or 0–255 colour, and a device or model name, so
	/// google, samsung, nothing and bose keys never qualify.
	/// </summary>
	public bool CanDownload => UsesOplusId
		? ProductId is <= 0xFFFFFF && ColorId is >= 0 and <= 16
		: Brand is "vivo" or "iqoo" or "dizo" or "sony" or "huawei" or "earfun" or "xiaomi" or
			"realme" or "mchose" or "honor" or "redmi" or "dareu" or "rapoo" or "razer" or
			"edifier" or "akg" or "moondrop" or "sennheiser" &&
			ColorId is null or (>= 0 and <= 255) &&
			(!string.IsNullOrWhiteSpace(DeviceName) || !string.IsNullOrWhiteSpace(ModelName));

	/// <summary>
	/// Product-id keys use six uppercase hex digits, so 0x1A2B gives "001A2B". Other keys use the
	/// brand plus the first 24 hex characters of a SHA-256 hash over the model id, device name and
	/// model name.
	/// </summary>
	public string CacheIdentity => UsesOplusId
		? ProductIdText
		: $"{Brand}-{Convert.ToHexStringLower(SHA256.HashData(
			Encoding.UTF8.GetBytes($"{ModelId}\n{DeviceName}\n{ModelName}")))[..24]}";

	public static DeviceResourceKey? FromState(DeviceState state, uint? fallbackProductId = null)
	{
		if (state.Device is null)
			return null;
		var productId = state.ProductId ?? fallbackProductId;
		// Without a profile, a product id alone yields a synthetic oppo model id.
		var modelId = state.Profile?.ModelId ?? (productId is { } id ? $"oppo-{id:X6}" : null);
		if (modelId is null)
			return null;
		// The realme and DIZO prefixes change Brand, which moves these models off the product-id
		// scheme.
		if (state.Profile?.DisplayName.StartsWith("realme ", StringComparison.OrdinalIgnoreCase) == true
			&& !modelId.StartsWith("realme-", StringComparison.Ordinal))
			modelId = $"realme-{modelId}";
		if (state.Profile?.DisplayName.StartsWith("DIZO ", StringComparison.OrdinalIgnoreCase) == true
			&& !modelId.StartsWith("dizo-", StringComparison.Ordinal))
			modelId = $"dizo-{modelId}";
		var key = new DeviceResourceKey(modelId, productId, state.ColorId);
		// Names are added only to name-based keys, because their cache identity hashes the names
		// and they need a name to download.
		return key.UsesOplusId ? key : key with
		{
			DeviceName = state.Device.Name,
			ModelName = state.Profile?.DisplayName
		};
	}
}
