/*
 * Outcome kinds for a device command. Success is value 0, the default.
 */
namespace EncoDeck.Core.Commands;

public enum CommandStatus
{
    Success,
    Timeout,
    TransportError,
    Rejected,
    Unsupported,
    NotConnected,
    Cancelled,
    Failed,
    MalformedResponse,
    NoAck
}
