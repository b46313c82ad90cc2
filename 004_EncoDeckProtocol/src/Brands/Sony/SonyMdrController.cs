/*
 * Drives a headset session over a sequenced frame link. Outgoing commands go through Send, which
 * waits for a matching acknowledgement and retries it, and through Query, which also registers the
 * reply it expects before sending. OnReceived decodes incoming frames, acknowledges them, drops
 * repeats and hands payloads to Handle. Handle updates the shared store and completes the pending
 * Query. Public operations run one at a time under Exclusive or the command semaphore; each writes
 * a change and then confirms it by reading it back. StartSessionAsync must run first, because it
 * fixes the protocol flavour and the capability types that every later call relies on.
 */
using System.Collections.Immutable;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Brands.Sony;

internal sealed class SonyMdrController : BrandControllerBase
{
    /// <summary>
    /// Store key for the ambient level option. Noise publishes the option only while ambient mode
    /// reports a level above zero, and SetOptionAsync routes writes for it back into a noise
    /// payload.
    /// </summary>
    const string AmbientLevelOption = "sony-ambient-level";
    /// <summary>
    /// Stateful decoder, fed from the receive callback; it may buffer partial frames between calls.
    /// </summary>
    readonly SonyFrameCodec _sony = new();
    /// <summary>
    /// Lets one public operation at a time use the single pending-reply and acknowledgement slots
    /// below.
    /// </summary>
    readonly SemaphoreSlim _commands = new(1, 1);
    /// <summary>
    /// Guards the slots that callers and the receive callback share: pending reply, expected
    /// header, acknowledgement and its sequence.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// The one outstanding Query. Handle completes it when a payload's first two bytes equal
    /// _expected and _subtype.
    /// </summary>
    TaskCompletionSource<byte[]>? _pending;
    byte _expected, _subtype;
    /// <summary>
    /// Outgoing sequence bit, always 0 or 1; it flips only after an acknowledgement arrives.
    /// </summary>
    byte _sequence;
    TaskCompletionSource? _ack;
    byte _ackSequence;
    /// <summary>
    /// Sequence of the last accepted incoming frame, used to drop retransmissions. It stays null
    /// until the first frame, so that frame is never treated as a repeat.
    /// </summary>
    byte? _receivedSequence;
    bool _v2;
    HashSet<byte>? _functions;
    byte? _noiseType;
    byte _batteryType;
    byte? _caseType;
    bool _noiseReady;
    string? _firmware;
    SonyAkgProfile _profile;
    /// <summary>
    /// Last nonzero ambient level the device reported; the v1 noise payload reuses it when
    /// switching modes.
    /// </summary>
    int _ambientLevel = 20;
    byte? _eqType;
    IReadOnlyList<EqualizerPreset> _equalizers = [];

    public SonyMdrController(IDuplexByteChannel channel, ControllerContext context, SonyAkgProfile profile) : base(channel, context)
        => _profile = profile;

    string Model => _profile.DisplayName;

    /// <summary>
    /// v1 always uses noise type 2. On v2 this throws if no noise type was found, so callers check
    /// _noiseType first.
    /// </summary>
    byte NoiseType => _v2 ? _noiseType!.Value : (byte)2;

    /// <summary>
    /// Returns false when no function table was parsed, so every capability test fails on that path
    /// unless the code handles null on its own.
    /// </summary>
    bool Has(byte function) => _functions?.Contains(function) == true;

