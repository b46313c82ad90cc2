/*
 * Drives one earbud connection over a framed request and reply channel. Outgoing commands are
 * encoded by the codec and written. Incoming bytes pass through OnReceived, which splits them into
 * frames, parses their fields, applies them to the shared state store and completes any waiter
 * registered for that command ID. QueryAsync pairs each request with such a waiter and a timeout.
 * ExecuteConfirmedCoreAsync builds on it: it writes a setting optimistically, reads it back until
 * it matches, and otherwise rolls the guess back. Public operations run one at a time through
 * SerializedAsync, while the receive path keeps applying frames.
 */
using System.Collections.Concurrent;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Brands.Huawei;

/// HUAWEI controller. The first command sent identifies the device: a model that answers nothing
/// is reported as unsupported rather than left silent. Commands are confirmed by read-back.
internal sealed class HuaweiDeviceController : BrandControllerBase
{
    /// <summary>
    /// Default wait for a query reply before QueryAsync reports Timeout. Probes in
    /// ProbeFeaturesAsync pass the shorter ProbeTimeout instead, so optional features that never
    /// answer hold up the session less.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(1_500);
    /// <summary>
    /// Pause between writing a setting and both checking the ack waiter and sending the first
    /// read-back; a reply to the set command that arrives after this pause is not checked for an
    /// error.
    /// </summary>
    private static readonly TimeSpan ReadBackDelay = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Each element adds one more read-back: ExecuteConfirmedCoreAsync waits that delay and queries
    /// again while the value is unconfirmed, so two entries allow up to three read-backs in all.
    /// </summary>
    private static readonly TimeSpan[] SettleDelays = { TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Query payloads are sent verbatim through the codec. Several commands share identical bytes,
    /// which does not matter because replies are matched by command ID, not by payload.
    /// </summary>
    private static readonly byte[] BatteryQuery = { 0x01, 0x00, 0x02, 0x00, 0x03, 0x00 };
    private static readonly byte[] AncQuery = { 0x01, 0x00 };
    private static readonly byte[] WearQuery = { 0x01, 0x00 };
    private static readonly byte[] EqQuery = { 0x01,0x00, 0x02,0x00, 0x03,0x00, 0x04,0x00, 0x05,0x00, 0x06,0x00, 0x07,0x00, 0x08,0x00 };
    private static readonly byte[] LowLatencyQuery = { 0x02, 0x00 };
    private static readonly byte[] DualQuery = { 0x01, 0x00 };
    /// <summary>
    /// Sent back whenever a BigData frame carrying field 1 arrives; OnReceived writes it directly
    /// on the receive path, without a waiter.
    /// </summary>
    private static readonly byte[] BigDataReply = { 0x02, 0x01, 0x00 };
    private static readonly byte[] WearStateQuery = { 0x01, 0x00, 0x02, 0x00 };
    private static readonly byte[] DeviceListQuery = { 0x01, 0x00 };
    /// <summary>
    /// Id is matched against field 1 by ParseFeature, and Flag gates the entry on the model. Query
    /// serves as both the probe sent by ProbeFeaturesAsync and the read-back used by SetToggleAsync
    /// and SetHeadMotionTypeAsync.
    /// </summary>
    private static readonly SmartFeature[] SmartFeatureTable =
    {
        new(HuaweiCommands.FeatureAdaptiveVolume, DeviceToggle.AutoVolume, HuaweiSmartFeatures.AdaptiveVolume, new byte[] { 0x01, 0x01, 0x02, 0x02, 0x00 }),
        new(HuaweiCommands.FeatureHeadGestures, DeviceToggle.HeadGestures, HuaweiSmartFeatures.HeadGestures, new byte[] { 0x01, 0x01, 0x0B }),
    };
    /// <summary>
    /// Read-back for spatial audio; ParseSpatial reads its reply as the entry with feature ID 0x18.
    /// </summary>
    private static readonly byte[] SpatialQuery = { 0x01, 0x01, 0x18, 0x02, 0x00, 0x03, 0x00 };

    /// <summary>
    /// These IDs key _waiters and the switch in Apply. LowLatency and LowLatencySet share one
    /// value, so the low-latency toggle's set and read-back use the same ID, and
    /// ExecuteConfirmedCoreAsync registers no separate ack waiter for it.
    /// </summary>
    private static class CommandIds
    {
        public const ushort Battery = 0x0108;
        public const ushort BatteryNotify = 0x0127;
        public const ushort BigData = 0x0A0E;
        public const ushort NoiseChanged = 0x2B03;
        public const ushort NoiseSet = 0x2B04;
        public const ushort WearSet = 0x2B10;
        public const ushort Wear = 0x2B11;
        public const ushort WearState = 0x2B25;
        public const ushort Noise = 0x2B2A;
        public const ushort DualConnectSet = 0x2B2E;
        public const ushort DualConnect = 0x2B2F;
        public const ushort SourceDevice = 0x2B31;
        public const ushort SourceDeviceChanged = 0x2B36;
        public const ushort EqualizerSet = 0x2B49;
        public const ushort Equalizer = 0x2B4A;
        public const ushort LowLatency = 0x2B6C;
        public const ushort LowLatencySet = 0x2B6C;
        public const ushort SmartFeature = 0x2BB4;
    }

    /// <summary>
    /// Feed is only called under _gate, so bytes from overlapping OnReceived calls reach the codec
    /// one chunk at a time.
    /// </summary>
    private readonly IHuaweiFrameCodec _codec;
    /// <summary>
    /// Guards the codec's Feed and _waiters; it is never held while awaiting, applying state or
    /// completing a waiter.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Pending replies per command ID. Several waiters may share an ID, and one matching frame
    /// completes every eligible waiter at once. Empty lists are removed, so the map only holds IDs
    /// that something is waiting on.
    /// </summary>
    private readonly Dictionary<ushort, List<Waiter>> _waiters = new();
    /// <summary>
    /// Set by the receive path once a frame passes IsDeviceProbeResponse, and read by
    /// StartSessionAsync after each probe; volatile so that read sees the write made on the receive
    /// thread.
    /// </summary>
    private volatile bool _responded;
    /// <summary>
    /// Source-device entries collected frame by frame, keyed by device index so the committed list
    /// comes out in index order. Only ApplySourceDevice reads or writes it, on the receive path.
    /// </summary>
    private readonly SortedDictionary<int, (SourceDevice Device, bool IsConnected)> _sources = new();
    /// <summary>
    /// Last reported values of fields 3 and 4 of the head-gesture entry, used by
    /// SetHeadMotionTypeAsync to skip writes and to confirm them; null until a reply carrying both
    /// fields has arrived.
    /// </summary>
    private (byte Left, byte Right)? _headActions;
    // Lets commands that need a read-back (which can take whole seconds) run off the receive path.
    private readonly SemaphoreSlim _operations = new(1, 1);

    public HuaweiDeviceController(IDuplexByteChannel channel, ControllerContext context, HuaweiDeviceProfile profile, IHuaweiFrameCodec codec)
        : base(channel, context)
    {
        Profile = profile;
        _codec = codec;
    }

    /// <summary>
    /// Replaced, never edited in place, each time the device reports something new. Every
    /// replacement is also pushed into the store's device state, so readers see the same profile.
    /// </summary>
    public HuaweiDeviceProfile Profile { get; private set; }
    private HuaweiModel Model => Profile.Model;

    /// <summary>
    /// Sends the battery query first. Only if nothing plausible came back and the model has usable
    /// noise control does it send the noise query. _responded is set by OnReceived, so any
    /// probe-like frame counts, even an unsolicited one. Without one the session is refused by
    /// returning false. Otherwise it refreshes the remaining facets, asks for spatial state
    /// regardless of SpatialConfirmed so a device that answers can enable it, and probes every
    /// smart feature the model advertises.
    /// </summary>
    protected override async Task<bool> StartSessionAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation("Starting HUAWEI session for {Model} ({Protocol} framing)", Model.DisplayName, _codec.Protocol);
        if (Model.PreferredSppChannel != 0)
        {
            Logger.LogDebug("Reference pins RFCOMM channel {Channel}; EncoDeck opens the SPP service via SDP", Model.PreferredSppChannel);
        }
        // The query's result is ignored; success is judged by _responded instead, and a reply
        // carrying an error field does not set it.
        await QueryAsync(CommandIds.Battery, BatteryQuery, cancellationToken).ConfigureAwait(false);
        if (!_responded && Model.NoiseControlUsable)
        {
            await QueryAsync(CommandIds.Noise, AncQuery, cancellationToken).ConfigureAwait(false);
        }
        if (!_responded)
        {
            Logger.LogInformation("No HUAWEI protocol response on the control channel");
            return false;
        }
        // Battery was just queried above, so it is skipped here.
        await RefreshAllAsync(skipBattery: true, cancellationToken).ConfigureAwait(false);
        await QueryAsync(CommandIds.SmartFeature, SpatialQuery, cancellationToken).ConfigureAwait(false);
        await ProbeFeaturesAsync(confirmedOnly: false, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Runs inside SerializedAsync, so a refresh never interleaves with a set-and-confirm
    /// round-trip.
    /// </summary>
    public override Task<CommandResult> RefreshAsync(CancellationToken cancellationToken) =>
        SerializedAsync(RefreshCoreAsync, cancellationToken);

    /// <summary>
    /// Unlike session start, spatial state is only queried once SpatialConfirmed holds, and only
    /// features already in Profile.Toggles are probed. Only the RefreshAllAsync status decides the
    /// result; probe and spatial outcomes are ignored.
    /// </summary>
    private async Task<CommandResult> RefreshCoreAsync(CancellationToken cancellationToken)
    {
        if (Closed.IsCompleted)
        {
            return CommandResult.NotConnected;
        }
        var status = await RefreshAllAsync(skipBattery: false, cancellationToken).ConfigureAwait(false);
        if (Profile.SpatialConfirmed)
        {
            await QueryAsync(CommandIds.SmartFeature, SpatialQuery, cancellationToken).ConfigureAwait(false);
        }
        await ProbeFeaturesAsync(confirmedOnly: true, cancellationToken).ConfigureAwait(false);
        return status is CommandStatus.Success ? CommandResult.Ok : new CommandResult(status, "Refresh: no response from the device.");
    }

    /// <summary>
    /// Queries each facet the model supports one after another, each waiting up to RequestTimeout,
    /// so six unanswered queries take about eighteen seconds. Record keeps only the first failure:
    /// a Timeout on noise followed by a Rejected on wear returns Timeout. If the model supports
    /// no facet and skipBattery is set, nothing is sent and Success is returned.
    /// </summary>
    private async Task<CommandStatus> RefreshAllAsync(bool skipBattery, CancellationToken ct)
    {
        var worst = CommandStatus.Success;
        void Record((HuaweiFrame? Frame, CommandStatus Status) r) { if (r.Status != CommandStatus.Success && worst == CommandStatus.Success) worst = r.Status; }
        if (!skipBattery && Model.RfcommBattery)
        {
            Record(await QueryAsync(CommandIds.Battery, BatteryQuery, ct).ConfigureAwait(false));
        }
        if (Model.NoiseControlUsable)
        {
            Record(await QueryAsync(CommandIds.Noise, AncQuery, ct).ConfigureAwait(false));
        }
        if (Model.WearDetection)
        {
            Record(await QueryAsync(CommandIds.Wear, WearQuery, ct).ConfigureAwait(false));
        }
        if (Model.EqPresets.Count > 0)
        {
            Record(await QueryAsync(CommandIds.Equalizer, EqQuery, ct).ConfigureAwait(false));
        }
        if (Model.LowLatency)
        {
            Record(await QueryAsync(CommandIds.LowLatency, LowLatencyQuery, ct).ConfigureAwait(false));
        }
        if (Model.DualConnect)
        {
            Record(await QueryAsync(CommandIds.DualConnect, DualQuery, ct).ConfigureAwait(false));
        }
        return worst;
    }

    /// <summary>
    /// Runs on the receive path for each chunk of bytes. For every complete frame it may mark the
    /// session as responsive and answers BigData requests. It then collects the waiters the frame
    /// resolves, applies the frame to state, and only after that completes those waiters, so code
    /// resuming after QueryAsync reads the already-updated store.
    /// </summary>
    protected override void OnReceived(ReadOnlySpan<byte> data)
    {
        IReadOnlyList<HuaweiFrame> frames;
        lock (_gate)
        {
            frames = _codec.Feed(data);
        }
        foreach (var frame in frames)
        {
            // A frame whose payload is not well-formed TLV is dropped without touching waiters, so
            // a query waiting for it times out.
            if (!HuaweiWire.TryParseTlv(frame.Payload, out var fields))
            {
                continue;
            }
            var ack = HuaweiWire.IsSuccessAck(fields);
            // Acks and frames with field 0x7F never count as a probe reply; only a plausible
            // battery or noise payload does.
            if (!ack && !fields.ContainsKey(HuaweiCommands.ErrorTlv) && IsDeviceProbeResponse(frame.Command, fields))
            {
                _responded = true;
            }
            Touch();
            // A BigData frame with field 1 is answered at once and neither resolves waiters nor
            // reaches Apply. The write is not awaited, so the receive loop does not block on it.
            if (frame.Command == CommandIds.BigData && fields.ContainsKey(0x01))
            {
                _ = WriteAsync(_codec.Encode(CommandIds.BigData, BigDataReply), CancellationToken.None);
                continue;
            }
            List<Waiter>? resolved = null;
            lock (_gate)
            {
                // A non-ack frame resolves every waiter for the command, ack waiters included, so
                // ExecuteConfirmedCoreAsync can inspect an error reply to its set command.
                if (_waiters.TryGetValue(frame.Command, out var list))
                {
                    // An ACK resolves only a command-confirmation waiter, never a query waiter.
                    resolved = list.FindAll(w => !ack || w.AcceptsAck);
                    list.RemoveAll(w => !ack || w.AcceptsAck);
                    if (list.Count == 0)
                    {
                        _waiters.Remove(frame.Command);
                    }
                }
            }
            try
            {
                if (!ack)
                {
                    // Acks carry no state and are not applied. The source records whether this
                    // frame answered a query (Read) or arrived on its own (Event).
                    Apply(frame, resolved is { Count: > 0 } ? StateSource.Read : StateSource.Event);
                }
            }
            finally
            {
                // Completing the waiters in finally means a throwing Apply still releases them
                // instead of leaving them to time out; RunContinuationsAsynchronously keeps their
                // continuations off this thread.
                if (resolved is not null)
                {
                    foreach (var waiter in resolved)
                    {
                        waiter.Source.TrySetResult(frame);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps one frame to state by command ID, and frames with field 0x7F change nothing. Change
    /// notifications for noise and source devices are not applied directly. Each triggers a fresh
    /// query, written without a waiter, whose reply is applied when it arrives.
    /// </summary>
    private void Apply(HuaweiFrame frame, StateSource source)
    {
        // TryParseTlv already succeeded on this payload in OnReceived, so this parse of the same
        // bytes is expected to succeed too.
        var fields = HuaweiWire.ParseTlv(frame.Payload);
        if (fields.ContainsKey(HuaweiCommands.ErrorTlv))
        {
            return;
        }
        switch (frame.Command)
        {
            case CommandIds.Battery or CommandIds.BatteryNotify:
                ApplyBattery(fields, source);
                break;
            case CommandIds.NoiseChanged:
                // A notice that is not a single byte of at most 2 is ignored. The re-query's reply
                // has no waiter unless a noise query is already pending, so it is normally applied
                // as Event.
                if (Model.NoiseControlUsable && fields.TryGetValue(0x01, out var noiseNotice) && noiseNotice is { Length: 1 } && noiseNotice[0] <= 2)
                {
                    _ = WriteAsync(_codec.Encode(CommandIds.Noise, AncQuery), CancellationToken.None);
                }
                break;
            // When ParseNoise returns null, the when clause falls through without a match and the
            // stored mode is left unchanged.
            case CommandIds.Noise when ParseNoise(fields) is { } noise:
                Store.TryUpdate(DeviceId, state => state with { NoiseControl = Observed.From(noise, Now, source), LastUpdateSource = source });
                break;
            case CommandIds.Wear:
                ApplyToggle(DeviceToggle.InEarDetection, ParseBool(fields, 0x01), source);
                break;
            case CommandIds.WearState:
                ApplyWearState(fields, source);
                break;
            case CommandIds.Equalizer:
                ApplyEqualizer(fields, source);
                break;
            case CommandIds.LowLatency:
                // Low-latency state is read from field 2, while wear and dual-connect use field 1.
                ApplyToggle(DeviceToggle.LowLatency, ParseBool(fields, 0x02), source);
                break;
            case CommandIds.DualConnect:
                ApplyToggle(DeviceToggle.DualDeviceConnection, ParseBool(fields, 0x01), source);
                break;
            // On models without dual connection, source-device frames are ignored entirely.
            case CommandIds.SourceDevice when Model.DualConnect:
                ApplySourceDevice(fields, source);
                break;
            case CommandIds.SourceDeviceChanged when Model.DualConnect:
                _ = WriteAsync(_codec.Encode(CommandIds.SourceDevice, DeviceListQuery), CancellationToken.None);
                break;
            // Both handlers receive every smart-feature payload. Each parses it with its own
            // feature ID and does nothing when the payload describes a different feature.
            case CommandIds.SmartFeature:
                ApplySpatial(frame.Payload, source);
                ApplySmartFeature(frame.Payload, source);
                break;
        }
    }

    /// <summary>
    /// Fills left, right and case in that order from field 2, or only left from field 1. Example:
    /// field 2 = {80, 0, 101} with field 3 = {1} gives left 80% and charging, clears right, and
    /// leaves the case untouched because 101 is over 100. Levels past the third are ignored, and a
    /// part with no charging byte gets a null charging flag.
    /// </summary>
    private void ApplyBattery(Dictionary<byte, byte[]> fields, StateSource source)
    {
        // Per-part levels are authoritative: some models report a placeholder in field 1.
        var perPart = fields.TryGetValue(0x02, out var multiple) && multiple.Length > 0;
        byte[] levels;
        if (perPart)
        {
            levels = multiple;
        }
        else if (fields.TryGetValue(0x01, out var single) && single.Length > 0)
        {
            // A single level always goes to the left part. Because perPart is false, a zero here
            // is stored as 0% rather than cleared.
            levels = new[] { single[0] };
        }
        else
        {
            return;
        }
        var charging = fields.TryGetValue(0x03, out var c) ? c : Array.Empty<byte>();
        Store.TryUpdate(DeviceId, state =>
        {
            var battery = state.Battery;
            var parts = new[] { BatteryComponent.Left, BatteryComponent.Right, BatteryComponent.Case };
            for (var i = 0; i < Math.Min(levels.Length, parts.Length); i++)
            {
                // Levels above 100 are skipped, keeping whatever the store held for that part.
                if (levels[i] <= 100)
                {
                    // Zero on a part means it is absent (typically the case is out of its
                    // compartment). Clear it rather than showing a misleading 0%.
                    if (perPart && levels[i] == 0)
                    {
                        battery = battery.With(parts[i], null);
                    }
                    else
                    {
                        var charge = charging.Length > i ? charging[i] != 0 : (bool?)null;
                        battery = battery.With(parts[i], Observed.From(new BatteryReading(levels[i], charge), Now, source));
                    }
                }
            }
            return state with { Battery = battery, LastUpdateSource = source };
        });
    }

    /// <summary>
    /// Null means the field was missing, empty, or neither 0 nor 1; the stored toggle then keeps
    /// its previous value.
    /// </summary>
    private void ApplyToggle(DeviceToggle toggle, bool? value, StateSource source)
    {
        if (value is not { } on)
        {
            return;
        }
        Store.TryUpdate(DeviceId, state => state with { Toggles = state.Toggles.SetItem(toggle, Observed.From(on, Now, source)), LastUpdateSource = source });
    }

    /// <summary>
    /// Only a first byte of exactly 0 or 1 yields a value; any other byte, an empty value or a
    /// missing field gives null.
    /// </summary>
    private static bool? ParseBool(Dictionary<byte, byte[]> fields, byte type) =>
        fields.TryGetValue(type, out var bytes) && bytes.Length > 0 ? bytes[0] switch { 0 => false, 1 => true, _ => null } : null;

    /// <summary>
    /// Field 1 must carry at least two bytes. The second byte picks the mode, and the first is
    /// matched against the model's level SubMode to find LevelId. Example: {5, 1} gives NoiseCancellation with
    /// the ANC level whose SubMode is 5, or a null LevelId when none matches. Off ignores the first
    /// byte, and any other mode byte returns null. IsDeviceProbeResponse also uses this as its
    /// plausibility test for noise replies.
    /// </summary>
    internal NoiseControlState? ParseNoise(Dictionary<byte, byte[]> fields)
    {
        if (!fields.TryGetValue(0x01, out var value) || value.Length < 2)
        {
            return null;
        }
        var sub = value[0];
        return value[1] switch
        {
            HuaweiCommands.AncModeOff => new NoiseControlState(NoiseControlMode.Off, null),
            HuaweiCommands.AncModeNoiseCancellation => new NoiseControlState(NoiseControlMode.NoiseCancellation, Model.AncLevels.FirstOrDefault(l => l.SubMode == sub)?.LevelId),
            HuaweiCommands.AncModeTransparency => new NoiseControlState(NoiseControlMode.Transparency, Model.TransparencyLevels.FirstOrDefault(l => l.SubMode == sub)?.LevelId),
            _ => null,
        };
    }

    /// <summary>
    /// Needs field 2 with at least one byte, the protocol ID of the active preset. Field 3, when
    /// present, is handed to the profile first. The lookup below then runs against the possibly
    /// revised profile, so presets that revision adds can match in the same frame.
    /// </summary>
    private void ApplyEqualizer(Dictionary<byte, byte[]> fields, StateSource source)
    {
        if (!fields.TryGetValue(0x02, out var active) || active.Length < 1)
        {
            return;
        }
        // The device may report tuning values the catalogue entry has never seen. Learn them for this session.
        if (fields.TryGetValue(0x03, out var refined) && refined.Length > 0)
        {
            var revised = Profile.WithReportedEqualizer(refined);
            // A different reference signals that the profile changed; only then is it replaced and
            // pushed to the store.
            if (!ReferenceEquals(revised, Profile))
            {
                Profile = revised;
                Store.TryUpdate(DeviceId, state => state with { Profile = Profile });
            }
        }
        var id = active[0];
        var preset = Model.EqPresets.FirstOrDefault(p => p.ProtocolId == id);
        // A raw ID becomes a preset only if the model table knows it and the current profile
        // offers it. Otherwise the preset is null while the raw value is kept, so an unknown ID 9
        // is stored as (null, 9).
        var presetId = preset is not null && Profile.EqualizerPresets.Any(p => p.Id == preset.PresetId) ? preset.PresetId : null;
        var eq = new EqualizerState(presetId, id, null);
        Store.TryUpdate(DeviceId, state => state with { Equalizer = Observed.From(eq, Now, source), LastUpdateSource = source });
    }

    /// <summary>
    /// Registers the waiter before writing, so a reply that arrives at once is not missed and
    /// applied as unsolicited. Returns the reply with Success or Rejected. Otherwise it returns
    /// a null frame with NotConnected when the write fails or the channel closes, or with Timeout
    /// when the delay wins. The waiter is always unregistered, which does nothing if OnReceived
    /// already removed it.
    /// </summary>
    private async Task<(HuaweiFrame? Frame, CommandStatus Status)> QueryAsync(ushort command, byte[] payload, CancellationToken ct, TimeSpan? timeout = null)
    {
        var waiter = Register(command, acceptsAck: false);
        try
        {
            if (!await WriteAsync(_codec.Encode(command, payload), ct).ConfigureAwait(false))
            {
                return (null, CommandStatus.NotConnected);
            }
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The delay runs on the context's time provider, and its linked token lets it stop
            // early once a reply or the closure wins.
            var order = new[] { waiter.Task, Task.Delay(timeout ?? RequestTimeout, Context.Time, timeoutSource.Token), Closed };
            var winner = await Task.WhenAny(order).ConfigureAwait(false);
            // Cancelling the linked source stops the pending timer, so it does not outlive the
            // call.
            timeoutSource.Cancel();
            // If the caller's token fired, the delay finished as cancelled and won; this turns
            // that into OperationCanceledException rather than a Timeout result.
            ct.ThrowIfCancellationRequested();
            if (winner == waiter.Task)
            {
                // A reply counts as Success even if its content cannot be applied; only
                // HuaweiWire.IsError on its fields makes it Rejected.
                return (waiter.Task.Result, HuaweiWire.IsError(HuaweiWire.ParseTlv(waiter.Task.Result.Payload)) ? CommandStatus.Rejected : CommandStatus.Success);
            }
            return (null, winner == Closed ? CommandStatus.NotConnected : CommandStatus.Timeout);
        }
        finally
        {
            Unregister(command, waiter);
        }
    }

    /// <summary>
    /// acceptsAck marks a waiter that an ack frame may also complete. Query waiters pass false, so
    /// an ack to some set command cannot satisfy them.
    /// </summary>
    private TaskCompletionSource<HuaweiFrame> Register(ushort command, bool acceptsAck)
    {
        var tcs = new TaskCompletionSource<HuaweiFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (!_waiters.TryGetValue(command, out var list))
            {
                _waiters[command] = list = new List<Waiter>();
            }
            list.Add(new Waiter(tcs, acceptsAck));
        }
        return tcs;
    }

    /// <summary>
    /// Removes by identity of the completion source, so other waiters on the same command stay
    /// registered.
    /// </summary>
    private void Unregister(ushort command, TaskCompletionSource<HuaweiFrame> tcs)
    {
        lock (_gate)
        {
            if (_waiters.TryGetValue(command, out var list) && list.RemoveAll(w => w.Source == tcs) > 0 && list.Count == 0)
            {
                _waiters.Remove(command);
            }
        }
    }

    /// <summary>
    /// Checks the target against the profile's options, translates it into a mode byte and a
    /// sub-mode byte, and hands the write to ExecuteConfirmedAsync.
    /// </summary>
    public override Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken)
    {
        if (!Model.NoiseControlUsable)
        {
            return Task.FromResult(NotSupported("Noise control"));
        }
        var matches = Profile.NoiseControlOptions.Any(o => o.Matches(target));
        // A target without a level is accepted if any option of that mode exists, for example NoiseCancellation
        // with no LevelId when the profile lists only specific ANC levels.
        if (!matches && target.LevelId is null)
        {
            matches = Profile.NoiseControlOptions.Any(o => o.Mode == target.Mode);
        }
        if (!matches)
        {
            return Task.FromResult(CommandResult.Unsupported($"{target.Mode}/{target.LevelId} is not an option on {Model.DisplayName}."));
        }
        byte mode, sub;
        switch (target.Mode)
        {
            case NoiseControlMode.Off:
                mode = HuaweiCommands.AncModeOff;
                sub = 0x00;
                break;
            case NoiseControlMode.NoiseCancellation:
                mode = HuaweiCommands.AncModeNoiseCancellation;
                // When no ANC level matches the target's LevelId, the sub-mode falls back to 0xFF
                // and the write is still sent.
                sub = Model.AncLevels.FirstOrDefault(l => l.LevelId == target.LevelId)?.SubMode ?? 0xFF;
                break;
            case NoiseControlMode.Transparency:
                mode = HuaweiCommands.AncModeTransparency;
                // Models without a transparency level list use their single TransparencySubMode,
                // whatever the target's LevelId.
                sub = Model.TransparencyLevels.Count > 0
                    ? Model.TransparencyLevels.FirstOrDefault(l => l.LevelId == target.LevelId)?.SubMode ?? 0xFF
                    : Model.TransparencySubMode;
                break;
            default:
                return Task.FromResult(NotSupported(target.Mode.ToString()));
        }
        // The optimistic value is tagged OptimisticWrite and confirmation demands a different source,
        // so only a state the device itself reported can confirm it. The level is compared only
        // when the target names one.
        return ExecuteConfirmedAsync(
            name: "noise-control",
            applyOptimistic: s => s with { NoiseControl = Observed.From(target, Now, StateSource.OptimisticWrite) },
            setCommand: CommandIds.NoiseSet,
            setPayload: new byte[] { 0x01, 0x02, mode, sub },
            queryCommand: CommandIds.Noise,
            queryPayload: AncQuery,
            confirmed: s => s.NoiseControl is { } noise && noise.Source != StateSource.OptimisticWrite && noise.Value.Mode == target.Mode
                && (target.LevelId is null || noise.Value.LevelId == target.LevelId),
            cancellationToken: cancellationToken);
    }

    public override Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken cancellationToken)
    {
        // The preset must be both offered by the profile and present in the model table, because
        // the table supplies the protocol ID that is written and later compared.
        var preset = Profile.EqualizerPresets.Any(p => p.Id == presetId) ? Model.EqPresets.FirstOrDefault(p => p.PresetId == presetId) : null;
        if (preset is null)
        {
            return Task.FromResult(Model.EqPresets.Count == 0 ? NotSupported("Equalizer") : CommandResult.Unsupported($"EQ preset {presetId} is not available."));
        }
        return ExecuteConfirmedAsync(
            name: "equalizer",
            applyOptimistic: s => s with { Equalizer = Observed.From(new EqualizerState(presetId, preset.ProtocolId, null), Now, StateSource.OptimisticWrite) },
            setCommand: CommandIds.EqualizerSet,
            setPayload: new byte[] { 0x01, 0x01, preset.ProtocolId },
            queryCommand: CommandIds.Equalizer,
            queryPayload: EqQuery,
            confirmed: s => s.Equalizer is { } eq && eq.Source != StateSource.OptimisticWrite && eq.Value.RawPresetValue == preset.ProtocolId,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Builds the set payload and the read-back for the toggle. The three built-in toggles are
    /// gated by model flags. Smart-feature toggles require that the device has already reported
    /// them into Profile.Toggles. A smart-feature toggle with no table entry, or any other toggle,
    /// falls to the unsupported default.
    /// </summary>
    public override Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken cancellationToken)
    {
        var on = enabled ? (byte)0x01 : (byte)0x00;
        var (supported, command, payload, queryCommand, queryPayload) = toggle switch
        {
            DeviceToggle.InEarDetection => (Model.WearDetection, CommandIds.WearSet, new byte[] { 0x01, 0x01, on }, CommandIds.Wear, WearQuery),
            DeviceToggle.LowLatency => (Model.LowLatency, CommandIds.LowLatencySet, new byte[] { 0x01, 0x01, on }, CommandIds.LowLatency, LowLatencyQuery),
            DeviceToggle.DualDeviceConnection => (Model.DualConnect, CommandIds.DualConnectSet, new byte[] { 0x01, 0x01, on }, CommandIds.DualConnect, DualQuery),
            DeviceToggle.AutoVolume or DeviceToggle.HeadGestures when FeatureFor(toggle) is { } feature =>
                (Profile.Toggles.Contains(toggle), CommandIds.SmartFeature, FeatureWrite(feature.Id, 0x02, on), CommandIds.SmartFeature, feature.Query),
            _ => (false, (ushort)0, Array.Empty<byte>(), (ushort)0, Array.Empty<byte>()),
        };
        if (!supported)
        {
            return Task.FromResult(NotSupported(toggle.ToString()));
        }
        return ExecuteConfirmedAsync(
            name: "toggle:" + toggle,
            applyOptimistic: s => s with { Toggles = s.Toggles.SetItem(toggle, Observed.From(enabled, Now, StateSource.OptimisticWrite)) },
            setCommand: command,
            setPayload: payload,
            queryCommand: queryCommand,
            queryPayload: queryPayload,
            confirmed: s => s.Toggles.TryGetValue(toggle, out var value) && value.Source != StateSource.OptimisticWrite && value.Value == enabled,
            cancellationToken: cancellationToken);
    }

    /// One ordered set-then-read-back per command. The read-back can take whole seconds while the
    /// unit reconnects its own links, so the round-trip runs off the receive thread and concurrent
    /// submissions are serialized rather than interleaved.
    private Task<CommandResult> ExecuteConfirmedAsync(string name, Func<DeviceState, DeviceState> applyOptimistic,
        ushort setCommand, byte[] setPayload, ushort queryCommand, byte[] queryPayload,
        Func<DeviceState, bool> confirmed, CancellationToken cancellationToken) =>
        SerializedAsync(ct => ExecuteConfirmedCoreAsync(name, applyOptimistic, setCommand, setPayload, queryCommand, queryPayload, confirmed, ct), cancellationToken);

    /// <summary>
    /// Applies the optimistic state and records a pending command, then writes the setting. After
    /// ReadBackDelay it checks any ack-waiter reply for an error, then reads back until the
    /// confirmed predicate holds or SettleDelays run out. Whatever the outcome, the pending entry
    /// is removed. On failure, facets still holding an OptimisticWrite value return to their state from
    /// before the command, and LastError is set. Callers must already hold _operations, as
    /// ExecuteConfirmedAsync and SetHeadMotionTypeAsync do.
    /// </summary>
    private async Task<CommandResult> ExecuteConfirmedCoreAsync(string name, Func<DeviceState, DeviceState> applyOptimistic,
        ushort setCommand, byte[] setPayload, ushort queryCommand, byte[] queryPayload,
        Func<DeviceState, bool> confirmed, CancellationToken cancellationToken)
    {
        if (Closed.IsCompleted)
        {
            return CommandResult.NotConnected;
        }
        // The Guid lets the final update remove exactly this entry, even if another entry with the
        // same name is pending.
        var pending = new PendingCommand(Guid.NewGuid(), name, Now);
        DeviceState? before = null;
        // before is captured inside the update, so it is exactly the state the optimistic change
        // was built on, which the rollback restores from.
        Store.TryUpdate(DeviceId, s =>
        {
            before = s;
            return applyOptimistic(s)
                with
            { PendingCommands = s.PendingCommands.Add(pending), LastError = null };
        });

        // When set and query share an ID, no ack waiter is registered and the read-back alone
        // decides. Otherwise the ack waiter catches a reply to the set command.
        var errorWaiter = setCommand == queryCommand ? null : Register(setCommand, acceptsAck: true);
        CommandResult result;
        try
        {
            if (!await WriteAsync(_codec.Encode(setCommand, setPayload), cancellationToken).ConfigureAwait(false))
            {
                result = new CommandResult(CommandStatus.TransportError, $"{name}: control channel error.");
            }
            else
            {
                await Task.Delay(ReadBackDelay, Context.Time, cancellationToken).ConfigureAwait(false);
                // Only a reply already received by this point is inspected; a pending or missing
                // one leaves the decision to the read-back.
                var fields = errorWaiter?.Task is { IsCompletedSuccessfully: true } ? HuaweiWire.ParseTlv(errorWaiter.Task.Result.Payload) : null;
                // A rejected write skips the read-back entirely and goes straight to rollback.
                if (fields is not null && HuaweiWire.IsError(fields))
                {
                    result = new CommandResult(CommandStatus.Rejected, $"Device rejected {name} (error {Convert.ToHexString(fields[HuaweiCommands.ErrorTlv])}).");
                }
                else
                {
                    // The reply to this read-back passes through Apply before the task resumes, so
                    // Store.Current already reflects the device's answer.
                    var (_, status) = await QueryAsync(queryCommand, queryPayload, cancellationToken).ConfigureAwait(false);
                    var confirmedNow = status is CommandStatus.Success && confirmed(Store.Current);
                    foreach (var delay in SettleDelays)
                    {
                        if (confirmedNow || status is not CommandStatus.Success)
                        {
                            break;
                        }
                        // The read-back has just replaced the guess with the device's current
                        // value. Putting the guess back keeps the target visible while settling,
                        // and it means a later confirmation must come from a newer device reply.
                        // Example: the first read-back reports the old value, the guess is
                        // reapplied, a second read-back after 300 ms reports the target, and the
                        // loop ends with Ok.
                        Store.TryUpdate(DeviceId, applyOptimistic);
                        await Task.Delay(delay, Context.Time, cancellationToken).ConfigureAwait(false);
                        (_, status) = await QueryAsync(queryCommand, queryPayload, cancellationToken).ConfigureAwait(false);
                        confirmedNow = status is CommandStatus.Success && confirmed(Store.Current);
                    }
                    // A failed read-back takes precedence. Otherwise, a value that still differs
                    // after all settle delays is reported as Rejected.
                    result = status switch
                    {
                        not CommandStatus.Success => new CommandResult(status, $"{name}: no read-back from the device."),
                        _ when confirmedNow => CommandResult.Ok,
                        _ => new CommandResult(CommandStatus.Rejected, "The device reports a different value."),
                    };
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the write, the delays or QueryAsync lands here, and the rollback
            // below still runs.
            result = new CommandResult(CommandStatus.Cancelled, null);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Command {Name} failed", name);
            // Any other exception is logged and reported as TransportError, carrying its message.
            result = new CommandResult(CommandStatus.TransportError, ex.Message);
        }
        finally
        {
            if (errorWaiter is not null)
            {
                Unregister(setCommand, errorWaiter);
            }
        }
        // Only this round-trip's own optimistic record may be withdrawn or rolled back. A
        // confirmation another command received while this one was settling carries a newer
        // StateSource and overlapping changes for other facets must survive.
        Store.TryUpdate(DeviceId, s =>
        {
            // The pending entry is removed in every outcome.
            var next = s with { PendingCommands = s.PendingCommands.RemoveAll(p => p.Id == pending.Id) };
            if (result.IsSuccess)
            {
                return next;
            }
            if (before is not null)
            {
                // A facet that a device reply replaced during the round-trip no longer carries
                // OptimisticWrite, so it keeps the device value.
                if (next.NoiseControl?.Source == StateSource.OptimisticWrite)
                {
                    next = next with { NoiseControl = before.NoiseControl };
                }
                if (next.Equalizer?.Source == StateSource.OptimisticWrite)
                {
                    next = next with { Equalizer = before.Equalizer };
                }
                foreach (var (toggle, _) in next.Toggles.Where(t => t.Value.Source == StateSource.OptimisticWrite).ToList())
                {
                    // A toggle that was absent before the command is removed rather than left as a
                    // guess.
                    next = next with { Toggles = before.Toggles.TryGetValue(toggle, out var observed) ? next.Toggles.SetItem(toggle, observed) : next.Toggles.Remove(toggle) };
                }
            }
            // The message falls back to the status name when the result carries no detail, as with
            // Cancelled.
            return next with { LastError = new DeviceError(result.Detail ?? result.Status.ToString(), result.Status, Now) };
        });
        Logger.LogInformation("Command {Name} -> {Result}", name, result);
        return result;
    }

    /// <summary>
    /// Returns null for toggles that have no smart-feature entry.
    /// </summary>
    private static SmartFeature? FeatureFor(DeviceToggle toggle) => SmartFeatureTable.FirstOrDefault(f => f.Toggle == toggle);

    /// <summary>
    /// In the TLV layout ParseFeature walks, this is field 1 holding the feature ID, followed by
    /// the given field holding one value byte; (0x0B, 0x03, 1) writes field 3 of the head-gesture
    /// entry as 1.
    /// </summary>
    private static byte[] FeatureWrite(byte feature, byte field, byte value) => new byte[] { 0x01, 0x01, feature, field, 0x01, value };

    /// Sends each supported status bit's own query and lets its response populate its toggle.
    private async Task ProbeFeaturesAsync(bool confirmedOnly, CancellationToken ct)
    {
        foreach (var feature in SmartFeatureTable)
        {
            // At session start, every feature the model flags is probed; on refresh, only those
            // the device has already reported into Profile.Toggles. Probe results are ignored, and
            // replies take effect through Apply.
            if (Model.SmartFeatures.HasFlag(feature.Flag) &&
                (!confirmedOnly || Profile.Toggles.Contains(feature.Toggle)))
            {
                await QueryAsync(CommandIds.SmartFeature, feature.Query, ct, ProbeTimeout).ConfigureAwait(false);
            }
        }
        if (Model.WearState)
        {
            await QueryAsync(CommandIds.WearState, WearStateQuery, ct, ProbeTimeout).ConfigureAwait(false);
        }
        // On refresh, the device list is re-queried only when the store already holds one.
        if (Model.DualConnect && (!confirmedOnly || Store.Current.SourceDevices?.Source is not null))
        {
            await QueryAsync(CommandIds.SourceDevice, DeviceListQuery, ct, ProbeTimeout).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// AcceptsAck is true only for the set-command waiter created in ExecuteConfirmedCoreAsync.
    /// </summary>
    private sealed record Waiter(TaskCompletionSource<HuaweiFrame> Source, bool AcceptsAck);

    private sealed record SmartFeature(byte Id, DeviceToggle Toggle, HuaweiSmartFeatures Flag, byte[] Query);

    /// Applies every advertised feature that appears in a smart-feature payload.
    /// Unmodelled fields in the same response are skipped, not treated as corruption.
    private void ApplySmartFeature(byte[] payload, StateSource source)
    {
        // Each advertised feature is looked up on its own. ParseFeature returns null unless field
        // 1 names that feature, so a payload only updates the entry it describes.
        foreach (var feature in SmartFeatureTable)
        {
            if (!Model.SmartFeatures.HasFlag(feature.Flag))
            {
                continue;
            }
            var fields = ParseFeature(payload, feature.Id);
            // Field 2 must be exactly one byte of 0 or 1. The first such report adds the toggle to
            // the profile, which is what later lets SetToggleAsync and refresh probes accept it.
            if (fields is not null && fields.TryGetValue(0x02, out var v) && v is [0 or 1])
            {
                if (!Profile.Toggles.Contains(feature.Toggle))
                {
                    Profile = Profile.WithReportedToggle(feature.Toggle);
                    Store.TryUpdate(DeviceId, s => s with { Profile = Profile });
                }
                ApplyToggle(feature.Toggle, v[0] == 1, source);
            }
            // Head-gesture actions are read from the same entry even when field 2 is absent or
            // invalid.
            if (feature.Id == HuaweiCommands.FeatureHeadGestures && fields is not null)
            {
                ApplyHeadActions(fields, source);
            }
        }
    }

    /// <summary>
    /// Requires fields 3 and 4 as single bytes from 0 to 2. The pair (1, 2) maps to type 0 and (2,
    /// 1) to type 1. Any other pair, such as (1, 1), clears HeadMotionType while still recording
    /// the raw pair in _headActions.
    /// </summary>
    private void ApplyHeadActions(Dictionary<byte, byte[]> fields, StateSource source)
    {
        if (!fields.TryGetValue(0x03, out var left) || !fields.TryGetValue(0x04, out var right) || left is not [0 or 1 or 2] || right is not [0 or 1 or 2])
        {
            return;
        }
        _headActions = (left[0], right[0]);
        int? type = (left[0], right[0]) switch { (HuaweiCommands.HeadActionAnswer, HuaweiCommands.HeadActionDecline) => 0, (HuaweiCommands.HeadActionDecline, HuaweiCommands.HeadActionAnswer) => 1, _ => null };
        Store.TryUpdate(DeviceId, s => s with
        {
            HeadMotionType = type is { } t ? Observed.From(t, Now, source) : null,
            LastUpdateSource = source,
        });
    }

    /// <summary>
    /// Type 0 writes 1 to field 3 and 2 to field 4, and type 1 the reverse; ApplyHeadActions maps
    /// both back to the same type. Each field is written and confirmed separately, within one
    /// serialized operation.
    /// </summary>
    public override Task<CommandResult> SetHeadMotionTypeAsync(int type, CancellationToken cancellationToken = default)
    {
        if (!Profile.Toggles.Contains(DeviceToggle.HeadGestures) || type is not (0 or 1))
        {
            return Task.FromResult(NotSupported("Head gestures"));
        }
        var nod = type == 0 ? HuaweiCommands.HeadActionAnswer : HuaweiCommands.HeadActionDecline;
        var shake = type == 0 ? HuaweiCommands.HeadActionDecline : HuaweiCommands.HeadActionAnswer;
        var query = FeatureFor(DeviceToggle.HeadGestures)!.Query;
        return SerializedAsync(async ct =>
        {
            foreach (var (field, value) in new[] { ((byte)0x03, nod), ((byte)0x04, shake) })
            {
                // A field already at the wanted value according to _headActions is skipped, so a
                // request that changes nothing sends nothing.
                if (_headActions is (var l, var r) && (field == 0x03 ? l : r) == value)
                {
                    continue;
                }
                // The identity optimistic update leaves nothing to roll back. Confirmation relies
                // on _headActions, which ApplyHeadActions updates from the read-back before
                // QueryAsync returns. ExecuteConfirmedCoreAsync is called directly because this
                // lambda already holds _operations.
                var result = await ExecuteConfirmedCoreAsync(
                    name: "head-motion",
                    applyOptimistic: s => s,
                    setCommand: CommandIds.SmartFeature,
                    setPayload: FeatureWrite(HuaweiCommands.FeatureHeadGestures, field, value),
                    queryCommand: CommandIds.SmartFeature,
                    queryPayload: query,
                    confirmed: _ => _headActions is (var left, var right) && (field == 0x03 ? left : right) == value,
                    cancellationToken: ct).ConfigureAwait(false);
                // The first failure is returned at once; a field 3 write that already succeeded is
                // not undone.
                if (!result.IsSuccess)
                {
                    return result;
                }
            }
            return CommandResult.Ok;
        }, cancellationToken);
    }

    /// <summary>
    /// Each side counts only as a single byte of 0 or 1. A frame where neither side is valid
    /// changes nothing; if only one side is valid, the other is stored as null.
    /// </summary>
    private void ApplyWearState(Dictionary<byte, byte[]> fields, StateSource source)
    {
        bool? Flag(Dictionary<byte, byte[]> f, byte type) => f.TryGetValue(type, out var b) && b is [0 or 1] ? b[0] == 1 : null;
        var left = Flag(fields, 0x01);
        var right = Flag(fields, 0x02);
        if (left is null && right is null)
        {
            return;
        }
        Store.TryUpdate(DeviceId, state => state with
        {
            Wear = Observed.From(new WearStatus(left, right, null, null, null), Now, source),
            LastUpdateSource = source,
        });
    }

    /// Source-device list: field 2 count, 3 device index, 4 MAC, 5 priority,
    /// 7 connected flag, 9 device name.
    private void ApplySourceDevice(Dictionary<byte, byte[]> fields, StateSource source)
    {
        // Field 2 must be a one-byte count. A count of zero clears the collected entries and
        // publishes an empty list with no preferred device.
        if (!fields.TryGetValue(0x02, out var countBytes) || countBytes is not [_])
        {
            return;
        }
        var count = countBytes[0];
        if (count == 0)
        {
            _sources.Clear();
            Store.TryUpdate(DeviceId, state => state with { SourceDevices = Observed.From<IReadOnlyList<SourceDevice>>(Array.Empty<SourceDevice>(), Now, source), PreferredDevice = Observed.From(new PreferredDeviceState(null), Now, source) });
            return;
        }
        // An entry needs a one-byte index below the count and a six-byte address; otherwise the
        // frame is dropped.
        if (!fields.TryGetValue(0x03, out var indexBytes) || indexBytes is not [_] indexByte || indexByte[0] >= count ||
            !fields.TryGetValue(0x04, out var addressBytes) || addressBytes.Length != 6)
        {
            return;
        }
        var index = (int)indexByte[0];
        // Index 0 starts a new list, and held entries at indexes the new count no longer covers
        // also force a restart.
        if (index == 0 || _sources.Keys.Any(k => k >= count))
        {
            _sources.Clear();
        }
        var priority = fields.TryGetValue(0x05, out var p) && p.Length == 1 ? p[0] : (byte)0;
        // The name is decoded as UTF-8 with trailing NULs trimmed; a missing field 9 gives an
        // empty name.
        var name = fields.TryGetValue(0x09, out var n) ? System.Text.Encoding.UTF8.GetString(n).TrimEnd('\0') : string.Empty;
        var isConnected = fields.TryGetValue(0x07, out var c) && c is [1];
        // The six address bytes are stored in reverse of their wire order.
        var address = addressBytes.Reverse().ToArray();
        // A repeated index replaces its earlier entry rather than adding another.
        _sources[index] = (new SourceDevice(address, name, priority == 0 ? 0 : 2, false, priority == 9, 0), isConnected);
        // Example: with count 2, index 0 arrives and one entry is held, so nothing is published;
        // then index 1 arrives, two entries are held, and the list is committed.
        if (_sources.Count != count)
        {
            return;
        }
        // Commit only a complete list, so interleaved event frames cannot expose a half-built one.
        var devices = _sources.Values.Select(v => v.Device).ToArray();
        // The preferred device is the lowest-index connected entry, or null when none is
        // connected.
        var preferredAddress = _sources.Values.FirstOrDefault(v => v.IsConnected).Device?.Address;
        Store.TryUpdate(DeviceId, state => state with { SourceDevices = Observed.From<IReadOnlyList<SourceDevice>>(devices, Now, source), PreferredDevice = Observed.From(new PreferredDeviceState(preferredAddress), Now, source), LastUpdateSource = source });
    }

    /// Reads one smart-feature status entry (field 1 identifier) within a combined payload.
    /// Returns null when the payload is malformed or describes another feature.
    internal static Dictionary<byte, byte[]>? ParseFeature(ReadOnlySpan<byte> payload, byte feature)
    {
        // Walks the payload as type, length and value triples. Example: {1, 1, 0x0B, 2, 1, 1}
        // gives field 1 = {0x0B} and field 2 = {1}, which matches feature 0x0B. A length that runs
        // past the end, a lone trailing byte or a repeated type returns null.
        var fields = new Dictionary<byte, byte[]>();
        while (!payload.IsEmpty)
        {
            if (payload.Length < 2 || payload.Length < 2 + payload[1])
            {
                return null;
            }
            var length = payload[1];
            if (!fields.TryAdd(payload[0], payload.Slice(2, length).ToArray()))
            {
                return null;
            }
            payload = payload[(length + 2)..];
        }
        // An entry that carries field 0x7F is rejected, as is one whose field 1 is not exactly the
        // single requested byte.
        return !fields.ContainsKey(HuaweiCommands.ErrorTlv) && fields.TryGetValue(0x01, out var id) && id is [var j] && j == feature ? fields : null;
    }

    /// <summary>
    /// Field 2 of feature 0x18 must be one byte. The values 0, 1 and 2 map to Off, Fixed and
    /// HeadTracking, and anything else yields null.
    /// </summary>
    internal static SpatialAudioMode? ParseSpatial(ReadOnlySpan<byte> payload)
    {
        var fields = ParseFeature(payload, HuaweiCommands.FeatureSpatialAudio);
        return fields is { } f && f.TryGetValue(0x02, out var value) && value is [var v] ? v switch
        {
            0x00 => SpatialAudioMode.Off,
            0x01 => SpatialAudioMode.Fixed,
            0x02 => SpatialAudioMode.HeadTracking,
            _ => null,
        } : null;
    }

    private void ApplySpatial(byte[] payload, StateSource source)
    {
        // Reporting it here enables the toggle for this connection.
        if (ParseSpatial(payload) is not { } mode)
        {
            return;
        }
        // The profile is replaced on every parsed report, and the mode is stored with the given
        // source.
        Profile = Profile.WithSpatial();
        Store.TryUpdate(DeviceId, state => state with { Profile = Profile, Spatial = Observed.From(mode, Now, source), LastUpdateSource = source });
    }

    /// Runs queries and writes one at a time on the controller's own task (never the receive path).
    private async Task<CommandResult> SerializedAsync(Func<CancellationToken, Task<CommandResult>> action, CancellationToken ct)
    {
        // entered records whether the semaphore was taken, so a cancelled wait never releases a
        // slot it does not hold.
        var entered = false;
        try
        {
            await _operations.WaitAsync(ct).ConfigureAwait(false);
            entered = true;
            // Checked after acquiring, because the connection may have closed while this call
            // waited behind another.
            if (Closed.IsCompleted)
            {
                return CommandResult.NotConnected;
            }
            return await action(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation while waiting or inside the action becomes a Cancelled result instead
            // of an exception.
            return new CommandResult(CommandStatus.Cancelled, null);
        }
        finally
        {
            if (entered)
            {
                _operations.Release();
            }
        }
    }

    /// <summary>
    /// Unlike the other setters, there is no optimistic state and no settle loop: one write, one
    /// delayed read-back and a direct comparison.
    /// </summary>
    public override Task<CommandResult> SetSpatialAudioAsync(SpatialAudioMode mode, CancellationToken cancellationToken = default) =>
        SerializedAsync(async ct =>
        {
            if (!Profile.SpatialConfirmed)
            {
                return NotSupported("Independent spatial audio has not been reported by this device.");
            }
            var value = mode switch
            {
                SpatialAudioMode.Off => (byte)0x00,
                SpatialAudioMode.HeadTracking => (byte)0x02,
                SpatialAudioMode.Fixed => (byte)0x01,
                _ => (byte)0xFF,
            };
            // Modes outside the three mapped values are refused before anything is written.
            if (value == 0xFF)
            {
                return NotSupported("Spatial mode");
            }
            if (!await WriteAsync(_codec.Encode(CommandIds.SmartFeature, FeatureWrite(HuaweiCommands.FeatureSpatialAudio, 0x02, value)), ct).ConfigureAwait(false))
            {
                return new CommandResult(CommandStatus.NotConnected, null);
            }
            // The reference app queries after a short delay, to give the headset time to switch modes.
            await Task.Delay(ReadBackDelay, Context.Time, ct).ConfigureAwait(false);
            var (frame, status) = await QueryAsync(CommandIds.SmartFeature, SpatialQuery, ct).ConfigureAwait(false);
            // If the store now describes another device, the call reports NotConnected and stores
            // nothing.
            if (Store.Current.Device?.DeviceId != DeviceId)
            {
                return CommandResult.NotConnected;
            }
            var reported = frame is { } f ? ParseSpatial(f.Payload) : (SpatialAudioMode?)null;
            // A successful read-back that reports a different mode, or no parseable mode at all,
            // is Rejected.
            var result = status is CommandStatus.Success
                ? (reported == mode ? CommandResult.Ok : new CommandResult(CommandStatus.Rejected, "The device did not confirm the requested spatial mode."))
                : new CommandResult(status, null);
            if (reported is not null)
            {
                // The reported mode is stored either way, marked Confirmed only when it matched
                // the request.
                ApplySpatial(frame!.Value.Payload, result.IsSuccess ? StateSource.WriteConfirmed : StateSource.Read);
            }
            if (result.Status is CommandStatus.Rejected)
            {
                // The device has proved this firmware family does not report this mode back.
                // Stop offering a control that can never be confirmed; connecting again re-probes it.
                Logger.LogInformation("Spatial mode {Mode} was not confirmed; hiding it for this connection", mode);
                // The failed mode is recorded in a new profile for this connection.
                Profile = Profile.WithFailedSpatial(mode);
                Store.TryUpdate(DeviceId, s => s with { Profile = Profile });
            }
            // LastError is cleared on success and set on any failure.
            Store.TryUpdate(DeviceId, state => state with { LastError = result.IsSuccess ? null : new DeviceError(result.Detail ?? result.Status.ToString(), result.Status, Now) });
            return result;
        }, cancellationToken);

    /// <summary>
    /// Decides whether a frame proves the device speaks this protocol. Example: field 2 = {0xFF,
    /// 0xFF, 64} qualifies because its length is 1 to 3 and one level is at most 100. A
    /// single-level field 1 must be exactly one byte of at most 100. A noise frame qualifies when
    /// ParseNoise yields a state.
    /// </summary>
    private bool IsDeviceProbeResponse(ushort command, Dictionary<byte, byte[]> fields) => command switch
    {
        CommandIds.Battery or CommandIds.BatteryNotify when fields.TryGetValue(0x02, out var perPart) && perPart.Length is >= 1 and <= 3 && perPart.Any(v => v <= 100) => true,
        CommandIds.Battery or CommandIds.BatteryNotify when fields.TryGetValue(0x01, out var single) && single.Length == 1 && single[0] <= 100 => true,
        CommandIds.Noise when ParseNoise(fields) is not null => true,
        _ => false,
    };
}
