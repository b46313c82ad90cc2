/*
 * Profiles describe one earbud model each. The registry keeps a fixed snapshot of them and picks
 * the profile that scores highest for a connected device's identity.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Devices;

namespace EncoDeck.Core.Profiles;

public interface IDeviceProfile
{
    string ModelId { get; }
    string DisplayName { get; }
    string ImageKey { get; }
    IDeviceCapabilities Capabilities { get; }
    IReadOnlyList<NoiseControlOption> NoiseControlOptions { get; }
    IReadOnlyList<EqualizerPreset> EqualizerPresets { get; }
    IReadOnlyList<Guid> ControlServiceUuids { get; }
    /// <summary>
    /// A score of zero or below means the profile does not apply, and the registry drops it.
    /// </summary>
    int MatchScore(DeviceIdentity identity);
    /// <summary>
    /// Implementers that don't declare these members get the earbuds form and LE Audio link
    /// management.
    /// </summary>
    DeviceForm Form => DeviceForm.Earbuds;
    bool ManagesLeAudioLink => true;
}

public sealed class DeviceProfileRegistry : IDeviceProfileRegistry
{
    public DeviceProfileRegistry(IEnumerable<IDeviceProfile> profiles)
    {
        Profiles = profiles.ToArray();
    }

    public IReadOnlyList<IDeviceProfile> Profiles { get; }

    public IDeviceProfile? Match(DeviceIdentity identity)
    {
        // The sort is stable, so the earlier profile wins a tie; for example, scores 0, 3, 3 pick
        // the second profile. If no score is positive, the result is null.
        return Profiles
            .Select(p => (profile: p, score: p.MatchScore(identity)))
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score)
            .Select(x => x.profile)
            .FirstOrDefault();
    }
}
