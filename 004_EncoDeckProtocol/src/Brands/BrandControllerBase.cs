/*
 * Shared base for brand controllers. It runs one background loop that reads the channel and passes
 * each chunk to the brand's OnReceived, and it serializes writes through a one-slot gate. A single
 * completion signal, Closed, ends the session. It is set when reads stop, a write fails, a brand
 * calls EndSession, or the controller is disposed, and WriteAsync checks it before sending.
 * InitializeAsync starts the read loop before the brand login, so replies to login writes are
 * already being consumed. Every command not overridden by a brand returns an Unsupported result
 * without touching the channel.
 */
using EncoDeck.Core.Commands;
using EncoDeck.Core.State;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Brands;

/// <summary>
/// Base class for brand command controllers.
///
/// A controller owns the write side and a background task that keeps reading the device's
/// control channel: replies to our writes arrive there, as unsolicited events, or both.
/// Each brand interprets its own bytes; this class provides the channel, the loop, and
/// the common result reporting. Every write returns after the write rather than after
/// the reply — replies are applied to the state store when they arrive, and the caller
/// polls the store for the outcome.
/// </summary>
public abstract class BrandControllerBase : IDeviceController, IAdvancedDeviceCommands, IAsyncDisposable
{
    /// <summary>
    /// Used by both the read loop and WriteAsync; writes reach it only through the gate. It is
    /// disposed in DisposeAsync, which also unblocks a pending read.
    /// </summary>
    private readonly EncoDeck.Protocol.Transport.IDuplexByteChannel _channel;
    /// <summary>
    /// One slot, so at most one write is on the channel at a time; other writers wait their turn.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Cancelled only by DisposeAsync. Its token stops the read loop and is linked into the login
    /// token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps code that awaits Closed from running inline on the read
    /// loop or on a failing writer when TrySetResult is called. Every completion path uses
    /// TrySetResult, so repeats are harmless and Closed never faults.
    /// </summary>
    private readonly TaskCompletionSource _closed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Stays null until the first InitializeAsync. The ??= there means later calls start no second
    /// loop.
    /// </summary>
    private Task? _readLoop;
    /// <summary>
    /// 0 or 1, swapped with Interlocked.Exchange so that the body of DisposeAsync runs only once.
    /// </summary>
    private int _disposed;

    protected BrandControllerBase(EncoDeck.Protocol.Transport.IDuplexByteChannel channel, ControllerContext context)
    {
        _channel = channel;
        Context = context;
        // The logger category is the runtime type, meaning the derived brand class.
        Logger = context.Loggers.CreateLogger(GetType());
    }

    protected ControllerContext Context { get; }
    protected Microsoft.Extensions.Logging.ILogger Logger { get; }
    protected IDeviceStateStore Store => Context.Store;
    protected string DeviceId => Context.Identity.DeviceId;
    protected DateTimeOffset Now => Context.Time.GetUtcNow();

    public Task Closed => _closed.Task;
    /// <summary>
    /// Only closes the session: WriteAsync then returns false without sending, but the read loop
    /// keeps running until the channel ends or the controller is disposed.
    /// </summary>
    protected void EndSession() => _closed.TrySetResult();

    public event EventHandler? CaseLidOpened;
    /// <summary>
    /// Handlers run synchronously. When this is raised from OnReceived, they run on the read task,
    /// and any exception they throw is logged by the loop's handler guard.
    /// </summary>
    protected void RaiseCaseLidOpened() => CaseLidOpened?.Invoke(this, EventArgs.Empty);

    public async Task<bool> InitializeAsync(CancellationToken cancellationToken)
    {
        // Started before login so that replies to StartSessionAsync's writes are read and applied.
        _readLoop ??= Task.Run(() => ReadLoopAsync(_lifetime.Token));

        // Login is cancelled by either the caller's token or disposal.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        return await StartSessionAsync(linked.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Brand-specific login. Return true when the session is usable; writes can then
    /// be sent. Events already arriving should be applied even if this was never called.
    /// </summary>
    protected abstract Task<bool> StartSessionAsync(CancellationToken cancellationToken);

    // --- Events ----------------------------------------------------------

    /// <summary>
    /// Called for every framed message received, with the unframed payload. Runs on the
    /// controller's read task and must not block.
    /// </summary>
    protected abstract void OnReceived(ReadOnlySpan<byte> data);

    /// <summary>
    /// Reads current state from the device. For event-driven devices this issues the
    /// brand's refresh queries and waits for state to settle.
    /// </summary>
    public abstract Task<CommandResult> RefreshAsync(CancellationToken cancellationToken);

    // --- Channel writes --------------------------------------------------

    /// <summary>
    /// Serialized write. Returns false (and marks the session closed) when the channel
    /// rejects the write.
    /// </summary>
    protected async Task<bool> WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        // Returns at once after close, without waiting on the gate or touching the channel.
        if (_closed.Task.IsCompleted) return false;

        // Sits outside the try, so a cancelled wait throws to the caller without releasing a slot
        // it never took.
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _channel.WriteAsync(data, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation closes the session. A cancelled write propagates
            // and leaves the session open.
            Logger.LogWarning(ex, "Write failed");
            _closed.TrySetResult();
            return false;
        }
        finally
        {
            // Runs after success, failure or cancellation during the write, so the gate is never
            // left held.
            _writeGate.Release();
        }
    }

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        // One buffer is reused for every read. Each span is valid only during the trace and
        // OnReceived calls, so a brand must copy any bytes it keeps.
        var buffer = new byte[4096];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                int read = await _channel.ReadAsync(buffer, ct).ConfigureAwait(false);
                // A read of zero or fewer bytes means the channel has ended, which closes the
                // session through finally.
                if (read <= 0) break;

