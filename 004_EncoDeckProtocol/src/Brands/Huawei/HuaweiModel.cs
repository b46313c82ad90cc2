/*
 * Each row is an immutable record. Positional parameters carry the core capability flags, level
 * lists and EQ presets. Init-only properties add optional extras that a catalogue row can set in
 * an object initializer. NoiseControlUsable combines two flags, so a model that accepts noise
 * commands but cannot report its state is still not treated as usable.
 */
using System.Collections.Generic;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Huawei;

/// <summary>One Huawei model's full capability/quirk row: which commands its firmware
/// answers and which resource entries carry its localised names.
/// <see cref="Aliases"/> are secondary match names for devices that report a name other
/// than the exact model token. <see cref="IsGeneric"/> marks a synthetic wildcard row.
/// <para>Defaults: <c>TransparencySubMode = 255</c>, <c>PreferredSppChannel = 0</c>,
/// <c>Protocol = <see cref="HuaweiProtocol.Legacy"/></c>, <c>IsGeneric = false</c>.</para>
/// <para><see cref="Protocol"/> names the wire framing the session should speak to this
/// model — see <see cref="HuaweiProtocol"/>.</para></summary>
public sealed record HuaweiModel(
    string ModelId,
    string DisplayName,
    IReadOnlyList<string> Aliases,
    // Noise-Cancelling and Transparency are independent capabilities.
    bool Anc,
    bool Transparency,
    // Whether a noise-state read-back works on this model's firmware.
    bool AncReadback,
    IReadOnlyList<HuaweiAncLevel> AncLevels,
    bool RfcommBattery,
    bool WearDetection,
    // Named EQ presets this model's tuning exposes (empty where it ships none).
    IReadOnlyList<HuaweiEqPreset> EqPresets,
    bool LowLatency,
    bool DualConnect,
    bool HasChargingCase,
    byte TransparencySubMode = 0xFF,
    byte PreferredSppChannel = 0,
    HuaweiProtocol Protocol = HuaweiProtocol.Legacy,
    bool IsGeneric = false)
{
    /// <summary>The model's Transparency list rows, if it ships Transparency.</summary>
    public IReadOnlyList<HuaweiAncLevel> TransparencyLevels { get; init; } = System.Array.Empty<HuaweiAncLevel>();
    /// <summary>
    /// Init-only and separate from the positional WearDetection flag; it stays false unless a row
    /// sets it explicitly.
    /// </summary>
    public bool WearState { get; init; }
    /// <summary>
    /// A row that omits this keeps the default value of HuaweiSmartFeatures.
    /// </summary>
    public HuaweiSmartFeatures SmartFeatures { get; init; }
    /// <summary>
    /// Defaults to a shared empty array, so models without spatial audio expose an empty list
    /// instead of null.
    /// </summary>
    public IReadOnlyList<SpatialAudioMode> SpatialModes { get; init; } = System.Array.Empty<SpatialAudioMode>();

    /// <summary>True when ANC is both controllable AND readable on this model.</summary>
    public bool NoiseControlUsable => Anc && AncReadback;
}
