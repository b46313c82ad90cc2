/*
 * Runs a control session with earbuds over a duplex byte channel. It sends hashed RPC frames and
 * matches each reply by route, service, method and call id. StartSessionAsync tries candidate
 * routes until one answers, reads EQ, runs one refresh and then starts a background loop that
 * refreshes every PollInterval. Incoming bytes go through OnReceived, which decodes frames, lets
 * HandleStream apply subscription pushes to the store, and completes the single outstanding
 * exchange if its predicate accepts the frame. Commands run one at a time under _operations, while
 * _gate guards the route, stream table, call counter, profile and pending exchange that the
 * receive path also touches.
 */
using Microsoft.Extensions.Logging;

using EncoDeck.Core.Commands;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Google;

/// Google Maestro controller.
///
/// Each candidate route is probed with a software-info read and a noise read.
/// The first route that answers both is kept for the session.
///
/// Called methods are hashed from method names. Subscriptions use the same
/// channel and method with a changing call id; the initial runtime subscribe
/// completes only when its first push arrives, then the stream remains open.
///
/// The runtime subscription is renewed when no battery push arrived for
/// 30 seconds, and battery is reset to unknown after 120 seconds without one.
internal sealed class GoogleDeviceController : BrandControllerBase
{
    /// <summary>
    /// Interval of the background refresh loop; a tick that finds the channel closed ends the loop.
    /// </summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Kept short because probing may try several routes; a candidate that answers the software
    /// read but not the noise read costs up to two of these timeouts.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan ResubscribeAfter = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan BatteryExpiresAfter = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Method ids are computed once from name strings with Hash; incoming frames are compared
    /// against these same values, so the request and push paths rely on identical hashes.
    /// </summary>
    private static readonly uint GetSoftwareInfo  = GoogleMaestro.Hash("GetSoftwareInfo");
    private static readonly uint ReadSetting       = GoogleMaestro.Hash("ReadSetting");
    private static readonly uint WriteSetting      = GoogleMaestro.Hash("WriteSetting");
    private static readonly uint SubscribeRuntimeInfo       = GoogleMaestro.Hash("SubscribeRuntimeInfo");
    private static readonly uint SubscribeToSettingsChanges = GoogleMaestro.Hash("SubscribeToSettingsChanges");
    /// <summary>
    /// Built once and reused by every noise or EQ read, including probe reads on routes that are
    /// not yet selected.
    /// </summary>
    private static readonly byte[] ReadNoisePayload = ProtoFields.Encode(4, new ProtoValue.UInt(GoogleMaestro.NoiseSetting));
    private static readonly byte[] ReadEqualizerPayload = ProtoFields.Encode(4, new ProtoValue.UInt(GoogleMaestro.EqualizerSetting));

    /// <summary>
    /// Frame is null whenever the call produced no usable reply, so callers test Frame first; a
    /// malformed but delivered read keeps its Frame and carries a MalformedResponse Result instead.
    /// </summary>
    private sealed record Reply(GoogleRpcFrame? Frame, CommandResult Result);

    private readonly GoogleFrameCodec _codec = new();
    private readonly TimeSpan _requestTimeout;

    /// <summary>
    /// _gate guards shared fields against the receive path; _operations is a one-slot semaphore
    /// that keeps Maestro commands, refreshes and probing from overlapping.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly SemaphoreSlim _operations = new(1, 1);
    /// <summary>
    /// Starts at a random value from 1 to 1,000,000, since the upper bound of Next is exclusive;
    /// NextCall advances it before each use.
    /// </summary>
    private uint _callId = (uint)Random.Shared.Next(1, 1_000_001);
    /// <summary>
    /// Call id to method hash for subscriptions opened in this session; pushes whose call id is
    /// missing or whose method differs are dropped.
    /// </summary>
    private readonly Dictionary<uint, uint> _streams = [];
    private Task? _pollTask;
    private readonly CancellationTokenSource _pollStop = new();
    /// <summary>
    /// Only one exchange is outstanding at a time: ExchangeAsync installs the completion and its
    /// match predicate, and OnReceived completes it with the first accepted frame.
    /// </summary>
    private TaskCompletionSource<GoogleRpcFrame>? _pending;
    private Func<GoogleRpcFrame, bool>? _match;
    private GoogleProfile _profile;
    /// <summary>
    /// MinValue means no battery push yet, so the first refresh already counts as past both the
    /// resubscribe and the expiry thresholds.
    /// </summary>
    private DateTimeOffset _lastBattery = DateTimeOffset.MinValue;
    /// <summary>
    /// Null until a probe succeeds; while null, RpcAsync without an explicit route returns
    /// NotConnected.
    /// </summary>
    private uint? _route;
    /// <summary>
    /// Becomes true after the first parseable EQ read and is not reset in this class; from then on
    /// every refresh also reads EQ.
    /// </summary>
    private bool _equalizerReadable;

