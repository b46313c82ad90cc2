/*
 * Builds the built-in profile list from SonyModelNames and a fixed list of AKG names, then adds an
 * artwork-only AKG profile and two AkgHybridProfile variants. The primary and legacy UUIDs
 * identify the control service. The BLE UUIDs are exposed separately, and IsControlService does
 * not accept them. AkgArtworkProfile reports no capabilities and recognises a device only by
 * comparing normalized names.
 */
using System.Linq;
using EncoDeck.Core.Devices;

namespace EncoDeck.Protocol.Brands.Sony;

public static class SonyAkgProfiles
{
    public static readonly Guid PrimaryServiceUuid = new("956c7b26-d49a-4ba8-b03f-b17d393cb6e2");

    public static readonly Guid LegacyServiceUuid = new("96cc203e-5068-46ad-b32d-e316f5e069ba");

    public static readonly Guid BleServiceUuid = new("5b833e20-6bc7-4802-8e9a-723ceca4bd8f");

    public static readonly Guid BleWriteUuid = new("5b833c60-6bc7-4802-8e9a-723ceca4bd8f");

    public static readonly Guid BleNotifyUuid = new("5b833c61-6bc7-4802-8e9a-723ceca4bd8f");

    public static bool IsControlService(Guid uuid) => uuid == PrimaryServiceUuid || uuid == LegacyServiceUuid;

    public static IReadOnlyList<EncoDeck.Core.Profiles.IDeviceProfile> CreateBuiltIn()
    {
        var profiles = new List<EncoDeck.Core.Profiles.IDeviceProfile>();
        // The third argument is true for Sony names starting with WF- or LinkBuds, compared
        // ordinally so case must match; every entry gets full capability support.
        profiles.AddRange(SonyModelNames.All.Select(n => new SonyAkgProfile(
            "sony",
            n,
            n.StartsWith("WF-", StringComparison.Ordinal) || n.StartsWith("LinkBuds", StringComparison.Ordinal),
            EncoDeck.Core.Capabilities.CapabilitySupport.Supported)));
        // Among the AKG names, only N400 sets that flag.
        profiles.AddRange(new[] { "AKG N400NC", "AKG N700NCM2", "AKG N200NC", "AKG Y600" }
            .Select(n => new SonyAkgProfile("akg", n, n.Contains("N400", StringComparison.Ordinal), EncoDeck.Core.Capabilities.CapabilitySupport.Supported)));
        // The N700NC is added separately as an artwork-only profile, so its name is not in the
        // list above.
        profiles.Add(new AkgArtworkProfile("akg-n700nc", "AKG N700NC", earbuds: false));
        // Hybrid profiles are added for the N5 (earbuds) and the N9 (headphones).
        profiles.Add(new EncoDeck.Protocol.Brands.Akg.AkgHybridProfile(earbuds: true));
        profiles.Add(new EncoDeck.Protocol.Brands.Akg.AkgHybridProfile(earbuds: false));
        return profiles;
    }
}

internal sealed class AkgArtworkProfile : EncoDeck.Core.Profiles.IDeviceProfile
{
    private string modelId;
    private string displayName;
    private bool earbuds;
    public AkgArtworkProfile(string id, string name, bool earbuds)
    {
        modelId = id;
        displayName = name;
        this.earbuds = earbuds;
    }
    public string ModelId => modelId;
    public string DisplayName => displayName;
    public string ImageKey => modelId;
    public EncoDeck.Core.Profiles.DeviceForm Form => earbuds ? EncoDeck.Core.Profiles.DeviceForm.Earbuds : EncoDeck.Core.Profiles.DeviceForm.Headphones;
    public EncoDeck.Core.Capabilities.IDeviceCapabilities Capabilities => EncoDeck.Core.Capabilities.DeviceCapabilities.Empty;
    public IReadOnlyList<EncoDeck.Core.Profiles.NoiseControlOption> NoiseControlOptions { get; } = Array.Empty<EncoDeck.Core.Profiles.NoiseControlOption>();
    public IReadOnlyList<EncoDeck.Core.Profiles.EqualizerPreset> EqualizerPresets { get; } = Array.Empty<EncoDeck.Core.Profiles.EqualizerPreset>();
    // Artwork-only profile: it controls nothing, so it claims no services.
    public IReadOnlyList<Guid> ControlServiceUuids { get; } = Array.Empty<Guid>();
    /// <summary>
    /// Scores 100 on a name match and 0 otherwise. Example: "AKG N700NC" and "akg-n700nc" both
    /// normalize to "akgn700nc".
    /// </summary>
    public int MatchScore(DeviceIdentity identity) => Normalize(identity.Name) == Normalize(displayName) ? 100 : 0;
    /// <summary>
    /// Lowercases the name and keeps only letters and digits; a null name becomes empty.
    /// </summary>
    private static string Normalize(string value) => new((value ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