                // The trace hook is optional and sees the raw chunk before brand handling.
                Context.Trace?.OnRawReceived(buffer.AsSpan(0, read), Now);
                try
                {
                    OnReceived(buffer.AsSpan(0, read));
                }
                catch (Exception ex)
                {
                    // A handler exception is logged and the loop continues, so one bad message
                    // does not end the session.
                    Logger.LogWarning(ex, "Failed to handle received data");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other read error ends the loop and is logged only at information level.
            Logger.LogInformation(ex, "Control channel read ended");
        }
        finally
        {
            // Every exit path, including cancellation, completes Closed.
            _closed.TrySetResult();
        }
    }

    /// <summary>Records that a device response was seen now.</summary>
    protected void Touch()
    {
        // Copies the state with only LastResponseAt changed.
        Store.TryUpdate(DeviceId, s => s with { LastResponseAt = Now });
    }

    /// <summary>
    /// For example, NotSupported("Gain") yields "Gain is not supported on this device."
    /// </summary>
    protected static CommandResult NotSupported(string what)
        => CommandResult.Unsupported($"{what} is not supported on this device.");

    // --- Command defaults: unsupported unless the brand overrides ---
    public virtual Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken)
        => Task.FromResult(NotSupported("Noise control"));

    public virtual Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken cancellationToken)
        => Task.FromResult(NotSupported("Equalizer"));

    public virtual Task<CommandResult> SetEqualizerBandsAsync(IReadOnlyList<int> bands, CancellationToken cancellationToken)
        => Task.FromResult(NotSupported("Editable equalizer bands"));

    /// <summary>
    /// Uses the enum name, so DeviceToggle.LowLatency yields "LowLatency is not supported on this
    /// device."
    /// </summary>
    public virtual Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken cancellationToken)
        => Task.FromResult(NotSupported(toggle.ToString()));

    public virtual Task<CommandResult> SetSpatialAudioAsync(SpatialAudioMode mode, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Spatial audio"));
    public virtual Task<CommandResult> SetLeBrSwitchAsync(bool enabled, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("LE/BR switch"));
    public virtual Task<CommandResult> SetGameSoundAsync(int type, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Game sound"));
    public virtual Task<CommandResult> RefreshGameModeAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Game mode"));
    public virtual Task<CommandResult> SetPromptVolumeAsync(int level, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Prompt volume"));
    public virtual Task<CommandResult> SetGainAsync(int level, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Gain"));
    public virtual Task<CommandResult> SetBassEngineLevelAsync(int level, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Bass engine"));
    public virtual Task<CommandResult> SetKeyFunctionAsync(KeyFunction assignment, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Gestures"));
    public virtual Task<CommandResult> SetNoiseCycleAsync(EarSide side, uint modeMask, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Noise cycle"));
    public virtual Task<CommandResult> SetHeadMotionTypeAsync(int type, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Head gestures"));
    public virtual Task<CommandResult> FindEarbudsAsync(bool ring, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Find earbuds"));
    public virtual Task<CommandResult> RunFitTestAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Fit test"));
    public virtual Task<CommandResult> MultiConnectAsync(MultiConnectOperation operation, byte[] address, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Dual connection"));
    public virtual Task<CommandResult> SetPreferredDeviceAsync(byte[] address, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Preferred device"));
    public virtual Task<CommandResult> SelectCustomEqualizerAsync(int id, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Custom EQ"));
    public virtual Task<CommandResult> SaveCustomEqualizerAsync(CustomEqualizer preset, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Custom EQ"));
    public virtual Task<CommandResult> AddCustomEqualizerAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Custom EQ"));
    public virtual Task<CommandResult> DeleteCustomEqualizerAsync(int id, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Custom EQ"));
    /// <summary>
    /// An id of "x" yields "Option x is not supported on this device."
    /// </summary>
    public virtual Task<CommandResult> SetOptionAsync(string id, int value, CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Option " + id));
    public virtual Task<CommandResult> FactoryResetAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(NotSupported("Factory reset"));

    public async ValueTask DisposeAsync()
    {
        // Second and later calls return at once, even while the first call is still running.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        // Cancels first, then disposes the channel, so a read blocked on the channel is released.
        _lifetime.Cancel();
        await _channel.DisposeAsync().ConfigureAwait(false);
        if (_readLoop is not null)
        {
            try
            {
                // The wait is capped at two seconds. The loop catches all of its own exceptions,
                // so the only thing to catch here is the timeout.
                await _readLoop.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
            }
        }

        // Completes Closed even if InitializeAsync was never called and no loop exists.
        _closed.TrySetResult();
        // The brand hook runs after the channel is disposed and after the loop has stopped or two
        // seconds have passed.
        await DisposeCoreAsync().ConfigureAwait(false);
        // Disposed last, once nothing still awaits or links its token.
        _lifetime.Dispose();
    }

    /// <summary>
    /// By default there is nothing extra to release.
    /// </summary>
    protected virtual ValueTask DisposeCoreAsync() => ValueTask.CompletedTask;
}
