/*
 * Runs one earbuds session over a duplex byte channel: session start checks the identity code,
 * then reads firmware, battery, noise mode and EQ preset, and a background timer repeats the reads
 * through RefreshAsync. Every read goes through ReadAsync, which stamps a fresh one-byte sequence,
 * parks a single pending completion under _gate, and waits for whichever comes first: OnReceived
 * matching a decoded frame by command and sequence, the session closing, or the timeout. Public
 * commands run one at a time through Serialized, so their requests never overlap each other. The
 * capability flags are shared by every read and are folded into the published profile by
 * PublishProfile.
 */
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;

namespace EncoDeck.Protocol.Brands.Nothing;

/// <summary>
/// Drives a Nothing earbuds session: sequenced requests, read-back-confirmed writes and periodic polling.
/// </summary>
internal sealed class NothingDeviceController : BrandControllerBase
{
    private readonly NothingModel _model;
    private readonly NothingFrameDecoder _decoder;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Guards the decoder and the pending-request fields, which the receive path and ReadAsync
    /// touch from different threads.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Admits one Serialized command at a time; Serialized pairs WaitAsync and Release through its
    /// entered flag.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    private readonly CancellationTokenSource _pollStop = new();
    private Task? _pollTask;
    private NothingProfile _profile;
    /// <summary>
    /// Holds the one outstanding read; OnReceived completes it when a frame's command and sequence
    /// equal _pendingCommand and _pendingSequence.
    /// </summary>
    private TaskCompletionSource<NothingFrame>? _pending;
    private ushort _pendingCommand;
    private byte _pendingSequence;
    /// <summary>
    /// Last sequence handed out; TryNextSequence pre-increments it, so the first frame carries 1
    /// and the last allowed frame carries MaxSequence.
    /// </summary>
    private int _sequence;
    private string? _firmware;
    /// <summary>
    /// Available means the start-up probe got a usable answer, and observed means the latest read
    /// decoded; both must hold before the profile advertises a control or a write is sent.
    /// </summary>
    private bool _noiseAvailable;
    private bool _noiseObserved;
    private bool _eqAvailable;
    private bool _eqObserved;

    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    internal const int MaxSequence = 250;
    /// <summary>
    /// Pause between read-backs after a write; six reads allow at most five pauses, 750 ms in
    /// total, plus the time of the reads.
    /// </summary>
    private static readonly TimeSpan ReadbackDelay = TimeSpan.FromMilliseconds(150);

    public NothingDeviceController(IDuplexByteChannel channel, ControllerContext context,
        NothingProfile profile, TimeSpan? timeout = null) : base(channel, context)
    {
        _profile = profile;
        _model = profile.Model;
        _decoder = new NothingFrameDecoder(_model, NothingFrameCodec.MaxPayload);
        _timeout = timeout ?? DefaultTimeout;
    }

