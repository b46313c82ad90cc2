/*
 * Describes one model as an immutable record that EdifierProfile reads when it matches names and
 * builds capabilities. The record holds the framing, the noise-control kind, the listed and
 * experimental features, the evidence text, name aliases and whether a brand prefix must be
 * present. Two static presets cover headphone and TWS models that have no catalogue entry.
 * BesFallback derives a battery-only copy with a with-expression and leaves the listed spec
 * unchanged.
 */
namespace EncoDeck.Protocol.Brands.Edifier;

/// <summary>The feature groups a model lists, confirms or offers.</summary>
[Flags]
public enum EdifierFeatures
{
    None = 0,
    Noise = 1,
    AmbientLevel = 2,
    GameMode = 4,
    PowerOffTimer = 8,
    KeyControl = 16,
    SoundEffect = 32,
    InEarSwitch = 64,
    SceneMode = 128,
}

/// <summary>
/// The noise-control scheme: none, the v1 selector (0x01 off, 0x02 noise cancelling, 0x03
/// ambient), Probe for the same selector offered only after a read-back, or one of the
/// [slot][value] schemes.
/// </summary>
public enum EdifierAnc
{
    None,
    V1,
    Probe,
    SlotW860,
    SlotEvo,
    SlotW830,
    SlotX5,
}

/// <summary>
/// The frame dialect: v1, BES v2 with plain or XOR-ed payloads, or v2 with the XOR decided by the
/// first reply (and v1 when v2 stays silent).
/// </summary>
public enum EdifierFraming
{
    V1,
    V2,
    V2Xor,
    Negotiate,
}

/// <summary>
/// Features lists what the model can offer, while Experimental marks the subset that the profile
/// only offers after an opt-in. Evidence becomes the reason text on supported capabilities. Aliases
/// and RequireBrand only affect name matching. BesFallback clears both feature sets but keeps a V1
/// noise kind as V1 and turns any other kind into Probe.
/// </summary>
internal sealed record EdifierSpec(
    EdifierFraming Framing,
    bool StateBattery,
    EdifierAnc Anc,
    EdifierFeatures Features,
    EdifierFeatures Experimental = EdifierFeatures.None,
    string Evidence = "EDIFIER v1 protocol (mEDIFIER via OppoPodsManager). No local hardware verification.",
    IReadOnlyList<string>? Aliases = null,
    bool RequireBrand = false,
    bool Community = false)
{
    /// <summary>The spec assumed for a headphone model with no catalogue entry.</summary>
    public static EdifierSpec LegacyHeadphones { get; } = new(
        EdifierFraming.V1, StateBattery: false, EdifierAnc.V1, EdifierFeatures.Noise);

    /// <summary>The spec assumed for a TWS model with no catalogue entry.</summary>
    public static EdifierSpec LegacyTws { get; } = new(
        EdifierFraming.Negotiate, StateBattery: true, EdifierAnc.Probe, EdifierFeatures.Noise,
        Evidence: "TWS state from the EDIFIER v2 protocol; noise control only after a v1 read-back. " +
                  "No hardware verification.");

    /// <summary>A headphone spec using the v1 framing. Aliases are further normalized names that
    /// match the model.</summary>
    public static EdifierSpec Headphones(EdifierFeatures features, string evidence,
        IReadOnlyList<string>? aliases = null, EdifierAnc anc = EdifierAnc.V1) =>
        new(EdifierFraming.V1, StateBattery: false, anc, features, Evidence: evidence, Aliases: aliases);

    /// <summary>A listed product whose battery answered over the BES v2 framing. Battery only:
    /// no other command family on the variant is documented, so nothing else is claimed.</summary>
    public static EdifierSpec BesFallback(EdifierSpec listed) => listed with
    {
        Framing = EdifierFraming.Negotiate,
        Anc = listed.Anc == EdifierAnc.V1 ? EdifierAnc.V1 : EdifierAnc.Probe,
        Features = EdifierFeatures.None,
        Experimental = EdifierFeatures.None,
        Evidence = "Battery answered over BES v2 framing, not the v1 framing this model is listed " +
                   "with; noise control and settings are unknown for this variant.",
    };

    /// <summary>A v1 noise-control model that reports no battery state.</summary>
    public bool StaticNoise => Anc == EdifierAnc.V1 && !StateBattery;
}
