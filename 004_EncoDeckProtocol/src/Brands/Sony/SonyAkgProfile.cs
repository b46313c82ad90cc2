/*
 * Describes one Sony or AKG model as an immutable profile whose capabilities start unverified and
 * are widened only by copies made after live reads, and parses Sony equalizer replies. The With
 * methods rebuild the profile through the internal constructor, so Capabilities,
 * NoiseControlOptions and Toggles always follow the copy's own fields. MatchScore decides whether
 * a discovered device name belongs to the profile, and CreateController hands the channel to the
 * brand's controller. SonyEqualizer checks preset-list and parameter payloads byte by byte and
 * converts band levels between the wire range 0 to 12 and offsets of -6 to +6.
 */
using System.Buffers.Binary;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands.Akg;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Sony;

/// <summary>Controllable headphone family profile. Generic hardware is never promoted from here.</summary>
public sealed class SonyAkgProfile : IControllableProfile
{
    /// <summary>
    /// Option ids sent with NoiseControlMode.Transparency to tell each brand's two ambient variants
    /// apart when _ambientModes is set.
    /// </summary>
    public const string SonyAmbient = "sony-ambient";
    public const string SonyVoice = "sony-voice";
    public const string AkgAmbientAware = "akg-ambient";
    public const string AkgTalkThrough = "akg-talkthru";

    /// <summary>
    /// Unknown unless the constructor is told otherwise; WithNoiseSupport replaces it with
    /// Supported or Unsupported.
    /// </summary>
    private readonly CapabilitySupport _noiseSupport;
    private readonly IReadOnlyList<EqualizerPreset> _presets;
    private readonly System.Collections.Immutable.ImmutableHashSet<DeviceToggle> _toggles;
    /// <summary>
    /// When false, NoiseControlOptions offers one generic ambient entry instead of the brand's two
    /// variants.
    /// </summary>
    private readonly bool _ambientModes;

    internal SonyAkgProfile(string brand, string name, bool earbuds,
        CapabilitySupport noiseSupport = CapabilitySupport.Unknown,
        IReadOnlyList<EqualizerPreset>? presets = null,
        System.Collections.Immutable.ImmutableHashSet<DeviceToggle>? toggles = null,
        bool ambientModes = false)
    {
        Brand = brand;
        DisplayName = name;
        Form = earbuds ? DeviceForm.Earbuds : DeviceForm.Headphones;
        _noiseSupport = noiseSupport;
        // Null arguments become empty collections, so Capabilities can use Count and Contains
        // without null checks.
        _presets = presets ?? [];
        _toggles = toggles ?? System.Collections.Immutable.ImmutableHashSet<DeviceToggle>.Empty;
        _ambientModes = ambientModes;
    }

    /// <summary>
    /// Builds a changed copy in which each null argument keeps the current value, so a caller
    /// changes only what it names; the earbuds flag is recovered from Form because the constructor
    /// takes a bool.
    /// </summary>
    private SonyAkgProfile With(
        CapabilitySupport? noise = null,
        IReadOnlyList<EqualizerPreset>? presets = null,
        System.Collections.Immutable.ImmutableHashSet<DeviceToggle>? toggles = null,
        bool? ambientModes = null)
        => new(Brand, DisplayName, Form == DeviceForm.Earbuds,
            noise ?? _noiseSupport, presets ?? _presets, toggles ?? _toggles, ambientModes ?? _ambientModes);

    /// <summary>Return a capability copy after the matching live read or command succeeds.</summary>
    public SonyAkgProfile WithNoiseSupport(bool available)
        => With(noise: available ? CapabilitySupport.Supported : CapabilitySupport.Unsupported);
    internal SonyAkgProfile WithEqualizers(IReadOnlyList<EqualizerPreset> presets) => With(presets: presets);
    /// <summary>
    /// Replaces the whole toggle set with the confirmed ones; duplicates in the input collapse into
    /// one entry.
    /// </summary>
    internal SonyAkgProfile WithToggles(IEnumerable<DeviceToggle> confirmed)
        => With(toggles: System.Collections.Immutable.ImmutableHashSet.CreateRange(confirmed));
    /// <summary>
    /// Adds or removes only the wear-detection entry and keeps every other toggle.
    /// </summary>
    internal SonyAkgProfile WithWearDetection(bool confirmed)
        => With(toggles: confirmed ? _toggles.Add(DeviceToggle.InEarDetection) : _toggles.Remove(DeviceToggle.InEarDetection));
    internal SonyAkgProfile WithAmbientModes(bool available) => With(ambientModes: available);
    public IReadOnlyCollection<DeviceToggle> Toggles => _toggles;
    public string Brand { get; }
    public bool IsGeneric => false;
    /// <summary>
    /// Example: brand "sony" with display name "Sony WH-1000XM5" normalizes to "sonywh1000xm5", the
    /// brand text is removed, giving "sony-wh1000xm5"; the removal is ordinal on a lower-cased
    /// name, so an upper-case brand is never removed.
    /// </summary>
    public string ModelId => Brand + "-" + Normalize(DisplayName).Replace(Brand, "", StringComparison.Ordinal);
    public string DisplayName { get; }
    public string ImageKey => ModelId;
    public DeviceForm Form { get; }
    /// <summary>
    /// Every brand branch keys on the exact string "sony"; any other brand takes the AKG path.
    /// </summary>
    private bool Sony => Brand == "sony";

