/*
 * Describes one headphone brand's devices: the Bluetooth service ids they expose, a codec for the
 * parametric-equaliser (BASSEQ) body, and a fixed table of built-in profiles. MoondropPeq.Decode
 * splits a received body into header fields and seven-byte big-endian bands. It returns null
 * rather than throwing on any shape it rejects, and Encode writes the same layout back from the
 * record. CreateBuiltIn ties each model to transport lists and preset tables shared from static
 * fields at the end of the file. Normalize reduces names to lower-case letters and digits, so
 * spellings that differ only in spacing or punctuation compare equal.
 */
using System.Buffers.Binary;
using EncoDeck.Core;
using EncoDeck.Core.Profiles;

namespace EncoDeck.Protocol.Brands.Moondrop;

/// <summary>Moondrop BLE service / characteristic identifiers.</summary>
public static class MoondropConstants
{
    /// <summary>
    /// The four GATT ids differ only in their first group; only GattServiceId enters the transport
    /// lists below.
    /// </summary>
    public static readonly Guid GattServiceId = Guid.Parse("00001100-d102-11e1-9b23-00025b00a5a5");
    public static readonly Guid GattCommandId = Guid.Parse("00001101-d102-11e1-9b23-00025b00a5a5");
    public static readonly Guid GattResponseId = Guid.Parse("00001102-d102-11e1-9b23-00025b00a5a5");
    public static readonly Guid GattDataId = Guid.Parse("00001103-d102-11e1-9b23-00025b00a5a5");

    /// <summary>SPP / RFCOMM service UUID for classic Bluetooth audio.</summary>
    public static readonly Guid SppServiceId = Guid.Parse("00001101-0000-1000-8000-00805f9b34fb");
}

/// <summary>
/// One band of a Moondrop BASSEQ body — the device's parametric equaliser.
/// </summary>
/// <remarks>
/// On the wire a band is seven bytes: <c>FrequencyHz (u16 BE)</c>, <c>Q (u16 BE)</c>,
/// <c>FilterType</c>, <c>Gain (s16 BE)</c>. A gain of 60 is 1 dB.
/// </remarks>
public sealed record MoondropPeqBand(
    int FrequencyHz,
    ushort Q,
    byte FilterType,
    short Gain);

/// <summary>
/// A decoded Moondrop BASSEQ body — the device's parametric equaliser.
/// </summary>
/// <remarks>
/// The body is four header bytes — the first and last band index and the pre-gain
/// (s16 BE) — followed by <c>End − Start + 1</c> seven-byte bands.
/// </remarks>
public sealed record MoondropPeq(
    byte Start,
    byte End,
    short PreGain,
    IReadOnlyList<MoondropPeqBand> Bands)
{
    /// <summary>Device units per decibel of band gain.</summary>
    public const int GainPerDb = 60;

    /// <summary>Decodes a BASSEQ body, or <c>null</c> if it is not a valid one.</summary>
    public static MoondropPeq? Decode(ReadOnlySpan<byte> p)
    {
        // Length must be four header bytes plus at least one whole band, so 11 is the minimum, and
        // End − Start + 1 must equal the band count; for example Start 0 and End 2 require exactly
        // 4 + 3 × 7 = 25 bytes, and End below Start is rejected.
        if (p.Length < 11 || (p.Length - 4) % 7 != 0 || p[1] < p[0] || p[1] - p[0] + 1 != (p.Length - 4) / 7)
            return null;
        // The checks above guarantee an exact multiple of seven, so this division leaves no
        // remainder and the count is at least one.
        var bands = new MoondropPeqBand[(p.Length - 4) / 7];
        for (var i = 0; i < bands.Length; i++)
        {
            // Band i starts at offset 4 + 7i, so the second band occupies bytes 11 to 17.
            var s = p.Slice(4 + i * 7, 7);
            // Only filter type zero is accepted; any other value rejects the whole body, not just
            // that band.
            if (s[4] != 0)
                return null;
            // FrequencyHz is read unsigned, so it lies in 0 to 65535, while Gain is signed and may
            // be negative.
            bands[i] = new MoondropPeqBand(
                BinaryPrimitives.ReadUInt16BigEndian(s),
                BinaryPrimitives.ReadUInt16BigEndian(s[2..]),
                s[4],
                BinaryPrimitives.ReadInt16BigEndian(s[5..]));
        }
        // Pre-gain is taken from bytes 2 and 3 as a signed big-endian value, after every band has
        // passed.
        return new MoondropPeq(p[0], p[1], BinaryPrimitives.ReadInt16BigEndian(p[2..]), bands);
    }

    /// <summary>Encodes the record as a BASSEQ body.</summary>
    public byte[] Encode()
    {
        // The length comes from Bands.Count, not from Start and End, so Decode accepts the result
        // only when End − Start + 1 equals Bands.Count, Bands is not empty and every FilterType is
        // zero.
        var b = new byte[4 + Bands.Count * 7];
        b[0] = Start;
        b[1] = End;
        // Same header layout that Decode reads: band indices at bytes 0 and 1, pre-gain at bytes 2
        // and 3.
        BinaryPrimitives.WriteInt16BigEndian(b.AsSpan(2), PreGain);
        for (var i = 0; i < Bands.Count; i++)
        {
            var s = b.AsSpan(4 + i * 7, 7);
            // The int is cast to ushort, which keeps only its low 16 bits; 70000 would be written
            // as 4464.
            BinaryPrimitives.WriteUInt16BigEndian(s, (ushort)Bands[i].FrequencyHz);
            BinaryPrimitives.WriteUInt16BigEndian(s[2..], Bands[i].Q);
            // Written as stored, whatever its value.
            s[4] = Bands[i].FilterType;
            // The signed gain occupies the last two bytes of the band, at offsets 5 and 6.
            BinaryPrimitives.WriteInt16BigEndian(s[5..], Bands[i].Gain);
        }
        // The returned array is newly allocated on each call.
        return b;
    }

    /// <summary>A device gain as tenths of a decibel.</summary>
    public static int Tenths(short gain) => (int)Math.Round(gain / 6d, MidpointRounding.AwayFromZero);
}

