/*
 * Drives one pair of earbuds through an OppoSession and keeps the shared IDeviceStateStore entry
 * for this device id up to date. InitializeAsync runs the handshake, stores the capability bitmap,
 * adapts the model profile, calls SubscribeAsync, reads the state and can start a keep-alive loop.
 * Every query answer goes through ApplyResponse, which routes it by command code to the Apply
 * methods that write the store. Writes go through ExecuteConfirmedAsync: it publishes a predicted
 * state with a pending marker, sends the command, checks the ack, reads the value back with settle
 * retries and rolls the prediction back on failure. Firmware and product-id answers re-adapt the
 * profile through UpdateProfile, so later capability checks and query lists follow the active
 * Model.
 */
using System.Collections.Immutable;

using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Oppo.Models;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace EncoDeck.Protocol.Oppo;

/// <summary>
/// OPPO device controller. Holds the model profile, capability set and command restrictions;
/// the HeyTap/Realme protocol (0x1008 + 0x05xx/0x06xx) is shared (see <see cref="OppoSession" />).
///
/// Command/response lifecycle and command restrictions:
/// sending a command -> timeout/error -> read-back.
/// </summary>
public sealed partial class OppoDeviceController : IDeviceController, IAdvancedDeviceCommands, IAsyncDisposable
{

