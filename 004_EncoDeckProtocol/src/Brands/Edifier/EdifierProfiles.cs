/*
 * Assembles the fixed list of supported EDIFIER models as device profiles and offers a loose
 * normalizer for model strings. CreateBuiltIn puts the over-ear models first, then appends the
 * true wireless profiles produced lazily by CreateTwsProfiles, which in turn chains
 * CreateCommunityTwsProfiles. The family fallback entry comes last. Each call builds new profile
 * objects and returns them as a read-only collection. Profiles differ in their spec (framing,
 * noise-control scheme, feature flags) and, for the true wireless models, in the Bluetooth service
 * UUID they carry.
 */
using EncoDeck.Core.Profiles;

namespace EncoDeck.Protocol.Brands.Edifier;

/// <summary>The built-in EDIFIER device profiles.</summary>
public static class EdifierProfiles
{
    /// <summary>Features of the W820NB: noise, ambient level, game mode and power-off timer.</summary>
    private const EdifierFeatures W820Features =
        EdifierFeatures.Noise | EdifierFeatures.AmbientLevel | EdifierFeatures.GameMode | EdifierFeatures.PowerOffTimer;

    /// <summary>
    /// The built-in profile list: headphones, then true wireless models, then the family fallback.
    /// </summary>
    public static IReadOnlyList<IDeviceProfile> CreateBuiltIn()
    {
        // A new list is built on every call. The W820NB pair and W200BT Plus build their spec
        // through EdifierSpec.Headphones with the V1 or None noise scheme, and W200BT passes no
        // spec at all. W860NB PRO and W830NB construct EdifierSpec directly with V2Xor framing,
        // StateBattery: false and their own slot schemes.
        var profiles = new List<IDeviceProfile>
        {
            new EdifierProfile(
                "edifier-w820nb", "EDIFIER W820NB", "w820nb",
                spec: EdifierSpec.Headphones(W820Features,
                    "W820NB: mEDIFIER and Macifier hardware tests (noise, ambient level, game mode, power-off timer)",
                    anc: EdifierAnc.V1)),
            new EdifierProfile(
                "edifier-w820nb-double-gold", "EDIFIER W820NB Double Gold", "w820nb双金标",
                spec: EdifierSpec.Headphones(
                    W820Features | EdifierFeatures.KeyControl | EdifierFeatures.SoundEffect,
                    "W820NB Double Gold: mEDIFIER frame capture and HyperEars PR #50 real-device record",
                    ["w820nb双金标版", "w820nbdoublegold"],
                    anc: EdifierAnc.V1)),
            new EdifierProfile("edifier-w200bt", "EDIFIER W200BT", "w200bt"),
            new EdifierProfile(
                "edifier-w200bt-plus", "EDIFIER W200BT Plus", "w200btplus",
                spec: EdifierSpec.Headphones(EdifierFeatures.PowerOffTimer | EdifierFeatures.SoundEffect,
                    "W200BT Plus: mEDIFIER hardware test (sound effect, power-off timer); no noise control",
                    anc: EdifierAnc.None)),
            new EdifierProfile(
                "edifier-w860nb-pro", "EDIFIER W860NB PRO", "w860nbpro",
                spec: new EdifierSpec(EdifierFraming.V2Xor, StateBattery: false, EdifierAnc.SlotW860,
                    EdifierFeatures.Noise,
                    Evidence: "W860NB PRO: HyperEars real-device verification (battery, noise slot 0x10)")),
            new EdifierProfile(
                "edifier-w830nb", "EDIFIER W830NB", "w830nb",
                spec: new EdifierSpec(EdifierFraming.V2Xor, StateBattery: false, EdifierAnc.SlotW830,
                    EdifierFeatures.Noise | EdifierFeatures.SoundEffect | EdifierFeatures.SceneMode,
                    Evidence: "W830NB: devicePEQ capture (BES v2, XOR payloads, sound effect), issue #18 recordings (noise slot 0x1B with ambient level, scene mode) and beta.3 hardware confirmation of scene switching")),
        };
        // AddRange enumerates both iterators fully here, so every true wireless profile is created
        // at this point and placed after the over-ear models.
        profiles.AddRange(CreateTwsProfiles());
        // The entry marked isGeneric is added after every specific model, so it always ends
        // the list.
        profiles.Add(new EdifierProfile("edifier", "EDIFIER headphones", "edifier", isGeneric: true));
        return profiles.AsReadOnly();
    }