/// <summary>
/// Built-in Moondrop profiles, matched by advertised name.
/// </summary>
public static class MoondropProfiles
{
    /// <summary>
    /// Each call builds new profile instances, but their transport lists and preset tables are the
    /// shared static arrays below. Those fields are initialised before this method can run, even
    /// though they are declared after it. Entries that omit Form or the later flags take
    /// MoondropModel's defaults for them.
    /// </summary>
    public static IReadOnlyList<IDeviceProfile> CreateBuiltIn() =>
    [
        new MoondropProfile(new MoondropModel(
            Id: "edge",
            Name: "MOONDROP EDGE",
            Aliases: ["MOONDROP EDGE", "EDGE", "羽翼 EDGE"],
            Services: SppThenBle,
            Verified: false,
            AncFeature: 8,
            AncSetMap: AcThreeSet,
            AncGetMap: AcThreeGet,
            Form: DeviceForm.Dongle)),
        new MoondropProfile(new MoondropModel(
            Id: "pudding",
            Name: "MOONDROP PUDDING",
            Aliases: ["PUDDING", "MD-TWS-056", "布丁"],
            Services: Spp,
            Verified: true,
            AncFeature: 32,
            AncSetMap: PuddingMap,
            AncGetMap: PuddingMap)),
        new MoondropProfile(new MoondropModel(
            Id: "golden_ages_2",
            Name: "MOONDROP GOLDEN AGES 2",
            Aliases: ["GOLDEN AGES 2", "GOLDENAGES2", "GOLDEN AGES2", "梦回2", "GA2"],
            Services: Ble,
            Verified: false,
            AncFeature: 8,
            AncSetMap: Ga2Set,
            AncGetMap: Ga2Get)),
        new MoondropProfile(new MoondropModel(
            Id: "space_travel_2",
            Name: "MOONDROP SPACE TRAVEL 2",
            Aliases: ["SPACE TRAVEL 2", "SPACETRAVEL2", "太空漫游2", "ST2"],
            Services: BleThenSpp,
            Verified: false,
            AncFeature: 8,
            AncSetMap: Ga2Set,
            AncGetMap: Ga2Get)),
        new MoondropProfile(new MoondropModel(
            Id: "golden_ages",
            Name: "MOONDROP GOLDEN AGES",
            Aliases: ["GOLDEN AGES", "GOLDENAGES", "梦回", "梦回1979"],
            Services: Ble,
            Verified: false,
            AncFeature: null,
            AncSetMap: Ga2Set,
            AncGetMap: Ga2Get)),
        new MoondropProfile(new MoondropModel(
            Id: "moca",
            Name: "MOONDROP MOCA",
            Aliases: ["MOCA", "猫咖"],
            Services: BleThenSpp,
            Verified: false,
            AncFeature: null,
            AncSetMap: AcIdentity,
            AncGetMap: null)),
        new MoondropProfile(new MoondropModel(
            Id: "nekocake",
            Name: "MOONDROP NEKOCAKE",
            Aliases: ["NEKOCAKE", "NEKO CAKE", "猫饼"],
            Services: SppThenBle,
            Verified: false,
            AncFeature: null,
            AncSetMap: AcIdentity,
            AncGetMap: null)),
        new MoondropProfile(new MoondropModel(
            Id: "pill",
            Name: "MOONDROP MUSIC PILL",
            Aliases: ["MUSIC PILL", "PILL", "音乐胶囊"],
            Services: Ble,
            Verified: false,
            AncFeature: null,
            AncSetMap: AcIdentity,
            AncGetMap: null)),
        new MoondropProfile(new MoondropModel(
            Id: "ultrasonic",
            Name: "MOONDROP ULTRASONIC",
            Aliases: ["ULTRASONIC", "超声波"],
            Services: Ble,
            Verified: false,
            AncFeature: null,
            AncSetMap: AcIdentity,
            AncGetMap: null)),
        new MoondropProfile(new MoondropModel(
            Id: "robin",
            Name: "MOONDROP ROBIN",
            Aliases: ["ROBIN", "知更鸟", "ROBIN'S EARPHONES"],
            Services: Ble,
            Verified: false,
            AncFeature: null,
            AncSetMap: AcThreeSet,
            AncGetMap: AcThreeGet)),
        new MoondropProfile(new MoondropModel(
            Id: "alice",
            Name: "MOONDROP ALICE",
            Aliases: ["ALICE", "爱丽丝"],
            Services: Ble,
            Verified: false,
            AncFeature: null,
            AncSetMap: AcIdentity,
            AncGetMap: null)),
        new MoondropProfile(new MoondropModel(
            Id: "sparks",
            Name: "MOONDROP SPARKS",
            Aliases: ["SPARKS", "火花"],
            Services: Ble,
            Verified: false,
            AncFeature: null,
            AncSetMap: AcIdentity,
            AncGetMap: null)),
        new MoondropProfile(new MoondropModel(
            Id: "voyager",
            Name: "MOONDROP VOYAGER",
            Aliases: ["VOYAGER", "旅行者"],
            Services: Ble,
            Verified: false,
            AncFeature: null,
            AncSetMap: AcIdentity,
            AncGetMap: null,
            Form: DeviceForm.Dongle)),
        new MoondropProfile(new MoondropModel(
            Id: "block",
            Name: "MOONDROP BLOCK",
            Aliases: ["BLOCK", "方糖"],
            Services: Ble,
            Verified: false,
            AncFeature: null,
            AncSetMap: AcIdentity,
            AncGetMap: null)),
        new MoondropProfile(new MoondropModel(
            Id: "space_travel",
            Name: "MOONDROP SPACE TRAVEL",
            Aliases: ["SPACE TRAVEL", "SPACETRAVEL", "太空漫游"],
            Services: Ble,
            Verified: false,
            AncFeature: null,
            AncSetMap: AcIdentity,
            AncGetMap: null)),
        new MoondropProfile(new MoondropModel(
            Id: "edge2",
            Name: "MOONDROP EDGE2",
            Aliases: ["MOONDROP EDGE2", "EDGE2", "EDGE 2", "羽翼 EDGE2"],
            Services: Spp,
            Verified: false,
            AncFeature: null,
            AncSetMap: AncV2Identity,
            AncGetMap: AncV2Identity,
            Form: DeviceForm.Dongle)),
        new MoondropProfile(new MoondropModel(
            Id: "ucts",
            Name: "MOONDROP U.C.T.S",
            Aliases: ["U.C.T.S", "UCTS", "MD-OWS-014"],
            Services: BleThenSpp,
            Verified: false,
            AncFeature: null,
            AncSetMap: AcIdentity,
            AncGetMap: null)),
        new MoondropProfile(new MoondropModel(
            Id: "space_travel_2_ultra",
            Name: "MOONDROP SPACE TRAVEL 2 ULTRA",
            Aliases: ["SPACE TRAVEL 2 ULTRA", "SPACETRAVEL2ULTRA", "太空漫游2 ULTRA", "ST2 ULTRA"],
            Services: Ble,
            Verified: false,
            AncFeature: null,
            AncSetMap: Ga2Set,
            AncGetMap: Ga2Get)),
        // Fallback so an unrecognised Moondrop headphone still gets a device named after its
        // brand. Listed LAST, so a known name always wins; it keeps no advertised names of
        // its own.
        new MoondropProfile(new MoondropModel(
            Id: "generic",
            Name: "MOONDROP headphones",
            Aliases: [],
            Services: BleThenSpp,
            Verified: false,
            AncFeature: null,
            AncSetMap: AcIdentity,
            AncGetMap: null))
    ];

