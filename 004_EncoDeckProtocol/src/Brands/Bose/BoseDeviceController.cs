/*
 * Runs one headphone session on top of the request/reply base controller. Each query is encoded as
 * a frame, sent, and matched to its reply by block, function, operation and, when asked, a preset
 * index. Start-up reads firmware, battery, the preset list and the current mode in that order,
 * then marks the session ready and starts polling; pushed statuses are applied only after that
 * point. Refresh and the noise-mode command run one at a time through a shared gate. The preset
 * cache, the current mode index and the profile live here and are republished to the shared store
 * whenever any of them changes.
 */
using EncoDeck.Core.Commands;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Brands.Bose;

internal sealed class BoseDeviceController : RequestReplyController
{
    /// <summary>
    /// Errors a command can legitimately draw on a model or setup that lacks what it asked for,
    /// which are not a broken session. Any other error means the request was wrong or the device
    /// is unwell, and reporting it as "unsupported" would hide it.
    /// </summary>
    private static readonly byte[] OptionalErrors = [3, 4, 7];

    private readonly BoseFrameDecoder _decoder = new();
    /// <summary>
    /// Preset configs keyed by their index in the device's mode list. An entry is removed whenever
    /// a read of that index fails, so PublishNoise only sees presets the device last confirmed.
    /// </summary>
    private readonly Dictionary<byte, BoseModeConfig> _modes = new();
    private BoseProfile _profile;
    /// <summary>
    /// Null until the mode-count query answers. Every use treats null as zero, so no preset is read
    /// or accepted before the count is known.
    /// </summary>
    private int? _modeCount;
    /// <summary>
    /// Index of the current preset, as last read or pushed; PublishNoise maps it through _modes to
    /// a noise mode.
    /// </summary>
    private byte? _currentMode;

    // Whether the answer to "what mode are we in?" has ever been observed. Without it, "no mode" and
    // "we have not asked" are indistinguishable, and the UI would guess.
    private bool _modeObserved;

    // Set only at the end of a successful start-up; until then pushed statuses are ignored.
    private bool _ready;

    public BoseDeviceController(IDuplexByteChannel channel, ControllerContext context, BoseProfile profile)
        : base(channel, context) => _profile = profile;

    /// <summary>
    /// Once the decoder reports failure, the session is ended and even the frames already parsed
    /// from this same chunk are dropped.
    /// </summary>
    protected override IReadOnlyList<BrandPacket> Decode(ReadOnlySpan<byte> bytes)
    {
        var frames = _decoder.Feed(bytes);
        if (_decoder.Failed)
        {
            Logger.LogInformation("Bose BMAP stream is corrupt; ending the session");
            EndSession();
            return [];
        }

        // Every frame, not only the awaited one: a status the device pushes unbidden must still
        // reach UI state.
        var packets = new List<BrandPacket>();
        // The command packs block and function into the high and low byte, so block 31, function 3
        // becomes 0x1F03. The type byte keeps route and operation together, and ToFrame splits
        // them again.
        packets.AddRange(frames.Select(f => new BrandPacket((ushort)(f.Block << 8 | f.Function), (byte)(f.Route | (byte)f.Operation), f.Payload)));
        return packets;
    }

    /// <summary>
    /// Inverse of the packing in Decode: a type byte of 0x23 yields operation value 3 and route
    /// 0x20.
    /// </summary>
    private static BoseFrame ToFrame(BrandPacket p) => new(
        (byte)(p.Command >> 8), (byte)p.Command,
        (BoseOperation)(p.Type & 0x0F), p.Payload, (byte)(p.Type & 0xF0));

