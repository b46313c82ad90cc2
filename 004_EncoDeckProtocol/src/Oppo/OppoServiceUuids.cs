/*
 * Exposes the two service UUIDs singly and as an ordered list. IsCandidate compares a discovered
 * UUID against that list by Guid value equality.
 */
namespace EncoDeck.Protocol.Oppo;

/// <summary>
/// The RFCOMM service classes that may carry the frame protocol, in probe order: the primary
/// first, then the fallback.
/// </summary>
public static class OppoServiceUuids
{
    public static readonly Guid Primary = new("00001107-D102-11E1-9B23-00025B00A5A5");
    public static readonly Guid Secondary = new("0000079A-D102-11E1-9B23-00025B00A5A5");

    public static IReadOnlyList<Guid> Candidates { get; } = [Primary, Secondary];

    public static bool IsCandidate(Guid uuid) => Candidates.Contains(uuid);
}
