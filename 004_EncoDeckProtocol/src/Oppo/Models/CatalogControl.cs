namespace EncoDeck.Protocol.Oppo.Models;

// App §4.4 NseControlNode — 5 Integers per entry.
internal sealed record CatalogControl(int Action, int Support, int ShowEar, int DefaultFunction, int MinSelectCount);