    /// <summary>
    /// Battery is always reported as supported, while the other four follow this copy's state, so a
    /// profile built with default arguments advertises no equalizer, wear detection or multipoint.
    /// </summary>
    public IDeviceCapabilities Capabilities => DeviceCapabilities.CreateBuilder()
        .Set(DeviceCapability.BatteryLevel, CapabilitySupport.Supported,
            Sony
                ? "MDR battery query."
                : "BES device-info charge byte (confirmed on a real N400NC by sample-user/bes-headset-tool).")
        .Set(DeviceCapability.NoiseCancellation, _noiseSupport, "Enabled only after a successful live parameter query.")
        .Set(DeviceCapability.Equalizer,
            _presets.Count > 0 ? CapabilitySupport.Supported : CapabilitySupport.Unsupported,
            "Preset list and current preset read from the device.")
        .Set(DeviceCapability.InEarDetection,
            _toggles.Contains(DeviceToggle.InEarDetection) ? CapabilitySupport.Supported : CapabilitySupport.Unsupported,
            "Enabled after live readback.")
        .Set(DeviceCapability.DualDeviceConnection,
            _toggles.Contains(DeviceToggle.DualDeviceConnection) ? CapabilitySupport.Supported : CapabilitySupport.Unsupported,
            "MDR multipoint general setting; enabled after live readback.")
        .Build();

    public IReadOnlyList<NoiseControlOption> NoiseControlOptions
    {
        get
        {
            // Off and noise cancelling are always listed, and every entry shares the same support
            // state.
            var options = new List<NoiseControlOption>
            {
                new(NoiseControlMode.Off, null, "Off", "NoiseMode_Off", _noiseSupport),
                new(NoiseControlMode.NoiseCancellation, null, "Noise cancelling", "NoiseMode_NoiseCancellation", _noiseSupport)
            };
            // Without ambient modes one ambient entry with no option id is added; with them, two
            // entries carrying the brand's constants above are added.
            if (!_ambientModes)
                options.Add(new(NoiseControlMode.Transparency, null, "Ambient sound", "NoiseMode_Transparency", _noiseSupport));
            else if (Sony)
            {
                options.Add(new(NoiseControlMode.Transparency, SonyAmbient, "Ambient sound", "NoiseLevel_SonyAmbient", _noiseSupport));
                options.Add(new(NoiseControlMode.Transparency, SonyVoice, "Focus on voice", "NoiseLevel_SonyVoice", _noiseSupport));
            }
            else
            {
                options.Add(new(NoiseControlMode.Transparency, AkgAmbientAware, "Ambient aware", "NoiseLevel_AkgAmbientAware", _noiseSupport));
                options.Add(new(NoiseControlMode.Transparency, AkgTalkThrough, "TalkThru", "NoiseLevel_AkgTalkThrough", _noiseSupport));
            }
            return options;
        }
    }
    public IReadOnlyList<EqualizerPreset> EqualizerPresets => _presets;
    /// <summary>
    /// Sony models expose three candidate control services, AKG models two.
    /// </summary>
    public IReadOnlyList<Guid> ControlServiceUuids => Sony
        ? [SonyAkgProfiles.PrimaryServiceUuid, SonyAkgProfiles.LegacyServiceUuid, SonyAkgProfiles.BleServiceUuid]
        : [AkgBleUuids.BesService, AkgBleUuids.Spp];

    /// <summary>An exact model name, optionally with the Sony prefix, scores 100; anything else scores zero.</summary>
    public int MatchScore(DeviceIdentity identity)
    {
        // Both names keep only lower-case letters and digits, so "WH-1000XM5" and "wh 1000 xm5"
        // compare equal; for Sony, a device named "Sony WH-1000XM5" also matches display name
        // "WH-1000XM5".
        var name = Normalize(identity.Name);
        var model = Normalize(DisplayName);
        return name == model || (Brand == "sony" && name == "sony" + model) ? 100 : 0;
    }

