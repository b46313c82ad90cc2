/*
 * Works out a device's spatial audio picker from its profile and capabilities.
 */
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands;

public sealed record SpatialAudioOptions(
    IReadOnlyList<SpatialAudioMode> Modes,
    bool LabelsFixed)
{
    public static SpatialAudioOptions None { get; } = new([], false);

    /// <summary>
    /// The spatial audio picker for this device, or <see cref="None"/> if it has none.
    /// Derived from capability/profile data alone — never touches device transport.
    /// </summary>
    public static SpatialAudioOptions For(
        Core.Profiles.IDeviceProfile? profile,
        Func<Core.Capabilities.DeviceCapability, bool> has)
    {
        if (profile is null || !has(Core.Capabilities.DeviceCapability.SpatialAudio))
            return None;
        return profile switch
        {
            // Offers OFF, STANDARD and MAX (0, 1, 2) only when the model has
            // spatial audio 2.0; otherwise no picker is offered.
            Xiaomi.XiaomiDeviceProfile => has(Core.Capabilities.DeviceCapability.HeadTracking)
                ? Of(true, 0, 1, 2)
                : None,
            // OFF and Standard always; Max (value 2) additionally requires spatial audio 2.0.
            Moondrop.MoondropProfile m => has(Core.Capabilities.DeviceCapability.HeadTracking)
                ? Of(true, 0, 1, 2)
                : Of(true, 0, 1),
            Huawei.HuaweiDeviceProfile h when h.SpatialModes.Count > 0 => new([.. h.SpatialModes.Order()], true),
            Oppo.Models.OppoDeviceProfile o => Of(o.Definition.HasSpatialAudioV2,
                [.. o.Definition.SpatialTypes.Where(t => t is 0 or 1 or 2 && (t != 2 || o.Definition.HasSpatialAudioV2)).Distinct().Order()]),
            _ => None
        };
    }

    /// <summary>
    /// Values are cast in the given order, with no range check.
    /// </summary>
    static SpatialAudioOptions Of(bool labelsFixed, params int[] types) =>
        new([.. types.Select(t => (SpatialAudioMode)t)], labelsFixed);

    /// <summary>True for any device with a spatial-audio picker at all.</summary>
    public bool IsAvailable => Modes.Count > 0;
}
