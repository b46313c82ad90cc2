/*
 * Lists the known earbud models with their display names, Bluetooth name aliases and feature
 * flags, and turns them into the built-in profile set. CreateBuiltIn wraps each model in a profile
 * with no reported equalizer ids, then appends a generic fallback that matches only on a name
 * prefix.
 */
using EncoDeck.Core.Profiles;

namespace EncoDeck.Protocol.Brands.Honor;

public static class HonorProfiles
{
    /// <summary>
    /// Aliases are compared after normalization, longest first. If two models shared a normalized
    /// alias, the stable sort would let the one listed earlier win.
    /// </summary>
    public static IReadOnlyList<HonorModel> Models { get; } = new[]
    {
        new HonorModel("ZB05", "HONOR Earbuds 2 SE", ["HONOR Earbuds 2 SE", "荣耀Earbuds 2 SE", "HONOR Earbuds 2 Lite", "HONOR Earbuds SE"], true, true, true, false, false, false, false),
        new HonorModel("L001", "HONOR Earbuds 3 Pro", ["HONOR Earbuds 3 Pro", "荣耀Earbuds 3 Pro"], true, true, true, true, false, true, false),
        new HonorModel("L008", "HONOR Earbuds X3", ["HONOR Earbuds X3", "荣耀Earbuds X3", "Earbuds X3"], false, false, false, false, false, false, false),
        new HonorModel("L010", "HONOR Earbuds X3i", ["HONOR Earbuds X3i", "荣耀Earbuds X3i", "Earbuds X3i", "Earbuds X3 Lite", "Earbuds X3 SE", "HONOR Earbuds X3 Lite", "HONOR Earbuds X3 SE"], true, false, false, false, true, false, false),
        new HonorModel("L012", "HONOR Earbuds 3i", ["HONOR Earbuds 3i", "荣耀Earbuds 3i"], true, true, true, false, true, false, false),
        new HonorModel("L013", "HONOR Earbuds X5", ["HONOR Earbuds X5", "荣耀Earbuds X5"], true, false, true, true, true, false, false),
        new HonorModel("LE7P", "HONOR Earbuds 3i Premium", ["HONOR Earbuds 3i Premium", "荣耀Earbuds 3i 尊享版"], true, true, true, false, true, false, false),
        new HonorModel("CHOICE-X5", "HONOR CHOICE Earbuds X5", ["HONOR CHOICE Earbuds X5"], true, true, false, false, false, false, true),
        new HonorModel("CHOICE-X5-PRO", "HONOR CHOICE Earbuds X5 Pro", ["HONOR CHOICE Earbuds X5 Pro"], true, true, false, false, false, false, true)
    };

    public static IReadOnlyList<IDeviceProfile> CreateBuiltIn()
    {
        var profiles = new System.Collections.Generic.List<IDeviceProfile>();
        profiles.AddRange(Models.Select(m => new HonorDeviceProfile(m)));
        // Added last with no aliases and every flag false, so it offers no capabilities and scores
        // at most 1 in MatchScore.
        profiles.Add(new HonorDeviceProfile(new HonorModel("generic", "HONOR earbuds", Array.Empty<string>(), false, false, false, false, false, false, false)));
        return profiles;
    }
}