    /// <summary>
    /// Per-request wait for queries, writes and read-backs; every session request in the controller
    /// passes it except the handshake, so a command the firmware ignores frees the channel after 3
    /// s.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The handshake gets a longer wait and up to three tries, so InitializeAsync can take about 15
    /// s before it gives up on a silent device.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(5);
    private const int HandshakeAttempts = 3;
    /// <summary>
    /// Pause between a successful ack and the first read-back in ExecuteConfirmedAsync.
    /// </summary>
    private static readonly TimeSpan ReadBackDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Extra read-back waits while the read-back answers but does not yet show the new value; with
    /// the 250 ms first pause, a write is re-checked about 0.25, 0.65, 1.45 and 2.65 s after its
    /// ack, plus each read-back's round trip.
    /// </summary>
    private static readonly TimeSpan[] SettleDelays = [
        TimeSpan.FromMilliseconds(400), TimeSpan.FromMilliseconds(800), TimeSpan.FromMilliseconds(1200)];
    /// <summary>
    /// Longer schedule used only for a multi-connect Connect: the three normal waits, then 2, 2 and
    /// 2.5 s, which adds up to 8.9 s of settle waits after the first read-back.
    /// </summary>
    private static readonly TimeSpan[] ConnectSettleDelays = [
        .. SettleDelays, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2.5)];
    /// <summary>Minimum interval between <see cref="DeviceState.LastResponseAt" /> refreshes.</summary>
    private static readonly TimeSpan LivenessUpdateInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Shared noise-mode query; ModelQueries adds it and the noise-control read-back sends it, and
    /// ApplyNoise parses its answer.
    /// </summary>
    private static readonly OppoRequest NoiseQuery = new(OppoCommand.QueryNoiseControl, new byte[] { 1, 1 }, SequenceMode.Auto);

    /// <summary>
    /// Detail text for commands that need the buds in the ears; it comes from the local wear checks
    /// and from ack status 14 in MapAckStatus.
    /// </summary>
    public const string WearRequiredDetail = "wear-required";
    /// <summary>
    /// How long RunFitTestAsync waits for the fit-test event after the ack before it stops the
    /// test.
    /// </summary>
    private static readonly TimeSpan FitTestTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Ringing started by FindEarbudsAsync is stopped automatically after this long.
    /// </summary>
    private static readonly TimeSpan FindAutoStop = TimeSpan.FromSeconds(50);

    private readonly OppoSession _session;
    private readonly DeviceIdentity _identity;
    private readonly IDeviceStateStore _store;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private readonly Func<bool> _allowExperimental;
    /// <summary>
    /// Set only after a successful handshake; while it is null, the bitmap checks in
    /// RequestIfAllowedAsync, ExecuteConfirmedAsync and SendAckedAsync let every command through.
    /// </summary>
    private OppoCapabilityBitmap? _remoteCapabilities;
    /// <summary>
    /// Unadapted model that UpdateProfile adapts with the bitmap and firmware; ApplyProductId can
    /// replace it with another model or the generic one.
    /// </summary>
    private OppoModelDefinition _baseModel;
    /// <summary>
    /// Lowest numeric bud build; the constructor seeds it from the store when the store already
    /// holds this device, so the first profile adaptation after the handshake can use it before the
    /// firmware query answers.
    /// </summary>
    private int? _firmware;
    /// <summary>
    /// Incremented with Interlocked from the frame handler and read with Volatile by
    /// UnknownFrameCount.
    /// </summary>
    private int _unknownFrames;
    /// <summary>
    /// Completed by ApplyFitTest when the fit-test event arrives; RunFitTestAsync replaces it on
    /// every run.
    /// </summary>
    private TaskCompletionSource<FitTestResult>? _fitTest;
    /// <summary>
    /// Cancelling it abandons a pending automatic stop; FindEarbudsAsync cancels the previous one
    /// on every call.
    /// </summary>
    private CancellationTokenSource? _findAutoStop;

    /// <summary>
    /// Completes once, on session close or at construction when the session is already closed;
    /// continuations run asynchronously, so awaiters of Closed do not run inside the session's
    /// event.
    /// </summary>
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private void OnSessionClosed(object? sender, SessionClosedEventArgs e) => _closed.TrySetResult();
    public Task Closed => _closed.Task;

    /// <summary>
    /// Cancelled and disposed by DisposeAsync to end the keep-alive loop.
    /// </summary>
    private readonly CancellationTokenSource _keepAliveStop = new();
    private Task? _keepAliveTask;

    /// <summary>
    /// Whether this controller created the transport and owns its lifetime (frame loop and socket).
    /// Controllers created over a shared session (Windows multipoint) leave the session open on
    /// <see cref="DisposeAsync" />, as only the application-level handles are released there.
    /// </summary>
    internal bool OwnsSession { get; init; }

    /// <summary>
    /// Transport idle-connection keep-alive, from profiles: the OPPO app keeps a low-priority 0x0106
    /// query at the device's suggested interval and never reads the response. <see langword="null" />
    /// disables it — the underlying link is a Realtek strack/BTHSSMP connection that no idle timer may
    /// interrupt.
    /// </summary>
    internal TimeSpan? KeepAliveInterval { get; init; }

    /// <summary>
    /// Feature id that ReportLeAudioTransportAsync writes with value 1.
    /// </summary>
    internal const byte LeAudioTransportFeature = 0x1f;

    public OppoDeviceController(
        OppoSession session,
        OppoDeviceProfile profile,
        DeviceIdentity identity,
        IDeviceStateStore store,
        Func<bool>? allowExperimental = null,
        ILogger? logger = null,
        TimeProvider? time = null)
    {
        _session = session;
        Profile = profile;
        // A definition without a Base is its own base, so _baseModel always names the unadapted
        // model.
        _baseModel = profile.Definition.Base ?? profile.Definition;
        _identity = identity;
        _store = store;
        _allowExperimental = allowExperimental ?? (static () => false);
        _logger = logger ?? NullLogger.Instance;
        _time = time ?? TimeProvider.System;

        // Handlers are attached before the open check, so a close after this point completes
        // Closed through the event and a close before it is caught by IsOpen.
        _session.UnsolicitedFrame += OnUnsolicitedFrame;
        _session.Closed += OnSessionClosed;
        if (!_session.IsOpen)
        {
            _closed.TrySetResult();
        }

        // Only reuses the stored build when the store's current device is this one; another
        // device's build could select the wrong profile variant.
        if (store.Current.Device?.DeviceId == identity.DeviceId)
        {
            _firmware = store.Current.BudFirmware;
        }
    }

    /// <summary>Active runtime profile. Updated when the device reports firmware.</summary>
    public OppoDeviceProfile Profile { get; private set; }

    /// <summary>Model handled by the active runtime profile; firmware may activate a newer clone.</summary>
    private OppoModelDefinition Model => Profile.Definition;

    /// <summary>Product id from the protocol (0x05020100) or attach advertisement.</summary>
    public uint? ProductId { get; private set; }

    /// <summary>Command capabilities reported by the device; <c>null</c> until the handshake succeeds.</summary>
    public OppoCapabilityBitmap? RemoteCapabilities => _remoteCapabilities;

    /// <summary>Number of unrecognized unsolicited frames (telemetry for diagnostics).</summary>
    public int UnknownFrameCount => Volatile.Read(ref _unknownFrames);

    // -- Lifecycle ---------------------------------------------------------

    /// <summary>Handshake (0x0100) and initial state and capability bitmap reads.</summary>
    public async Task<bool> InitializeAsync(CancellationToken cancellationToken)
    {
        // Handshake is first on experimental profiles too. Remote UUIDs are unversioned;
        // guessing them for capability queries corrupts device state. .NET RFCOMM occasionally times out
        // on the handshake (it answers the immediately following 0x01a2) though the channel is healthy:
        // retry before giving up, so a fresh connection reliably yields the capability bitmap.
        RequestResult? response = null;
        // Only a timeout leads to another try; any other status ends the loop and is judged below,
        // and three timeouts leave the last timeout in response.
        for (var attempt = 0; attempt < HandshakeAttempts; attempt++)
        {
            response = await _session.RequestAsync(new OppoRequest(OppoCommand.Handshake, [], SequenceMode.Auto),
                HandshakeTimeout, cancellationToken).ConfigureAwait(false);
            if (response.Status != RequestStatus.Timeout)
            {
                break;
            }
        }
        // Fails when no frame came back or the frame is not a parseable bitmap; the caller then
        // gets false and no state is read.
        if (response?.Response is not { } frame
            || !OppoCapabilityBitmap.TryParse(frame, out var capabilities))
        {
            _logger.LogWarning("Handshake failed: {Status}", response?.Status);
            return false;
        }

        // Stored before any other request, so every query and command after the handshake is
        // filtered against the bitmap.
        _remoteCapabilities = capabilities;
        var capabilityBytes = capabilities.ToArray();
        _store.TryUpdate(_identity.DeviceId, s => s with { ControlCapabilities = capabilityBytes });
        // The model may learn the build during the handshake, before the first firmware read.
        UpdateProfile(_baseModel);

        // The profile is adapted first, so ModelQueries inside ReadStateAsync asks for the
        // features of the adapted model.
        await SubscribeAsync(cancellationToken).ConfigureAwait(false);
        await ReadStateAsync(initial: true, cancellationToken).ConfigureAwait(false);

        // Goes through the bitmap filter, so a device without this command is skipped; the answer
        // is neither applied nor checked.
        await RequestIfAllowedAsync(new OppoRequest(OppoCommand.SetHostCapabilities, [0x00], SequenceMode.FixedSet),
            cancellationToken).ConfigureAwait(false);

        // The LE Audio transport state comes with the handshake on devices whose bitmap says so.
        if (IsLeAudioTransport)
        {
            await ReportLeAudioTransportAsync(cancellationToken).ConfigureAwait(false);
        }

        // Started at most once per controller; the loop runs on the thread pool until DisposeAsync
        // cancels it or the session closes.
        if (KeepAliveInterval is { } interval && _keepAliveTask is null)
        {
            _keepAliveTask = Task.Run(() => KeepAliveAsync(interval, _keepAliveStop.Token)); // src-lint:allow fire-and-forget(connection-scoped, stopped and awaited by DisposeAsync)
        }
        return true;
    }

    /// <summary>Whether <see cref="ReportLeAudioTransportAsync" /> can run (LE Audio mode).</summary>
    internal bool IsLeAudioTransport { get; init; }

    /// <summary>
    /// Reports the switch position activating 0x0433 (stacks without it use 0x0323): 0x0403 [0x1F 0x01]
    /// ("LluaApplication writeLeAudioSwitch"), so the device expects audio over the controller/GATT rather than RFCOMM and
    /// directs media-button events to the LE Audio sink. HeyTap ack is 0x04 0x04 [func_hi func_lo status].
    /// </summary>
    public async Task<CommandResult> ReportLeAudioTransportAsync(CancellationToken cancellationToken = default)
    {
        // Also returns NotConnected before the handshake, because the bitmap decides between this
        // write and the 0x0433 switch.
        if (!IsLeAudioTransport || _remoteCapabilities is not { } capabilities)
        {
            return CommandResult.NotConnected;
        }
        // 0x0433 activates it instead (OEM 1040 model: [1F 01]).
        if (capabilities.Allows(OppoCommand.SetLeBrSwitch))
        {
            return CommandResult.Unsupported("These earbuds use the LE/BR switch (0x0433).");
        }

        var result = await _session.RequestAsync(
            new OppoRequest(OppoCommand.SetFeature, [LeAudioTransportFeature, 0x01], SequenceMode.FixedSet),
            CommandTimeout, cancellationToken).ConfigureAwait(false);
        // Stays 0xFF when no response arrived, because TryParseAck then never runs and the log
        // must not show a fake status 0.
        var status = byte.MaxValue;
        var ok = result.Response is { } response
            && OppoParsers.TryParseAck(response, OppoCommand.SetFeature, out status) && status == 0;
        _logger.LogInformation(
            "LE Audio transport reported (0x0403 [1F 01]): {Status} {Ack}",
            result.Status, ok ? "ok" : $"status 0x{status:X2}");
        // No response maps through the transport status; a response with an unreadable or non-zero
        // status becomes a device error that names the status.
        return ok ? CommandResult.Ok
            : result.Response is null ? ToCommandResult(result.Status, "LE Audio transport")
                : new CommandResult(CommandStatus.Rejected, $"LE Audio transport: status 0x{status:X2}");
    }

    /// <summary>
    /// Event subscription (0x0205: count, then the event kinds) for the model's subscribed events.
    /// Nothing is sent when the model lists none or the bitmap lacks 0x0205; no reply is awaited.
    /// </summary>
    private async Task SubscribeAsync(CancellationToken cancellationToken)
    {
        if (Model.SubscribedEvents is not { Count: > 0 } events
            || _remoteCapabilities is { } remote && !remote.Allows(OppoCommand.SubscribeEvents))
        {
            return;
        }
        await _session.SendFrameAsync(
            new OppoFrame(OppoCommand.SubscribeEvents, OppoSequenceAllocator.FixedSet, [(byte)events.Count, .. events]),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Proof-of-life query during idle windows (never while a command waits for its answer).</summary>
    private async Task KeepAliveAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        try
        {
            // The timer runs on the injected TimeProvider, so tests can drive it; PeriodicTimer
            // does not queue extra ticks while a query is still running.
            using var timer = new PeriodicTimer(interval, _time);
            // The loop ends when the token is cancelled, which throws and is caught below, or when
            // a tick finds the session closed.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false) && _session.IsOpen)
            {
                // A query while the device waits for a response repeats the last command — never
                // interleave one with a command in flight.
                if (_store.Current.PendingCommands.Count <= 0)
                {
                    // QueryAsync applies the battery answer to the store as Read and retries a
                    // timeout once.
                    await QueryAsync(new OppoRequest(OppoCommand.QueryBattery, [], SequenceMode.FixedSet),
                        cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Disposal.
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "OPPO keep-alive stopped");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Unhooks first so no frame or close event reaches a controller that is being torn down.
        _session.UnsolicitedFrame -= OnUnsolicitedFrame;
        _session.Closed -= OnSessionClosed;
        // Cancel, then wait at most 2 s for the loop, before disposing the token source the loop
        // still reads.
        await _keepAliveStop.CancelAsync().ConfigureAwait(false);
        if (_keepAliveTask is { } keepAlive)
        {
            try
            {
                await keepAlive.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // The keep-alive loop did not stop in time; it ends with the session.
            }
        }
        _keepAliveStop.Dispose();
        // Only the controller that created the transport closes it; a shared session stays open
        // for the other controllers.
        if (OwnsSession)
        {
            await _session.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Strictly-bounded read-back query: one timeout retry, then <c>null</c>.
    /// </summary>
    private async Task<RequestResult?> QueryAsync(
        OppoRequest request, CancellationToken cancellationToken)
    {
        RequestResult? result = null;
        // Two tries at most and only a Timeout repeats; a request skipped by the bitmap returns
        // null, which is not Timeout, so it also stops the loop.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            result = await RequestIfAllowedAsync(request, cancellationToken).ConfigureAwait(false);
            if (result?.Response is { } frame)
            {
                // An answer is applied as Read on whichever try it arrives.
                ApplyResponse(frame, StateSource.Read);
            }
            if (result?.Status != RequestStatus.Timeout)
            {
                break;
            }
        }
        return result;
    }

    /// <returns>
    /// The transport error or closed status when the query failed that way; otherwise <c>null</c>.
    /// </returns>
    private async Task<RequestStatus?> RefreshWearAsync(CancellationToken cancellationToken)
    {
        // The wear answer reaches the store through QueryAsync; callers read Wear from the store
        // again afterwards.
        var result = await QueryAsync(new OppoRequest(OppoCommand.QueryWearState, [], SequenceMode.Auto),
            cancellationToken).ConfigureAwait(false);
        // A timeout or a skipped request returns null, so callers fall back to the stored wear
        // instead of failing.
        return result?.Status is { } status and (RequestStatus.TransportError or RequestStatus.Closed)
            ? result.Status : null;
    }

    /// <summary>
    /// Read device state. Device state refresh: query set with observed polling frequency of at most one minute.
    /// Query timeout retried once then marked unknown.
    /// </summary>
    public async Task<CommandResult> RefreshAsync(CancellationToken cancellationToken) =>
        ToCommandResult(await ReadStateAsync(initial: false, cancellationToken).ConfigureAwait(false), "Refresh");

    /// <summary>
    /// Battery is always read; initial adds the feature, identity and firmware reads around it. A
    /// transport failure or closure stops before the model queries, otherwise a failure in the
    /// model queries takes precedence over the first batch's status.
    /// </summary>
    private async Task<RequestStatus> ReadStateAsync(bool initial, CancellationToken cancellationToken)
    {
        var requests = new List<OppoRequest>();
        if (initial)
        {
            requests.Add(new OppoRequest(0x0102, [0xFF, 0xFF], SequenceMode.Auto)); // features 1+2
        }
        requests.Add(new OppoRequest(OppoCommand.QueryBattery, [], SequenceMode.FixedSet)); // battery (unsolicited updates after)

        if (initial)
        {
            // Identity queries: colour, product id and firmware versions.
            requests.Add(new OppoRequest(OppoCommand.QueryColor, [], SequenceMode.Auto));
            requests.Add(new OppoRequest(OppoCommand.QueryProductId, [], SequenceMode.Auto));
            requests.Add(new OppoRequest(0x0101, [0x00, 0x02], SequenceMode.Auto));
            requests.Add(new OppoRequest(OppoCommand.QueryFirmware, [], SequenceMode.Auto));
            requests.Add(new OppoRequest(0x0107, [], SequenceMode.Auto));
        }

        var status = await RunQueriesAsync(requests, cancellationToken).ConfigureAwait(false);
        if (status is RequestStatus.TransportError or RequestStatus.Closed)
        {
            return status;
        }

        // Built after the first batch has been applied, so a product-id or firmware answer that
        // changed the profile already shapes this list.
        var modelStatus = await RunQueriesAsync(ModelQueries(), cancellationToken).ConfigureAwait(false);
        return modelStatus == RequestStatus.Success ? status : modelStatus;
    }

    private List<OppoRequest> ModelQueries()
    {
        var requests = new List<OppoRequest>();
        // A generic model gets no feature queries, so a device on the generic profile is only read
        // for battery, identity and firmware.
        if (!Model.IsGeneric)
        {
            if (Model.GestureRows.Count > 0)
            {
                requests.Add(new OppoRequest(OppoCommand.QueryTouchControls, [0x02, 0x03, 0x01], SequenceMode.Auto));
            }
            if (Model.NoiseModes.Count > 0)
            {
                // A shared cycle is read with type 1, separate cycles with types 3 and 4;
                // SetNoiseCycleAsync writes with the same type bytes, and ApplyNoise stores types
                // 3 and 4 as the left and right masks.
                if (Model.NoiseCycleIndices.Count > 0 && Model.NoiseCycleShared)
                {
                    requests.Add(new OppoRequest(OppoCommand.QueryNoiseControl, [0x02, 0x01], SequenceMode.Auto)); // one shared cycle
                }
                else if (Model.NoiseCycleIndices.Count > 0)
                {
                    requests.Add(new OppoRequest(OppoCommand.QueryNoiseControl, [0x02, 0x03], SequenceMode.Auto)); // left cycle
                    requests.Add(new OppoRequest(OppoCommand.QueryNoiseControl, [0x02, 0x04], SequenceMode.Auto)); // right cycle
                }
                requests.Add(NoiseQuery);
                requests.Add(new OppoRequest(OppoCommand.QueryNoiseControl, [0x03, 0x01], SequenceMode.Auto));
                requests.Add(new OppoRequest(OppoCommand.QueryNoiseControl, [0x04, 0x01], SequenceMode.Auto));
            }
            if (Model.EqualizerPresets.Count > 0)
            {
                requests.Add(new OppoRequest(OppoCommand.QueryEqualizer, [], SequenceMode.Auto));
            }
            if (Model.FeatureStatusIds.Count > 0)
            {
                // Payload is the id count followed by the ids; for example ids 5 and 9 give [2, 5,
                // 9].
                var switchableIds = Model.FeatureStatusIds.ToArray();
                requests.Add(new OppoRequest(
                    OppoCommand.QueryFeatureStatus,
                    [(byte)switchableIds.Length, .. switchableIds],
                    SequenceMode.FixedQuery));
            }
            if (Model.HasSpatialAudioV2)
            {
                requests.Add(new OppoRequest(OppoCommand.QuerySpatialType, [], SequenceMode.Auto));
            }
            if (Model.GameSoundTypes.Count > 0)
            {
                requests.Add(new OppoRequest(OppoCommand.QueryGameSound, [], SequenceMode.Auto));
            }
            if (Model.CustomEqualizer is not null)
            {
                requests.Add(new OppoRequest(OppoCommand.QueryEqualizerList, [], SequenceMode.Auto));
            }
            // IsAvailable also reads the experimental switch, so this list can differ from one
            // call to the next.
            if (IsAvailable(DeviceCapability.PromptVolume))
            {
                requests.Add(new OppoRequest(OppoCommand.QueryPromptVolume, [], SequenceMode.Auto));
            }
            if (IsAvailable(DeviceCapability.BassEngine))
            {
                requests.Add(new OppoRequest(OppoCommand.QueryBassEngine, [], SequenceMode.Auto));
            }
            // Dual connection: the paired-device list, then the preferred device.
            if (Model.FeatureSwitches.Any(f => f.Toggle == DeviceToggle.DualDeviceConnection))
            {
                requests.Add(new OppoRequest(OppoCommand.QueryConnectedDevices, [], SequenceMode.Auto));
                requests.Add(new OppoRequest(OppoCommand.QueryPriorityDevice, [0x02], SequenceMode.Auto));
            }
            if (Model.FeatureSwitches.Any(f => f.Toggle == DeviceToggle.HeadGestures))
            {
                requests.Add(new OppoRequest(OppoCommand.QueryHeadMotionType, [], SequenceMode.Auto));
            }
            // These two reads, the LE/BR switch state that SetLeBrSwitchAsync also reads and the
            // wear state, go out for every non-generic model; the bitmap filter drops them where
            // the device does not list them.
            requests.Add(new OppoRequest(OppoCommand.QueryLeBrSwitch, [], SequenceMode.Auto));
            requests.Add(new OppoRequest(OppoCommand.QueryWearState, [], SequenceMode.Auto));
        }
        return requests;
    }

    /// <returns>
    /// The transport error or closed status when the channel failed; otherwise the first failure
    /// of the battery or noise queries (e.g. <c>Timeout</c>), or <c>Success</c>.
    /// </returns>
    private async Task<RequestStatus> RunQueriesAsync(List<OppoRequest> requests, CancellationToken cancellationToken)
    {
        // Holds the first failing status of a battery or noise query; failures of other queries do
        // not change the result. Example: battery times out and a later noise query also times
        // out, so the result is the first Timeout.
        var worst = RequestStatus.Success;
        foreach (var request in requests)
        {
            var result = await RequestIfAllowedAsync(request, cancellationToken).ConfigureAwait(false);
            // Null means the bitmap filter skipped the request, which is not a failure.
            if (result is null)
            {
                // Skipped: the capability bitmap disallows it.
                continue;
            }
            // Any answer counts as success and is applied as Read, even when its content does
            // not parse.
            if (result.Response is { } frame)
            {
                ApplyResponse(frame, StateSource.Read);
                continue;
            }
            // The channel is gone, so the remaining queries are abandoned.
            if (result.Status is RequestStatus.TransportError or RequestStatus.Closed)
            {
                return result.Status;
            }
            // Only the first failure is kept, since worst is overwritten only while it is still
            // Success.
            if (request.Command is OppoCommand.QueryBattery or OppoCommand.QueryNoiseControl && worst == RequestStatus.Success)
            {
                worst = result.Status;
            }
        }
        return worst;
    }

    private void ApplyResponse(OppoFrame frame, StateSource source)
    {
        // Masking with 0x7FFF clears the top bit, so a command code with that bit set lands in the
        // same case as the one without it.
        switch (frame.Command & 0x7FFF)
        {
            case OppoCommand.QueryBattery: ApplyBattery(frame, source); return;
            case OppoCommand.QueryWearState: ApplyWear(frame, source); return;
            case OppoCommand.QueryNoiseControl: ApplyNoise(frame, source); return;
            // In the cases that break, a parse failure falls through to ApplyFeatureResponse,
            // which tries the remaining frame shapes; battery, wear, noise and firmware always
            // return.
            case OppoCommand.QueryEqualizer:
                if (OppoParsers.TryParseEqualizer(frame, out var equalizer))
                {
                    ApplyEqualizer(equalizer, source);
                    return;
                }
                break;
            case OppoCommand.QueryFeatureStatus:
                if (OppoParsers.TryParseFeatureStatus(frame, out var features))
                {
                    ApplyFeatures(features, source);
                    return;
                }
                break;
            case OppoCommand.QueryProductId:
                if (OppoParsers.TryParseProductId(frame, out var productId))
                {
                    // ProductId is set before ApplyProductId runs, and ApplyFirmware formats it
                    // into FirmwareInfo; the initial read sends this query before the firmware
                    // query.
                    ProductId = productId;
                    ApplyProductId(productId);
                    return;
                }
                break;
            case OppoCommand.QueryColor:
                // The colour id is payload byte 1; a shorter or non-OK answer falls through to the
                // feature parsers.
                if (OppoParsers.IsResponseOk(frame) && frame.Payload.Length >= 2)
                {
                    var colorId = frame.Payload[1];
                    _store.TryUpdate(_identity.DeviceId, s => s with { ColorId = colorId });
                    return;
                }
                break;
            case OppoCommand.QueryFirmware: ApplyFirmware(frame); return;
        }
        ApplyFeatureResponse(frame, source);
    }

    // -- Commands ----------------------------------------------------------

    /// <summary>
    /// Noise control -> read-back 0x010C — the OPPO command lifecycle with confirmed read-back and status read-back.
    /// </summary>
    public async Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken)
    {
        if (!IsAvailable(DeviceCapability.NoiseCancellation))
        {
            return CommandResult.Unsupported("Noise control is not available on this model.");
        }
        // A stored state with both buds out triggers one fresh wear read before the command is
        // refused; unknown wear skips the check.
        var wear = _store.Current.Wear?.Value;
        if (wear is { LeftInEar: false, RightInEar: false })
        {
            var refreshFailure = await RefreshWearAsync(cancellationToken).ConfigureAwait(false);
            if (refreshFailure is not null)
            {
                // A transport failure or closure during the re-read is reported as such instead of
                // as wear-required.
                return ToCommandResult(refreshFailure.Value, "Noise control");
            }
            wear = _store.Current.Wear?.Value;
            if (wear is { LeftInEar: false, RightInEar: false })
            {
                return new CommandResult(CommandStatus.Rejected, WearRequiredDetail);
            }
        }
        // The lambdas below capture effectiveTarget, so the prediction and the read-back both use
        // the target as rewritten here.
        var effectiveTarget = target;
        // A mode-only target whose parent slot is not allowed but has a default level is pinned to
        // that level, so it is matched below as an exact mode and level entry.
        if (effectiveTarget.LevelId is null
            && Model.NoiseModeParents.TryGetValue(effectiveTarget.Mode, out var parent)
            && !IsAllowed(parent.Support)
            && parent.DefaultLevelId is { } defaultLevel)
        {
            // Some native modes activate the parent's last remembered level rather than operand 2.
            effectiveTarget = effectiveTarget with { LevelId = defaultLevel };
        }
        // Slot choice in order: an allowed parent slot for a mode-only target, then the exact
        // mode-only entry, then FindNoiseMode's mode and level match; anything not allowed is
        // refused before anything is sent.
        int setIndex;
        if (effectiveTarget.LevelId is null
            && Model.NoiseModeParents.TryGetValue(effectiveTarget.Mode, out var direct) && IsAllowed(direct.Support))
        {
            setIndex = direct.Index;
        }
        else
        {
            var noiseMode = Model.NoiseModes.FirstOrDefault(m =>
                m.Option.Mode == effectiveTarget.Mode && m.Option.LevelId is null);
            if (effectiveTarget.LevelId is null && noiseMode is not null && IsAllowed(noiseMode.Option.Support))
            {
                // Mode-only target: the reverse index's first hit is often a parent-derived slot or
                // a heuristic row colliding with another assignment (0x9259 share points at setIndex 1);
                // the exact-match entry is the one the mode ring activates, which is what read-back confirms.
                setIndex = noiseMode.SetIndex;
            }
            else if (Model.FindNoiseMode(effectiveTarget) is { } exact && IsAllowed(exact.Option.Support))
            {
                setIndex = exact.SetIndex;
            }
            else
            {
                return CommandResult.Unsupported(
                    $"{effectiveTarget.Mode}/{effectiveTarget.LevelId} is not a verified option for {Model.DisplayName}.");
            }
        }

        // The slot index becomes a one-hot byte mask after the two leading bytes; for example
        // index 10 sends [0x01, 0x01, 0x00, 0x04].
        var setMode = new OppoRequest(OppoCommand.SetNoiseControl, [0x01, 0x01, .. MaskBytes(setIndex)], SequenceMode.FixedSet);
        return await ExecuteConfirmedAsync("noise-control",
            state => state with
            {
                NoiseControl = new Observed<NoiseControlState>(
                    effectiveTarget, _time.GetUtcNow(), StateSource.OptimisticWrite),
            },
            setMode,
            async ct =>
            {
                // The read-back sends NoiseQuery straight to the session, without the bitmap
                // filter or the single retry of QueryAsync.
                var response = await _session.RequestAsync(NoiseQuery, CommandTimeout, ct).ConfigureAwait(false);
                if (response.Response is not { } frame)
                {
                    return (false, response.Status);
                }
                // Applied as WriteConfirmed even when it shows another mode; a match needs the same
                // mode and, only when a level was requested, the same level.
                var state = ApplyNoise(frame, StateSource.WriteConfirmed);
                return (state is not null && state.Mode == effectiveTarget.Mode
                    && (effectiveTarget.LevelId is null || state.LevelId == effectiveTarget.LevelId), RequestStatus.Success);
            },
            cancellationToken).ConfigureAwait(false);
    }

    public Task<CommandResult> SetEqualizerBandsAsync(
        IReadOnlyList<int> bands, CancellationToken cancellationToken) =>
        Task.FromResult(CommandResult.Unsupported("Editable equalizer bands."));

    /// <summary>
    /// A numeric preset id (<c>042</c>) selects the firmware slot by number (<c>1040</c>);
    /// model-specific nodeids map through the same protocol state for UI grouping.
    /// </summary>
    public async Task<CommandResult> SetEqualizerPresetAsync(
        string presetId, CancellationToken cancellationToken)
    {
        if (!IsAvailable(DeviceCapability.Equalizer))
        {
            return CommandResult.Unsupported("Device EQ is not available on this model.");
        }
        // Finds the firmware slot by preset id; the dictionary key is the slot sent on the wire,
        // and a missing id yields a default pair whose Value is null.
        var entry = Model.EqualizerPresets.FirstOrDefault(kv => kv.Value.Id == presetId);
        if (entry.Value is null || !IsAllowed(entry.Value.Support))
        {
            return CommandResult.Unsupported($"EQ preset {presetId} is not verified.");
        }
        var index = entry.Key;
        var set = new OppoRequest(OppoCommand.SetEqualizer, [index], SequenceMode.Auto);
        return await ExecuteConfirmedAsync("equalizer",
            // Firmware mutual exclusion: selecting a stock preset drops the custom one,
            // locally and remotely.
            state => DeselectCustomEqualizer(state with
            {
                Equalizer = new Observed<EqualizerState>(
                    new EqualizerState(presetId, index, null), _time.GetUtcNow(), StateSource.OptimisticWrite),
            }, _time.GetUtcNow(), StateSource.OptimisticWrite),
            set,
            async ct =>
            {
                var response = await _session.RequestAsync(
                    new OppoRequest(OppoCommand.QueryEqualizer, [], SequenceMode.Auto), CommandTimeout, ct)
                    .ConfigureAwait(false);
                if (response.Response is not { } frame
                    || !OppoParsers.TryParseEqualizer(frame, out var selected))
                {
                    return (false, response.Status);
                }
                ApplyEqualizer(selected, StateSource.WriteConfirmed);
                // Only a read-back naming the requested slot marks the custom presets as
                // deselected with WriteConfirmed; on a mismatch the custom list is left as it is.
                if (selected == index)
                {
                    _store.TryUpdate(_identity.DeviceId, s =>
                        DeselectCustomEqualizer(s, _time.GetUtcNow(), StateSource.WriteConfirmed));
                }
                return (selected == index, RequestStatus.Success);
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Generic toggle according to model profile and device capability bitmap.</summary>
    public async Task<CommandResult> SetToggleAsync(
        DeviceToggle toggle, bool enabled, CancellationToken cancellationToken)
    {
        // Enabling dual connection is refused while an LE Audio bond exists; disabling it is still
        // allowed.
        if (toggle == DeviceToggle.DualDeviceConnection && enabled && _store.Current.IsLeAudioBonded)
        {
            return new CommandResult(CommandStatus.Rejected, "le-audio-multipoint");
        }
        var feature = Model.FeatureSwitches.FirstOrDefault(f => f.Toggle == toggle);
        if (feature is null || !IsAllowed(feature.Support))
        {
            return CommandResult.Unsupported($"{toggle} is not available on this model.");
        }
        // Smart volume can only be written once the device has reported its value, so a stored
        // toggle entry is required first.
        if (toggle == DeviceToggle.AutoVolume && !_store.Current.Toggles.ContainsKey(toggle))
        {
            return CommandResult.Unsupported("Smart volume has not been reported by the earbuds.");
        }

        // Write payload is the feature id followed by 1 or 0.
        var set = new OppoRequest(OppoCommand.SetFeature, [feature.FeatureId, enabled ? (byte)1 : (byte)0], SequenceMode.FixedSet);
        return await ExecuteConfirmedAsync($"toggle:{toggle}",
            state => state with
            {
                Toggles = state.Toggles.SetItem(toggle,
                    new Observed<bool>(enabled, _time.GetUtcNow(), StateSource.OptimisticWrite)),
            },
            set,
            async ct =>
            {
                // Reads back only this feature: a count of 1 followed by its id.
                var query = new OppoRequest(OppoCommand.QueryFeatureStatus, [0x01, feature.FeatureId], SequenceMode.FixedQuery);
                var response = await _session.RequestAsync(query, CommandTimeout, ct)
                    .ConfigureAwait(false);
                if (response.Response is not { } frame
                    || !OppoParsers.TryParseFeatureStatus(frame, out var values))
                {
                    return (false, response.Status);
                }
                ApplyFeatures(values, StateSource.WriteConfirmed);
                // Confirmed only when the answer contains this feature and whether its value is
                // non-zero equals the requested state.
                return (values.Any(v => v.FeatureId == feature.FeatureId) && (values.FirstOrDefault(v => v.FeatureId == feature.FeatureId).Value != 0) == enabled,
                        RequestStatus.Success);
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Common lifecycle for writes: pending marker -> 05/06 ack -> status read-back.
    /// 05/06 ack failure -> no read-back.
    /// </summary>
    private async Task<CommandResult> ExecuteConfirmedAsync(
        string name,
        Func<DeviceState, DeviceState> applyOptimistic,
        OppoRequest request,
        Func<CancellationToken, Task<(bool Confirmed, RequestStatus Status)>> readBack,
        CancellationToken cancellationToken,
        IReadOnlyList<TimeSpan>? settleDelays = null)
    {
        // Refused before the store is touched when the bitmap forbids the command or the session
        // is closed, so no pending marker appears.
        if (_remoteCapabilities is { } remote && !remote.Allows(request.Command))
        {
            return CommandResult.Unsupported(
                $"Device capability bitmap does not allow 0x{request.Command:X4}.");
        }
        if (!_session.IsOpen)
        {
            return CommandResult.NotConnected;
        }

        // The unique id lets the final update remove exactly this marker while other commands are
        // pending.
        var pending = new PendingCommand(Guid.NewGuid(), name, _time.GetUtcNow());
        // Captured inside the update callback, so a rollback restores the state the prediction was
        // applied to.
        DeviceState? before = null;
        // The optimistic state, pending marker and begin/cancel bracket publish as one update (read once, single write).
        _store.TryUpdate(_identity.DeviceId, state =>
        {
            before = state;
            // Clears LastError so an earlier failure is not shown while this command runs.
            return applyOptimistic(state) with
            {
                PendingCommands = state.PendingCommands.Add(pending),
                LastError = null,
            };
        });

        CommandResult result;
        try
        {
            var response = await _session.RequestAsync(request, CommandTimeout, cancellationToken)
                .ConfigureAwait(false);
            if (response.Response is { } ack)
            {
                // The ack must parse and carry status 0; a parseable non-zero status is mapped by
                // MapAckStatus, for example 14 becomes wear-required.
                if (!OppoParsers.TryParseAck(ack, request.Command, out var status) || status != 0)
                {
                    result = OppoParsers.TryParseAck(ack, request.Command, out var code)
                        ? MapAckStatus(code)
                        : new CommandResult(CommandStatus.MalformedResponse, "Malformed acknowledgement.");
                }
                else
                {
                    // Ack succeeded: short pause, then a read-back; while it answers without a
                    // match, the prediction is published again and the read-back repeats after
                    // each settle delay.
                    await Task.Delay(ReadBackDelay, _time, cancellationToken).ConfigureAwait(false);
                    var (confirmed, readBackStatus) = await readBack(cancellationToken).ConfigureAwait(false);
                    foreach (var delay in settleDelays ?? SettleDelays)
                    {
                        // Stops early on a match or on any read-back failure; a failed read-back
                        // is then reported by its status, not as a mismatch.
                        if (confirmed || readBackStatus != RequestStatus.Success)
                        {
                            break;
                        }
                        // Some firmware reports mask updates only after a short settle window.
                        _store.TryUpdate(_identity.DeviceId, applyOptimistic);
                        await Task.Delay(delay, _time, cancellationToken).ConfigureAwait(false);
                        (confirmed, readBackStatus) = await readBack(cancellationToken).ConfigureAwait(false);
                    }
                    // Three outcomes: read-back failure by its status, a match as Ok, or
                    // acknowledged but with a different value.
                    result = readBackStatus != RequestStatus.Success
                        ? ToCommandResult(readBackStatus, "Read-back")
                        : confirmed
                            ? CommandResult.Ok
                            : new CommandResult(
                                CommandStatus.Failed,
                                "Device acknowledged but reports a different value.");
                }
            }
            else if (response.Status == RequestStatus.Timeout)
            {
                // No ack in time, but the write may still have landed, so one read-back decides; a
                // mismatch or a failed read-back reports Timeout.
                var (confirmed, status) = await readBack(cancellationToken).ConfigureAwait(false);
                result = status == RequestStatus.Success && confirmed
                    ? CommandResult.Ok
                    : ToCommandResult(RequestStatus.Timeout, name);
            }
            else
            {
                result = ToCommandResult(response.Status, name);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any await above, including the settle delays, ends the command as
            // Cancelled and still reaches the cleanup below.
            result = new CommandResult(CommandStatus.Cancelled, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Command {Name} failed", name);
            result = new CommandResult(CommandStatus.TransportError, ex.Message);
        }

        // The final update always removes this command's pending marker; on success the state
        // written by the read-back is kept.
        _store.TryUpdate(_identity.DeviceId, state =>
        {
            var next = state with { PendingCommands = state.PendingCommands.RemoveAll(p => p.Id == pending.Id) };
            if (result.IsSuccess)
            {
                return next;
            }
            // On failure only fields still marked OptimisticWrite are rolled back; for example a toggle
            // predicted on and then read back off as WriteConfirmed keeps the read-back value.
            if (before is { } previous)
            {
                // Only predictions this command made; observed mask state stands.
                if (next.NoiseControl?.Source == StateSource.OptimisticWrite)
                {
                    next = next with { NoiseControl = previous.NoiseControl };
                }
                if (next.Equalizer?.Source == StateSource.OptimisticWrite)
                {
                    next = next with { Equalizer = previous.Equalizer };
                }
                // A predicted toggle that had no entry before the command is removed rather than
                // restored.
                foreach (var (toggle, value) in next.Toggles.Where(t => t.Value.Source == StateSource.OptimisticWrite).ToList())
                {
                    next = next with
                    {
                        Toggles = previous.Toggles.TryGetValue(toggle, out var restored)
                            ? next.Toggles.SetItem(toggle, restored)
                            : next.Toggles.Remove(toggle),
                    };
                }
            }
            // LastError carries the detail text when there is one, otherwise the status name.
            return next with
            {
                LastError = new DeviceError(result.Detail ?? result.Status.ToString(), result.Status, _time.GetUtcNow()),
            };
        });
        _logger.LogInformation("Command {Name} -> {Result}", name, result);
        return result;
    }

    /// <summary>
    /// 0x0105 body: two-byte entries <c>[component][version]</c> with component
    /// 0x01=left 0x02=right 0x03=case.
    /// </summary>
    private void ApplyFirmware(OppoFrame frame)
    {
        if (!OppoParsers.TryParseVersions(frame, out var versions))
        {
            return;
        }
        // Components 1 to 3 get fixed keys; any other id is kept under component plus its number,
        // for example 7 becomes component7.
        var components = new Dictionary<string, string>();
        foreach (var entry in versions)
        {
            var key = entry.Component switch { 1 => "left", 2 => "right", 3 => "case", _ => $"component{entry.Component}" };
            components[key] = entry.Version;
        }
        // The display version is the first left or right entry in report order, or null when
        // neither bud reported one.
        var display = versions.Where(v => v.Component is 1 or 2).Select(v => v.Version).FirstOrDefault();
        // ProductId formatted as at least six hex digits, or null when no product id has been seen
        // yet.
        var info = new FirmwareInfo(display, ProductId?.ToString("X6"), components);
        _store.TryUpdate(_identity.DeviceId, s => s with { Firmware = Observed.From(info, _time.GetUtcNow(), StateSource.Read) });

        // The lowest numeric bud build adapts the model profile.
        var builds = versions
            .Where(v => v.Component is 1 or 2 && int.TryParse(v.Version, out var n) && n > 0)
            .Select(v => int.Parse(v.Version))
            .ToList();
        // Only versions that parse as positive integers count; for example left 305 and right 298
        // give 298, while non-numeric versions leave the firmware and profile unchanged.
        if (builds.Count > 0)
        {
            var firmware = builds.Min();
            _firmware = firmware;
            _store.TryUpdate(_identity.DeviceId, s => s with { BudFirmware = firmware });
            UpdateProfile(_baseModel);
        }
    }

    private void UpdateProfile(OppoModelDefinition baseModel)
    {
        // Remembers the base so a later firmware or handshake update adapts the same base.
        _baseModel = baseModel;
        // Adapt combines the base with the bitmap and firmware; ProfileKey tells the resulting
        // variants apart.
        var next = baseModel.Adapt(_remoteCapabilities, _firmware);
        // Nothing changes when the base is the same and the adapted key matches, so the store is
        // not rewritten and Profile keeps its instance.
        if (ReferenceEquals(Model.Base ?? Model, baseModel) && next.ProfileKey == Model.ProfileKey)
        {
            return;
        }

        var profile = new OppoDeviceProfile(next);
        Profile = profile;
        _store.TryUpdate(_identity.DeviceId, s => s with { Profile = profile });
    }

    /// <summary>Activates the nearest exact product profile; invalid ids become generic rejected commands.</summary>
    private void ApplyProductId(uint productId)
    {
        var matched = OppoModels.FindByProductId(productId);
        // An unknown id keeps a generic or id-less base; a base tied to specific product ids is
        // replaced by the generic profile, so the other model's feature queries and writes are no
        // longer used.
        var next = matched ?? (_baseModel.IsGeneric || _baseModel.ProductIds.Count == 0
            ? _baseModel
            : OppoModels.GenericOppo);
        if (matched is not null && matched != _baseModel)
        {
            _logger.LogInformation(
                "Product id {ProductId:X6}: using {Model}", productId, matched.ModelId);
        }
        else if (matched is null && !_baseModel.IsGeneric && _baseModel.ProductIds.Count > 0)
        {
            this._logger.LogWarning(
                "Product id {ProductId:X6} does not match {Model}; using the read-only generic profile",
                productId, this._baseModel.ModelId);
        }
        _store.TryUpdate(_identity.DeviceId, state => state with { ProductId = productId });
        // Called even when the base is unchanged; UpdateProfile returns early when nothing
        // differs.
        UpdateProfile(next);
    }
}
