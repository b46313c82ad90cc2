/*
 * Drives the headphones' control service. Each request is encoded as an AA frame and written to
 * the channel. Incoming bytes are reassembled into frames that update the shared device state and
 * may also complete the one pending request. Exchange installs a completion and a match predicate
 * under _gate, writes, and waits. OnReceived runs Handle on every frame, then resolves the pending
 * request if the predicate accepts it. Handle caches the ANC, ambient and EQ values, which
 * RefreshAsync uses to shape the profile and which the setters require. The _commands semaphore
 * serializes every public operation, so at most one exchange is outstanding.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands.Sony;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Akg;

/// <summary>ANC, ambient, TalkThru, EQ, auto-play and battery protocol on the BES control service.</summary>
internal sealed class AkgBesController(
    IDuplexByteChannel channel,
    ControllerContext context,
    SonyAkgProfile profile)
    : BrandControllerBase(channel, context)
{
    private const byte DeviceInfo = 0x11;
    private const byte DeviceInfoReply = 0x12;
    /// <summary>
    /// A status request sends Status with the sub-id as its only payload byte. The reply carries
    /// StatusReply at index 1 and echoes the sub-id at index 3, which is the first payload byte.
    /// </summary>
    private const byte Status = 0x21;
    private const byte StatusReply = 0x22;
    private const byte StatusAll = 0x30;
    private const byte StatusAnc = 0x31;
    private const byte StatusAmbient = 0x32;
    private const byte StatusEq = 0x34;
    private const byte StatusAutoPlay = 0x38;
    /// <summary>
    /// These setter ids share values with StatusAnc and StatusAmbient. That is harmless because a
    /// setter id travels as the command byte, while a status sub-id travels in the payload.
    /// </summary>
    private const byte SetAnc = 0x31;
    private const byte SetAmbient = 0x32;
    private const byte SetEqPreset = 0x40;
    private const byte SetAutoPlay = 0x35;

    /// <summary>
    /// The array index is the byte that is written and reported for a preset, so the order matters.
    /// Preset ids are built as akg-eq-{index}, for example akg-eq-3 for Bass. ValidStatus uses the
    /// array length as its upper bound.
    /// </summary>
    private static readonly (string Key, string Label)[] EqPresets =
    [
        ("AkgEq_Off", "Off"), ("AkgEq_Jazz", "Jazz"), ("AkgEq_Vocal", "Vocal"),
        ("AkgEq_Bass", "Bass"), ("AkgEq_User", "User"), ("AkgEq_Rock", "Rock"),
        ("AkgEq_Piano", "Piano"), ("AkgEq_Club", "Club"), ("AkgEq_Studio", "Studio")
    ];

    private readonly AkgFrameCodec _codec = new();
    private readonly SemaphoreSlim _commands = new(1, 1);
    private readonly object _gate = new();
    /// <summary>
    /// _pending and _match are read and written only under _gate. The receive path reads them while
    /// Exchange installs and clears them.
    /// </summary>
    private TaskCompletionSource<byte[]>? _pending;
    private Func<byte[], bool>? _match;
    private SonyAkgProfile _profile = profile;
    /// <summary>
    /// These hold the last values the device reported. Null means the value was never confirmed,
    /// and that keeps the noise-control and EQ setters unsupported.
    /// </summary>
    private bool? _anc;
    private byte? _ambient;
    private byte? _eq;

    protected override async Task<bool> StartSessionAsync(CancellationToken cancellationToken)
    {
        // The session starts only if a refresh returns Success, which requires a device-info
        // reply.
        var refresh = await RefreshAsync(cancellationToken).ConfigureAwait(false);
        return refresh.Status == CommandStatus.Success;
    }

    /// <summary>
    /// Returns the first frame accepted by match, or null on a failed write, a three-second
    /// timeout, or a closed channel. The completion is registered before the write so that an
    /// immediate reply is not missed. The finally block clears the fields only if they still belong
    /// to this call.
    /// </summary>
    private async Task<byte[]?> Exchange(byte command, byte[] payload, Func<byte[], bool> match, CancellationToken ct)
    {
        var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate) { _pending = completion; _match = match; }
        try
        {
            if (!await WriteAsync(AkgFrameCodec.Encode(command, payload), ct).ConfigureAwait(false)) return null;
            try
            {
                // Waiting on Closed as well lets a closed channel end the wait early, in which
                // case the completion is unfinished and null is returned. Cancellation propagates
                // as OperationCanceledException.
                await Task.WhenAny(completion.Task, Closed).WaitAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
                return completion.Task.IsCompletedSuccessfully ? await completion.Task.ConfigureAwait(false) : null;
            }
            catch (TimeoutException) { return null; }
        }
        finally { lock (_gate) { if (ReferenceEquals(_pending, completion)) { _pending = null; _match = null; } } }
    }

    /// <summary>
    /// Frames from Feed always have at least three bytes, so frame[1] is safe to read. The Length
    /// &gt; 3 check guards frame[3], and ValidStatus checks the layout for each sub-id.
    /// </summary>
    private Task<byte[]?> ReadStatus(byte sub, CancellationToken ct) => Exchange(
        Status,
        [sub],
        frame => frame[1] == StatusReply
        && frame.Length > 3 && frame[3] == sub
        && ValidStatus(frame), ct);

    public override async Task<CommandResult> RefreshAsync(CancellationToken cancellationToken)
    {
        await _commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Closed.IsCompleted) return CommandResult.NotConnected;
            var info = await Exchange(DeviceInfo, [], frame => frame[1] == DeviceInfoReply
            && frame.Length >= 23, cancellationToken).ConfigureAwait(false);
            // If the combined status read gets no valid reply, the three single reads run instead.
            // Their results matter only through Handle, which sets _anc, _ambient and _eq.
            if (await ReadStatus(StatusAll, cancellationToken).ConfigureAwait(false) is null)
            {
                _ = await ReadStatus(StatusAnc, cancellationToken).ConfigureAwait(false);
                _ = await ReadStatus(StatusAmbient, cancellationToken).ConfigureAwait(false);
                _ = await ReadStatus(StatusEq, cancellationToken).ConfigureAwait(false);
            }
            var autoPlay = await ReadStatus(StatusAutoPlay, cancellationToken).ConfigureAwait(false);
            // Noise and ambient control are advertised only when both the ANC flag and the ambient
            // mode have been seen.
            var canControl = _anc is not null && _ambient is not null;
            _profile = _profile
                .WithNoiseSupport(canControl)
                .WithAmbientModes(canControl)
                .WithWearDetection(autoPlay is not null)
                .WithEqualizers(_eq is null ? [] : EqPresets.Select((p, i) => new EqualizerPreset($"akg-eq-{i}", p.Label, p.Key, CapabilitySupport.Supported)).ToArray());
            Store.TryUpdate(DeviceId, s => s with { Profile = _profile });
            // Success depends only on the device-info reply. Status reads that fail still leave
            // the result Ok, with the affected features not advertised.
            return info is null ? new CommandResult(CommandStatus.Failed, "No device-info response on the BES control service.") : CommandResult.Ok;
        }
        finally { _commands.Release(); }
    }

    public override async Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken)
    {
        // Off and noise cancelling must carry no LevelId. Ambient maps a null LevelId or
        // akg-ambient to 2, and akg-talkthru to 1. Any other combination, such as Off with a
        // LevelId, yields null.
        var ambientMode = target switch
        {
            { Mode: NoiseControlMode.Off, LevelId: null } => (byte?)0,
            { Mode: NoiseControlMode.NoiseCancellation, LevelId: null } => (byte?)0,
            { Mode: NoiseControlMode.Transparency, LevelId: null or "akg-ambient" } => (byte?)2,
            { Mode: NoiseControlMode.Transparency, LevelId: "akg-talkthru" } => (byte?)1,
            _ => null
        };
        if (ambientMode is null) return CommandResult.Unsupported("This protocol exposes off, noise cancelling, ambient aware and TalkThru only.");

        return await Exclusive(async ct =>
        {
            if (_anc is null || _ambient is null) return CommandResult.Unsupported("ANC and ambient status have not been confirmed on this device.");
            (byte Command, byte Value)[] writes = target.Mode switch
            {
                NoiseControlMode.NoiseCancellation => [(SetAmbient, 0), (SetAnc, 1)],
                NoiseControlMode.Transparency => [(SetAnc, 0), (SetAmbient, ambientMode.Value)],
                _ => [(SetAnc, 0), (SetAmbient, 0)]
            };
            // The writes are sent without waiting for replies. For noise cancelling, the ambient
            // mode is cleared before ANC is set. For ambient modes, ANC is turned off first, so
            // TalkThru sends SetAnc 0 and then SetAmbient 1.
            foreach (var write in writes)
            {
                if (!await WriteAsync(AkgFrameCodec.Encode(write.Command, [write.Value]), ct).ConfigureAwait(false))
                    return new CommandResult(CommandStatus.NotConnected);
            }
            // The readback succeeds if the combined read answers, or otherwise if both the ANC and
            // ambient reads answer. Handle republishes NoiseControl from those frames, so the
            // store holds the device's view before the comparison below.
            if (await ReadStatus(StatusAll, ct).ConfigureAwait(false) is null
                && (await ReadStatus(StatusAnc, ct).ConfigureAwait(false) is null
                    || await ReadStatus(StatusAmbient, ct).ConfigureAwait(false) is null))
                return new CommandResult(CommandStatus.Failed, "Write was not confirmed by a fresh device readback.");
            // LevelId is compared only when the target names one. An ambient target with a null
            // LevelId therefore accepts a TalkThru readback.
            var current = Store.Current.NoiseControl?.Value;
            return current?.Mode == target.Mode
                && (target.LevelId is null || current.LevelId == target.LevelId)
                ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "Device readback differs from requested mode.");
        }, cancellationToken).ConfigureAwait(false);
    }

    public override async Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken cancellationToken)
    {
        // The seven characters of the prefix are skipped before parsing. "akg-eq-8" gives index 8,
        // while "akg-eq-9" is rejected because there are nine presets.
        if (!presetId.StartsWith("akg-eq-", StringComparison.Ordinal)
            || !byte.TryParse(presetId.AsSpan(7), out var index) || index >= EqPresets.Length)
            return NotSupported("EQ preset");
        return await Exclusive(async ct =>
        {
            if (_eq is null) return NotSupported("EQ preset");
            if (!await WriteAsync(AkgFrameCodec.Encode(SetEqPreset, [index]), ct).ConfigureAwait(false))
                return new CommandResult(CommandStatus.NotConnected);
            if (await ReadStatus(StatusAll, ct).ConfigureAwait(false) is null
                && await ReadStatus(StatusEq, ct).ConfigureAwait(false) is null)
                return new CommandResult(CommandStatus.Failed, "Write was not confirmed by a fresh device readback.");
            // _eq was just refreshed by Handle during the readback.
            return _eq == index
                ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "The device kept a different EQ preset.");
        }, cancellationToken).ConfigureAwait(false);
    }

    public override async Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken cancellationToken)
    {
        if (toggle != DeviceToggle.InEarDetection) return NotSupported(toggle.ToString());
        return await Exclusive(async ct =>
        {
            if (!_profile.Toggles.Contains(DeviceToggle.InEarDetection)) return NotSupported(toggle.ToString());
            if (!await WriteAsync(AkgFrameCodec.Encode(SetAutoPlay, [(byte)(enabled ? 1 : 0)]), ct).ConfigureAwait(false))
                return new CommandResult(CommandStatus.NotConnected);
            var status = await ReadStatus(StatusAutoPlay, ct).ConfigureAwait(false);
            // status[4] exists because ValidStatus requires length 5 for auto-play. The expression
            // reads as (status[4] == 1) == enabled.
            return status is null ? new CommandResult(CommandStatus.Failed) : status[4] == 1 == enabled
                ? CommandResult.Ok : new CommandResult(CommandStatus.Rejected, "The device kept its previous auto-play/pause setting.");
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The entered flag releases the semaphore only if it was acquired. Cancellation during the
    /// wait or the body becomes TimedOut. LastError is cleared on success and otherwise set from
    /// the detail, or from the status name when there is no detail.
    /// </summary>
    private async Task<CommandResult> Exclusive(Func<CancellationToken, Task<CommandResult>> body, CancellationToken cancellationToken)
    {
        var entered = false;
        try
        {
            await _commands.WaitAsync(cancellationToken).ConfigureAwait(false);
            entered = true;
            if (Closed.IsCompleted) return CommandResult.NotConnected;
            var result = await body(cancellationToken).ConfigureAwait(false);
            Store.TryUpdate(DeviceId, s => s with { LastError = result.IsSuccess ? null : new DeviceError(result.Detail ?? result.Status.ToString(), result.Status, Now) });
            return result;
        }
        catch (OperationCanceledException) { return new CommandResult(CommandStatus.Timeout); }
        finally { if (entered) _commands.Release(); }
    }

    /// <summary>
    /// Callers must ensure f.Length &gt; 3. The combined case needs at least 8 bytes: ANC at index
    /// 4 (0 or 1) and ambient at index 5 (0 to 2). Single reads need exactly 5 bytes.
    /// </summary>
    private static bool ValidStatus(byte[] f) => f[3] switch
    {
        StatusAll => f.Length >= 8 && f[4] <= 1 && f[5] <= 2,
        StatusAnc => f.Length == 5 && f[4] <= 1,
        StatusAmbient => f.Length == 5 && f[4] <= 2,
        StatusEq => f.Length == 5 && f[4] < EqPresets.Length,
        StatusAutoPlay => f.Length == 5 && f[4] <= 1,
        _ => false
    };

    protected override void OnReceived(ReadOnlySpan<byte> data)
    {
        // A frame split across notifications is held by the codec until it completes.
        foreach (var frame in _codec.Feed(data))
        {
            if (Handle(frame))
                Store.TryUpdate(DeviceId, s => s with { LastResponseAt = Now, LastUpdateSource = Core.State.StateSource.Read });
            // The match runs after Handle, so the cached fields are already updated when Exchange
            // resumes. TrySetResult ignores later matches.
            lock (_gate) { if (_match?.Invoke(frame) == true) _pending?.TrySetResult(frame); }
        }
    }

    private bool Handle(byte[] f)
    {
        if (f[1] == DeviceInfoReply && f.Length >= 23)
        {
            // The low seven bits give the percentage, and the top bit is passed as the reading's
            // flag. For example, 0xD0 gives 80 with the flag set. Values above 100 are ignored.
            var charge = f[22];
            if ((charge & 0x7F) <= 100)
                Store.TryUpdate(DeviceId, s => s with
                {
                    Battery = s.Battery.With(BatteryComponent.Left,
                        Observed.From(new BatteryReading(charge & 0x7F, (charge & 0x80) != 0), Now))
                });
            if (f.Length >= 32)
            {
                // For example, bytes 1, 4, 2 at indexes 29 to 31 give "1.4.2".
                var version = $"{f[29]}.{f[30]}.{f[31]}";
                Store.TryUpdate(DeviceId, s => s with
                {
                    Firmware = Observed.From(new FirmwareInfo(version, _profile.DisplayName, new Dictionary<string, string>()), Now)
                });
            }
            return true;
        }
        // Unrecognized frames return false, so OnReceived leaves LastResponseAt unchanged.
        if (f[1] != StatusReply || f.Length < 5 || !ValidStatus(f)) return false;
        switch (f[3])
        {
            case StatusAll:
                // An out-of-range EQ byte clears _eq, which drops the presets at the next refresh.
                _anc = f[4] == 1; _ambient = f[5]; _eq = f[7] < EqPresets.Length ? f[7] : null;
                break;
            case StatusAnc: _anc = f[4] == 1; break;
            case StatusAmbient: _ambient = f[4]; break;
            case StatusEq: _eq = f[4]; break;
            case StatusAutoPlay:
                Store.TryUpdate(DeviceId, s => s with { Toggles = s.Toggles.SetItem(DeviceToggle.InEarDetection, Observed.From(f[4] == 1, Now)) });
                // Returns early, so auto-play replies never republish noise or EQ state.
                return true;
        }
        if (_anc is not null && _ambient is not null)
        {
            // Ambient mode 1 or 2 takes precedence over the ANC flag. Ambient 0 yields noise
            // cancelling or Off.
            var state = _ambient switch
            {
                1 or 2 => new NoiseControlState(NoiseControlMode.Transparency, _ambient == 1 ? "akg-talkthru" : "akg-ambient"),
                _ => new NoiseControlState(_anc.Value ? NoiseControlMode.NoiseCancellation : NoiseControlMode.Off, null)
            };
            Store.TryUpdate(DeviceId, s => s with { NoiseControl = Observed.From(state, Now) });
        }
        if (_eq is { } eq) Store.TryUpdate(DeviceId, s => s with { Equalizer = Observed.From(new EqualizerState($"akg-eq-{eq}", eq), Now) });
        return true;
    }
}
