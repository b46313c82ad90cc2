/*
 * Model data for the profile. The repository names Xiaomi and Redmi models only in the artwork
 * catalogue (vendor and product id with the model name), so both lookups go through it. A model
 * whose name says noise cancelling ("Pro", "降噪") is taken to have ANC with levels 0-2 for noise
 * cancelling and transparency; every catalogued model gets the same preset list. These values are
 * the README's listed choices, not captured per-model data.
 */
using EncoDeck.Core.Resources;

namespace EncoDeck.Protocol.Brands.Xiaomi;

/// <summary>FindCommand and Anc are null where nothing is known.</summary>
public sealed record XiaomiCommunityModel(string Name, bool? FindCommand, bool? Anc)
{
    public static XiaomiCommunityModel? FindByName(string? name) =>
        string.IsNullOrWhiteSpace(name) ? null : From(Lookup(new DeviceResourceKey("xiaomi", null, null, name)));

    /// <summary>For example vendor 0x2717, product 0x5035 gives "Xiaomi Buds 4 Pro".</summary>
    public static XiaomiCommunityModel? Find(int vendorId, int productId) =>
        From(Lookup(new DeviceResourceKey($"xiaomi-{vendorId:x4}-{productId:x4}", null, null)));

    private static (string Id, string Name)? Lookup(DeviceResourceKey key) => OfficialArtworkCatalog.Lookup(key);

    private static XiaomiCommunityModel? From((string Id, string Name)? entry) =>
        entry is { Name: var name } ? new(name, null, SaysNoiseCancelling(name) ? true : null) : null;

    private static bool SaysNoiseCancelling(string name) =>
        name.Contains("Pro", StringComparison.OrdinalIgnoreCase) || name.Contains("降噪", StringComparison.Ordinal);
}

public sealed record XiaomiModelFeatures(string Name, byte[] NoiseLevels, byte[] AmbientLevels, int[] Equalizers)
{
    private static readonly byte[] AncLevels = [0, 1, 2];
    private static readonly int[] Presets = [0, 1, 2, 3, XiaomiProtocol.CustomEqualizerSlotId];

    public static XiaomiModelFeatures? Find(string? name) =>
        XiaomiCommunityModel.FindByName(name) is { } model
            ? new(model.Name, model.Anc == true ? AncLevels : [], model.Anc == true ? AncLevels : [], Presets)
            : null;
}

public sealed partial class XiaomiDeviceProfile
{
    /// <summary>Each catalog level once, lowest first.</summary>
    private static IEnumerable<byte> NamedLevels(byte[] levels) => levels.Distinct().Order();
}
