/*
 * Keeps one request in flight at a time over a duplex byte channel. Each request gets a sequence
 * byte and is encoded into link frames, which are written under a write lock with a short gap
 * between pieces; the caller then waits for a matching reply within a timeout. A background read
 * loop, launched by Start, feeds received bytes to a frame decoder and hands each frame to
 * Dispatch. Dispatch fills the single pending-request slot when the command is an expected
 * response and otherwise raises UnsolicitedFrame. Every failure path ends in CloseAsync, which
 * runs once: it disposes the channel, raises Closed, cancels the session lifetime and faults any
 * waiting request.
 */
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace EncoDeck.Protocol.Oppo;

/// <summary>
/// Request/response correlation over the control channel. One per open connection.
///
/// App §1: 'Replies arrive in order; 0x0xFF sequences are ambient events.' The synchronous
/// client tolerated a response from a different sequence within the timeout (nested calls,
/// reconnect noise) only by accident. Here, a sequence mismatch with the expected response
/// command emits a Debug event so the trace shows it, but the reply is still accepted — the
/// command is what identifies a (single-threaded) reply, and refusing it would stall every
/// caller in the app behind a single unexplained glitch.
/// </summary>
public sealed class OppoSession : IAsyncDisposable
{
    /// <summary>App §2: 'timeout 100–10000 ms, default 3000 ms'.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Pause between consecutive link frames of one frame, never before the first; a frame encoded
    /// into three link frames holds the write lock for at least two gaps, 40 ms.
    /// </summary>
    private static readonly TimeSpan FragmentGap = TimeSpan.FromMilliseconds(20);

    private readonly IDuplexByteChannel _channel;
    /// <summary>
    /// Holds partial frame bytes between reads, so a frame split across two ReadAsync calls is
    /// still decoded once it is complete.
    /// </summary>
    private readonly OppoFrameDecoder _decoder = new();
    private readonly OppoSequenceAllocator _sequences = new();
    /// <summary>
    /// Serialises whole frames on the wire; kept apart from _requestGate so SendAsync and
    /// SendFrameAsync can write while a request waits for its reply.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Allows one RequestAsync at a time, which is why a single _pending slot is enough to match
    /// replies.
    /// </summary>
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    /// <summary>
    /// Cancelled once by CloseAsync; this stops the read loop and, through the linked token, wakes
    /// any waiting or queued request.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _pending, which RequestAsync sets and clears while the read loop and CloseAsync read
    /// it from other threads.
    /// </summary>
    private readonly Lock _pendingGate = new();
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private readonly IProtocolTrace? _trace;

    /// <summary>
    /// The one request awaiting a reply, or null; it is set before the frame is written so that a
    /// reply arriving immediately can still be matched.
    /// </summary>
    private PendingRequest? _pending;
    private Task? _readLoop;
    /// <summary>
    /// 0 while open and 1 once CloseAsync has run; switched with Interlocked so closing happens
    /// exactly once.
    /// </summary>
    private int _closed;

    /// <summary>
    /// Only stores dependencies; no bytes are read until Start launches the read loop, so a request
    /// sent before Start can only end in a timeout.
    /// </summary>
    public OppoSession(IDuplexByteChannel channel, ILogger? logger = null, TimeProvider? time = null, IProtocolTrace? trace = null)
    {
        _channel = channel;
        _logger = logger ?? NullLogger.Instance;
        _time = time ?? TimeProvider.System;
        _trace = trace;
    }

    /// <summary>
    /// Frames that are not answers to a pending request — player-initiated notifications
    /// (§6.1.4/§12.3), file-list completion (§6.2.2), then-arriving responses. Raised from
    /// the read loop; subscribers must not block.
    /// </summary>
    public event EventHandler<OppoFrame>? UnsolicitedFrame;

    public event EventHandler<SessionClosedEventArgs>? Closed;

    /// <summary>
    /// Updated by the read loop on every received byte sequence. See IOppoControlClient —
    /// this exists here too because the control client owns the channel, and a locator that
    /// has to ask the control client about the channel it owns has inverted the dependency.
    /// </summary>
    public DateTimeOffset? LastReceivedAt { get; private set; }