    /// <summary>Lower-case alphanumerics only, so model strings compare loosely.</summary>
    internal static string Normalize(string value)
    {
        // Null, empty and whitespace-only input all yield an empty string.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // The capacity is the input length, the most the result can reach.
        var builder = new System.Text.StringBuilder(value.Length);
        // Example: "W820NB Double Gold" becomes "w820nbdoublegold", the alias given to the Double
        // Gold profile, and "EDIFIER Atom Max 2.0" becomes "edifieratommax20".
        foreach (var c in value.ToLowerInvariant())
        {
            // char.IsLetterOrDigit accepts any Unicode letter. Chinese characters such as those in
            // "w820nb双金标版" are kept, while spaces, dots and dashes are removed.
            if (char.IsLetterOrDigit(c))
            {
                builder.Append(c);
            }
        }

        return builder.ToString();
    }

    /// <summary>True wireless profiles with their GATT service UUIDs.</summary>
    private static IEnumerable<IDeviceProfile> CreateTwsProfiles()
    {
        // Each entry passes an id, a display name, a lower-case alphanumeric key, two positional
        // flags and the service UUID. Every UUID in this list shares the 4809 prefix and the
        // -1a48-11e9-ab14-d663bd873d93 tail, so only the four hex digits after 4809 differ.
        yield return new EdifierProfile(
            "edifier-170", "EDIFIER Lolli 3", "lolli3", false, true,
            serviceUuid: "48097001-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-235", "EDIFIER Lolli3 ANC", "lolli3anc", false, true,
            serviceUuid: "48099b01-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-180", "EDIFIER LolliPods 2022", "lollipods2022", false, true,
            serviceUuid: "48097601-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-203", "EDIFIER Lolli Pro 2", "lollipro2", false, true,
            serviceUuid: "48099701-1a48-11e9-ab14-d663bd873d93");
        // Unlike its neighbours, this entry passes a third positional false before the named
        // serviceUuid.
        yield return new EdifierProfile(
            "edifier-110", "EDIFIER Lolli Pods Pro", "lollipodspro", false, true,
            false, serviceUuid: "48092401-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-401", "EDIFIER LolliClip", "lolliclip", false, true,
            serviceUuid: "4809ee01-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-250", "EDIFIER ATOMBUDS at03", "atombudsat03", false, true,
            serviceUuid: "4809b301-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-258", "EDIFIER Atombuds AS02", "atombudsas02", false, true,
            serviceUuid: "4809b201-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-264", "EDIFIER AtomBuds", "atombuds", false, true,
            serviceUuid: "4809b501-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-276", "EDIFIER ATOMBUDS A1", "atombudsa1", false, true,
            serviceUuid: "48091b01-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-365", "EDIFIER Lolli Pro 3", "lollipro3", false, true,
            serviceUuid: "4809d601-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-382", "EDIFIER Lolli Pro 2S", "lollipro2s", false, true,
            serviceUuid: "4809ed01-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-387", "EDIFIER Atom Max", "atommax", false, true,
            serviceUuid: "4809eb01-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-400", "EDIFIER AtomBuds Plus", "atombudsplus", false, true,
            serviceUuid: "48090701-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-467", "EDIFIER Lolli Pro 3i", "lollipro3i", false, true,
            serviceUuid: "48093401-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-478", "EDIFIER Lolli ANC", "lollianc", false, true,
            serviceUuid: "48094201-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-479", "EDIFIER Lolli Pro 5", "lollipro5", false, true,
            serviceUuid: "48093f01-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-482", "EDIFIER Atom Lace", "atomlace", false, true,
            serviceUuid: "48094e01-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-485", "EDIFIER Atom Dot", "atomdot", false, true,
            serviceUuid: "48093c01-1a48-11e9-ab14-d663bd873d93");
        // From this entry on, most first UUID groups end in 03 instead of 01. edifier-546 still
        // ends in 01.
        yield return new EdifierProfile(
            "edifier-519", "EDIFIER LolliClip AI", "lolliclipai", false, true,
            serviceUuid: "48092803-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-522", "EDIFIER Lolli Air", "lolliair", false, true,
            serviceUuid: "48091403-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-536", "EDIFIER Lolli Pro SE", "lolliprose", false, true,
            serviceUuid: "48092f03-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-541", "EDIFIER Atom CC", "atomcc", false, true,
            serviceUuid: "48090603-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-546", "EDIFIER Atom ANC", "atomanc", false, true,
            serviceUuid: "4809e201-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-547", "EDIFIER Atom Evo", "atomevo", false, true,
            serviceUuid: "48093503-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-578", "EDIFIER Lolli5 ANC", "lolli5anc", false, true,
            serviceUuid: "48093203-1a48-11e9-ab14-d663bd873d93");
        yield return new EdifierProfile(
            "edifier-586", "EDIFIER LolliClip SE", "lolliclipse", false, true,
            serviceUuid: "48096603-1a48-11e9-ab14-d663bd873d93");
        // The dot in "2.0" is left out of the key "atommax20", the same form Normalize gives.
        yield return new EdifierProfile(
            "edifier-605", "EDIFIER Atom Max 2.0", "atommax20", false, true,
            serviceUuid: "48098903-1a48-11e9-ab14-d663bd873d93");

        // The community entries are yielded after the main true wireless list, so they come after
        // it in the built-in order.
        foreach (var profile in CreateCommunityTwsProfiles())
        {
            yield return profile;
        }
    }

