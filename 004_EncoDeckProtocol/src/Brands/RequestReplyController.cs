/*
 * Builds device controllers from a profile and a shared context, runs request/reply exchanges and
 * periodic refreshes over a byte channel. Incoming
 * bytes are decoded into packets, each packet goes to the subclass handler, and then the packet
 * completes the single pending exchange if its predicate matches. Only one exchange can be pending
 * at a time, so calls need to be serialized, which is what the Operations semaphore is for. Once
 * StartPolling is called, RefreshAsync runs every 30 seconds until disposal or channel close. The
 * spatial audio picker is in SpatialAudioOptions.cs.
 */
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Oppo;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Brands;

public sealed record ControllerContext(
    DeviceIdentity Identity,
    IDeviceStateStore Store,
    Func<bool> AllowExperimental,
    Microsoft.Extensions.Logging.ILoggerFactory Loggers,
    TimeProvider Time,
    IProtocolTrace? Trace = null);

public interface IControllableProfile : Core.Profiles.IDeviceProfile
{
    string Brand { get; }
    bool IsGeneric { get; }
    Core.Commands.IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context);

    /// <summary>
    /// By default the profile is returned unchanged and the known state is ignored.
    /// </summary>
    IControllableProfile Remember(DeviceState? known) => this;
    IReadOnlyCollection<DeviceToggle> Toggles => [];
}

public sealed record BrandPacket(ushort Command, byte Type, byte[] Payload);

public abstract class RequestReplyController : BrandControllerBase
{
    /// <summary>
    /// The pending completion and its predicate always change together under _pendingGate, so a
    /// reply is never tested against a mismatched pair.
    /// </summary>
    private TaskCompletionSource<BrandPacket>? _pending;
    private Func<BrandPacket, bool>? _match;
    private readonly object _pendingGate = new();
    protected readonly SemaphoreSlim Operations = new(1, 1);
    private readonly CancellationTokenSource _pollStop = new();
    private Task? _poll;

    protected RequestReplyController(IDuplexByteChannel channel, ControllerContext context)
        : base(channel, context) { }

    /// <summary>
    /// The ??= means repeated calls start only one poll loop.
    /// </summary>
    protected void StartPolling() => _poll ??= PollAsync(_pollStop.Token);

    private async Task PollAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30), Context.Time);
            // Closed is checked only after a tick, so a closed channel can still leave the loop
            // waiting up to 30 seconds.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false) && !Closed.IsCompleted)
                await RefreshAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Logger.LogWarning(ex, "Periodic device refresh stopped"); }
    }

    protected override async ValueTask DisposeCoreAsync()
    {
        // Cancelling first lets the awaited loop finish; the loop swallows the cancellation, so
        // the await does not throw.
        await _pollStop.CancelAsync().ConfigureAwait(false);
        if (_poll is not null) await _poll.ConfigureAwait(false);
        _pollStop.Dispose();
    }

    protected override void OnReceived(ReadOnlySpan<byte> data)
    {
        foreach (var packet in Decode(data))
        {
            // Every packet updates state through HandlePacket, including replies that go on to
            // complete an exchange.
            HandlePacket(packet);
            lock (_pendingGate)
                if (_match?.Invoke(packet) == true)
                    _pending?.TrySetResult(packet);
        }
    }

    protected abstract IReadOnlyList<BrandPacket> Decode(ReadOnlySpan<byte> bytes);
    protected abstract void HandlePacket(BrandPacket packet);

    protected async Task<BrandPacket?> ExchangeAsync(byte[] bytes, Func<BrandPacket, bool> match, CancellationToken ct, TimeSpan? timeout = null)
    {
        var completion = new TaskCompletionSource<BrandPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
        // This replaces any earlier pending exchange, which can then only end by close or timeout.
        lock (_pendingGate) { _pending = completion; _match = match; }
        try
        {
            if (!await WriteAsync(bytes, ct).ConfigureAwait(false)) return null;
            // The result is null after a failed write, a closed channel or the timeout, which
            // defaults to 3 seconds.
            var completed = await Task.WhenAny(completion.Task, Closed, Task.Delay(timeout ?? TimeSpan.FromSeconds(3), ct)).ConfigureAwait(false);
            // If the caller cancels, the cancelled delay becomes an exception here instead of a
            // null result.
            ct.ThrowIfCancellationRequested();
            return completed == completion.Task ? await completion.Task.ConfigureAwait(false) : null;
        }
        finally { lock (_pendingGate) if (_pending == completion) { _pending = null; _match = null; } }
    }

    protected static CommandResult TimedOut => new(CommandStatus.Timeout, "The device did not return a valid control response.");
}
