/*
 * Runs one control session with a family of wireless earbuds over a duplex byte channel, keeping
 * the shared device state in step with what the buds report. Outgoing requests carry a sequence
 * number and register a waiter before they are written. The receive path decodes frames, applies
 * any OK response to the state store, and only then completes the matching waiter, so a caller
 * sees the store already updated when its request returns. Frames the buds start themselves (auth,
 * status, config changes) are answered and applied separately. Every public command runs one at a
 * time through a semaphore, and each write is confirmed by a fresh readback before success is
 * reported.
 */
using EncoDeck.Core.Commands;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Brands.Xiaomi;

/// <summary>
/// Controller for one connected device. The profile starts from the device name and grows as values
/// are confirmed, and most commands refuse any feature the profile has not yet seen reported by the
/// buds.
/// </summary>
internal sealed class XiaomiDeviceController(
    IDuplexByteChannel channel,
    ControllerContext context,
    XiaomiDeviceProfile profile)
    : BrandControllerBase(channel, context)
{
    /// <summary>
    /// Replaced, never mutated: writes happen under _gate as product ids and confirmed config ids
    /// arrive, and readers take a snapshot of the reference.
    /// </summary>
    private XiaomiDeviceProfile _profile = profile.ForDevice(context.Identity.Name);
    private readonly XiaomiFrameDecoder _decoder = new();
    /// <summary>
    /// Guards the waiter list, the pending auth verdict, the sequence counter, the config cache and
    /// writes to _profile, because the receive path runs alongside command code.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Pending requests. The first waiter whose predicate accepts an incoming frame takes it and is
    /// removed.
    /// </summary>
    private readonly List<Waiter> _waiters = [];
    /// <summary>
    /// Set before the auth probe is sent, so a verdict the buds send early still completes it.
    /// </summary>
    private TaskCompletionSource<bool>? _deviceVerdict;
    private byte _sequence = 0x90;

    /// <summary>
    /// The auth and discovery timeouts are short because missing auth or a missing feature is
    /// expected on some models. Commands use the longer request timeout for readbacks and the
    /// one-second ack timeout for writes.
    /// </summary>
    private static readonly TimeSpan AuthTimeout = TimeSpan.FromMilliseconds(1200);
    private static readonly TimeSpan AuthVerdictTimeout = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(5);
    private static readonly ushort[] FeatureIds =
    [
        XiaomiProtocol.NoiseControlId, XiaomiProtocol.NoiseControlSwitchId, XiaomiProtocol.EqualizerPresetId,
        XiaomiProtocol.CustomEqualizerId, XiaomiProtocol.WearDetectionId, XiaomiProtocol.DualConnectionId,
        XiaomiProtocol.GesturesId, XiaomiProtocol.WearDetectionStatusId, XiaomiProtocol.SpatialAudioId,
        XiaomiProtocol.GamingModeId, XiaomiProtocol.PromptVolumeId,
    ];
    /// <summary>
    /// Discovery probes every known id, so each probe gets less time than a normal read.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(800);
    private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Last valid raw value per config id. Noise control and the custom EQ need two ids combined,
    /// so one id alone cannot rebuild their state.
    /// </summary>
    private readonly Dictionary<ushort, byte[]> _configValues = [];
    /// <summary>
    /// Lets only one command or refresh run at a time, so readbacks and writes from different
    /// commands never interleave.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);

    /// <summary>
    /// True only after the buds' auth answer verified and no rejecting verdict followed. A session
    /// can still go on while this is false.
    /// </summary>
    public bool IsAuthenticated { get; private set; }
    public XiaomiDeviceProfile Profile => _profile;

    /// <summary>
    /// Authentication never ends the session by itself. Only an unanswered device-info query
    /// returns false. Discovery then probes every feature id, which is what marks features as
    /// present in the profile.
    /// </summary>
    protected override async Task<bool> StartSessionAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation("Xiaomi handshake: authentication starting");
        await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        Logger.LogInformation("Xiaomi handshake: reading device info");
        if (!await ReadTargetInfoAsync(cancellationToken).ConfigureAwait(false))
        {
            Logger.LogInformation("Xiaomi earbuds did not answer the device-info query");
            return false;
        }

        Logger.LogInformation("Xiaomi handshake: discovering settings");
        await ReadFeaturesAsync(discover: true, cancellationToken).ConfigureAwait(false);
        Logger.LogInformation("Xiaomi handshake completed");
        return true;
    }

    /// <summary>
    /// Runs through the same serializing gate as the commands, so a refresh never interleaves with
    /// a write and its readback.
    /// </summary>
    public override Task<CommandResult> RefreshAsync(CancellationToken cancellationToken)
        => SerializedAsync(RefreshCoreAsync, cancellationToken);

    /// <summary>
    /// Features are re-read even when the info query failed, but the result reports only the info
    /// query. Values reach the store through OnReceived, not through the return values here.
    /// </summary>
    private async Task<CommandResult> RefreshCoreAsync(CancellationToken cancellationToken)
    {
        bool info = await ReadTargetInfoAsync(cancellationToken).ConfigureAwait(false);
        await ReadFeaturesAsync(discover: false, cancellationToken).ConfigureAwait(false);
        return info ? CommandResult.Ok : new CommandResult(CommandStatus.Timeout, "The earbuds did not answer the device-info query.");
    }

    /// <summary>
    /// The decoder may return zero or several frames per chunk, because bytes can arrive split or
    /// batched. Frames that NormalizeResponse rejects are dropped before any state changes.
    /// </summary>
    protected override void OnReceived(ReadOnlySpan<byte> data)
    {
        foreach (var raw in _decoder.Feed(data))
        {
            var frame = XiaomiConfigCodec.NormalizeResponse(raw);
            if (frame is null)
                continue;
            Logger.LogTrace("Xiaomi frame received: {Frame}", frame);
            Touch();
            if (!frame.IsResponse)
            {
                // The earbuds may also initiate: authentication checks, status reports and config changes.
                HandleEarbudRequest(frame);
                continue;
            }

            // A non-OK response still completes its waiter, so callers can report the refusal.
            // Only OK responses change state.
            if (frame.Status == XiaomiStatus.OK)
                ApplyResponse(frame);

            Waiter? waiter;
            lock (_gate)
            {
                // Done under the lock so a waiter is handed out at most once. Completing it
                // outside the lock keeps continuations off the receive path, since waiters are
                // created with RunContinuationsAsynchronously.
                waiter = _waiters.FirstOrDefault(w => w.Accepts(frame));
                if (waiter is not null)
                    _waiters.Remove(waiter);
            }
            waiter?.Completion.TrySetResult(frame);
        }
    }

    /// <summary>
    /// Frame types not listed here get no reply and change nothing.
    /// </summary>
    private void HandleEarbudRequest(XiaomiFrame frame)
    {
        switch (frame.OpCode)
        {
            // The buds' own challenge: a leading 1 followed by 16 bytes. That means at least 17
            // bytes, and only those 16 are passed to the cipher.
            case XiaomiProtocol.AuthCheckOpCode when frame.Payload.Length >= XiaomiAuth.BlockLength + 1 && frame.Payload[0] == 1:
                byte[] offer = XiaomiAuth.GetEncryptedAuthCheckData(frame.Payload.AsSpan(1, XiaomiAuth.BlockLength));
                Reply(frame, XiaomiAuth.BuildAuthCheckPayload(offer, ciphersPresentCount: 1));
                break;

            case XiaomiProtocol.AuthResultOpCode:
                // Acknowledged before it is judged. The verdict counts as accepted only when the
                // payload starts with 1, 0, the same pair this controller sends as its own result.
                Reply(frame, [1]);
                byte[]? result = frame.Payload;
                bool ok = result is { Length: >= 2 } && result[0] == 1 && result[1] == 0;
                TaskCompletionSource<bool>? awaited;
                lock (_gate) awaited = _deviceVerdict;
                awaited?.TrySetResult(ok);
                break;

            case XiaomiProtocol.StatusReportOpCode:
                ApplyStatusReport(frame.Payload);
                if (frame.NeedsReply)
                    Reply(frame, []);
                break;

            case XiaomiProtocol.ConfigChangedOpCode:
                ApplyFeatures(frame);
                if (frame.NeedsReply)
                    Reply(frame, []);
                break;
        }
    }

    /// <summary>
    /// Fire-and-forget: the write task is discarded and cannot be cancelled. The reply reuses the
    /// request's opcode and sequence with a fixed flag byte.
    /// </summary>
    private void Reply(XiaomiFrame request, byte[] data) =>
        _ = WriteAsync(XiaomiFrame.Response(0x04, request.OpCode, request.Sequence, data).Encode(), CancellationToken.None);

    /// <summary>
    /// Handles only OK responses. Any opcode not listed here still reaches its waiter without
    /// changing state.
    /// </summary>
    private void ApplyResponse(XiaomiFrame frame)
    {
        switch (frame.OpCode)
        {
            case XiaomiProtocol.TargetInfoOpCode:
                if (XiaomiProtocol.TryParseTargetInfo(frame.Payload, out var info))
                    ApplyTargetInfo(info);
                break;
            case XiaomiProtocol.ConfigQueryOpCode:
                ApplyFeatures(frame);
                break;
            case XiaomiProtocol.RunInfoQueryOpCode:
                ApplyRunInfo(frame.Payload);
                break;
        }
    }

    private void ApplyTargetInfo(XiaomiTargetInfo info)
    {
        // Vendor and product id refine the profile only when both are present. The store then
        // takes the refined snapshot.
        if (info.VendorId is { } vid && info.ProductId is { } pid)
            lock (_gate) _profile = _profile.WithProductId(vid, pid);
        var profile = _profile;
        var now = Now;
        Store.TryUpdate(DeviceId, s => s with
        {
            Profile = profile,
            LastUpdateSource = StateSource.Read,
            Battery = info.Battery is { } b ? MergeBattery(s.Battery, b[0], b[1], b[2], now, StateSource.Read) : s.Battery,
            Firmware = (info.Firmware is null && info.VendorId is null)
                ? s.Firmware
                : Observed.From(new FirmwareInfo(
                    info.Firmware, profile.ModelName, FirmwareDetails(info)),
                    now, StateSource.Read),
        });
    }

    /// <summary>
    /// Holds only the keys whose data is present. For example, vendor 0x2717 and product 0x5035
    /// give "2717:5035", since X4 pads each id to four hex digits.
    /// </summary>
    private static Dictionary<string, string> FirmwareDetails(XiaomiTargetInfo info)
    {
        var details = new Dictionary<string, string>();
        if (info.Firmware is { } version)
            details["version"] = version;
        if (info.VendorId is { } vidValue && info.ProductId is { } pidValue)
            details["vid-pid"] = $"{vidValue:X4}:{pidValue:X4}";
        return details;
    }

    private void ApplyStatusReport(byte[] payload)
    {
        // Only type-0 records of exactly three bytes are used, read in left, right, case order.
        // Other records are skipped.
        foreach (var (type, value) in XiaomiProtocol.ParseInfoRecords(payload))
        {
            if (type == 0 && value.Length == 3) // battery
            {
                var now = Now;
                Store.TryUpdate(DeviceId, s => s with
                {
                    Battery = MergeBattery(
                        s.Battery,
                        XiaomiProtocol.DecodeBattery(value[0]),
                        XiaomiProtocol.DecodeBattery(value[1]),
                        XiaomiProtocol.DecodeBattery(value[2]),
                        now, StateSource.Event),
                    LastUpdateSource = StateSource.Event,
                });
            }
        }
    }

    /// <summary>
    /// A null reading keeps the previous observation for that side, so a report missing one bud
    /// never erases its last known level.
    /// </summary>
    private static BatteryStatus MergeBattery(
        BatteryStatus current, BatteryReading? left, BatteryReading? right, BatteryReading? @case,
        DateTimeOffset now, StateSource source) => new(
            left is null ? current.Left : Observed.From(left, now, source),
            right is null ? current.Right : Observed.From(right, now, source),
            @case is null ? current.Case : Observed.From(@case, now, source));

    /// <summary>
    /// Missing or wrong auth is logged, never thrown, so the session carries on either way. Only
    /// cancellation escapes this method, which includes cancellation while waiting for the verdict.
    /// </summary>
    private async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so that completing the verdict on the receive path
        // never runs this method's remainder inline.
        var verdict = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate) _deviceVerdict = verdict;
        byte[] random = XiaomiAuth.CreateRandomFactor();
        var frame = new XiaomiFrame(
            XiaomiProtocol.Flags, XiaomiProtocol.AuthCheckOpCode, NextSequence(),
            XiaomiAuth.BuildAuthCheckPayload(random, ciphersPresentCount: 1));
        var answer = await RequestAsync(frame, f => f.OpCode == XiaomiProtocol.AuthCheckOpCode, AuthTimeout, cancellationToken).ConfigureAwait(false);
        if (answer is null)
        {
            Logger.LogInformation("Xiaomi auth probe got no answer; continuing without auth");
            return;
        }

        // Requires an OK status, a parseable answer, and a response that checks out against the
        // random factor sent in this round.
        if (answer.Status == XiaomiStatus.OK && XiaomiAuth.TryParseAuthCheckResponse(answer.Payload, out _, out byte[] response)
            && XiaomiAuth.VerifyAuthResponse(random, response))
        {
            // The earbuds follow with their own verdict; it is awaited, not assumed.
            IsAuthenticated = true;
            var result = new XiaomiFrame(XiaomiProtocol.Flags, XiaomiProtocol.AuthResultOpCode, NextSequence(), [1, 0]);
            // The acknowledgement is awaited only to pace the exchange. Its result is not checked;
            // the separate verdict decides.
            await RequestAsync(result, f => f.OpCode == XiaomiProtocol.AuthResultOpCode, AuthTimeout, cancellationToken).ConfigureAwait(false);
            try
            {
                // A false verdict clears the flag. True leaves it set. WaitAsync throws
                // TimeoutException when no verdict comes within the bound, and that is handled
                // below.
                if (await verdict.Task.WaitAsync(AuthVerdictTimeout, Context.Time, cancellationToken).ConfigureAwait(false) == false)
                {
                    IsAuthenticated = false;
                    Logger.LogWarning("Xiaomi earbuds rejected our auth answer");
                }
            }
            catch (TimeoutException)
            {
                // No verdict arrived; keep the answer we offered rather than refuse a link that answered us.
                Logger.LogInformation("Xiaomi earbuds sent no auth verdict; continuing");
            }
            return;
        }

        Logger.LogWarning("Xiaomi auth answer did not verify; later commands may be refused");
    }

    /// <summary>
    /// Succeeds only when an OK reply parses as target info. Applying the info happens in
    /// OnReceived, before this returns.
    /// </summary>
    private async Task<bool> ReadTargetInfoAsync(CancellationToken cancellationToken)
    {
        var frame = new XiaomiFrame(
            XiaomiProtocol.Flags, XiaomiProtocol.TargetInfoOpCode, NextSequence(),
            [.. XiaomiProtocol.TargetInfoQueryPayload]);
        return await RequestAsync(frame,
            f => f.OpCode == XiaomiProtocol.TargetInfoOpCode && f.Status == XiaomiStatus.OK && XiaomiProtocol.TryParseTargetInfo(f.Payload, out _),
            RequestTimeout, cancellationToken).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Returns null when the channel refuses the write or no matching response comes within the
    /// timeout. Throws IOException when the write itself stalls, and lets caller cancellation
    /// propagate.
    /// </summary>
    private async Task<XiaomiFrame?> RequestAsync(
        XiaomiFrame frame, Func<XiaomiFrame, bool> accepts, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Matching needs a response with this request's sequence plus the caller's test. A stray
        // frame that reuses the sequence but has another opcode is therefore not taken.
        var waiter = new Waiter(
            f => f.IsResponse && f.Sequence == frame.Sequence && accepts(f),
            new TaskCompletionSource<XiaomiFrame>(TaskCreationOptions.RunContinuationsAsynchronously));
        // Registered before writing so that a response arriving while WriteAsync is still pending
        // is not lost.
        lock (_gate) _waiters.Add(waiter);
        try
        {
            // The write has its own bound, separate from the response timeout, and is linked with
            // the caller's token so either can stop it.
            using var writeTimeout = new CancellationTokenSource(WriteTimeout, Context.Time);
            using var writeCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, writeTimeout.Token);
            try
            {
                if (!await WriteAsync(frame.Encode(), writeCancellation.Token).ConfigureAwait(false))
                    return null; // the channel is gone — no amount of waiting will change that
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested
                                                       && writeTimeout.IsCancellationRequested)
            {
                // The channel accepted no bytes within the bound. End this session deterministically: no
                // response is being accepted, and later sends must see the channel as closed instead of
                // racing against another stalled write in the same underlying stream.
                EndSession();
                Logger.LogWarning(
                    "Xiaomi write timed out: opcode {Opcode:X2}, sequence {Sequence}",
                    frame.OpCode, frame.Sequence);
                throw new IOException("Xiaomi control write timed out; the session must be reopened.", ex);
            }

            // Caller cancellation is not caught here, so it reaches SerializedAsync, which turns
            // it into a Cancelled result.
            return await waiter.Completion.Task.WaitAsync(timeout, Context.Time, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            // Always runs. After a timeout, cancellation or failed write, this is the only
            // removal; after a delivery it does nothing, because OnReceived already removed the
            // waiter.
            lock (_gate) _waiters.Remove(waiter);
        }
    }

    /// <summary>
    /// Hands out numbers 0x90 through 0xFF and then starts over at 0x90, so 112 values cycle. For
    /// example 0xFE, then 0xFF, then 0x90.
    /// </summary>
    private byte NextSequence()
    {
        lock (_gate)
        {
            byte value = _sequence;
            _sequence = (byte)(_sequence == 0xFF ? 0x90 : _sequence + 1); // spec 3.5 excludes 0x80–0x8F
            return value;
        }
    }

    /// <summary>
    /// Discovery probes every id, and any id that answers with a valid value becomes confirmed
    /// through ApplyConfig. A refresh reads only the confirmed ids, which skips ids the model
    /// lacks.
    /// </summary>
    private async Task ReadFeaturesAsync(bool discover, CancellationToken ct)
    {
        foreach (ushort id in FeatureIds)
        {
            // The read's return value is ignored here. The store changes when the response passes
            // through OnReceived.
            if (discover || _profile.HasConfig(id))
                await ReadValueAsync(id, discover ? ProbeTimeout : RequestTimeout, ct).ConfigureAwait(false);
        }
        if (discover || _profile.HasConfig(XiaomiProtocol.WearDetectionDeviceApiId))
            await ReadWearDetectionAsync(discover ? ProbeTimeout : RequestTimeout, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by query responses and unsolicited change frames. Only the stamped source differs:
    /// Read or DeviceReport.
    /// </summary>
    private void ApplyFeatures(XiaomiFrame frame)
    {
        if (frame.OpCode is not (XiaomiProtocol.ConfigQueryOpCode or XiaomiProtocol.ConfigChangedOpCode)
            || !XiaomiConfigCodec.TryParse(frame.Payload, out var values))
            return;

        foreach (var (id, value) in values)
        {
            bool reported = frame.OpCode == XiaomiProtocol.ConfigChangedOpCode;
            ApplyConfig(id, value, reported ? StateSource.Event : StateSource.Read);
        }
    }

    /// <summary>
    /// Accepted shapes per id. For example, noise control [1, 5] passes, while [3, 0] or a one-byte
    /// value fails. Prompt volume needs four bytes with the first in 1–10, the third 10 and the
    /// fourth 1. Unknown ids never pass.
    /// </summary>
    private static bool IsValid(ushort id, byte[] value)
    {
        if (value.Length == 1 && value[0] == 0xFF)
            return false; // A probed range can still contain unsupported `0xFF` entries (spec 4.5).
        return id switch
        {
            XiaomiProtocol.NoiseControlId => value is [<= 2, <= 31],
            XiaomiProtocol.EqualizerPresetId => value is [<= 31],
            XiaomiProtocol.DualConnectionId or XiaomiProtocol.WearDetectionId
                or XiaomiProtocol.NoiseControlSwitchId or XiaomiProtocol.GamingModeId => value is [<= 1],
            XiaomiProtocol.SpatialAudioId => value is [_],
            XiaomiProtocol.WearDetectionStatusId => value is [<= 15],
            XiaomiProtocol.GesturesId => XiaomiGestures.TryParse(value, out _),
            XiaomiProtocol.CustomEqualizerId => XiaomiCustomCurve.TryParse(value, out _),
            XiaomiProtocol.PromptVolumeId => value is [>= 1 and <= 10, _, 10, 1],
            _ => false,
        };
    }

    private void ApplyConfig(ushort id, byte[] value, StateSource source)
    {
        // An invalid value changes neither the cache nor the profile, so an unsupported probe
        // result never marks a feature present.
        if (!IsValid(id, value))
            return;
        lock (_gate)
        {
            // Stored as a copy so that later changes to the caller's array cannot alter the cache.
            _configValues[id] = [.. value];
            _profile = _profile.WithConfig(id);
        }
        var profile = _profile;

        Store.TryUpdate(DeviceId, s =>
        {
            var next = s with { Profile = profile, LastUpdateSource = source };
            switch (id)
            {
                case XiaomiProtocol.NoiseControlId:
                case XiaomiProtocol.NoiseControlSwitchId:
                    // Either noise id rebuilds noise state from both cached values, whichever of
                    // the two arrived last.
                    return NoiseState(next, source);
                case XiaomiProtocol.EqualizerPresetId:
                    next = next with { Equalizer = Observed.From(new EqualizerState($"xiaomi-{value[0]}", value[0]), Now, source) };
                    // A preset change also refreshes the custom curve's selected flag, because
                    // that flag depends on the preset value.
                    return CustomSelection(next);
                case XiaomiProtocol.CustomEqualizerId:
                    return CustomSelection(next);
                case XiaomiProtocol.GamingModeId:
                    // Toggle changes build on s.Toggles, the state passed in. Only one toggle
                    // changes and the rest stay as they were.
                    return next with { Toggles = s.Toggles.SetItem(DeviceToggle.GamingMode, Observed.From(value[0] == 1, Now, source)) };
                case XiaomiProtocol.DualConnectionId:
                    return next with { Toggles = s.Toggles.SetItem(DeviceToggle.DualDeviceConnection, Observed.From(value[0] == 1, Now, source)) };
                case XiaomiProtocol.WearDetectionId:
                    return next with { Toggles = s.Toggles.SetItem(DeviceToggle.InEarDetection, Observed.From(value[0] == 1, Now, source)) };
                case XiaomiProtocol.SpatialAudioId:
                    return next with
                    {
                        Spatial = Observed.From(
                            (value[0] & 0x01) == 0 ? SpatialAudioMode.Off
                            : (value[0] & 0x08) != 0 ? SpatialAudioMode.HeadTracking
                            : SpatialAudioMode.Fixed,
                            Now, source),
                    };
                case XiaomiProtocol.PromptVolumeId:
                    return next with { PromptVolume = Observed.From<int>(value[0], Now, source) };
                case XiaomiProtocol.WearDetectionStatusId:
                    return next with
                    {
                        Wear = Observed.From(new WearStatus(
                            (value[0] & 0x08) != 0,
                            (value[0] & 0x04) != 0,
                            (value[0] & 0x02) != 0,
                            (value[0] & 0x01) != 0,
                            null), Now, source),
                    };
                case XiaomiProtocol.GesturesId:
                    if (XiaomiGestures.TryParse(value, out var gestures))
                        return next with { KeyFunctions = Observed.From(XiaomiGestures.ToKeyFunctions(gestures), Now, source) };
                    // An unparseable gesture value leaves key functions unchanged but still stamps
                    // profile and source.
                    break;
            }
            return next;
        });
    }

    /// <summary>
    /// Mode byte 1 means On and 2 means Transparency; any other byte means Off. Returns the state
    /// unchanged until the main noise value has been cached, even if the switch value came first.
    /// </summary>
    private DeviceState NoiseState(DeviceState state, StateSource source)
    {
        byte[]? option, adaptive;
        lock (_gate)
        {
            _configValues.TryGetValue(XiaomiProtocol.NoiseControlId, out option);
            _configValues.TryGetValue(XiaomiProtocol.NoiseControlSwitchId, out adaptive);
        }
        if (option is null)
            return state;
        var mode = option[0] switch { 0x01 => NoiseControlMode.NoiseCancellation, 0x02 => NoiseControlMode.Transparency, _ => NoiseControlMode.Off };
        if (mode == NoiseControlMode.NoiseCancellation && adaptive is [1] && _profile.HasAdaptiveAnc)
            // The adaptive switch on top of ANC means adaptive, not the bare level.
            return state with { NoiseControl = Observed.From<NoiseControlState>(new(NoiseControlMode.Adaptive, null), Now, source) };
        // Both Off and Transparency get the "ambient" prefix. For example, [1, 5] gives "nc-5" and
        // [2, 3] gives "ambient-3". The level stays null unless the profile lists that exact
        // option for the mode.
        string? level = $"{(mode == NoiseControlMode.NoiseCancellation ? "nc" : "ambient")}-{option[1]}";
        string? selected = _profile.NoiseControlOptions.Any(o => o.Mode == mode && o.LevelId == level) ? level : null;
        return state with { NoiseControl = Observed.From(new NoiseControlState(mode, selected), Now, source) };
    }

    /// <summary>
    /// Produces a single custom slot, marked selected when the preset value equals the slot id. The
    /// entry is always stamped Read, whatever source triggered the rebuild.
    /// </summary>
    private DeviceState CustomSelection(DeviceState state)
    {
        byte[]? curve, preset;
        lock (_gate)
        {
            _configValues.TryGetValue(XiaomiProtocol.CustomEqualizerId, out curve);
            _configValues.TryGetValue(XiaomiProtocol.EqualizerPresetId, out preset);
        }
        if (curve is null || !_profile.HasCustomEqualizer || !XiaomiCustomCurve.TryParse(curve, out var parsed))
            return state;
        var custom = new CustomEqualizer(
            XiaomiProtocol.CustomEqualizerSlotId, parsed.Name, parsed.MinGain, parsed.MaxGain,
            preset is [XiaomiProtocol.CustomEqualizerSlotId], parsed.Bands);
        return state with { CustomEqualizers = Observed.From<IReadOnlyList<CustomEqualizer>>([custom], Now, StateSource.Read) };
    }

    /// Sends a read and returns the accepted value.
    private async Task<byte[]?> ReadValueAsync(ushort id, TimeSpan timeout, CancellationToken ct)
    {
        var frame = new XiaomiFrame(XiaomiProtocol.Flags, XiaomiProtocol.ConfigQueryOpCode, NextSequence(),
            XiaomiConfigCodec.ReadPayload([id]));
        var response = await RequestAsync(frame, f => f.OpCode == XiaomiProtocol.ConfigQueryOpCode,
            timeout, ct).ConfigureAwait(false);
        return response is { Status: XiaomiStatus.OK }
               && XiaomiConfigCodec.TryParse(response.Payload, out var values)
               && values.TryGetValue(id, out byte[]? value)
            ? value
            : null;
    }

    private Task<byte[]?> ReadValueAsync(ushort id, CancellationToken ct)
        => ReadValueAsync(id, RequestTimeout, ct);

    /// <summary>
    /// A type-10 record holding one byte of 0 or 1 confirms the device-side wear-detection API. The
    /// byte drives AutomaticEarbudSwitching, which is on when the byte is 0.
    /// </summary>
    private void ApplyRunInfo(byte[] payload)
    {
        foreach (var (type, value) in XiaomiProtocol.ParseInfoRecords(payload))
        {
            if (type == XiaomiProtocol.WearDetectionRecord && value is { Length: 1 } && value[0] <= 1)
            {
                lock (_gate) _profile = _profile.WithConfig(XiaomiProtocol.WearDetectionDeviceApiId);
                var profile = _profile;
                Store.TryUpdate(DeviceId, s => s with
                {
                    Profile = profile,
                    Toggles = s.Toggles.SetItem(DeviceToggle.AutomaticEarbudSwitching, Observed.From(value[0] == 0, Now, StateSource.Read)),
                    LastUpdateSource = StateSource.Read,
                });
            }
        }
    }

    /// <summary>
    /// Uses the same record rule as ApplyRunInfo. Returns true when the record is 0, false when it
    /// is 1, and null when the reply is missing, refused, or has no such record.
    /// </summary>
    private async Task<bool?> ReadWearDetectionAsync(TimeSpan timeout, CancellationToken ct)
    {
        var frame = new XiaomiFrame(XiaomiProtocol.Flags, XiaomiProtocol.RunInfoQueryOpCode, NextSequence(),
            [.. XiaomiProtocol.RunInfoWearQueryPayload]);
        var response = await RequestAsync(frame, f => f.OpCode == XiaomiProtocol.RunInfoQueryOpCode,
            timeout, ct).ConfigureAwait(false);
        if (response?.Status != XiaomiStatus.OK)
            return null;
        foreach (var (type, value) in XiaomiProtocol.ParseInfoRecords(response.Payload))
        {
            if (type == XiaomiProtocol.WearDetectionRecord && value is { Length: 1 } && value[0] <= 1)
                return value[0] == 0; // 0x00 means enabled on this model family
        }
        return null;
    }

    /// <summary>
    /// Refusal is decided only by a non-OK ack. An ack that never arrives within one second also
    /// yields null, and the readback then settles the outcome.
    /// </summary>
    private async Task<CommandResult?> SendWriteAsync(byte opCode, byte[] payload, CancellationToken ct)
    {
        var frame = new XiaomiFrame(XiaomiProtocol.Flags, opCode, NextSequence(), payload);
        var response = await RequestAsync(frame, f => f.OpCode == opCode, AckTimeout, ct).ConfigureAwait(false);
        // Checked after the request because a write timeout inside RequestAsync ends the session.
        // A channel that closed for any other reason is reported here the same way.
        if (Closed.IsCompleted)
            return new CommandResult(CommandStatus.NotConnected);
        return response is { Status: not XiaomiStatus.OK } failed
            ? new CommandResult(CommandStatus.Rejected, $"The earbuds refused the setting (status {failed.Status}).")
            : null; // null means nothing was refused in time — the readback decides success
    }

    /// <summary>
    /// The default check is byte-for-byte equality between the value written and the value read
    /// back.
    /// </summary>
    private Task<CommandResult> WriteConfirmedAsync(ushort id, byte[] value, CancellationToken ct)
        => WriteConfirmedAsync(id, value, actual => actual.AsSpan().SequenceEqual(value), ct);

    private async Task<CommandResult> WriteConfirmedAsync(
        ushort id, byte[] value, Func<byte[], bool> matches, CancellationToken ct)
    {
        // Only ids seen with a valid value on this device may be written.
        if (!_profile.HasConfig(id))
            return NotSupported($"Config {id} has not been confirmed on this device.");
        var result = await SendWriteAsync(XiaomiProtocol.ConfigWriteStandardOpCode,
            XiaomiConfigCodec.WritePayload(id, value), ct).ConfigureAwait(false);
        if (result is null)
        {
            // Success means accepted by the device — read the value back before claiming it (spec 4.6).
            byte[]? actual = await ReadValueAsync(id, ct).ConfigureAwait(false);
            // Guards against the device having changed or disconnected during the readback, which
            // would make the result meaningless for this controller.
            if (Store.Current.Device?.DeviceId != DeviceId)
                return CommandResult.NotConnected;
            result = actual is null ? new CommandResult(CommandStatus.Timeout, "No fresh readback after write.")
                : matches(actual) ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "The device kept a different value.");
            // A readback that kept a different value is stored as a plain Read, so the state shows
            // what the device actually holds.
            if (actual is not null)
                ApplyConfig(id, actual, result.IsSuccess ? StateSource.WriteConfirmed : StateSource.Read);
        }
        Report(result);
        return result;
    }

    /// <summary>
    /// Clears LastError on success and records status and detail otherwise. It copies the state and
    /// sets the error on the copy, leaving the original untouched.
    /// </summary>
    private void Report(CommandResult result) =>
        Store.TryUpdate(DeviceId, s =>
        {
            return s with
            {
                LastError = result.IsSuccess ? null
                    : new DeviceError(result.Detail ?? result.Status.ToString(), result.Status, Now),
            };
        });

    /// <summary>
    /// The entered flag makes sure the semaphore is released only if it was acquired. Cancellation
    /// during the wait or during the action becomes a Cancelled result instead of an exception.
    /// </summary>
    private async Task<CommandResult> SerializedAsync(
        Func<CancellationToken, Task<CommandResult>> action, CancellationToken ct)
    {
        bool entered = false;
        try
        {
            await _operations.WaitAsync(ct).ConfigureAwait(false);
            entered = true;
            if (Closed.IsCompleted)
                return CommandResult.NotConnected;
            return await action(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new CommandResult(CommandStatus.Cancelled);
        }
        catch (IOException)
        {
            // A stalled write has already ended the session inside RequestAsync.
            Report(CommandResult.NotConnected);
            return CommandResult.NotConnected;
        }
        finally
        {
            if (entered)
                _operations.Release();
        }
    }

    /// <summary>
    /// Auto play/pause and dual connection go straight to WriteConfirmedAsync, which still refuses
    /// any id not yet confirmed on this device.
    /// </summary>
    public override Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken cancellationToken)
        => SerializedAsync(async ct => toggle switch
        {
            DeviceToggle.GamingMode when _profile.HasGamingMode
                => await WriteConfirmedAsync(XiaomiProtocol.GamingModeId, [(byte)(enabled ? 1 : 0)], ct).ConfigureAwait(false),
            DeviceToggle.InEarDetection
                => await WriteConfirmedAsync(XiaomiProtocol.WearDetectionId, [(byte)(enabled ? 1 : 0)], ct).ConfigureAwait(false),
            DeviceToggle.AutomaticEarbudSwitching
                => await SetWearDetectionCoreAsync(enabled, ct).ConfigureAwait(false),
            DeviceToggle.DualDeviceConnection
                => await WriteConfirmedAsync(XiaomiProtocol.DualConnectionId, [(byte)(enabled ? 1 : 0)], ct).ConfigureAwait(false),
            _ => NotSupported(toggle.ToString()),
        }, cancellationToken);

    /// <summary>
    /// Uses the run-info opcode pair instead of config writes. Its readback response also passes
    /// through ApplyRunInfo, so the toggle shows the read value even when this command fails.
    /// </summary>
    private async Task<CommandResult> SetWearDetectionCoreAsync(bool enabled, CancellationToken ct)
    {
        if (!_profile.HasConfig(XiaomiProtocol.WearDetectionDeviceApiId))
            return NotSupported(DeviceToggle.AutomaticEarbudSwitching.ToString());
        var result = await SendWriteAsync(XiaomiProtocol.WearDetectionSetOpCode,
            XiaomiProtocol.WearDetectionPayload(enabled), ct).ConfigureAwait(false);
        if (result is null)
        {
            bool? actual = await ReadWearDetectionAsync(RequestTimeout, ct).ConfigureAwait(false);
            if (Store.Current.Device?.DeviceId != DeviceId)
                return CommandResult.NotConnected;
            result = actual is null ? new CommandResult(CommandStatus.Timeout, "No fresh readback after write.")
                : actual == enabled ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "The device kept a different value.");
            if (result.IsSuccess)
                Store.TryUpdate(DeviceId, s => s with
                {
                    Toggles = s.Toggles.SetItem(DeviceToggle.AutomaticEarbudSwitching, Observed.From(enabled, Now, StateSource.WriteConfirmed)),
                    LastUpdateSource = StateSource.WriteConfirmed,
                });
        }
        Report(result);
        return result;
    }

    public override Task<CommandResult> SetNoiseControlAsync(
        NoiseControlState target, CancellationToken cancellationToken)
        => SerializedAsync(async ct =>
        {
            // An option can only be requested when the buds advertise it — never by assuming every model
            // offers every level (spec 4.5).
            if (!_profile.NoiseControlOptions.Any(o => o.Matches(target)))
                return NotSupported("This noise option is not published for the connected model.");
            // The current [mode, level] pair is read first, because both the adaptive path and the
            // level fallback depend on it.
            byte[]? current = await ReadValueAsync(XiaomiProtocol.NoiseControlId, ct).ConfigureAwait(false);
            if (current is not { Length: 2 })
                return new CommandResult(CommandStatus.Timeout);

            // Adaptive ANC is the adaptive switch on top of ANC, so the buds are put into ANC first.
            if (target.Mode == NoiseControlMode.Adaptive)
            {
                // Keeps the current level while switching to ANC, so only the mode changes before
                // the adaptive switch is set.
                if (current[0] != XiaomiProtocol.NoiseControlOn)
                {
                    var clearing = await WriteConfirmedAsync(XiaomiProtocol.NoiseControlId, [XiaomiProtocol.NoiseControlOn, current[1]], ct).ConfigureAwait(false);
                    if (!clearing.IsSuccess)
                        return clearing;
                }
                return await WriteConfirmedAsync(XiaomiProtocol.NoiseControlSwitchId, [1], ct).ConfigureAwait(false);
            }

            byte mode = target.Mode switch
            {
                NoiseControlMode.NoiseCancellation => XiaomiProtocol.NoiseControlOn,
                NoiseControlMode.Transparency => XiaomiProtocol.NoiseControlTransparency,
                _ => XiaomiProtocol.NoiseControlOff,
            };
            // Level comes from the target's level id suffix first, then from the current level if
            // the mode is unchanged, then from the first advertised level for the mode, and
            // finally from the current level.
            byte level = 0;
            if (target.LevelId is { } selected)
            {
                // Takes the text after the last hyphen. For example, "nc-5" gives 5, and
                // "ambient-x" fails and is refused.
                if (!byte.TryParse(selected[(selected.LastIndexOf('-') + 1)..], out level))
                    return NotSupported("Unknown noise level.");
            }
            else if (current[0] == mode)
            {
                level = current[1];
            }
            else
            {
                // For example, target Transparency with no level, current mode On at level 4, and
                // "ambient-2" listed first: the level becomes 2.
                var available = _profile.NoiseControlOptions.FirstOrDefault(o => o.Mode == target.Mode && o.LevelId is not null);
                if (available?.LevelId is { } firstLevel)
                    _ = byte.TryParse(firstLevel[(firstLevel.LastIndexOf('-') + 1)..], out level);
                else
                    level = current[1];
            }

            // Clearing adaptive needs its own write to zero — the level write alone is not observed.
            if (mode == XiaomiProtocol.NoiseControlOn && _profile.HasAdaptiveAnc
                && await ReadValueAsync(XiaomiProtocol.NoiseControlSwitchId, ct).ConfigureAwait(false) is [1])
            {
                var clearing = await WriteConfirmedAsync(XiaomiProtocol.NoiseControlSwitchId, [0], ct).ConfigureAwait(false);
                if (!clearing.IsSuccess)
                    return clearing;
            }
            return await WriteConfirmedAsync(XiaomiProtocol.NoiseControlId, [mode, level], ct).ConfigureAwait(false);
        }, cancellationToken);

    public override Task<CommandResult> SetEqualizerPresetAsync(
        string presetId, CancellationToken cancellationToken)
        => SerializedAsync(ct =>
        {
            // Only listed ids are accepted. The first seven characters are the "xiaomi-" prefix
            // that ApplyConfig builds, so "xiaomi-3" writes 3.
            if (_profile.EqualizerPresets.Any(p => p.Id == presetId)
                && byte.TryParse(presetId[7..], out byte value))
            {
                return WriteConfirmedAsync(XiaomiProtocol.EqualizerPresetId, [value], ct);
            }
            return Task.FromResult(NotSupported("EQ preset is not listed for this model."));
        }, cancellationToken);

    /// <summary>
    /// Selecting custom EQ writes the slot id into the preset config, which is the value
    /// CustomSelection checks to mark the slot selected.
    /// </summary>
    public override Task<CommandResult> SelectCustomEqualizerAsync(int id, CancellationToken cancellationToken = default)
        => SerializedAsync(ct => id == XiaomiProtocol.CustomEqualizerSlotId && _profile.HasCustomEqualizer
            ? WriteConfirmedAsync(XiaomiProtocol.EqualizerPresetId, [XiaomiProtocol.CustomEqualizerSlotId], ct)
            : Task.FromResult(NotSupported("Custom EQ")), cancellationToken);

    public override Task<CommandResult> SaveCustomEqualizerAsync(
        CustomEqualizer preset, CancellationToken cancellationToken = default)
        => SerializedAsync(async ct =>
        {
            if (preset.Id != XiaomiProtocol.CustomEqualizerSlotId || !_profile.HasCustomEqualizer)
                return NotSupported("Custom EQ");
            // The curve stored on the device gives the name, band frequencies and gain limits that
            // the request is checked against.
            byte[]? current = await ReadValueAsync(XiaomiProtocol.CustomEqualizerId, ct).ConfigureAwait(false);
            if (current is null || !XiaomiCustomCurve.TryParse(current, out var parsed))
                return new CommandResult(CommandStatus.Timeout, "The custom EQ could not be read.");
            // Band count and frequencies are fixed by the device's own curve — never assumed (spec 4.5):
            // only gains within its declared range change.
            if (preset.Name != parsed.Name)
                return NotSupported("Renaming the custom EQ");
            if (preset.Bands.Count != parsed.Bands.Count
                || preset.Bands.Zip(parsed.Bands).Any(p => p.First.FrequencyHz != p.Second.FrequencyHz)
                || preset.Bands.Any(b => b.Gain < parsed.MinGain || b.Gain > parsed.MaxGain))
            {
                return NotSupported("This band layout or gain");
            }
            // Success is judged with SameBands on the parsed readback, not by comparing the
            // written bytes.
            return await WriteConfirmedAsync(XiaomiProtocol.CustomEqualizerId, XiaomiCustomCurve.SaveValue(preset.Bands),
                actual => XiaomiCustomCurve.TryParse(actual, out var c) && c.SameBands(preset.Bands), ct)
                .ConfigureAwait(false);
        }, cancellationToken);

    public override Task<CommandResult> SetSpatialAudioAsync(
        SpatialAudioMode mode, CancellationToken cancellationToken = default)
        => SerializedAsync(async ct =>
        {
            if (mode is not (SpatialAudioMode.Off or SpatialAudioMode.Fixed or SpatialAudioMode.HeadTracking))
                return NotSupported("Spatial mode");
            // The state bits are undocumented — a fresh read keeps what the device last said and
            // varies only the bits understood.
            byte[]? current = await ReadValueAsync(XiaomiProtocol.SpatialAudioId, ct).ConfigureAwait(false);
            if (current is not { Length: 1 })
                return NotSupported("Spatial audio was not reported by the device.");
            // Clears bits 0 and 3 and keeps the rest as read. For example, current 0x0B becomes
            // 0x02, and choosing Fixed then writes 0x03.
            byte value = (byte)(current[0] & ~0b1001);
            if (mode != SpatialAudioMode.Off)
                value |= 0b0001;
            if (mode == SpatialAudioMode.HeadTracking)
                value |= 0b1000;
            return await WriteConfirmedAsync(XiaomiProtocol.SpatialAudioId, [value], ct).ConfigureAwait(false);
        }, cancellationToken);

    public override Task<CommandResult> SetPromptVolumeAsync(
        int level, CancellationToken cancellationToken = default)
        => SerializedAsync(ct =>
        {
            if (level is < 1 or > 10)
                return Task.FromResult(NotSupported("Prompt volume must be 1–10."));
            // One byte is written, but the readback is four bytes, so only its first byte is
            // compared. For example, level 7 writes [7] and accepts a readback of [7, x, 10, 1].
            return _profile.HasConfig(XiaomiProtocol.PromptVolumeId)
                ? WriteConfirmedAsync(XiaomiProtocol.PromptVolumeId, [(byte)level],
                    actual => actual is [var echoed, _, _, _] && echoed == level, ct)
                : Task.FromResult(NotSupported("Prompt volume bounds are unknown."));
        }, cancellationToken);

    public override Task<CommandResult> SetKeyFunctionAsync(
        KeyFunction assignment, CancellationToken cancellationToken = default)
        => SerializedAsync(async ct =>
        {
            // Only touch gestures on the left or right bud qualify, and only for an action kind
            // and function the gesture tables allow for this model.
            if (!_profile.HasGestures || assignment.Button != 0 || assignment.Side is not (EarSide.Left or EarSide.Right)
                || XiaomiGestures.KindOf(assignment.Action) is not { } kind
                || !XiaomiGestures.Functions(assignment.Action, _profile.HasNoiseControl).Contains(assignment.Function))
            {
                return NotSupported("This gesture assignment");
            }
            byte[]? current = await ReadValueAsync(XiaomiProtocol.GesturesId, ct).ConfigureAwait(false);
            if (current is null || !XiaomiGestures.TryParse(current, out var assignments))
                return new CommandResult(CommandStatus.Timeout, "The gestures could not be read.");
            // The buds' current gesture table decides which kinds can be written. A kind the buds
            // do not report is refused before any write.
            if (!assignments.ContainsKey(kind))
                return NotSupported("This gesture is not reported by the earbuds.");
            // Confirmation checks only the side that was changed, inside the changed kind.
            return await WriteConfirmedAsync(XiaomiProtocol.GesturesId,
                XiaomiGestures.WriteValue(kind, assignment.Side, assignment.Function),
                actual => XiaomiGestures.TryParse(actual, out var c) && c.TryGetValue(kind, out var pair)
                          && (assignment.Side == EarSide.Left ? pair.Left : pair.Right) == assignment.Function, ct).ConfigureAwait(false);
        }, cancellationToken);

    public override Task<CommandResult> FindEarbudsAsync(
        bool ring, CancellationToken cancellationToken = default)
        => SerializedAsync(async ct =>
        {
            if (!_profile.HasFind)
                return NotSupported("Find earbuds");
            CommandResult? result = null;
            // Stopping skips the wear check. Ringing first reads the four wear bits: an unreadable
            // value or one above 0x0F gives TimedOut, and either of the two upper bits gives a
            // refusal.
            if (ring)
            {
                // Physically worn earbuds refuse a finding sound (spec 4.6) — checked just before ringing.
                byte[]? worn = await ReadValueAsync(XiaomiProtocol.WearDetectionStatusId, ct).ConfigureAwait(false);
                if (worn is not { Length: 1 } || worn[0] > 0x0F)
                    result = new CommandResult(CommandStatus.Timeout, "The wear state could not be read.");
                else if ((worn[0] & 0x0C) != 0)
                    result = new CommandResult(CommandStatus.Rejected, "find-worn");
            }
            // Sent directly instead of through WriteConfirmedAsync, because there is no readback
            // for ringing. The ack alone decides, and a missing ack means NotConnected or TimedOut
            // depending on the channel.
            result ??= await RequestAsync(new XiaomiFrame(
                    XiaomiProtocol.Flags, XiaomiProtocol.ConfigWriteStandardOpCode, NextSequence(),
                    XiaomiConfigCodec.WritePayload(XiaomiProtocol.FindEarbudsId, [(byte)(ring ? 1 : 0), 0x03])),
                    f => f.OpCode == XiaomiProtocol.ConfigWriteStandardOpCode, RequestTimeout, ct).ConfigureAwait(false) is not { } response
                ? new CommandResult(Closed.IsCompleted ? CommandStatus.NotConnected : CommandStatus.Timeout, "The earbuds did not acknowledge.")
                : response.Status != XiaomiStatus.OK ? new CommandResult(CommandStatus.Rejected, $"The earbuds refused (status {response.Status}).")
                : CommandResult.Ok;
            // A successful ring sets the flag to true and a successful stop sets it to false. A
            // failed ring sets it to false, while a failed stop leaves it as it was.
            bool active = ring && result.IsSuccess;
            if (result.IsSuccess || ring)
                Store.TryUpdate(DeviceId, s => s with { IsFindingEarbuds = active });
            Report(result);
            Logger.LogInformation("Xiaomi find earbuds {Ring}: {Result}", ring, result.Status);
            return result;
        }, cancellationToken);

    /// <summary>
    /// Pairs a frame test with the completion that receives the first frame it accepts.
    /// </summary>
    private sealed record Waiter(
        Func<XiaomiFrame, bool> Accepts,
        TaskCompletionSource<XiaomiFrame> Completion);
}