    protected override async Task<bool> StartSessionAsync(CancellationToken cancellationToken)
    {
        // Confirmed flags and stored noise and EQ state are cleared first, so nothing from an
        // earlier session is offered until it is read again.
        _profile = _profile.WithConfirmed(false, false);
        Store.TryUpdate(DeviceId, s => s with { Profile = _profile, NoiseControl = null, Equalizer = null });
        // Identity is read with probing off, so a timeout here ends the session instead of leaving
        // it half open.
        var identity = await ReadAsync(_model.IdentityRead, probing: false, cancellationToken).ConfigureAwait(false);
        if (identity is null || _model.IdentityCode(identity.Payload) != _model.ModelCode)
        {
            Logger.LogInformation("Nothing identity did not confirm {Model}", _model.ModelCode);
            return false;
        }
        // Firmware is probed: a missing or unparseable reply leaves _firmware null and the start
        // continues, while the Closed check catches a session ended meanwhile.
        var firmware = await ReadAsync(_model.FirmwareRead, probing: true, cancellationToken).ConfigureAwait(false);
        if (Closed.IsCompleted)
            return false;
        if (firmware is not null && NothingModel.ParseFirmware(firmware.Payload) is { } version)
        {
            _firmware = version;
            Store.TryUpdate(DeviceId, s => s with
            {
                Firmware = Observed.From(new FirmwareInfo(version, _model.ModelCode,
                    new Dictionary<string, string>()), Now, StateSource.Read)
            });
        }
        // Battery is required; a timeout or an unparseable payload fails the start.
        if (!await ReadBatteryAsync(cancellationToken).ConfigureAwait(false))
            return false;
        var noise = await ReadNoiseAsync(probing: true, cancellationToken).ConfigureAwait(false);
        _noiseAvailable = noise is not null;
        if (Closed.IsCompleted)
            return false;
        // EQ is probed only when the model gate accepts the firmware, which may still be null
        // here.
        if (_model.AllowsEq(_firmware))
        {
            var (id, _) = await ReadEqAsync(probing: true, cancellationToken).ConfigureAwait(false);
            if (Closed.IsCompleted)
                return false;
            _eqAvailable = id is not null;
            if (!_eqAvailable)
                ClearEq();
        }
        PublishProfile();
        // The ??= keeps a single polling loop per controller, started only after a successful
        // start; only _pollStop cancels it, not the start token.
        _pollTask ??= Task.Run(() => PollAsync(_pollStop.Token), CancellationToken.None);
        return true;
    }

    protected override void OnReceived(ReadOnlySpan<byte> data)
    {
        IReadOnlyList<NothingFrame> frames;
        // Feeding happens under _gate because ReadAsync may reset the same decoder after a probe
        // timeout.
        lock (_gate)
            frames = _decoder.Feed(data);
        foreach (var frame in frames)
        {
            // Touch runs for every decoded frame, matched or not; a frame that matches no pending
            // request is dropped.
            Touch();
            lock (_gate)
            {
                if (_pending is not null && frame.Command == _pendingCommand &&
                    frame.Sequence == _pendingSequence)
                {
                    // TrySetResult tolerates a second matching frame, and the completion was
                    // created with asynchronous continuations, so the waiter does not resume
                    // inside this lock.
                    _pending.TrySetResult(frame);
                }
            }
        }
    }

    public override Task<CommandResult> RefreshAsync(CancellationToken cancellationToken) =>
        Serialized(async ct =>
        {
            // Battery is always read, noise only if the start-up probe found it; the && stops at
            // the first failed read.
            var ok = await ReadBatteryAsync(ct).ConfigureAwait(false) &&
                     (!_noiseAvailable || await ReadNoiseAsync(probing: false, ct).ConfigureAwait(false) is not null);
            if (ok && _eqAvailable)
            {
                var (id, failed) = await ReadEqAsync(probing: false, ct).ConfigureAwait(false);
                // An ambiguous EQ answer (failed) does not fail the refresh; only an EQ read that
                // got no reply does.
                ok &= id is not null || failed;
            }
            if (!ok)
            {
                // A failed required read ends the session so the controller reconnects, and the
                // caller sees a timeout.
                EndSession();
                return TimedOut;
            }
            return CommandResult.Ok;
        }, cancellationToken);

