/*
 * Holds each device model's facts and equalizer layout as immutable records. The equalizer record
 * overrides equality so that preset lists compare by content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EncoDeck.Core.Profiles;

namespace EncoDeck.Protocol.Brands.Moondrop;

/// <summary>
/// One Moondrop device model's wire facts.
/// </summary>
internal sealed record MoondropModel(
    string Id,
    string Name,
    IReadOnlyList<string> Aliases,
    IReadOnlyList<Guid> Services,
    bool Verified,
    int? AncFeature,
    byte[] AncSetMap,
    byte[]? AncGetMap,
    bool SingleDeviceBattery = false,
    bool Lhdc = false,
    bool PromptVolume = false,
    bool DualConnection = false,
    DeviceForm Form = DeviceForm.Earbuds,
    uint? RfcommChannel = null,
    bool PeqVerified = false);

internal sealed record MoondropEqualizerInfo(
    IReadOnlyList<byte> FactoryPresets,
    bool UserCurve,
    BandEqualizerSpec Curve)
{
    /// <summary>
    /// Default record equality would compare list references, so the presets are compared element
    /// by element instead; Curve is compared with its own == operator.
    /// </summary>
    public bool Equals(MoondropEqualizerInfo? other) =>
        other is not null &&
        FactoryPresets.SequenceEqual(other.FactoryPresets) &&
        UserCurve == other.UserCurve &&
        Curve == other.Curve;

    /// <summary>
    /// Hashes only the preset count, so equal instances always hash alike; presets [1,2] and [3,4]
    /// share a hash but still compare unequal.
    /// </summary>
    public override int GetHashCode() =>
        System.HashCode.Combine(FactoryPresets.Count, UserCurve, Curve);
}
