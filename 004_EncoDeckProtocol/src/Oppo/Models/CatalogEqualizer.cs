namespace EncoDeck.Protocol.Oppo.Models;

// App §4.4 NseEqualizerNode.
internal sealed record CatalogEqualizer(int ModeType, int ProtocolIndex, int Order, int MinFirmware, int ColorId);