    protected override void HandlePacket(BrandPacket packet)
    {
        // A pushed status is applied to state the same way the reply to a request would be.
        var frame = ToFrame(packet);
        // Pushes that arrive during start-up are dropped, because the start-up reads supply that
        // state. Error and result frames are never applied here.
        if (!_ready || frame.Route != 0 || frame.Operation != BoseOperation.Status)
        {
            return;
        }

        if (frame.Matches(2, 2))
        {
            var reported = BosePayload.Battery(frame.Payload);
            if (reported is not null)
            {
                ApplyBattery(reported, StateSource.Event);
            }
        }
        else if (frame.Matches(31, 3) && frame.Payload.Length == 1)
        {
            // A pushed mode updates _currentMode but does not set _modeObserved, so on its own it
            // cannot confirm noise control in PublishNoise.
            ApplyCurrentMode(frame.Payload[0], StateSource.Event);
        }
    }

    protected override async Task<bool> StartSessionAsync(CancellationToken cancellationToken)
    {
        try
        {
            // This is step one of the start-up sequence, so a transport failure here fails the
            // connect.
            if (_profile.Model == BoseModel.NoiseCancellation700)
            {
                // Only this model gets an initial Get on block 0, function 1. It is written
                // without waiting for any reply, so only a failed write aborts the start-up.
                if (!await WriteAsync(BoseFrameCodec.Encode(
                    new BoseFrame(0, 1, BoseOperation.Get, [], 0)), cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }
            }

            // The firmware version is identification, not a prerequisite: a model the driver
            // already recognises must not be refused because one field was unreadable.
            var version = await OptionalGet(0, 5, cancellationToken).ConfigureAwait(false);
            if (version is not null && BosePayload.Firmware(version) is { } firmwareVersion)
            {
                Store.TryUpdate(DeviceId, s => s with
                {
                    Firmware = Observed.From(new FirmwareInfo(firmwareVersion, null, new Dictionary<string, string>()), Now, StateSource.Read),
                });
            }

            // Battery is the probe that decides whether this session is real; failing it fails
            // the start-up.
            if (!await ReadBattery(cancellationToken).ConfigureAwait(false))
            {
                return false;
            }

            // If the count is missing, _modeCount stays null, the loop below runs zero times, and
            // no preset is cached.
            var modeCount = await OptionalGet(31, 8, cancellationToken).ConfigureAwait(false);
            if (modeCount is not null)
            {
                _modeCount = BosePayload.ModeCount(modeCount, _profile.Model);
            }

            // Each preset is read as optional, so a refused or unrecognised entry is dropped from
            // _modes instead of failing the connect.
            for (var index = 0; index < _modeCount.GetValueOrDefault(); index++)
            {
                await ReadMode((byte)index, optional: true, cancellationToken).ConfigureAwait(false);
            }

            // Only a one-byte answer counts. Anything else leaves _modeObserved false, and
            // RefreshAsync will then skip the mode reads.
            var current = await OptionalGet(31, 3, cancellationToken).ConfigureAwait(false);
            if (current is { Length: 1 })
            {
                _modeObserved = true;
                ApplyCurrentMode(current[0], StateSource.Read);
            }

            // Set last, after every required read, so HandlePacket starts applying pushes only
            // once the session is fully initialised.
            _ready = true;
            StartPolling();
            return true;
        }
        catch (BmapException exception)
        {
            // Required queries that were refused and replies that never arrived both end up here;
            // a missing reply has already ended the session inside Request.
            Logger.LogInformation("Bose BMAP start-up failed: {Reason}", exception.Message);
            return false;
        }
    }

    public override Task<CommandResult> RefreshAsync(CancellationToken cancellationToken) => Serialized(async ct =>
    {
        // A bad battery report goes through Fail, which ends the whole session and not just this
        // refresh.
        if (!await ReadBattery(ct).ConfigureAwait(false))
        {
            return Fail("Bose returned an invalid battery report.");
        }

        if (_modeObserved)
        {
            var index = await ReadCurrentMode(ct).ConfigureAwait(false);
            if (index is null)
            {
                return Fail("Bose returned an invalid current mode.");
            }

            // A null _modeCount makes this comparison false, so the preset is re-read only when
            // the index lies inside a known list; otherwise ReadMode would throw.
            if (index < _modeCount)
            {
                await ReadMode(index.Value, optional: true, ct).ConfigureAwait(false);
            }
        }

        return CommandResult.Ok;
    }, cancellationToken);

    public override Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken)
    {
        // Refused before anything is written: levels always, and the modes only once the
        // presets have been confirmed.
        if (!_profile.NoiseConfirmed || target.LevelId is not null || target.Mode is not (NoiseControlMode.NoiseCancellation or NoiseControlMode.Transparency))
        {
            return Task.FromResult(NotSupported($"Noise mode {target.Mode}/{target.LevelId}"));
        }

        // Quiet is the first preset and Transparency the second.
        var index = (byte)(target.Mode == NoiseControlMode.NoiseCancellation ? 0 : 1);

        // Everything below runs under the gate, so no refresh can slip a read in between the
        // preset check, the set and the read-back.
        return Serialized(async ct =>
        {
            // The preset is re-read first, so a stale list cannot select the wrong mode.
            await ReadMode(index, optional: false, ct).ConfigureAwait(false);
            if (BosePayload.Noise(index, _modes) != target.Mode)
            {
                // Switched, or renamed, between the list and the confirmation: refuse rather than
                // select something whose mode the caller did not ask for.
                return CommandResult.Unsupported("The device no longer reports this preset.");
            }

            // The set carries the preset index followed by a zero byte. An error reply is reported
            // with its code, and the session stays open.
            var written = await Request(31, 3, BoseOperation.Set, [index, 0], null, ct).ConfigureAwait(false);
            if (written.Error is { } writeError)
            {
                return new CommandResult(CommandStatus.Rejected, $"Bose rejected the mode change (error {writeError}).");
            }

            // A read-back right after the set may still return the old mode, so it is read a few
            // times before giving up. Agreement is what success means; a set that never takes
            // effect is a failure.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var read = await ReadCurrentMode(ct).ConfigureAwait(false);
                if (read is null)
                {
                    // An unreadable current mode has also cleared the published noise control
                    // inside ReadCurrentMode.
                    return new CommandResult(CommandStatus.MalformedResponse, "Bose returned an invalid current mode.");
                }

                if (read == index)
                {
                    return CommandResult.Ok;
                }

                // No pause follows the fourth read: four reads with three 150 ms pauses between
                // them give at most 450 ms of waiting before the command fails.
                if (attempt < 3)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(150), Context.Time, ct).ConfigureAwait(false);
                }
            }