    internal GoogleDeviceController(IDuplexByteChannel channel, ControllerContext context,
        GoogleProfile profile, TimeSpan? requestTimeout = null)
        : base(channel, context)
    {
        // Both confirmed flags start false so the profile claims a feature only after this session
        // has read it.
        _profile = profile.With(noiseConfirmed: false, equalizerConfirmed: false);
        _requestTimeout = requestTimeout ?? TimeSpan.FromSeconds(3);
    }

    protected override async Task<bool> StartSessionAsync(CancellationToken cancellationToken)
    {
        // Publishes the unconfirmed profile and clears noise and EQ so values from an earlier
        // session are not shown during probing.
        Store.TryUpdate(DeviceId, s => s with
        {
            Profile = _profile,
            NoiseControl = null,
            Equalizer = null
        });
        // The semaphore is held for the whole probe and first refresh, so polling and user
        // commands cannot interleave with it.
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var candidate in GoogleMaestro.Candidates)
            {
                if (Closed.IsCompleted) return false;
                // A route is selected only after both the software and the noise
                // reads on it return parseable answers.
                var software = await RpcAsync(GetSoftwareInfo, [], candidate, ProbeTimeout, true, cancellationToken).ConfigureAwait(false);
                if (software.Frame is null) continue;
                var firmware = GoogleMaestro.Firmware(software.Frame.Payload);
                if (firmware is null) continue;
                var noise = await RpcAsync(ReadSetting, ReadNoisePayload, candidate, ProbeTimeout, true, cancellationToken).ConfigureAwait(false);
                if (noise.Frame is null) continue;
                var noiseMode = GoogleMaestro.Noise(noise.Frame.Payload);
                if (noiseMode is null) continue;

                // Set under _gate because HandleStream and RpcAsync read the route from other
                // threads.
                lock (_gate) _route = candidate;
                Logger.LogInformation("Maestro route {Route} confirmed", candidate);
                Store.TryUpdate(DeviceId, s => s with
                {
                    Firmware = Observed.From(new FirmwareInfo(firmware, null, new Dictionary<string, string>()), Now, StateSource.Read)
                });
                ApplyNoise(noiseMode.Value, StateSource.Read);
                break;
            }
            if (_route is null)
            {
                Logger.LogInformation("No Maestro route answered both the software and noise reads");
                return false;
            }

