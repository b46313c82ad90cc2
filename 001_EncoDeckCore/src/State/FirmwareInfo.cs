namespace EncoDeck.Core.State;

/// <summary>Firmware/hardware identification reported by a device.</summary>
public sealed record FirmwareInfo(
    string? Version,
    string? ModelCode,
    IReadOnlyDictionary<string, string> Extra)
{
    /// <summary>An empty firmware record.</summary>
    public static FirmwareInfo Empty { get; } = new(null, null, new Dictionary<string, string>());
}
