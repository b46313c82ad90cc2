/*
 * A command sent to the device whose answer has not come yet, and the last error a command ended
 * with.
 */
using EncoDeck.Core.Commands;

namespace EncoDeck.Core.State;

public sealed record PendingCommand(Guid Id, string Description, DateTimeOffset StartedAt);

public sealed record DeviceError(string Message, CommandStatus Status, DateTimeOffset Timestamp);