    public override Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken)
    {
        // Targets the current profile does not offer are refused before anything is queued.
        if (!_profile.NoiseControlOptions.Any(o => o.Matches(target)))
            return Task.FromResult(NotSupported("Noise control"));
        // The written byte uses codes that ReadNoiseAsync decodes, e.g. Off writes 0x05 and a read
        // of 5 yields Off, so the read-back can be compared with the target.
        var value = target.Mode switch
        {
            NoiseControlMode.Off => (byte)0x05,
            NoiseControlMode.NoiseCancellation => target.LevelId switch { "medium" => (byte)0x02, "low" => (byte)0x03, _ => (byte)0x01 },
            NoiseControlMode.Adaptive => (byte)0x04,
            _ => (byte)0x07
        };
        return Serialized(async ct =>
        {
            // Never send a blind write; serialized commands refresh this capability.
            if (!_noiseAvailable || !_noiseObserved)
                return NotSupported("Noise control has not been read back from this device.");
            // SendAsync registers no pending reply; it only reports whether the bytes went out.
            if (!await SendAsync(NothingModel.NoiseWrite(value), ct).ConfigureAwait(false))
                return new CommandResult(CommandStatus.TransportError);
            // Up to six reads, stopping at the first one whose state equals the target by value.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                var state = await ReadNoiseAsync(probing: false, ct).ConfigureAwait(false);
                // Null means the session closed, which is reported as a timeout, or a reply that
                // did not decode, which is reported as malformed.
                if (state is null)
                    return Closed.IsCompleted ? TimedOut : Malformed;
                if (state == target)
                    return CommandResult.Ok;
                // No pause after the last attempt.
                if (attempt < 5)
                    await Task.Delay(ReadbackDelay, Context.Time, ct).ConfigureAwait(false);
            }
            return new CommandResult(CommandStatus.Rejected,
                "The earbuds did not confirm the requested noise mode.");
        }, cancellationToken);
    }

    public override Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken cancellationToken)
    {
        // The id must be listed, parse as a decimal byte (ReadEqAsync stores ids through ToString)
        // and have a write frame for this model.
        if (!_profile.EqualizerPresets.Any(p => p.Id == presetId) || !byte.TryParse(presetId, out var id) ||
            _model.EqWrite(id) is not { } write)
        {
            return Task.FromResult(NotSupported("EQ preset has not been read back from this device."));
        }
        return Serialized(async ct =>
        {
            if (!_eqAvailable || !_eqObserved)
                return NotSupported("EQ has not been read back from this device.");
            // The current preset is read first; failed separates an ambiguous EQ state, reported
            // as unsupported, from a read with no reply.
            var (current, failed) = await ReadEqAsync(probing: false, ct).ConfigureAwait(false);
            if (current is null)
                return failed ? NotSupported("Advanced EQ is active or the preset reply was invalid.") : TimedOut;
            if (!await SendAsync(write, ct).ConfigureAwait(false))
                return new CommandResult(CommandStatus.TransportError);
            for (var attempt = 0; attempt < 6; attempt++)
            {
                // Here the second flag separates an undecodable or advanced-EQ reply, reported as
                // malformed, from a timeout.
                var (actual, ambiguous) = await ReadEqAsync(probing: false, ct).ConfigureAwait(false);
                if (actual is null)
                    return ambiguous ? Malformed : TimedOut;
                // Compared as numbers, e.g. preset "3" parses to 3 and matches a read-back id of
                // 3.
                if (actual == id)
                    return CommandResult.Ok;
                if (attempt < 5)
                    await Task.Delay(ReadbackDelay, Context.Time, ct).ConfigureAwait(false);
            }
            return new CommandResult(CommandStatus.Rejected,
                "The earbuds did not confirm the requested EQ preset.");
        }, cancellationToken);
    }

    /// <summary>
    /// Expression-bodied, so each access builds a new result.
    /// </summary>
    private static CommandResult TimedOut =>
        new(CommandStatus.Timeout, "The device did not return a valid control response.");

    private static CommandResult Malformed =>
        new(CommandStatus.MalformedResponse, "The device returned a malformed setting response.");

    private async Task<bool> ReadBatteryAsync(CancellationToken ct)
    {
        var frame = await ReadAsync(_model.BatteryRead, probing: false, ct).ConfigureAwait(false);
        if (frame is null)
            return false;
        // A null parse marks the battery unknown and fails the read, which ends a refresh or fails
        // a session start.
        var readings = _model.ParseBattery(frame.Payload);
        if (readings is null)
        {
            Store.TryUpdate(DeviceId, s => s with { Battery = BatteryStatus.Unknown });
            return false;
        }
        // A component missing from the readings becomes a null entry instead of failing the whole
        // status.
        Observed<BatteryReading>? Convert(BatteryComponent c) =>
            readings.TryGetValue(c, out var r) ? Observed.From(r, Now, StateSource.Read) : null;
        var battery = new BatteryStatus(Convert(BatteryComponent.Left), Convert(BatteryComponent.Right),
            Convert(BatteryComponent.Case));
        Store.TryUpdate(DeviceId, s => s with { Battery = battery, LastUpdateSource = StateSource.Read });
        return true;
    }

    private async Task<NoiseControlState?> ReadNoiseAsync(bool probing, CancellationToken ct)
    {
        var frame = await ReadAsync(_model.NoiseRead, probing, ct).ConfigureAwait(false);
        if (frame is null)
            return null;
        // Any unlisted code decodes to null, which clears the stored noise state and the observed
        // flag, so writes are refused until a later read decodes.
        NoiseControlState? state = _model.ParseNoise(frame.Payload) switch
        {
            1 => new NoiseControlState(NoiseControlMode.NoiseCancellation),
            2 => new NoiseControlState(NoiseControlMode.NoiseCancellation, "medium"),
            3 => new NoiseControlState(NoiseControlMode.NoiseCancellation, "low"),
            4 => new NoiseControlState(NoiseControlMode.Adaptive),
            5 => new NoiseControlState(NoiseControlMode.Off),
            7 => new NoiseControlState(NoiseControlMode.Transparency),
            _ => null
        };
        _noiseObserved = state is not null;
        Store.TryUpdate(DeviceId, s => s with
        {
            NoiseControl = state is null
                ? null
                : Observed.From(state, Now, StateSource.Read)
        });
        PublishProfile();
        return state;
    }

    /// <summary>
    /// Returns the preset id, or null with Failed true when the EQ state is ambiguous (model gate,
    /// undecodable preset, advanced EQ not clearly off) and Failed false when no reply came.
    /// </summary>
    private async Task<(byte? Id, bool Failed)> ReadEqAsync(bool probing, CancellationToken ct)
    {
        // If the model or the Advanced EQ gate is ambiguous,
        // hide every EQ capability while keeping other readings available.
        if (!_model.AllowsEq(_firmware))
            return (null, true);
        var frame = await ReadAsync(_model.EqRead, probing, ct).ConfigureAwait(false);
        if (frame is null)
            return (null, false);
        if (_model.ParseEq(frame.Payload) is not { } id)
        {
            ClearEq();
            return (null, true);
        }
        // For a model with an advanced EQ read, a second reply is needed: only an explicit false
        // from ParseAdvancedEq lets the preset stand, while true or null clears EQ.
        if (_model.AdvancedEqRead is { } advanced)
        {
            // No reply to the second read reports a timeout and leaves the earlier EQ state
            // untouched.
            if (await ReadAsync(advanced, probing, ct).ConfigureAwait(false) is not { } advancedFrame)
                return (null, false);
            if (_model.ParseAdvancedEq(advancedFrame.Payload) != false)
            {
                ClearEq();
                return (null, true);
            }
        }
        _eqObserved = true;
        Store.TryUpdate(DeviceId, s => s with
        {
            Equalizer = Observed.From(new EqualizerState(id.ToString(), id),
                Now, StateSource.Read)
        });
        PublishProfile();
        return (id, false);
    }

    private void ClearEq()
    {
        // Only the observed flag drops while availability stays, so a later read that decodes can
        // restore EQ.
        _eqObserved = false;
        Store.TryUpdate(DeviceId, s => s with { Equalizer = null });
        PublishProfile();
    }

    private void PublishProfile()
    {
        var profile = _profile.WithConfirmed(_noiseAvailable && _noiseObserved, _eqAvailable && _eqObserved);
        // The store update is skipped only when WithConfirmed hands back the same instance and the
        // store already holds it; otherwise the profile is written again.
        if (ReferenceEquals(profile, _profile) && Store.Current.Profile is NothingProfile current &&
            ReferenceEquals(current, _profile))
        {
            return;
        }
        _profile = profile;
        Store.TryUpdate(DeviceId, s => s with { Profile = profile });
    }

    private bool TryNextSequence(out byte sequence)
    {
        sequence = 0;
        // A closed session gets no sequence, so ReadAsync and SendAsync return without writing.
        if (Closed.IsCompleted)
            return false;
        if (_sequence >= MaxSequence)
        {
            // Never wrap a one-byte command sequence. Reconnect and retry on a new session.
            Logger.LogInformation("Nothing sequence space used up; reconnecting");
            EndSession();
            return false;
        }
        sequence = (byte)++_sequence;
        return true;
    }

    private async Task<NothingFrame?> ReadAsync(NothingRequest request, bool probing, CancellationToken ct)
    {
        if (!TryNextSequence(out var sequence))
            return null;
        // Continuations run asynchronously, so OnReceived, which completes this under _gate, never
        // runs the awaiting code inline.
        var completion = new TaskCompletionSource<NothingFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            // The pending slot is registered before the write, so a fast reply cannot arrive
            // unmatched.
            _pending = completion;
            // Every request read here must carry a response command, which the ! asserts.
            _pendingCommand = request.ResponseCommand!.Value;
            _pendingSequence = sequence;
        }
        try
        {
            if (!await WriteAsync(NothingFrameCodec.Encode(request, sequence), ct).ConfigureAwait(false))
            {
                EndSession();
                return null;
            }
            var winner = await Task.WhenAny(completion.Task, Closed, Task.Delay(_timeout, Context.Time, ct)).ConfigureAwait(false);
            // A cancelled delay wins the race as a completed task, so the token is checked here
            // and the catch below ends the session.
            ct.ThrowIfCancellationRequested();
            if (winner == completion.Task)
                return await completion.Task.ConfigureAwait(false);
            if (Closed.IsCompleted)
                return null;
            // A probe timeout keeps the session open; resetting the decoder drops partial bytes of
            // a late or stray reply so they cannot corrupt the next frame.
            if (probing)
            {
                // Stray idle bytes are not evidence of failure; ambiguous capabilities stay hidden.
                lock (_gate)
                    _decoder.Reset();
                return null;
            }
            Logger.LogInformation("Nothing request {Command:X4} timed out; ending session", request.Command);
            EndSession();
            return null;
        }
        catch (OperationCanceledException)
        {
            EndSession();
            throw;
        }
        finally
        {
            lock (_gate)
            {
                // The slot is cleared only while it still holds this request's completion.
                if (ReferenceEquals(_pending, completion))
                    _pending = null;
            }
        }
    }

    private async Task<bool> SendAsync(NothingRequest request, CancellationToken ct)
    {
        // Writes a frame without registering a pending reply, though it still uses up a sequence
        // number.
        if (!TryNextSequence(out var sequence))
            return false;
        try
        {
            return await WriteAsync(NothingFrameCodec.Encode(request, sequence), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            EndSession();
            throw;
        }
    }

    private async Task<CommandResult> Serialized(Func<CancellationToken, Task<CommandResult>> action,
        CancellationToken ct)
    {
        var entered = false;
        try
        {
            // A cancelled wait goes to the catch below and returns Cancelled without a release,
            // because entered is still false.
            await _operations.WaitAsync(ct).ConfigureAwait(false);
            entered = true;
            // A command queued across a reconnect is refused if the session closed or the store
            // now shows a different device.
            if (Closed.IsCompleted || Store.Current.Device?.DeviceId != DeviceId)
                return CommandResult.NotConnected;
            return await action(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return new CommandResult(CommandStatus.Cancelled); }
        finally
        {
            if (entered)
                _operations.Release();
        }
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(PollInterval, Context.Time);
            // The Closed check stops the loop once a session ends; refresh results are ignored
            // because a failed refresh ends the session itself.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false) && !Closed.IsCompleted)
                await RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Logger.LogDebug(ex, "Nothing polling stopped"); }
    }

    protected override async ValueTask DisposeCoreAsync()
    {
        // Cancelling first lets the loop exit at its next wait; the task gets two seconds, and a
        // timeout is swallowed so disposal does not hang.
        await _pollStop.CancelAsync().ConfigureAwait(false);
        var poll = _pollTask;
        if (poll is not null)
        {
            try { await poll.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (TimeoutException) { }
        }
        // The source is disposed even when that wait timed out.
        _pollStop.Dispose();
    }
}

/// <summary>One decoded Nothing response.</summary>
public sealed record NothingFrame(ushort Command, byte Sequence, byte[] Payload);