    /// <summary>
    /// A null name normalizes to an empty string.
    /// </summary>
    private static string Normalize(string? name) => new((name ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// The controller receives this profile, so it sees the capability state of this exact copy.
    /// </summary>
    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context)
        => Sony ? new SonyMdrController(channel, context, this) : new AkgBesController(channel, context, this);
}

internal static class SonyEqualizer
{
    internal static bool TryPresets(ReadOnlySpan<byte> p, out IReadOnlyList<EqualizerPreset> presets, bool legacy = false)
    {
        presets = [];
        // Rejects payloads shorter than the five-byte header, with the wrong first byte, or with a
        // second byte outside the variant's set: 1 or 3 when legacy, 0, 2 or 4 otherwise; byte 4
        // holds the entry count.
        if (p.Length < 5 || p[0] != 0x51 || (legacy ? p[1] is not (1 or 3) : p[1] is not (0 or 2 or 4))) return false;
        int n = p[4], offset = 5;
        var result = new List<EqualizerPreset>();
        var ids = new HashSet<byte>();
        for (int i = 0; i < n; i++)
        {
            // Each entry is an id byte, a length byte and that many name bytes; a truncated entry
            // fails the whole parse.
            if (offset + 2 > p.Length) return false;
            byte id = p[offset];
            int length = p[offset + 1];
            // Names over 128 bytes, repeated ids and id 0xFF fail the parse.
            if (length > 128 || offset + 2 + length > p.Length || !ids.Add(id) || id == 0xFF) return false;
            string name;
            // The strict decoder throws on invalid UTF-8, which becomes a failed parse.
            try { name = new System.Text.UTF8Encoding(false, true).GetString(p.Slice(offset + 2, length)); }
            catch (System.Text.DecoderFallbackException) { return false; }
            if (name.Any(char.IsControl)) return false;
            // A blank name takes a label from SonySettings, falling back to "EQ {id}"; id 17 with
            // an empty name and no label becomes "EQ 17".
            var entry = string.IsNullOrWhiteSpace(name) ? SonySettings.PresetLabel(id, legacy) : null;
            result.Add(new EqualizerPreset(
                $"sony-{id}",
                entry?.Fallback ?? (string.IsNullOrWhiteSpace(name) ? $"EQ {id}" : name),
                entry?.Key ?? "",
                CapabilitySupport.Supported,
                EditablePreset(id)));
            offset += length + 2;
        }
        // Trailing bytes or zero entries fail, so presets is set only from a fully consumed,
        // non-empty list.
        if (offset != p.Length || result.Count == 0) return false;
        presets = result;
        return true;
    }

    /// <summary>
    /// Ids 160 to 162 are the presets marked editable.
    /// </summary>
    internal static bool EditablePreset(byte id) => id is >= 160 and <= 162;

    internal static bool TryParameter(ReadOnlySpan<byte> p, out byte preset, bool legacy = false)
        => TryParameter(p, out preset, out _, legacy);

    internal static bool TryParameter(ReadOnlySpan<byte> p, out byte preset, out int[] bands, bool legacy = false)
    {
        preset = 0; bands = [];
        // Byte 3 must equal the band count so the payload is exactly 4 plus that many bytes, and
        // preset 0xFF is rejected; example: 57 00 10 02 06 09 gives preset 16 with bands 0 and +3.
        if (p.Length < 4 || p[0] is not (0x57 or 0x59) || (legacy ? p[1] is not (1 or 3) : p[1] is not (0 or 2 or 4))
            || p.Length != 4 + p[3] || p[2] == 0xFF) return false;
        preset = p[2];
        bands = ToDecibelOffsets(p.Slice(4));
        return true;
    }

    internal static int[] ToDecibelOffsets(ReadOnlySpan<byte> bands)
    {
        var offsets = new int[bands.Length];
        for (var index = 0; index < bands.Length; index++) offsets[index] = bands[index] - 6;
        return offsets;
    }

    internal static byte[] ToBandBytes(IReadOnlyList<int> bands)
    {
        var result = new byte[bands.Count];
        // Inverse of ToDecibelOffsets with clamping: -8 is sent as 0 and +9 as 12.
        for (var index = 0; index < bands.Count; index++) result[index] = (byte)Math.Clamp(bands[index] + 6, 0, 12);
        return result;
    }
}