    /// <summary>Lower-cases a name and keeps only its letters and digits.</summary>
    internal static string Normalize(string name)
    {
        // Null, empty and all-whitespace names all map to the empty string, so they never produce
        // a non-empty key.
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;
        // The input length is an upper bound on the output, since characters are only ever
        // dropped.
        var sb = new System.Text.StringBuilder(name.Length);
        // Invariant lower-casing keeps the result the same whatever the current culture is.
        var lower = name.ToLowerInvariant();
        // Iterates UTF-16 code units, so a character outside the Basic Multilingual Plane arrives
        // as two surrogates, which char.IsLetterOrDigit rejects; such characters are dropped.
        foreach (var ch in lower)
        {
            // CJK characters count as letters and are kept, so "羽翼 EDGE" becomes "羽翼edge".
            // "U.C.T.S" becomes "ucts", and "ROBIN'S EARPHONES" becomes "robinsearphones".
            if (char.IsLetterOrDigit(ch))
                sb.Append(ch);
        }
        // Different advertised spellings can collapse to one key: "GOLDEN AGES 2", "GOLDENAGES2"
        // and "GOLDEN AGES2" all become "goldenages2".
        return sb.ToString();
    }

    /// <summary>
    /// Ble and Spp hold a single service id each; the two combined lists hold both ids in opposite
    /// orders.
    /// </summary>
    private static readonly IReadOnlyList<Guid> Ble = [MoondropConstants.GattServiceId];
    private static readonly IReadOnlyList<Guid> Spp = [MoondropConstants.SppServiceId];
    /// <summary>
    /// Used by models that list the GATT service first.
    /// </summary>
    private static readonly IReadOnlyList<Guid> BleThenSpp = [MoondropConstants.GattServiceId, MoondropConstants.SppServiceId];
    /// <summary>
    /// Used by models that list the SPP service first.
    /// </summary>
    private static readonly IReadOnlyList<Guid> SppThenBle = [MoondropConstants.SppServiceId, MoondropConstants.GattServiceId];

    /// <summary>
    /// Paired with AcThreeGet in the profiles above; both tables hold three entries.
    /// </summary>
    private static readonly byte[] AcThreeSet = [1, 2, 4];
    private static readonly byte[] AcThreeGet = [0, 1, 2];
    /// <summary>
    /// Holds the same values as AcIdentity in a different order, and is always paired with the
    /// four-entry Ga2Get.
    /// </summary>
    private static readonly byte[] Ga2Set = [1, 2, 4, 3];
    private static readonly byte[] Ga2Get = [0, 1, 2, 3];
    /// <summary>
    /// Every profile that uses this table as PresetSet has a null PresetGet.
    /// </summary>
    private static readonly byte[] AcIdentity = [1, 2, 3, 4];
    /// <summary>
    /// The only table used for both PresetSet and PresetGet of a single model apart from
    /// AncV2Identity.
    /// </summary>
    private static readonly byte[] PuddingMap = [0, 4, 2, 3, 1];
    /// <summary>
    /// Five entries starting at zero, used for both directions by one model.
    /// </summary>
    private static readonly byte[] AncV2Identity = [0, 1, 2, 3, 4];
}