    protected override async Task<bool> StartSessionAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation("Starting Sony MDR protocol handshake");
        // Handshake probe: command 0, reply 1, subtype 0. An 8-byte reply selects v2 and any other
        // length selects v1; no reply aborts the session.
        var handshake = await Query(0, 1, 0, cancellationToken).ConfigureAwait(false);
        if (handshake is null) return false;
        _v2 = handshake.Length == 8;
        Logger.LogInformation("Sony MDR protocol {Protocol} confirmed", _v2 ? "v2" : "v1");
        var deviceInfo = await Query(4, 5, 2, cancellationToken).ConfigureAwait(false);
        // Firmware is optional. A missing or unparsable device-info reply leaves it unset and the
        // handshake goes on.
        if (deviceInfo is not null && SonySettings.TryDeviceInfo(deviceInfo, 2) is { } firmware)
        {
            _firmware = firmware;
            Logger.LogInformation("Sony firmware {Firmware}", firmware);
            Store.TryUpdate(DeviceId, s => s with { Firmware = Observed.From(new FirmwareInfo(firmware, Model, new Dictionary<string, string>()), Now) });
        }
        // v2 cannot go on without a function table. v1 goes on with _functions null and falls back
        // to defaults below.
        var functions = await Query(6, 7, 0, cancellationToken).ConfigureAwait(false);
        if (functions is not null && SonySettings.TryFunctions(functions, _v2, out var capabilities)) _functions = capabilities;
        else if (_v2) return false;
        if (_v2)
        {
            // Noise and EQ types keep the first match in table order (??=). Battery and case types
            // keep the last matching code, e.g. a table holding 0x21 then 0x28 leaves _batteryType
            // at 0x08.
            foreach (var function in _functions!)
            {
                _noiseType ??= SonyV2Noise.InquiredType(function);
                _eqType ??= function switch { 80 => 0, 82 => 2, 87 => 4, _ => (byte?)null };
                if (function == 0x28) _batteryType = 0x08;
                if (function == 0x21) _batteryType = 0x01;
                if (function == 0x29) _batteryType = 0x09;
                if (function == 0x22) _caseType = 0x02;
                if (function == 0x2A) _caseType = 0x0A;
            }
            Logger.LogInformation("Sony v2 capability types: battery={Battery:X2}, noise={Noise:X2}, eq={Eq:X2}, function table={FunctionCount} entries",
                _batteryType, _noiseType ?? 0, _eqType ?? 0, _functions!.Count);
        }
        else
        {
            // A missing table is treated as EQ-capable, and on a headset as battery type 1.
            if (_functions is null || Has(SonySettings.V1PresetEq)) _eqType = 1;
            _batteryType = Has(SonySettings.V1LeftRightBattery) || (_functions is null && _profile.Form == DeviceForm.Headphones) ? (byte)1 : (byte)0;
            if (Has(SonySettings.V1CradleBattery)) _caseType = 2;
        }
        // Options are cleared before the first refresh so only options reported in this session
        // appear.
        Store.TryUpdate(DeviceId, s => s with { Options = ImmutableDictionary<string, Observed<DeviceOption>>.Empty });
        var refresh = await RefreshAsync(cancellationToken).ConfigureAwait(false);
        // The session counts as started only when the refresh gets a battery reply; the other
        // reads may fail.
        return refresh.Status == CommandStatus.Success;
    }

    async Task<byte[]?> Query(byte command, byte expected, byte subtype, CancellationToken ct, byte[]? payload = null)
    {
        // Continuations run asynchronously, so TrySetResult inside the receive callback never runs
        // the awaiting caller on the receive thread.
        var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The reply slot is armed before sending; a reply that arrives before the send completes
        // is still caught.
        lock (_gate) { _pending = completion; _expected = expected; _subtype = subtype; }
        try
        {
            // Most reads send the subtype alone as payload. Callers pass a payload when the
            // request needs more, such as [type, 1] for table reads.
            if (!await Send(command, payload ?? [subtype], ct).ConfigureAwait(false)) return null;
            try
            {
                // Waits up to 3 seconds for the reply or the channel closing. A close, a timeout
                // or a reply that never came all give null. Cancellation propagates as
                // OperationCanceledException.
                await Task.WhenAny(completion.Task, Closed).WaitAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
                return completion.Task.IsCompletedSuccessfully ? await completion.Task.ConfigureAwait(false) : null;
            }
            catch (TimeoutException)
            {
                Logger.LogInformation("Control response timed out: command {Command:X2}, subtype {Subtype:X2}", command, subtype);
                return null;
            }
        }
        finally { lock (_gate) { if (ReferenceEquals(_pending, completion)) _pending = null; } }
    }

    async Task<bool> Send(byte command, byte[] payload, CancellationToken ct)
    {
        var acknowledgement = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The device acknowledges with the opposite sequence bit: sending with sequence 0 expects
        // an acknowledgement carrying 1.
        lock (_gate) { _ack = acknowledgement; _ackSequence = (byte)(_sequence ^ 1); }
        try
        {
            var request = new byte[payload.Length + 1];
            var i = 0;
            request[i++] = command;
            payload.CopyTo(request.AsSpan(i));
            // The request is framed as type 12 with the current sequence and the command byte
            // first; payload [2] for command 4 becomes [4, 2].
            var frame = SonyFrameCodec.Encode(12, _sequence, request);
            // Up to 11 writes of the same frame, each waiting 750 ms, about 8.25 seconds in all
            // before the session is ended.
            for (var attempt = 0; attempt <= 10; attempt++)
            {
                if (Closed.IsCompleted || !await WriteAsync(frame, ct).ConfigureAwait(false)) return false;
                try
                {
                    await Task.WhenAny(acknowledgement.Task, Closed).WaitAsync(TimeSpan.FromMilliseconds(750), ct).ConfigureAwait(false);
                    if (!acknowledgement.Task.IsCompletedSuccessfully || Closed.IsCompleted) return false;
                    // The bit flips only after an acknowledgement, so each retry resends the
                    // identical sequence.
                    _sequence ^= 1;
                    return true;
                }
                catch (TimeoutException) { Logger.LogInformation("Sony ACK timeout: command {Command:X2}, sequence {Sequence}, attempt {Attempt}/11", command, _sequence, attempt + 1); }
            }
            EndSession();
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancelling mid-send ends the session; the sequence bit is never flipped for the
            // cancelled frame, so the session is not left in use with it.
            EndSession();
            throw;
        }
        finally { lock (_gate) { if (ReferenceEquals(_ack, acknowledgement)) _ack = null; } }
    }

    public override async Task<CommandResult> RefreshAsync(CancellationToken cancellationToken)
    {
        await _commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Runs under the command semaphore directly rather than Exclusive, so cancellation
            // surfaces as an exception instead of Timeout.
            if (Closed.IsCompleted) return CommandResult.NotConnected;
            // Battery read is command 34 on v2 and 16 on v1, with the reply one higher, e.g. 34 →
            // 35.
            var batteryCommand = _v2 ? (byte)34 : (byte)16;
            var battery = await Query(batteryCommand, (byte)(batteryCommand + 1), _batteryType, cancellationToken).ConfigureAwait(false);
            // A noise read runs only where a layout can exist: v2 needs a noise type; v1 needs
            // function 98 or no table. Whether it succeeded decides the noise and ambient profile
            // flags.
            if (_v2 ? _noiseType is not null : (_functions is null || Has(SonySettings.V1NoiseAndAmbient))) _noiseReady = await ReadNoise(cancellationToken).ConfigureAwait(false) is not null;
            _profile = _profile.WithNoiseSupport(_noiseReady).WithAmbientModes(_noiseReady);
            PublishProfile();
            if (_eqType is not null) await RefreshEqualizer(cancellationToken).ConfigureAwait(false);
            // The case battery is a second read with the same command and the case subtype; Handle
            // stores its reply.
            if (_caseType is { } caseType) await Query(batteryCommand, (byte)(batteryCommand + 1), caseType, cancellationToken).ConfigureAwait(false);
            await RefreshSettings(cancellationToken).ConfigureAwait(false);
            // Only a missing battery reply fails the refresh.
            return battery is null ? new(CommandStatus.Failed, "No battery response on the official control service.") : CommandResult.Ok;
        }
        finally { _commands.Release(); }
    }

    void PublishProfile()
        => Store.TryUpdate(DeviceId, s => s with { Profile = _profile });

    async Task<byte[]?> ReadNoise(CancellationToken ct)
        => await Query(102, 103, NoiseType, ct).ConfigureAwait(false);

    /// <summary>
    /// Chooses the parser by protocol flavour; both expose mode, voice focus and level.
    /// </summary>
    bool TryReadNoise(byte[] p, out NoiseControlMode mode, out bool voice, out int level) => _v2
        ? SonyV2Noise.TryRead(p, out mode, out voice, out level)
        : SonyV1Noise.TryRead(p, out mode, out voice, out level);

    public override async Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken)
    {
        const string off = "sony-off", nc = "sony-nc", standard = "sony-ambient", voice = "sony-voice";
        // Only the two ambient level ids map to a voice flag; any other id leaves isVoice null.
        var isVoice = target.LevelId switch { standard => (bool?)false, voice => true, _ => null };
        // The uint cast also rejects negative enum values. A level id is accepted only with
        // Transparency mode and a known id.
        if ((uint)target.Mode > (uint)NoiseControlMode.Transparency || (target.LevelId is not null && (target.Mode != NoiseControlMode.Transparency || isVoice is null)))
            return CommandResult.Unsupported("This protocol exposes off, noise cancelling and ambient sound (standard or focus on voice) only.");
        return await Exclusive(async ct =>
        {
            if (!_noiseReady || (_v2 && _noiseType is null)) return CommandResult.Unsupported("A compatible noise-control layout has not been confirmed on this device.");
            if (SonySettings.IgnoresNoiseWrites(Model, _firmware)) return CommandResult.Unsupported("WF-C700N firmware 2.0.5 acknowledges noise-control changes but does not apply them; update the earbuds to 2.0.7 or later.");
            // The current parameters are read first so the new payload keeps the fields this call
            // does not change.
            var current = await ReadNoise(ct).ConfigureAwait(false);
            if (current is null) return new(CommandStatus.Failed, "Noise parameters unavailable.");
            var payload = _v2
                ? SonyV2Noise.SetPayload(current, target.Mode, isVoice, null)
                : SonyV1Noise.SetPayload(current, target.Mode, isVoice, _ambientLevel);
            if (payload is null) return CommandResult.Unsupported("Unknown noise parameter layout.");
            if (!await Send(104, payload, ct).ConfigureAwait(false)) return new(CommandStatus.NotConnected);
            // The readback reply goes through Handle → Noise, which updates the store before this
            // line checks it.
            if (await ReadNoise(ct).ConfigureAwait(false) is null) return new(CommandStatus.Failed, "Write was not confirmed by a fresh device readback.");
            var state = Store.Current.NoiseControl?.Value;
            // The mode must match; the level id is compared only when one was requested. Example:
            // Transparency with "sony-voice" needs the readback to report voice focus on.
            return state?.Mode == target.Mode && (target.LevelId is null || state.LevelId == target.LevelId) ? CommandResult.Ok : new(CommandStatus.Rejected, "Device readback differs from requested mode.");
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Serializes a body with the other operations and turns cancellation into Timeout.
    /// </summary>
    async Task<CommandResult> Exclusive(Func<CancellationToken, Task<CommandResult>> body, CancellationToken cancellationToken)
    {
        var entered = false;
        try
        {
            await _commands.WaitAsync(cancellationToken).ConfigureAwait(false);
            entered = true;
            if (Closed.IsCompleted) return CommandResult.NotConnected;
            var result = await body(cancellationToken).ConfigureAwait(false);
            // A successful result becomes NotConnected if the store no longer shows this device;
            // failures pass through unchanged.
            return Store.Current.Device?.DeviceId == DeviceId || result.Status != CommandStatus.Success ? result : CommandResult.NotConnected;
        }
        catch (OperationCanceledException) { return new(CommandStatus.Timeout); }
        finally { if (entered) _commands.Release(); }
    }

    protected override void OnReceived(ReadOnlySpan<byte> data)
    {
        foreach (var frame in _sony.Feed(data))
        {
            // An empty type-1 frame is an acknowledgement. It completes Send only when its
            // sequence equals the one Send expects.
            if (frame.Type == 1 && frame.Payload.Length == 0)
            { lock (_gate) if (frame.Sequence == _ackSequence) _ack?.TrySetResult(); continue; }
            // Frames in the ack set are answered with a type-1 frame carrying the flipped
            // sequence; frames in the direct set are processed without one.
            var ack = frame.Type is 0 or 2 or 7 or 9 or 10 or 12 or 13 or 14 or 39 or 45;
            var direct = frame.Type is 16 or 18 or 25 or 26 or 28 or 29 or 30;
            if (ack || direct)
            {
                // The acknowledgement is written before the repeat check, so a retransmitted frame
                // is acknowledged again but not handled twice. If that write fails, the frame is
                // dropped.
                if (ack && !WriteAsync(SonyFrameCodec.Encode(1, (byte)(frame.Sequence ^ 1), []), CancellationToken.None).GetAwaiter().GetResult()) continue;
                if (frame.Sequence == _receivedSequence) continue;
                _receivedSequence = frame.Sequence;
                // Only types 12 and 28 carry payloads for Handle, and these need at least command
                // and subtype bytes.
                if (frame.Type is 12 or 28 && frame.Payload.Length >= 2) Handle(frame.Payload);
            }
        }
    }

    /// <summary>
    /// Turns one payload into store updates, then completes the pending Query if the payload's
    /// header matches; it completes the Query even when no branch recognised the payload.
    /// </summary>
    void Handle(byte[] p)
    {
        if (p.Length < 2) return;
        var handled = HandleSetting(p);
        // EQ replies (87) and notifications (89) count only for this session's EQ type.
        if (p[0] is 87 or 89 && p[1] == _eqType && SonyEqualizer.TryParameter(p, out var preset, out var bands, !_v2))
        {
            Store.TryUpdate(DeviceId, s => s with { Equalizer = Observed.From(new EqualizerState($"sony-{preset}", preset, bands), Now) });
            handled = true;
        }
        else if (!_v2 && p[0] is 17 or 19 || _v2 && p[0] is 35 or 37)
        {
            // Subtype 9 is ignored unless the device is a headset. Subtypes 1 and 9 carry left
            // then right level and charging byte pairs; 2 and 10 are the case; 0 and 8 are stored
            // as the left earbud.
            if (p[1] == 9 && _profile.Form != DeviceForm.Headphones) { handled = true; }
            else if (p[1] is 1 or 9 && p.Length >= 6) { Battery(BatteryComponent.Left, p[2], p[3]); Battery(BatteryComponent.Right, p[4], p[5]); handled = true; }
            else if (p[1] is 0 or 2 or 8 or 10 && p.Length >= 4)
            { Battery(p[1] is 2 or 10 ? BatteryComponent.Case : BatteryComponent.Left, p[2], p[3]); handled = true; }
        }
        else if (p[0] is 103 or 105 && p[1] == (_v2 ? _noiseType : (byte)2)
            && TryReadNoise(p, out var mode, out var voice, out var level)) { Noise(mode, voice, level); handled = true; }
        else if (p[0] is 1 or 5 or 7 or 81) handled = true;
        if (handled) Store.TryUpdate(DeviceId, s => s with { LastResponseAt = Now, LastUpdateSource = StateSource.Read });
        lock (_gate) if (p[0] == _expected && p[1] == _subtype) _pending?.TrySetResult(p);
    }

    void Noise(NoiseControlMode mode, bool voice, int level)
    {
        // A zero level leaves the remembered level alone; it also removes the ambient level option
        // below.
        if (level > 0) _ambientLevel = level;
        var levelId = mode == NoiseControlMode.Transparency ? (voice ? "sony-voice" : "sony-ambient") : null;
        Store.TryUpdate(DeviceId, s => s with
        {
            NoiseControl = Observed.From(new NoiseControlState(mode, levelId), Now),
            Options = mode == NoiseControlMode.Transparency && level > 0
                ? s.Options.SetItem(AmbientLevelOption, Observed.From(new DeviceOption(AmbientLevelOption, "SonyOption_AmbientLevel", level, [], 0) { Minimum = 1, Maximum = 20 }, Now))
                : s.Options.Remove(AmbientLevelOption)
        });
    }

    void Battery(BatteryComponent component, byte level, byte charging)
    {
        // Levels above 100 are discarded rather than stored.
        if (level > 100) return;
        Store.TryUpdate(DeviceId, s => s with { Battery = s.Battery.With(component, Observed.From(new BatteryReading(level, charging == 1), Now)) });
    }

    async Task RefreshEqualizer(CancellationToken ct)
    {
        var type = _eqType!.Value;
        // The preset list is fetched once and cached. Later refreshes read only the active preset.
        if (_equalizers.Count == 0)
        {
            var list = await Query(80, 81, type, ct, [type, 1]).ConfigureAwait(false);
            if (list is null || !SonyEqualizer.TryPresets(list, out var reported, !_v2)) return;
            // Preset ids carry a five-character prefix before the number, e.g. "sony-16" gives 16;
            // presets the model does not accept are dropped.
            _equalizers = [.. reported.Where(p => SonySettings.IsPresetAccepted(Model, byte.Parse(p.Id.AsSpan(5), System.Globalization.NumberStyles.Integer)))];
            // When every preset is filtered out, EQ is switched off for the rest of this
            // controller's life.
            if (_equalizers.Count == 0) { _eqType = null; return; }
        }
        var active = await Query(86, 87, type, ct).ConfigureAwait(false);
        if (active is null || !SonyEqualizer.TryParameter(active, out var current, out var bands, !_v2)) return;
        // The profile gets its preset list only after the active preset has been read.
        _profile = _profile.WithEqualizers(_equalizers);
        PublishProfile();
        Store.TryUpdate(DeviceId, s => s with { Equalizer = Observed.From(new EqualizerState($"sony-{current}", current, bands), Now) });
    }

    public override Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken cancellationToken)
        => Exclusive(async ct =>
        {
            // The preset must be among those the device reported; the number after the
            // five-character prefix becomes the wire value.
            if (_eqType is null || _equalizers.Count == 0 || !_equalizers.Any(p => p.Id == presetId) || !byte.TryParse(presetId.AsSpan(5), out var id))
                return NotSupported("EQ preset has not been reported by this device.");
            if (!await Send(88, [_eqType.Value, id, 0], ct).ConfigureAwait(false)) return new(CommandStatus.NotConnected);
            var reply = await Query(86, 87, _eqType.Value, ct).ConfigureAwait(false);
            // Checked again after the await, since the device may have been replaced while this
            // call waited.
            if (Store.Current.Device?.DeviceId != DeviceId) return CommandResult.NotConnected;
            var parsed = false;
            byte selected = 0;
            int[]? bands = null;
            if (reply is not null && SonyEqualizer.TryParameter(reply, out selected, out bands, !_v2)) parsed = true;
            var result = reply is null ? new CommandResult(CommandStatus.Failed) : parsed && selected == id ? CommandResult.Ok : new(CommandStatus.Rejected, "The device kept a different EQ preset.");
            // On success the readback is stored as WriteConfirmed, replacing what Handle stored from
            // the same reply. On failure the equalizer stays as it was and the failure is recorded
            // in LastError.
            Store.TryUpdate(DeviceId, s => s with
            {
                Equalizer = result.IsSuccess && parsed ? Observed.From(new EqualizerState(presetId, id, bands!), Now, StateSource.WriteConfirmed) : s.Equalizer,
                LastError = result.IsSuccess ? null : new(result.Detail ?? result.Status.ToString(), result.Status, Now)
            });
            return result;
        }, cancellationToken);

    public override Task<CommandResult> SetEqualizerBandsAsync(IReadOnlyList<int> bands, CancellationToken cancellationToken)
        => Exclusive(async ct =>
        {
            if (_eqType is null) return NotSupported("Equalizer");
            if (bands.Count == 0) return new(CommandStatus.Unsupported, "No band values were supplied.");
            // Bands can be written only while the stored active preset is editable; the write goes
            // to that preset.
            if (Store.Current.Equalizer?.Value?.RawPresetValue is not { } active || !SonyEqualizer.EditablePreset((byte)active))
                return new(CommandStatus.Unsupported, "The active EQ preset does not expose editable bands.");
            // The payload is [eqType, preset, count, band bytes...]; three bands give a 6-byte
            // payload.
            var payload = new byte[3 + bands.Count];
            payload[0] = _eqType.Value; payload[1] = (byte)active; payload[2] = (byte)bands.Count;
            SonyEqualizer.ToBandBytes(bands).CopyTo(payload, 3);
            if (!await Send(88, payload, ct).ConfigureAwait(false)) return new(CommandStatus.NotConnected);
            var reply = await Query(86, 87, _eqType.Value, ct).ConfigureAwait(false);
            if (Store.Current.Device?.DeviceId != DeviceId) return CommandResult.NotConnected;
            if (reply is null) return new(CommandStatus.Failed);
            if (!SonyEqualizer.TryParameter(reply, out var reported, out var applied, !_v2)) return new(CommandStatus.MalformedResponse, "The device sent an unexpected equalizer report.");
            Store.TryUpdate(DeviceId, s => s with { Equalizer = Observed.From(new EqualizerState($"sony-{reported}", reported, applied), Now, StateSource.WriteConfirmed) });
            // Each applied value must equal the request clamped to -6..6; a request of [8, -2]
            // passes on a readback of [6, -2].
            return applied.Length != bands.Count ? new(CommandStatus.Rejected, "The device reported a different number of bands.")
                : applied.Select((value, index) => value == Math.Clamp(bands[index], -6, 6)).All(end => end) ? CommandResult.Ok
                : new(CommandStatus.Rejected, "The device kept different band values.");
        }, cancellationToken);

    IReadOnlyList<SonyBoolSetting>? _boolSettings;
    readonly HashSet<DeviceToggle> _toggles = [];
    Dictionary<byte, DeviceToggle>? _generalSettings;

    async Task RefreshSettings(CancellationToken ct)
    {
        // Without a function table, no on/off settings, auto power-off or key assignments are
        // offered.
        if (_functions is null) return;
        _boolSettings ??= SonySettings.BooleanSettings(_v2, _functions);
        foreach (var setting in _boolSettings)
        {
            var response = await Query(setting.Get, (byte)(setting.Get + 1), setting.Type, ct).ConfigureAwait(false);
            // A toggle is offered once its value has been read successfully; it is never removed
            // again by a later refresh.
            if (response is not null && setting.Parse(response) is not null) _toggles.Add(setting.Toggle);
        }
        // The general-setting slots are discovered once per controller. Types 0xD1–0xD4 must
        // appear in the function table, and 0xD4 only on v2.
        if (_generalSettings is null)
        {
            _generalSettings = [];
            foreach (var type in new byte[] { 0xD1, 0xD2, 0xD3, 0xD4 })
                if (Has(type) && (_v2 || type != 0xD4) && await Query(208, 209, type, ct, [type, 1]).ConfigureAwait(false) is { } table)
                    if (SonySettings.TryGeneralSettingName(table, _v2, type) is { } name && SonySettings.GeneralSettingToggle(name) is { } toggle && !_generalSettings!.ContainsValue(toggle))
                        _generalSettings[type] = toggle;
        }
        // Reads each discovered slot's value; Handle stores it through HandleSetting.
        foreach (var (type, toggle) in _generalSettings)
            if (await Query(214, 215, type, ct).ConfigureAwait(false) is { } response && SonySettings.TryGeneralSettingValue(response, _v2, type) is not null) _toggles.Add(toggle);
        await RefreshAutoOff(ct).ConfigureAwait(false);
        if (_v2 && Has(SonySettings.V2AssignableSetting)) await RefreshKeys(ct).ConfigureAwait(false);
        // Toggles are published last, after every setting read has run.
        _profile = _profile.WithToggles(_toggles);
        PublishProfile();
    }

    byte? _autoOffType;
    IReadOnlyList<byte>? _autoOffCapability;
    const string AutoOffOption = "sony-auto-power-off";
    async Task RefreshAutoOff(CancellationToken ct)
    {
        // The type is chosen once: v2 uses 4 for function 36 or 5 for 37, and v1 uses 4 for
        // function 244.
        _autoOffType ??= _v2
            ? Has(SonySettings.V2AutoPowerOff) ? (byte)4 : Has(SonySettings.V2AutoPowerOffWearing) ? (byte)5 : (byte?)null
            : Has(SonySettings.V1AutoPowerOff) ? (byte)4 : (byte?)null;
        if (_autoOffType is not { } type) return;
        var capability = _v2 ? (byte)32 : (byte)240;
        var get = _v2 ? (byte)38 : (byte)246;
        // The allowed range is cached only after a reply, so a failed read is retried on the next
        // refresh; elements that fail IsAutoOffElement are dropped.
        if (_autoOffCapability is null && await Query(capability, (byte)(capability + 1), type, ct).ConfigureAwait(false) is { } range)
            _autoOffCapability = SonySettings.TryAutoOffCapability(range, (byte)(capability + 1), type)?.Where(IsAutoOffElement).ToArray();
        // The value reply is not used here; HandleSetting picks it up from Handle and publishes
        // the option.
        await Query(get, (byte)(get + 1), type, ct).ConfigureAwait(false);
    }

    bool IsAutoOffElement(byte element) => SonySettings.IsAutoOffElement(element, _v2, _autoOffType == 5);

    const string KeyOptionPrefix = "sony-key-";
    IReadOnlyList<SonySettings.AssignableKey>? _keys;
    byte[]? _keyPresets;
    async Task RefreshKeys(CancellationToken ct)
    {
        // A capability reply that cannot be parsed is cached as an empty list, so it is not asked
        // again.
        if (_keys is null && await Query(240, 241, 3, ct).ConfigureAwait(false) is { } choices)
            _keys = SonySettings.TryAssignableCapability(choices) ?? [];
        // The current assignments arrive in the reply and are stored by HandleSetting.
        if (_keys is { Count: > 0 }) await Query(246, 247, 3, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The setting families are checked in order: on/off settings, general slots, auto power-off,
    /// then key assignments. It returns true when one of them consumed the payload.
    /// </summary>
    bool HandleSetting(byte[] p)
    {
        foreach (var setting in _boolSettings ?? [])
            if (setting.Matches(p) && setting.Parse(p) is { } value) { SetToggle(setting.Toggle, value); return true; }
        if (_generalSettings is not null && p.Length >= 2 && _generalSettings.TryGetValue(p[1], out var toggle))
            if (SonySettings.TryGeneralSettingValue(p, _v2, p[1]) is { } value) { SetToggle(toggle, value); return true; }
        // v2 replies are exactly 4 bytes with the element at index 2. v1 replies are 5 bytes, byte
        // 2 must be 1, and the element is at index 3.
        if (_autoOffType is { } powerType && p.Length >= 4 && p[1] == powerType && (_v2
                ? p[0] is 39 or 41 && p.Length == 4
                : p[0] is 247 or 249 && p.Length == 5 && p[2] == 1))
        {
            var element = p[_v2 ? 2 : 3];
            if (!IsAutoOffElement(element)) return false;
            // Without a known range, 0x11 is the only listed choice. The current element is always
            // added, so the reported value is one of the choices.
            var options = (_autoOffCapability is { Count: > 0 } ? _autoOffCapability : [SonySettings.AutoOffDisabled]).Append(element).Distinct();
            SetOption(new(AutoOffOption, "AutoOff_Title", element, [.. options.Select(e => SonySettings.AutoOffChoice(e, _v2))], 10));
            return true;
        }
        if (_keys is { Count: > 0 } && SonySettings.TryAssignablePresets(p, _keys.Count) is { } presets)
        {
            // Cached so SetOptionAsync can rewrite the whole assignment list with one entry
            // changed.
            _keyPresets = presets;
            // A preset changed on the device may require actions this model does not advertise.
            for (var i = 0; i < _keys.Count; i++)
            {
                var choices = _keys[i].Presets.Append(presets[i]).Distinct().Select(SonySettings.PresetChoice).ToArray();
                // Options are named by index, e.g. "sony-key-0", and sorted from 20 upward after
                // auto power-off at 10.
                SetOption(new(KeyOptionPrefix + i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    SonySettings.KeyLabel(_keys[i].Key), presets[i], choices, 20 + i));
            }
            return true;
        }
        return false;
    }

    void SetToggle(DeviceToggle toggle, bool on)
        => Store.TryUpdate(DeviceId, s => s with { Toggles = s.Toggles.SetItem(toggle, Observed.From(on, Now)) });

    void SetOption(DeviceOption option)
        => Store.TryUpdate(DeviceId, s => s with { Options = s.Options.SetItem(option.Id, Observed.From(option, Now)) });

    public override Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken cancellationToken)
        => Exclusive(async ct =>
        {
            // Only toggles confirmed during a refresh can be written.
            if (!_toggles.Contains(toggle)) return NotSupported(toggle.ToString());
            bool? readback;
            if (_boolSettings?.FirstOrDefault(s => s.Toggle == toggle) is { } setting)
            {
                if (!await Send(setting.Set, setting.Payload(enabled), ct).ConfigureAwait(false)) return new(CommandStatus.NotConnected);
                var response = await Query(setting.Get, (byte)(setting.Get + 1), setting.Type, ct).ConfigureAwait(false);
                readback = response is null ? null : setting.Parse(response);
            }
            else if (_generalSettings?.FirstOrDefault(g => g.Value == toggle) is { } general && general.Value == toggle)
            {
                if (!await Send(216, SonySettings.GeneralSettingPayload(_v2, general.Key, enabled), ct).ConfigureAwait(false)) return new(CommandStatus.NotConnected);
                var reply = await Query(214, 215, general.Key, ct).ConfigureAwait(false);
                readback = reply is null ? null : SonySettings.TryGeneralSettingValue(reply, _v2, general.Key);
            }
            else return NotSupported(toggle.ToString());
            // A missing readback is reported as Failed; a readback that differs from the request
            // is reported as Rejected.
            return readback is null ? new(CommandStatus.Failed, "The setting was not confirmed by a device readback.")
                : readback == enabled ? CommandResult.Ok
                : new(CommandStatus.Rejected, "The device kept its previous setting.");
        }, cancellationToken);

    public override Task<CommandResult> SetOptionAsync(string id, int value, CancellationToken cancellationToken = default)
        => Exclusive(async ct =>
        {
            // The option must already be in the store and accept the value; this rejects unknown
            // ids and out-of-range values before anything is sent.
            if (!Store.Current.Options.TryGetValue(id, out var state) || !state.Value.Accepts(value)) return NotSupported($"Option {id}");
            byte[]? readback;
            switch (id)
            {
                case AmbientLevelOption:
                {
                    // The ambient level is written as a full noise payload built from the current
                    // parameters, and it is refused outside ambient mode.
                    if (await ReadNoise(ct).ConfigureAwait(false) is not { } current || !TryReadNoise(current, out var mode, out _, out _))
                        return new(CommandStatus.Failed, "Noise parameters unavailable.");
                    if (mode != NoiseControlMode.Transparency) return CommandResult.Unsupported("The ambient level applies to ambient sound only.");
                    var payload = _v2 ? SonyV2Noise.SetPayload(current, mode, null, value) : SonyV1Noise.SetPayload(current, mode, null, value);
                    if (payload is null) return CommandResult.Unsupported("Unknown noise parameter layout.");
                    if (!await Send(104, payload, ct).ConfigureAwait(false)) return new(CommandStatus.NotConnected);
                    readback = await ReadNoise(ct).ConfigureAwait(false);
                    break;
                }
                case AutoOffOption:
                {
                    if (_autoOffType is not { } type) return NotSupported($"Option {id}");
                    // v2 sends [type, value, 0] with command 40. v1 sends [type, 1, value, value]
                    // with command 252.
                    var ok = _v2 ? await Send(40, [type, (byte)value, 0], ct).ConfigureAwait(false)
                        : await Send(252, [type, 1, (byte)value, (byte)value], ct).ConfigureAwait(false);
                    if (!ok) return new(CommandStatus.NotConnected);
                    readback = await Query(_v2 ? (byte)38 : (byte)246,
                        _v2 ? (byte)39 : (byte)247, type, ct).ConfigureAwait(false);
                    break;
                }
                default:
                    // The index after the prefix is parsed with no sign or whitespace allowed and
                    // must lie inside the cached list; "sony-key-x" or a negative index is
                    // refused.
                    if (!id.StartsWith(KeyOptionPrefix, StringComparison.Ordinal) || _keyPresets is not { } keys
                        || !int.TryParse(id.AsSpan(KeyOptionPrefix.Length), System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var index) || index >= keys.Length)
                        return NotSupported($"Option {id}");
                    // The cache is copied, so it changes only when the device reports new
                    // assignments. Keys [2, 3] with index 1 set to 5 send [3, 2, 2, 5].
                    var changed = (byte[])keys.Clone();
                    changed[index] = (byte)value;
                    if (!await Send(248, [3, (byte)changed.Length, .. changed], ct).ConfigureAwait(false)) return new(CommandStatus.NotConnected);
                    readback = await Query(246, 247, 3, ct).ConfigureAwait(false);
                    break;
            }
            // The readback went through Handle, so success means the stored option now holds the
            // requested value.
            return readback is null ? new(CommandStatus.Failed, "The setting was not confirmed by a device readback.")
                : Store.Current.Options.TryGetValue(id, out var set) && set.Value.Value == value ? CommandResult.Ok
                : new(CommandStatus.Rejected, "The device kept its previous setting.");
        }, cancellationToken);
}
