/*
 * Builds the built-in profile list: one profile per catalog model, then the generic fallback last,
 * all with no confirmed features.
 */
using EncoDeck.Core.Profiles;

namespace EncoDeck.Protocol.Brands.Vivo;

public static class VivoProfiles
{
    public static IReadOnlyList<IDeviceProfile> CreateBuiltIn()
    {
        var profiles = new List<IDeviceProfile>();
        profiles.AddRange(VivoCatalog.All.Select(m => new VivoDeviceProfile(m)));
        profiles.Add(new VivoDeviceProfile(VivoCatalog.Generic, isGeneric: true));
        return profiles.AsReadOnly();
    }
}
