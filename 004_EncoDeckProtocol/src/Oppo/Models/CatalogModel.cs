/*
 * Holds one catalogue device's description as an immutable record, where feature collections
 * default to empty and the lookup helpers turn missing entries into zero or empty results instead
 * of errors.
 */
namespace EncoDeck.Protocol.Oppo.Models;

internal sealed record CatalogModel(
    string ProductId,
    string Brand,
    string Type,
    IReadOnlyList<string> Names,
    string Uuid)
{
    public IReadOnlyList<CatalogNoiseNode> Noise { get; init; } = [];
    public IReadOnlyList<CatalogEqualizer> Equalizer { get; init; } = [];
    public IReadOnlyList<CatalogEqualizer> EqualizerCompat { get; init; } = [];
    public IReadOnlyList<CatalogEqualizer> EqualizerByVersion { get; init; } = [];
    public IReadOnlyList<CatalogControl> Controls { get; init; } = [];
    public IReadOnlyList<CatalogControl> CallControls { get; init; } = [];
    public IReadOnlyList<int> GameSoundTypes { get; init; } = [];
    public IReadOnlyList<string> MultiConnectFunctions { get; init; } = [];
    public (int Min, int Max)? PromptVolumeRange { get; init; }
    public IReadOnlyDictionary<string, int> Flags { get; init; } = new Dictionary<string, int>();
    public IReadOnlyDictionary<string, int[]> Lists { get; init; } = new Dictionary<string, int[]>();

    /// <summary>The canonical (first) model name.</summary>
    public string Name => Names[0];

    /// <summary>
    /// Parses ProductId as hexadecimal, so "0A1F" gives 2591; non-hex text or a value above 32 bits
    /// throws.
    /// </summary>
    public uint ProductIdValue => Convert.ToUInt32(ProductId, 16);

    /// <summary>
    /// An absent flag reads as 0, so Has cannot tell a missing flag from one set to zero.
    /// </summary>
    public int Flag(string name) => Flags.TryGetValue(name, out var v) ? v : 0;
    public bool Has(string name) => Flag(name) != 0;
    /// <summary>
    /// A missing name yields an empty list, never null.
    /// </summary>
    public IReadOnlyList<int> List(string name) => Lists.TryGetValue(name, out var v) ? v : [];
}
