/*
 * Types shared by the request and response flow: an outbound request with its sequence choice and
 * the reply commands it correlates with, the result returned, a trace sink for traffic, and the
 * session-close event arguments.
 */
namespace EncoDeck.Protocol.Oppo;

/// <summary>How a request's sequence number is chosen.</summary>
public enum SequenceMode
{
    Auto,
    FixedQuery,
    ContinueBurst,
    FixedSet,
}

/// <summary>
/// One outbound request. <paramref name="ResponseCommands"/> overrides the response command that
/// correlates with the request; null means <see cref="OppoCommand.ResponseOf"/>.
/// </summary>
public sealed record OppoRequest(
    ushort Command,
    byte[] Payload,
    SequenceMode Sequence = SequenceMode.Auto,
    IReadOnlyList<ushort>? ResponseCommands = null)
{
    /// <summary>
    /// Computed on each access. Without an override it yields a one-item list holding the response
    /// code of Command.
    /// </summary>
    public IReadOnlyList<ushort> ExpectedResponses => ResponseCommands ?? [OppoCommand.ResponseOf(Command)];

    /// <summary>
    /// Shows the command description and the whole payload as plain hex.
    /// </summary>
    public override string ToString() => OppoCommand.Describe(Command) + " payload=" + Convert.ToHexString(Payload);
}

/// <summary>The outcome of a request.</summary>
public enum RequestStatus
{
    Success,
    Timeout,
    Cancelled,
    Closed,
    TransportError,
}

/// <summary>
/// IsSuccess looks only at Status, not at whether Response is set.
/// </summary>
public sealed record RequestResult(RequestStatus Status, OppoFrame? Response, string? Detail = null)
{
    public bool IsSuccess => Status == RequestStatus.Success;
}

/// <summary>Which way a traced frame crossed the wire.</summary>
public enum FrameDirection
{
    Sent,
    Received,
}

/// <summary>Why a session ended.</summary>
public enum SessionCloseReason
{
    LocalDispose,
    RemoteClosed,
    TransportError,
}

/// <summary>Tracing sink for frames crossing the wire.</summary>
public interface IProtocolTrace
{
    void OnFrame(FrameDirection direction, OppoFrame frame, DateTimeOffset timestamp);
    /// <summary>
    /// The span is valid only for the duration of the call, so an implementation must copy the
    /// bytes to keep them.
    /// </summary>
    void OnRawReceived(ReadOnlySpan<byte> data, DateTimeOffset timestamp);

    /// <summary>Defaults to a no-op.</summary>
    void OnBrandFrame(FrameDirection direction, string summary, DateTimeOffset timestamp) { }
}

public sealed class SessionClosedEventArgs(SessionCloseReason reason, Exception? error) : EventArgs
{
    public SessionCloseReason Reason { get; } = reason;
    public Exception? Error { get; } = error;
}
