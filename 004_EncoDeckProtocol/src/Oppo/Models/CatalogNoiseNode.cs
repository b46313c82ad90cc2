namespace EncoDeck.Protocol.Oppo.Models;

/// <summary>
/// One named entry of a noise/reduction catalog, possibly with sub-entries. The device
/// decides the structure (§3.6, §13.3: 3 top nodes, 'most have children'), as it does for
/// the speaker catalog whose leaves carry connectivity channel lists.
/// </summary>
internal sealed record CatalogNoiseNode(
    int ModeType,
    int ProtocolIndex,
    IReadOnlyList<CatalogNoiseNode> Children)
{
    // false when the device sent 0 nodes and we use DefaultScene's stock layout (App §4.1).
    public bool DecidedByDevice { get; init; }
}
