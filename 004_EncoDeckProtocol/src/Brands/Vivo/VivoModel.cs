/*
 * One catalogued model as VivoCatalog builds it, the GAIA profile its link speaks, and the feature
 * flags the earbuds confirm at run time. The GAIA profile supplies the frame version and the noise
 * payloads; the preset ids follow from the model's audio-effect number.
 */
namespace EncoDeck.Protocol.Brands.Vivo;

/// <summary>
/// The link profile of a model. FamilyV4 speaks GAIA version 4, the version the handshake
/// negotiates; the two models with their own profile speak version 3, the other version the
/// frame decoders accept.
/// </summary>
public enum VivoGaiaProfile
{
    FamilyV4,
    Tws3e,
    Air3Pro,
}

/// <summary>
/// Settings the earbuds have reported at least once; each one makes the matching feature
/// available on the rebuilt profile.
/// </summary>
[Flags]
public enum VivoConfirmed
{
    None = 0,
    DoubleTap = 1 << 0,
    LongPress = 1 << 1,
    NoiseCycle = 1 << 2,
    WearDetectionSwitch = 1 << 3,
    SourceDevices = 1 << 4,
}

/// <summary>
/// A catalogued model: identity (id, names, codename, SPP listen channels), its GAIA profile and
/// the features the model configuration declares. AudioEffect 0 means no sound effects.
/// </summary>
public sealed record VivoModel(
    string ModelId,
    string Name,
    string DisplayName,
    string? ProjectName,
    IReadOnlyList<int> ListenChannels,
    VivoGaiaProfile GaiaProfile,
    bool Noise,
    int AudioEffect,
    bool Find,
    bool LowLatency,
    bool Headphones,
    bool DualConnection)
{
    /// <summary>The named effects of VivoCatalog.EffectName: 0..5 and 11.</summary>
    private static readonly byte[] NamedEffects = [0, 1, 2, 3, 4, 5, 11];

    /// <summary>
    /// The sound-effect ids the model offers: the named effects when the model declares sound
    /// effects, none otherwise.
    /// </summary>
    public IReadOnlyList<byte> AudioEffectIds => AudioEffect > 0 ? NamedEffects : [];

    /// <summary>GAIA version written into each frame header (see VivoFrame.Encode).</summary>
    public int GaiaVersion => GaiaProfile == VivoGaiaProfile.FamilyV4 ? VivoConstants.HandshakeVersion : 3;

    /// <summary>Payload of the noise-mode query 0x0230.</summary>
    public byte[] NoiseQueryPayload => [];

    /// <summary>Bytes that follow the mode byte in the noise-mode write 0x0130.</summary>
    public byte[] NoiseSetSuffix => [];

    /// <summary>
    /// Lower-cases and keeps only letters and digits, so "vivo TWS 3e" becomes "vivotws3e".
    /// </summary>
    public static string Normalize(string value)
        => new(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