            // A failed EQ read does not end startup by itself; if it timed out, the session was
            // ended, which the Closed check below detects.
            await ReadEqualizerAsync(cancellationToken).ConfigureAwait(false);
            if (Closed.IsCompleted) return false;
            // RefreshCoreAsync is called directly because _operations is already held and the
            // semaphore is not reentrant; going through Serialized here would wait forever.
            if (!(await RefreshCoreAsync(cancellationToken).ConfigureAwait(false)).IsSuccess) return false;
        }
        finally { _operations.Release(); }

        // ??= keeps a repeated start from launching a second loop; the loop stops through
        // _pollStop rather than the caller's token.
        _pollTask ??= Task.Run(() => PollAsync(_pollStop.Token), CancellationToken.None);
        return true;
    }

    protected override void OnReceived(ReadOnlySpan<byte> data)
    {
        IReadOnlyList<GoogleRpcFrame> frames;
        // The codec keeps partial frames between calls, so Feed runs under _gate; the decoded
        // frames are handled outside the lock.
        lock (_gate) frames = _codec.Feed(data);
        foreach (var frame in frames)
        {
            // A frame may be both a stream push and the awaited reply: the first runtime push
            // updates battery here and also completes SubscribeAsync below.
            HandleStream(frame);
            TaskCompletionSource<GoogleRpcFrame>? completion = null;
            lock (_gate)
            {
                // The completion is read under the lock but completed after it; TrySetResult makes
                // a second matching frame a no-op.
                if (_match?.Invoke(frame) is true) completion = _pending;
            }
            completion?.TrySetResult(frame);
        }
    }

    // Accept only pushes from subscriptions opened on the selected route.
    private void HandleStream(GoogleRpcFrame frame)
    {
        lock (_gate)
        {
            // Frames from another channel or service, or any frame before a route is chosen, are
            // ignored.
            if (frame.Channel != _route || frame.Service != GoogleMaestro.ServiceId)
                return;
            if (!_streams.TryGetValue(frame.Call, out var method) || method != frame.Method)
                return;
            // Frames of type 1 or 5 remove the stream entry, so the next refresh's SubscribeAsync
            // opens a new subscription for that method.
            if (frame.Type is 1 or 5) _streams.Remove(frame.Call);
        }
        // Only type 7 frames with status 0 change device state.
        if (frame.Type != 7 || frame.Status != 0) return;

        Touch();
        if (frame.Method == SubscribeRuntimeInfo)
        {
            // An unparseable payload leaves _lastBattery unchanged, so the resubscribe and expiry
            // timers keep running.
            if (GoogleMaestro.Runtime(frame.Payload) is not { } battery) return;
            _lastBattery = Now;
            Store.TryUpdate(DeviceId, s => s with
            {
                Battery = new BatteryStatus(ObserveBattery(battery.Left), ObserveBattery(battery.Right), ObserveBattery(battery.Case)),
                LastUpdateSource = StateSource.Event
            });
        }
        else if (frame.Method == SubscribeToSettingsChanges)
        {
            // A push can carry noise, EQ, or both. They are parsed independently.
            if (GoogleMaestro.Noise(frame.Payload) is { } noise)
                ApplyNoise(noise, StateSource.Event);
            if (GoogleMaestro.Equalizer(frame.Payload) is { } bands)
                ApplyEqualizer(bands, StateSource.Event);
        }
    }

    /// <summary>
    /// Public refreshes go through Serialized, so they wait for any running command and return
    /// NotConnected after the session closes.
    /// </summary>
    public override Task<CommandResult> RefreshAsync(CancellationToken cancellationToken) => Serialized(RefreshCoreAsync, cancellationToken);

    private async Task<CommandResult> RefreshCoreAsync(CancellationToken ct)
    {
        // Noise is read first; its failure returns before EQ and before any subscription work.
        var mode = await ReadNoiseAsync(ct).ConfigureAwait(false);
        if (mode.Result.Status != CommandStatus.Success) return mode.Result;
        if (_equalizerReadable)
        {
            var eq = await ReadEqualizerAsync(ct).ConfigureAwait(false);
            if (eq.Result.Status != CommandStatus.Success) return eq.Result;
        }
        // Non-null here, because both callers reach this only after a route is selected.
        var route = _route!.Value;
        // Example: last battery push at 0 s and refresh at 31 s; stale runtime streams are removed
        // and cancelled, so SubscribeAsync then opens a new one and waits for its first push.
        if (Now - _lastBattery >= ResubscribeAfter)
        {
            // Drop our state first. A failed relisten must then include a fresh
            // initial snapshot; otherwise a surviving old stream could carry the
            // availability timer forward without receiving any new battery data.
            uint[] stale;
            lock (_gate)
            {
                stale = _streams.Where(s => s.Value == SubscribeRuntimeInfo).Select(s => s.Key).ToArray();
                foreach (var id in stale) _streams.Remove(id);
            }
            foreach (var id in stale)
            {
                // Each stale call id gets a type 4 frame with status 1 and no payload; a write
                // failure aborts the refresh as a transport failure.
                var old = new GoogleRpcFrame(route, SubscribeRuntimeInfo, id, null, 4, 1);
                if (!await WriteAsync(GoogleFrameCodec.Encode(old), ct).ConfigureAwait(false))
                    return new CommandResult(CommandStatus.TransportError);
            }
        }
        // The runtime subscription waits for its first push, while the settings subscription
        // succeeds once the request is written.
        var runtime = await SubscribeAsync(SubscribeRuntimeInfo, true, ct).ConfigureAwait(false);
        if (!runtime.IsSuccess) return runtime;
        var settings = await SubscribeAsync(SubscribeToSettingsChanges, false, ct).ConfigureAwait(false);
        if (!settings.IsSuccess) return settings;
        // Checked after resubscribing so a fresh snapshot counts; battery becomes unknown only
        // when no parsed push arrived for 120 s.
        if (Now - _lastBattery >= BatteryExpiresAfter)
            Store.TryUpdate(DeviceId, s => s with { Battery = BatteryStatus.Unknown });
        return CommandResult.Ok;
    }

    /// <summary>
    /// Anything with a LevelId or another mode is rejected before the device is touched.
    /// </summary>
    public override Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken)
    {
        // Only plain off, noise cancellation and transparency can be written.
        if (target.LevelId is not null || target.Mode is not
            (NoiseControlMode.Off or NoiseControlMode.NoiseCancellation or NoiseControlMode.Transparency))
            return Task.FromResult(NotSupported($"Noise mode {target.Mode}/{target.LevelId}"));
        return Serialized(async ct =>
        {
            // Checked after acquiring the semaphore, so it reflects reads and pushes that
            // completed before this command started.
            if (!_profile.NoiseConfirmed) return NotSupported("Noise control has not been confirmed by this device.");
            var write = await RpcAsync(WriteSetting, GoogleMaestro.NoiseWrite(target.Mode), null, _requestTimeout, false, ct).ConfigureAwait(false);
            if (write.Frame is null) return write.Result;
            // Up to six read-backs with five 200 ms delays between them, about one second of
            // waiting plus the read times, before reporting a mismatch.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                var read = await ReadNoiseAsync(ct).ConfigureAwait(false);
                if (read.Result.Status != CommandStatus.Success) return read.Result;
                // The store value is set by ReadNoiseAsync and may also be changed by a settings
                // push that arrives meanwhile.
                if (Store.Current.NoiseControl?.Value.Mode == target.Mode) return CommandResult.Ok;
                if (attempt < 5) await Task.Delay(TimeSpan.FromMilliseconds(200), Context.Time, ct).ConfigureAwait(false);
            }
            return new CommandResult(CommandStatus.Rejected, "Device reports a different noise mode.");
        }, cancellationToken);
    }

    public override Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken cancellationToken)
    {
        // presetId must parse as an index into Presets; "-1", "abc" or an index equal to
        // Presets.Length are rejected without a device call.
        if (!int.TryParse(presetId, out var id) || id < 0 || id >= GoogleMaestro.Presets.Length)
            return Task.FromResult(NotSupported($"EQ preset {presetId}"));
        return Serialized(async ct =>
        {
            if (!_profile.EqualizerConfirmed) return NotSupported("EQ has not been confirmed by this device.");
            var write = await RpcAsync(WriteSetting, GoogleMaestro.EqualizerWrite(GoogleMaestro.Presets[id]), null, _requestTimeout, false, ct).ConfigureAwait(false);
            if (write.Frame is null) return write.Result;
            var read = await ReadEqualizerAsync(ct).ConfigureAwait(false);
            if (read.Result.Status != CommandStatus.Success) return read.Result;
            var current = Store.Current.Equalizer;
            // A single read-back is compared; if the returned curve maps to a different preset or
            // none, the result is Rejected.
            return current?.Value.RawPresetValue == id
                ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "Device reports a different EQ curve.");
        }, cancellationToken);
    }

    private async Task<Reply> ReadNoiseAsync(CancellationToken ct)
    {
        var response = await RpcAsync(ReadSetting, ReadNoisePayload, null, _requestTimeout, false, ct).ConfigureAwait(false);
        if (response.Frame is null) return response;
        // An unparseable answer clears the noise confirmation and state; the reply keeps its
        // Frame, so callers must check Result.Status.
        if (GoogleMaestro.Noise(response.Frame.Payload) is not { } mode)
        {
            SetProfile(p => p.With(noiseConfirmed: false));
            Store.TryUpdate(DeviceId, s => s with { NoiseControl = null });
            return response with { Result = new CommandResult(CommandStatus.MalformedResponse, "Malformed noise-control read-back.") };
        }
        ApplyNoise(mode, StateSource.Read);
        return response;
    }

    private async Task<Reply> ReadEqualizerAsync(CancellationToken ct)
    {
        var response = await RpcAsync(ReadSetting, ReadEqualizerPayload, null, _requestTimeout, false, ct).ConfigureAwait(false);
        if (response.Frame is null) return response;
        // Same rule as the noise read: malformed EQ withdraws confirmation and clears the EQ
        // state.
        if (GoogleMaestro.Equalizer(response.Frame.Payload) is not { } bands)
        {
            SetProfile(p => p.With(equalizerConfirmed: false));
            Store.TryUpdate(DeviceId, s => s with { Equalizer = null });
            return response with { Result = new CommandResult(CommandStatus.MalformedResponse, "Malformed EQ read-back.") };
        }
        _equalizerReadable = true;
        ApplyEqualizer(bands, StateSource.Read);
        return response;
    }

    private void ApplyNoise(NoiseControlMode mode, StateSource source)
    {
        SetProfile(p => p.With(noiseConfirmed: true));
        Store.TryUpdate(DeviceId, s => s with
        {
            NoiseControl = Observed.From(new NoiseControlState(mode), Now, source),
            LastUpdateSource = source
        });
    }

    private void ApplyEqualizer(float[] bands, StateSource source)
    {
        // Preset maps the band values to a preset number, or null when no preset matches; both
        // EqualizerState fields are derived from it.
        var preset = GoogleMaestro.Preset(bands);
        SetProfile(p => p.With(equalizerConfirmed: true));
        Store.TryUpdate(DeviceId, s => s with
        {
            Equalizer = Observed.From(new EqualizerState(preset?.ToString(), preset), Now, source),
            LastUpdateSource = source
        });
    }

    /// <summary>
    /// Only the two confirmed flags are compared, so the store receives a new profile only when one
    /// of them changes.
    /// </summary>
    private void SetProfile(Func<GoogleProfile, GoogleProfile> change)
    {
        GoogleProfile next;
        lock (_gate)
        {
            next = change(_profile);
            if (next.NoiseConfirmed == _profile.NoiseConfirmed &&
                next.EqualizerConfirmed == _profile.EqualizerConfirmed) return;
            _profile = next;
        }
        Store.TryUpdate(DeviceId, s => s with { Profile = next });
    }

    private async Task<CommandResult> SubscribeAsync(uint method, bool firstSnapshot, CancellationToken ct)
    {
        var route = _route!.Value;
        uint id;
        lock (_gate)
        {
            // At most one stream per method; an existing entry counts as success without sending
            // anything.
            if (_streams.ContainsValue(method)) return CommandResult.Ok;
            // The id is recorded before sending so HandleStream already accepts the first push.
            id = NextCall();
            _streams[id] = method;
        }
        var request = GoogleFrameCodec.Encode(new GoogleRpcFrame(route, method, id, null, 0, 0));
        if (!firstSnapshot)
        {
            if (await WriteAsync(request, ct).ConfigureAwait(false)) return CommandResult.Ok;
            // A failed write removes the reserved entry so the next refresh tries again.
            lock (_gate) _streams.Remove(id);
            return new CommandResult(CommandStatus.TransportError);
        }

        // The first runtime payload doubles as liveness evidence. On failure, drop
        // only this call before the caller escalates; its stream remains unestablished.
        var result = await ExchangeAsync(request,
            f => Identifies(f, route, method, id) && f.Type is 1 or 5 or 7,
            _requestTimeout, false, ct).ConfigureAwait(false);
        if (result.Frame is { Type: 7, Status: 0 }) return CommandResult.Ok;
        lock (_gate) _streams.Remove(id);
        return result.Frame is null ? result.Result
            : new CommandResult(CommandStatus.Rejected, "The earbuds refused the runtime subscription.");
    }

    private async Task<Reply> RpcAsync(uint method, byte[] payload, uint? selected, TimeSpan timeout, bool probe, CancellationToken ct)
    {
        uint route, id;
        lock (_gate)
        {
            var candidate = selected ?? _route;
            // Without a probe route or a selected route there is nothing to call, and no call id
            // is consumed.
            if (candidate is not { } found) return new Reply(null, CommandResult.NotConnected);
            route = found;
            id = NextCall();
        }
        var result = await ExchangeAsync(GoogleFrameCodec.Encode(new GoogleRpcFrame(route, method, id, payload, 0, 0)),
            f => Identifies(f, route, method, id) && f.Type is 1 or 5,
            timeout, probe, ct).ConfigureAwait(false);
        // Only type 1 with status 0 is success; type 5 or a nonzero status becomes Rejected
        // quoting the status.
        if (result.Frame is { Type: 1, Status: 0 }) return result;
        return result.Frame is null ? result
            : new Reply(null, new CommandResult(CommandStatus.Rejected, $"Maestro RPC error (status {result.Frame.Status})."));
    }

    private static bool Identifies(GoogleRpcFrame frame, uint route, uint method, uint id)
    {
        return frame.Channel == route && frame.Service == GoogleMaestro.ServiceId && frame.Method == method && frame.Call == id;
    }

    /// <summary>
    /// Wraps from uint.MaxValue to 1, so call id 0 is never issued.
    /// </summary>
    private uint NextCall() => _callId = _callId == uint.MaxValue ? 1 : _callId + 1;

    // One request/response transaction. Streaming initial snapshots reuse this
    // match; the stream itself stays open and is parsed by OnReceived.
    private async Task<Reply> ExchangeAsync(byte[] request, Func<GoogleRpcFrame, bool> match,
        TimeSpan timeout, bool probe, CancellationToken ct)
    {
        // Asynchronous continuations keep the awaiting command from running inside OnReceived when
        // TrySetResult is called there.
        var completion = new TaskCompletionSource<GoogleRpcFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            // Replaces any previous exchange; callers keep this to one at a time through
            // _operations or the startup hold.
            _pending = completion;
            _match = match;
        }
        try
        {
            if (!await WriteAsync(request, ct).ConfigureAwait(false)) return new Reply(null, new CommandResult(CommandStatus.TransportError));
            // Waits for the reply or channel closure, bounded by the timeout on Context.Time; if
            // Closed wins, the completion is unfinished and the result is NotConnected.
            try { await Task.WhenAny(completion.Task, Closed).WaitAsync(timeout, Context.Time, ct).ConfigureAwait(false); }
            catch (TimeoutException)
            {
                // Outside route probing, an unanswered call ends the session.
                if (!probe)
                {
                    Logger.LogInformation("Maestro call timed out; ending the control session");
                    EndSession();
                }
                return new Reply(null, new CommandResult(CommandStatus.Timeout, "The earbuds did not answer the Maestro call."));
            }
            return completion.Task.IsCompletedSuccessfully
                ? new Reply(await completion.Task.ConfigureAwait(false), CommandResult.Ok)
                : new Reply(null, CommandResult.NotConnected);
        }
        finally
        {
            lock (_gate)
            {
                // Clears the slot only if it still holds this exchange, so a later exchange's
                // predicate is never removed.
                if (ReferenceEquals(_pending, completion))
                {
                    _pending = null;
                    _match = null;
                }
            }
        }
    }

    private async Task<CommandResult> Serialized(Func<CancellationToken, Task<CommandResult>> action, CancellationToken ct)
    {
        // Tracks whether the semaphore was acquired so a wait cancelled before entry does not
        // release a slot it never took.
        var entered = false;
        try
        {
            // Exactly one Maestro command is active for this session.
            await _operations.WaitAsync(ct).ConfigureAwait(false);
            entered = true;
            // Checked after acquiring the slot, since the session may have closed while waiting.
            if (Closed.IsCompleted || _route is null) return CommandResult.NotConnected;
            return await action(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new CommandResult(CommandStatus.Cancelled);
        }
        finally { if (entered) _operations.Release(); }
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(PollInterval, Context.Time);
            // Refresh results are ignored, so failed refreshes do not stop the loop; any exception
            // other than cancellation is logged and ends it.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false) && !Closed.IsCompleted)
                await RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Logger.LogDebug(ex, "Pixel Buds polling stopped"); }
    }

    protected override async ValueTask DisposeCoreAsync()
    {
        // The loop is cancelled first and given up to two seconds to finish before its token
        // source is disposed.
        await _pollStop.CancelAsync().ConfigureAwait(false);
        var task = _pollTask;
        if (task is not null)
        {
            try { await task.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (TimeoutException) { }
        }
        _pollStop.Dispose();
    }

    /// <summary>
    /// A missing reading stays null instead of becoming an observed empty value.
    /// </summary>
    private Observed<BatteryReading>? ObserveBattery(BatteryReading? value) => value is null ? null : Observed.From(value, Now, StateSource.Event);
}