    /// <summary>Community-contributed true wireless profiles.</summary>
    private static IEnumerable<IDeviceProfile> CreateCommunityTwsProfiles()
    {
        // Uses V2Xor framing with the SlotEvo scheme and marks its spec Community: true.
        yield return new EdifierProfile(
            "edifier-evo-pro", "EDIFIER 花再 Evo Pro", "evopro", false, true,
            spec: new EdifierSpec(EdifierFraming.V2Xor, StateBattery: true, EdifierAnc.SlotEvo,
                EdifierFeatures.Noise,
                Evidence: "花再 Evo Pro: HyperEars community real-device capture (L/R battery, noise slot 0x1B incl. wind)",
                Community: true));
        // This is the only shown profile using EdifierFraming.V2 instead of V2Xor. It shares the
        // SlotEvo scheme with Evo Pro and adds GameMode.
        yield return new EdifierProfile(
            "edifier-fitbuds-turbo", "EDIFIER FitBuds Turbo", "fitbudsturbo", false, true,
            spec: new EdifierSpec(EdifierFraming.V2, StateBattery: true, EdifierAnc.SlotEvo,
                EdifierFeatures.Noise | EdifierFeatures.GameMode,
                Evidence: "FitBuds Turbo: HyperEars PR #62 contributor device (plaintext payloads, slot 0x1B, game mode)"));
        // Uses EdifierAnc.None and lists GameMode without Noise.
        yield return new EdifierProfile(
            "edifier-fitclip-ultra", "EDIFIER FitClip Ultra", "fitclipultra", false, true,
            spec: new EdifierSpec(EdifierFraming.V2Xor, StateBattery: true, EdifierAnc.None,
                EdifierFeatures.GameMode,
                Evidence: "FitClip Ultra: HyperEars PR #33 / #54 real device (L/R battery, game mode; no noise control)"));
        // This is the only profile here with both a serviceUuid and a legacyServiceUuid, and, like
        // Lolli Pods Pro, it passes a third positional false. Its spec takes a second feature set
        // equal to the first minus Noise.
        yield return new EdifierProfile(
            "edifier-x5-pro", "EDIFIER X5 Pro", "x5pro", false, true,
            false, serviceUuid: "48098001-1a48-11e9-ab14-d663bd873d93",
            spec: new EdifierSpec(EdifierFraming.V2Xor, StateBattery: true, EdifierAnc.SlotX5,
                EdifierFeatures.Noise | EdifierFeatures.GameMode | EdifierFeatures.InEarSwitch,
                EdifierFeatures.GameMode | EdifierFeatures.InEarSwitch,
                Evidence: "X5 Pro: BudsLink PR #76 contributor test (L/R/case battery and noise group 0x17 samples)",
                Community: true),
            legacyServiceUuid: "48090302-1a48-11e9-ab14-d663bd873d93");
    }
}