            return new CommandResult(CommandStatus.Rejected, "The headphones did not confirm the requested mode.");
        }, cancellationToken);
    }

    private async Task<bool> ReadBattery(CancellationToken ct)
    {
        var reply = await Request(2, 2, BoseOperation.Get, [], null, ct).ConfigureAwait(false);
        // A device error and a payload the parser rejects both count as failure here.
        if (reply.Error is not null || BosePayload.Battery(reply.Payload) is not { } components)
        {
            // A device that stops reporting battery must not leave the last reading standing as
            // though it were still true.
            Store.TryUpdate(DeviceId, s => s with { Battery = BatteryStatus.Unknown });
            return false;
        }

        ApplyBattery(components, StateSource.Read);
        return true;
    }

    private void ApplyBattery(IReadOnlyList<BoseBatteryComponent> components, StateSource source)
    {
        // The component with id 0 is the whole-headphones total.
        var total = components.FirstOrDefault(c => c.Id == 0)?.Percent;
        // Without a total component the reading is null, so state shows no percentage instead of
        // an old one.
        var reading = total is { } percent ? Observed.From(new BatteryReading(percent, null), Now, source) : null;

        // The battery status is rebuilt from Unknown each time, so no field of an earlier status
        // survives this update.
        Store.TryUpdate(DeviceId, s => s with
        {
            Battery = BatteryStatus.Unknown with { Left = reading },
            LastUpdateSource = source,
            LastResponseAt = Now,
        });
    }

    /// <summary>
    /// Reads one mode-list entry, or returns null when the device refuses it optionally.
    /// A mode that cannot be read must leave the cache too, otherwise earlier state would
    /// keep claiming indices the device no longer reports.
    /// </summary>
    private async Task<BoseModeConfig?> ReadMode(byte index, bool optional, CancellationToken ct)
    {
        // This range check throws even when optional is set, so callers must pass only indices
        // below the reported count; with no count, every index is refused.
        if (index >= _modeCount.GetValueOrDefault())
        {
            throw new BmapException("Mode index outside the reported mode list.");
        }

        // The index is sent as the payload and also handed to the reply filter, so a status for a
        // different preset is not taken as this answer.
        var reply = await Request(31, 6, BoseOperation.Get, [index], index, ct).ConfigureAwait(false);
        if (reply.Error is { } error)
        {
            if (optional && OptionalErrors.Contains(error))
            {
                _modes.Remove(index);
                PublishNoise(StateSource.Read);
                return null;
            }

            throw new BmapException($"Mode {index} rejected with error {error}.");
        }

        var mode = BosePayload.Mode(reply.Payload, _profile.Model);
        // A reply that describes a different index than the one requested is treated like one that
        // cannot be parsed.
        if (mode is null || mode.Index != index)
        {
            _modes.Remove(index);
            PublishNoise(StateSource.Read);
            if (optional)
            {
                return null;
            }

            throw new BmapException($"Mode {index} has an unknown layout.");
        }

        _modes[index] = mode;
        PublishNoise(StateSource.Read);
        return mode;
    }

    /// <summary>
    /// Reads the current mode index. A malformed or errored answer clears the observed mode —
    /// leaving the last one in place would keep claiming a preset the queried device no longer
    /// reports as current.
    /// </summary>
    private async Task<byte?> ReadCurrentMode(CancellationToken ct)
    {
        var reply = await Request(31, 3, BoseOperation.Get, [], null, ct).ConfigureAwait(false);
        if (reply.Error is not null || reply.Payload.Length != 1)
        {
            // NoiseControl is cleared directly, without PublishNoise, so the profile's
            // confirmation flag keeps its previous value.
            _currentMode = null;
            Store.TryUpdate(DeviceId, s => s with { NoiseControl = null });
            return null;
        }

        _modeObserved = true;
        ApplyCurrentMode(reply.Payload[0], StateSource.Read);
        return reply.Payload[0];
    }

    private void ApplyCurrentMode(byte index, StateSource source)
    {
        _currentMode = index;
        PublishNoise(source);
    }

    private void PublishNoise(StateSource source)
    {
        // Noise control is confirmed only once both presets are observed in the listing, so a
        // listing that stops reporting them clears it again.
        var confirmed = _modeObserved
            && BosePayload.Noise(0, _modes) == NoiseControlMode.NoiseCancellation
            && BosePayload.Noise(1, _modes) == NoiseControlMode.Transparency;
        // Example: with preset 0 = Quiet, preset 1 = Transparency and a mode read at least once,
        // the flag is true. If preset 1 later drops out of _modes, the next publish sets it to
        // false and SetNoiseControlAsync refuses again.
        _profile = _profile.WithNoiseConfirmed(confirmed);

        // A current index with no cached preset, or no index at all, publishes null noise control.
        var mode = BosePayload.Noise(_currentMode, _modes);
        Store.TryUpdate(DeviceId, s => s with
        {
            Profile = _profile,
            NoiseControl = mode is { } observed ? Observed.From(new NoiseControlState(observed, null), Now, source) : null,
            LastUpdateSource = source,
        });
    }

    /// <summary>
    /// Issues an optional query and reports "no value" when the device refuses it with an optional
    /// error. Any other error, and a transport failure, still propagates and fails the connect.
    /// </summary>
    private async Task<byte[]?> OptionalGet(byte block, byte function, CancellationToken ct)
    {
        var reply = await Request(block, function, BoseOperation.Get, [], null, ct).ConfigureAwait(false);
        if (reply.Error is { } error)
        {
            if (!OptionalErrors.Contains(error))
            {
                throw new BmapException($"[{block}.{function}] rejected with error {error}.");
            }

            return null;
        }

        // A successful reply may still carry an empty payload; callers check its length
        // themselves.
        return reply.Payload;
    }

    private sealed record Reply(byte[] Payload, byte? Error);

    private async Task<Reply> Request(byte block, byte function, BoseOperation op, byte[] payload, byte?
    index, CancellationToken ct)
    {
        BrandPacket? answer;
        try
        {
            answer = await ExchangeAsync(
                BoseFrameCodec.Encode(new BoseFrame(block, function, op, payload, 0)),
                p =>
                {
                    // Only this block/function answers, plus a list lookup for an optional index.
                    var frame = ToFrame(p);
                    if (!frame.Matches(block, function))
                    {
                        return false;
                    }

                    // Error frames are accepted before the index filter runs, so an error reply
                    // for this block and function answers the request whatever its payload.
                    if (frame.Operation == BoseOperation.Error)
                    {
                        return true;
                    }

                    // A Start is answered with Result, never with a bare Status.
                    if (op == BoseOperation.Start)
                    {
                        return frame.Operation == BoseOperation.Result;
                    }

                    if (frame.Operation != BoseOperation.Status)
                    {
                        return false;
                    }

                    // Example: asking for preset 1 skips a status whose payload starts with 0, but
                    // accepts a status with an empty payload as the answer.
                    return index is null || frame.Payload.Length == 0 || frame.Payload[0] == index;
                },
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation also ends the session before rethrowing. Serialized then reports
            // Cancelled, since the frame may already have been written.
            EndSession();
            throw;
        }

        if (answer is null)
        {
            // A null answer means no matching reply arrived, so the session is ended. Serialized
            // reports the exception as TimedOut when Closed has completed.
            EndSession();
            throw new BmapException($"No answer to [{block}.{function}].");
        }

        var frame = ToFrame(answer);
        if (frame.Operation == BoseOperation.Error)
        {
            // An error frame must carry exactly one code byte. The resulting Reply has an empty
            // payload and that code.
            if (frame.Payload.Length != 1)
            {
                throw new BmapException($"Malformed error for [{block}.{function}].");
            }

            return new Reply([], frame.Payload[0]);
        }

        return new Reply(frame.Payload, null);
    }

    private sealed class BmapException(string message) : Exception(message);

    private CommandResult Fail(string detail)
    {
        EndSession();
        return new CommandResult(CommandStatus.MalformedResponse, detail);
    }

    private async Task<CommandResult> Serialized(Func<CancellationToken, Task<CommandResult>> action, CancellationToken ct)
    {
        // The gate is what keeps one query's reply from being read as another's: refresh and a
        // command speak over the same exchange queue.
        var entered = false;
        // entered records whether the gate was actually taken. If WaitAsync is cancelled, nothing
        // was acquired, so the finally block must not release.
        try
        {
            await Operations.WaitAsync(ct).ConfigureAwait(false);
            entered = true;
            // Checked after entering the gate, because the session may have closed, or the store
            // may have switched to another device, while this call waited.
            if (Closed.IsCompleted || Store.Current.Device?.DeviceId != DeviceId)
            {
                return CommandResult.NotConnected;
            }

            return await action(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation while still waiting for the gate also lands here, even though nothing
            // has been sent at that point.
            return new CommandResult(CommandStatus.Cancelled, null);
        }
        catch (BmapException exception)
        {
            return Closed.IsCompleted ? TimedOut : new CommandResult(CommandStatus.Failed, exception.Message);
        }
        finally
        {
            if (entered)
            {
                Operations.Release();
            }
        }
    }
}
