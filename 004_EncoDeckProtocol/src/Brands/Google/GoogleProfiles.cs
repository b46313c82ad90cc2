/*
 * Supplies the brand's built-in model profiles, all with both flags unconfirmed, and the name
 * normalizer used for matching.
 */
using System.Linq;
using EncoDeck.Core.Profiles;

namespace EncoDeck.Protocol.Brands.Google;

public static class GoogleProfiles
{
    public static IReadOnlyList<IDeviceProfile> CreateBuiltIn() =>
    [
        new GoogleProfile("google-pixel-buds-pro", "Pixel Buds Pro"),
        new GoogleProfile("google-pixel-buds-pro-2", "Pixel Buds Pro 2")
    ];
    /// <summary>
    /// A null value becomes empty; "Ab-1 x" becomes "ab1x".
    /// </summary>
    internal static string Normalize(string value) =>
        new string((value ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
