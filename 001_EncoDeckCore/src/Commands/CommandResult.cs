/*
 * The outcome of one device command: its status and, where there is one, a detail for the user or
 * the log.
 */
namespace EncoDeck.Core.Commands;

public sealed record CommandResult(CommandStatus Status, string? Detail = null)
{
    public static CommandResult Ok { get; } = new(CommandStatus.Success);
    public static CommandResult NotConnected { get; } = new(CommandStatus.NotConnected);

    public static CommandResult Unsupported(string detail) => new(CommandStatus.Unsupported, detail);

    public bool IsSuccess => Status == CommandStatus.Success;
}
