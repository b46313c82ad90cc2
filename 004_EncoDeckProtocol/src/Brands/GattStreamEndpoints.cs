/*
 * Lists the GATT stream services the reader sessions can use. Each entry pairs a service with its
 * write and notify characteristics and per-endpoint flags, and Find looks an entry up by service
 * UUID.
 */
using EncoDeck.Protocol.Brands.Akg;
using EncoDeck.Protocol.Brands.Xiaomi;

namespace EncoDeck.Protocol.Brands;

/// <summary>
/// Write and Notify may be null. Every flag defaults to false, so an entry opts in only by setting
/// it.
/// </summary>
public sealed record GattStreamEndpoint(
    Guid Service,
    Guid? Write,
    Guid? Notify,
    string Name,
    bool NameMatchedLeFallback = false,
    bool BondedLeIdentities = false,
    bool PreferUnacknowledgedWrites = false);

/// <summary>
/// The GATT stream services EncoDeck's reader sessions can speak. Discovery matches a
/// server's service against this registry instead of naming a specific chip.
/// </summary>
public static class GattStreamEndpoints
{
    /// <summary>
    /// Returns the first entry whose Service is equal, or null when none matches. A duplicate
    /// service would therefore hide any later entry.
    /// </summary>
    public static GattStreamEndpoint? Find(Guid service) => All.FirstOrDefault(e => e.Service == service);

    /// <summary>
    /// Built once for the type. Both AKG-named entries allow the name-matched LE fallback, and only
    /// the Xiaomi entry sets bonded identities and unacknowledged writes.
    /// </summary>
    public static IReadOnlyList<GattStreamEndpoint> All { get; } =
    [
        new(
            AkgBleUuids.BesService,
            AkgBleUuids.BesWrite,
            AkgBleUuids.BesNotify,
            "AKG BES GATT",
            NameMatchedLeFallback: true),
        new(
            AkgBleUuids.RaceService,
            AkgBleUuids.RaceWrite,
            AkgBleUuids.RaceNotify,
            "Airoha RACE GATT",
            NameMatchedLeFallback: true),
        new(
            XiaomiProtocol.MmaGattServiceUuid,
            XiaomiProtocol.MmaGattWriteUuid,
            XiaomiProtocol.MmaGattNotifyUuid,
            "Xiaomi MMA GATT",
            BondedLeIdentities: true,
            PreferUnacknowledgedWrites: true)
    ];
}
