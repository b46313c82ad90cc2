/*
 * Bluetooth UUIDs for the control channels. The BES and RACE services each have a separate notify
 * and write characteristic, and the two serial-port UUIDs cover the serial transports.
 */
namespace EncoDeck.Protocol.Brands.Akg;

public static class AkgBleUuids
{
    public static readonly Guid BesService = new("65786365-6c70-6f69-6e74-2e636f6d0000");
    public static readonly Guid BesNotify = new("65786365-6c70-6f69-6e74-2e636f6d0001");
    public static readonly Guid BesWrite = new("65786365-6c70-6f69-6e74-2e636f6d0002");
    public static readonly Guid RaceService = new("5052494d-2dab-0341-6972-6f6861424c45");
    public static readonly Guid RaceWrite = new("43484152-2dab-3241-6972-6f6861424c45");
    public static readonly Guid RaceNotify = new("43484152-2dab-3141-6972-6f6861424c45");
    public static readonly Guid RaceSpp = new("00000000-0000-0000-0099-aabbccddeeff");
    /// <summary>
    /// This is the standard Bluetooth Serial Port Profile UUID.
    /// </summary>
    public static readonly Guid Spp = new("00001101-0000-1000-8000-00805f9b34fb");
}