    public bool IsOpen => Volatile.Read(ref _closed) == 0;

    public long DiscardedBytes => _decoder.DiscardedBytes;

    /// <summary>
    /// Runs the read loop on the thread pool with the lifetime token; a second call throws rather
    /// than starting a competing reader on the same channel.
    /// </summary>
    public void Start()
    {
        if (_readLoop is not null)
            throw new InvalidOperationException("Session already started.");
        _readLoop = Task.Run(() => ReadLoopAsync(_lifetime.Token));
    }

    public async Task<RequestResult> RequestAsync(OppoRequest request, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        if (!IsOpen)
            return new RequestResult(RequestStatus.Closed, null, "Session closed.");

        // Linked so that either caller cancellation or session close wakes the gate wait, the
        // write and the reply wait; Cancelled then tells the two apart by checking the caller's
        // token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        try
        {
            await _requestGate.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Cancelled(cancellationToken);
        }

        try
        {
            // Auto draws a sequence byte from the allocator, while the fixed modes always use the
            // same constant byte.
            var sequence = PickSequence(request.Sequence);
            var frame = new OppoFrame(request.Command, sequence, request.Payload);
            var pending = new PendingRequest(request, sequence);

            lock (_pendingGate)
                _pending = pending;

            try
            {
                await WriteFrameAsync(frame, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return Cancelled(cancellationToken);
            }
            catch (Exception ex)
            {
                // CA1848 on all of these: low-frequency (a request has already failed).
#pragma warning disable CA1848
                _logger.LogWarning(ex, "Write failed for {Request}", request);
#pragma warning restore CA1848
                // A failed write closes the whole session, so later requests return Closed at
                // once.
                await CloseAsync(SessionCloseReason.TransportError, ex).ConfigureAwait(false);
                return new RequestResult(RequestStatus.TransportError, null, ex.Message);
            }

            try
            {
                // WaitAsync throws TimeoutException when the timeout passes on the given
                // TimeProvider and OperationCanceledException when the linked token fires; a
                // completion faulted by CloseAsync surfaces as SessionClosedException. Each case
                // is mapped to a status below.
                var response = await pending.Completion.Task
                    .WaitAsync(timeout ?? DefaultTimeout, _time, linked.Token)
                    .ConfigureAwait(false);

                if (response.Sequence != sequence)
                {
#pragma warning disable CA1848
                    _logger.LogDebug("Response {Command:X4} sequence {Got:X2} differs from request {Sent:X2}",
                        response.Command, response.Sequence, sequence);
#pragma warning restore CA1848
                }
                return new RequestResult(RequestStatus.Success, response, null);
            }
            catch (TimeoutException)
            {
#pragma warning disable CA1848
                _logger.LogInformation("Request timed out: {Request}", request);
#pragma warning restore CA1848
                return new RequestResult(RequestStatus.Timeout, null,
                    $"No response to {OppoCommand.Describe(request.Command)}.");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || !pending.Completion.Task.IsFaulted)
            {
                return Cancelled(cancellationToken);
            }
            catch (Exception e) when (e is SessionClosedException or OperationCanceledException)
            {
                // CloseAsync faults the request before it cancels the lifetime, but that cancellation
                // can overtake the fault's asynchronous continuation, so the reason is read from the
                // fault itself. Only a TransportError close maps to RequestStatus.TransportError;
                // RemoteClosed and LocalDispose both report Closed.
                var sce = (SessionClosedException)pending.Completion.Task.Exception!.InnerException!;
                return new RequestResult(
                    sce.Reason == SessionCloseReason.TransportError ? RequestStatus.TransportError : RequestStatus.Closed,
                    null, sce.Message);
            }
        }
        finally
        {
            // The slot is cleared before the gate is released, so this request can never wipe the
            // slot the next request has just set; a reply arriving after this point goes to
            // UnsolicitedFrame.
            lock (_pendingGate)
                _pending = null;
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Fire-and-forget send, for the 0xFF200001 8-byte subscribe packet (§8.3) which
    /// individual apps send without awaiting a reply. Shares the write gate, so it cannot
    /// interleave with a request's bytes.
    /// </summary>
    public async Task<bool> SendAsync(ushort command, byte[]? payload, SequenceMode mode = SequenceMode.Auto, CancellationToken cancellationToken = default)
    {
        // Unlike RequestAsync, caller cancellation escapes here as an exception, while a write
        // failure closes the session and returns false.
        if (!IsOpen) return false;
        try
        {
            await WriteFrameAsync(new OppoFrame(command, PickSequence(mode), payload), cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
#pragma warning disable CA1848
            _logger.LogWarning(ex, "Write failed for {Command:X4}", command);
#pragma warning restore CA1848
            await CloseAsync(SessionCloseReason.TransportError, ex).ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Sends a frame with explicit command and sequence values. Used for the subscribe
    /// requests, which legitimately carry 0xFF as an element date byte (see
    /// OppoNotificationRequests).
    /// </summary>
    public async Task<bool> SendFrameAsync(OppoFrame frame, CancellationToken cancellationToken = default)
    {
        if (!IsOpen) return false;
        try
        {
            await WriteFrameAsync(frame, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
#pragma warning disable CA1848
            _logger.LogWarning(ex, "Write failed for {Command:X4}", frame.Command);
#pragma warning restore CA1848
            await CloseAsync(SessionCloseReason.TransportError, ex).ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Any mode other than the two fixed ones, Auto included, takes the next value from the
    /// allocator.
    /// </summary>
    private byte PickSequence(SequenceMode mode) => mode switch
    {
        SequenceMode.FixedQuery => OppoSequenceAllocator.FixedQuery,
        SequenceMode.FixedSet => OppoSequenceAllocator.FixedSet,
        _ => _sequences.Next(),
    };

    private async Task WriteFrameAsync(OppoFrame frame, CancellationToken cancellationToken)
    {
        // Encoded before waiting for the gate, so splitting into link frames does not lengthen the
        // time other writers wait.
        var links = frame.EncodeLinkFrames();

        // Whole-frame critical section: link frames of two commands must not interleave.
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Traced once per logical frame and before the first byte goes out, so the trace shows
            // the send even if the write then fails.
            _trace?.OnFrame(FrameDirection.Sent, frame, _time.GetUtcNow());

            for (var i = 0; i < links.Count; i++)
            {
                // Once the first link frame is out, the rest of the frame is always completed so
                // the stream stays aligned.
                if (i > 0)
                    await Task.Delay(FragmentGap, _time, CancellationToken.None).ConfigureAwait(false);
                await _channel.WriteAsync(links[i], i == 0 ? cancellationToken : CancellationToken.None).ConfigureAwait(false);
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        // App §5 notes: BT read buffer 1024, TCP buffer 2048. One BT link frame per
        // notification on the A203; the decoder does not care either way.
        var buffer = new byte[1024];
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // ReadAsync fills up to 1024 bytes, and only the first read bytes are valid, which
                // is why every later use slices to read.
                var read = await _channel.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                // A zero-byte read is end of stream, meaning the peer closed; the session closes
                // with RemoteClosed and the loop ends.
                if (read == 0)
                {
                    await CloseAsync(SessionCloseReason.RemoteClosed, null).ConfigureAwait(false);
                    return;
                }
                var now = _time.GetUtcNow();
                // Set for any received bytes, including bytes that complete no frame or that the
                // decoder discards.
                LastReceivedAt = now;
                _trace?.OnRawReceived(buffer.AsSpan(0, read), now);
                // One read can yield zero, one or several frames, and they are dispatched in
                // arrival order on this loop.
                foreach (var frame in _decoder.Push(buffer.AsSpan(0, read)))
                {
                    _trace?.OnFrame(FrameDirection.Received, frame, now);
                    Dispatch(frame);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Normal shutdown.
        }
        catch (Exception ex)
        {
            // CA1848, always here: about to close on the same path.
            if (IsOpen)
#pragma warning disable CA1848
                _logger.LogInformation("Control channel read failed: {Message}", ex.Message);
#pragma warning restore CA1848
            // CloseAsync does nothing if the session is already closed, so a read error after a
            // local close raises no second Closed event.
            await CloseAsync(SessionCloseReason.TransportError, ex).ConfigureAwait(false);
        }
    }

    private void Dispatch(OppoFrame frame)
    {
        PendingRequest? pending;
        // The slot is read once under the lock, and the checks below use this snapshot.
        lock (_pendingGate)
            pending = _pending;

        // All four must hold: a request is pending, the frame is a response, its command is
        // expected, and TrySetResult succeeds; a duplicate reply after the first fails the last
        // check and falls through.
        if (pending is not null &&
            frame.IsResponse &&
            pending.Request.ExpectedResponses.Contains(frame.Command) &&
            pending.Completion.TrySetResult(frame))
        {
            return;
        }

        try
        {
            // Handler exceptions are logged and swallowed so that one failing subscriber cannot
            // stop the read loop.
            UnsolicitedFrame?.Invoke(this, frame);
        }
        catch (Exception ex)
        {
#pragma warning disable CA1848
            _logger.LogError(ex, "Unsolicited frame handler failed for {Frame}", frame);
#pragma warning restore CA1848
        }
    }

    private Task CloseAsync(SessionCloseReason reason, Exception? error)
    {
        // Only the first caller proceeds; later calls from any path get a completed task.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return Task.CompletedTask;

        // Disposal starts before listeners are notified and is awaited only through the returned
        // task.
        var dispose = _channel.DisposeAsync();

        try { Closed?.Invoke(this, new SessionClosedEventArgs(reason, error)); }
        catch (Exception ex)
        {
#pragma warning disable CA1848
            _logger.LogError(ex, "Session closed handler failed");
#pragma warning restore CA1848
        }

        PendingRequest? pending;
        lock (_pendingGate)
            pending = _pending;
        // TrySetException fails if a reply already completed the request, in which case the caller
        // keeps that reply.
        if (pending?.Completion.TrySetException(new SessionClosedException(reason)) == true)
            _ = pending.Completion.Task.Exception; // retrieved: no unobserved-task noise when nobody waits

        // Cancelling the lifetime ends the read loop and wakes every wait linked to it in
        // RequestAsync.
        _lifetime.Cancel();

        return dispose.AsTask();
    }

    public async ValueTask DisposeAsync()
    {
        // Closes with LocalDispose only if nothing closed the session first; the reason of an
        // earlier close stands.
        await CloseAsync(SessionCloseReason.LocalDispose, null).ConfigureAwait(false);
        if (_readLoop is not null)
        {
            // Bounded: the bound exists for a transport that hangs in Dispose.
            try { await _readLoop.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (TimeoutException)
            {
#pragma warning disable CA1848 // low-frequency; same rationale as above
                _logger.LogWarning("Read loop did not stop within 2 s");
#pragma warning restore CA1848
            }
        }
    }

    /// <summary>
    /// If the caller's token fired, the result is Cancelled; if only the session lifetime fired, it
    /// is Closed with a message.
    /// </summary>
    private static RequestResult Cancelled(CancellationToken callerToken) =>
        callerToken.IsCancellationRequested
            ? new RequestResult(RequestStatus.Cancelled, null)
            // Session lifetime cancelled — carry the close reason the way App §2.
            : new RequestResult(RequestStatus.Closed, null, "Session closed.");

    private sealed class PendingRequest(OppoRequest request, byte sequence)
    {
        public OppoRequest Request { get; } = request;
        public byte Sequence { get; } = sequence;
        // RunContinuationsAsynchronously: the read loop completes this, and continuing
        // inline would execute request.Parse on the read loop.
        public TaskCompletionSource<OppoFrame> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// The message is chosen from the reason, and RequestAsync returns it as the result's error
    /// text.
    /// </summary>
    private sealed class SessionClosedException(SessionCloseReason reason) : Exception(reason switch
    {
        SessionCloseReason.TransportError => "The connection failed.",
        SessionCloseReason.RemoteClosed => "The player closed the connection.",
        _ => "Session closed.",
    })
    {
        public SessionCloseReason Reason { get; } = reason;
    }
}
