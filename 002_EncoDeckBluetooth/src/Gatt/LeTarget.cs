/*
 * One LE identity to connect to: an address and whether it is a random one. LeAdvertisement is
 * what a scan saw from one identity: its local name and the service UUIDs it advertised.
 */
namespace EncoDeck.Bluetooth.Gatt;

internal sealed record LeTarget(ulong Address, bool IsRandom);

internal sealed record LeAdvertisement(LeTarget Target, string? Name, IReadOnlyList<Guid> ServiceUuids);
