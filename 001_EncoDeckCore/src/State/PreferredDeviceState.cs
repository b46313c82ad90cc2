namespace EncoDeck.Core.State;

/// Preferred-source command body.
public sealed record PreferredDeviceState(byte[] Address);
