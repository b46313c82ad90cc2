/*
 * Drives one pair of earbuds over a framed command protocol on a duplex byte channel. A session
 * starts with a handshake, then registers for notifications, then runs a sweep of queries. From
 * then on, every decoded incoming frame goes first to Apply, which writes the observed state into
 * the shared store, and is then offered to the waiters that in-flight requests have registered.
 * Setters send a write and wait for a matching reply or report, falling back to one query before
 * judging success. Gesture values, the source list and the confirmed feature flags are cached
 * under a lock, so later writes can be built from the last reported values.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Brands.Vivo;

/// <summary>
/// Vivo earbud control.
///
/// Frames travel over RFCOMM or GATT; replies and reports carry the command id
/// with its high bit (0x8000) set. State from replies and reports lands as
/// observed, and writes are confirmed by the matching reply or, failing that,
/// by a follow-up query.
/// </summary>
public sealed class VivoDeviceController : BrandControllerBase
{
    /// <summary>
    /// All waits are measured on Context.Time through WaitAsync in AwaitAsync, so a substituted
    /// time provider controls them.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ConfirmTimeout = TimeSpan.FromSeconds(2);

    // Connecting another source device is reported later than other settings.
    private static readonly TimeSpan SourceConnectTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// A pending request: Match picks the frame it waits for, and OnReceived completes Completion
    /// with the first frame that matches.
    /// </summary>
    private sealed record Waiter(Func<VivoFrame, bool> Match, TaskCompletionSource<VivoFrame> Completion);

    private readonly VivoDeviceProfile _profile;
    /// <summary>
    /// Set from the channel description; it chooses both the encoding in SendAsync and the
    /// one-frame-per-notification decoding in OnReceived.
    /// </summary>
    private readonly bool _gatt;
    /// <summary>
    /// Null when the device id does not parse; null turns off host detection in source lists and
    /// makes the Remove operation unavailable.
    /// </summary>
    private readonly byte[]? _hostAddress;
    /// <summary>
    /// One instance per controller, so whatever Feed keeps between chunks belongs to this
    /// connection; each call can return zero or more frames.
    /// </summary>
    private readonly VivoFrameDecoder _decoder = new();
    /// <summary>
    /// Guards only _waiters; OnReceived snapshots the matches under this lock and completes them
    /// after releasing it.
    /// </summary>
    private readonly Lock _waitersGate = new();
    private readonly List<Waiter> _waiters = new();
    /// <summary>
    /// Guards _confirmed, the three gesture caches and _sources; readers copy them under this lock
    /// and then work on the copy.
    /// </summary>
    private readonly Lock _stateGate = new();
    /// <summary>
    /// Flags are set the first time the matching report parses and are never cleared;
    /// CurrentProfile folds them into the profile.
    /// </summary>
    private VivoConfirmed _confirmed;
    /// <summary>
    /// Null until a 0x8202 report parses; SetKeyFunctionAsync refuses double-tap writes until then.
    /// </summary>
    private (byte Left, byte Right)? _doubleTap;
    /// <summary>
    /// Also gates the noise-cycle query, which needs this value to be known, and the noise-cycle
    /// write, which needs it to equal 2.
    /// </summary>
    private byte? _longPress;
    /// <summary>
    /// The noise-cycle write always sends both sides, so the side that is not being changed is
    /// taken from here.
    /// </summary>
    private (byte Left, byte Right)? _noiseCycle;
    /// <summary>
    /// MultiConnectAsync looks devices up in this list and builds the connect and disconnect table
    /// from it.
    /// </summary>
    private IReadOnlyList<VivoSourceDevice>? _sources;

    public VivoDeviceController(
        IDuplexByteChannel channel,
        ControllerContext context,
        VivoDeviceProfile profile)
        : base(channel, context)
    {
        _profile = profile;
        // The comparison ignores case, so "Gatt" or "gatt" anywhere in the description also
        // selects GATT framing.
        _gatt = channel.Description.Contains("GATT", StringComparison.OrdinalIgnoreCase);
        _hostAddress = VivoParsers.TryParseHostAddress(context.Identity.DeviceId, out var address) ? address : null;
    }

    private VivoModel Model => _profile.Model;

    /// <summary>
    /// Rebuilt on every read from the construction profile, the flags confirmed so far and the
    /// experimental setting, so checks follow what the earbuds have reported.
    /// </summary>
    private VivoDeviceProfile CurrentProfile
    {
        get
        {
            VivoConfirmed confirmed;
            lock (_stateGate)
            {
                confirmed = _confirmed;
            }
            return _profile.WithConfirmed(confirmed, Context.AllowExperimental());
        }
    }

    /// <summary>
    /// Wear-switch and gesture settings are read and written only for models that are not
    /// headphones, and only when the profile is not generic.
    /// </summary>
    private bool HasEarbudSettings => !Model.Headphones && !_profile.IsGeneric;

    /// <summary>
    /// Returns false when the 0x0300 handshake gets no 0x8300 reply within three seconds, or when
    /// any notification registration fails to send.
    /// </summary>
    protected override async Task<bool> StartSessionAsync(CancellationToken cancellationToken)
    {
        var hello = await RequestAsync(
            VivoCommands.Handshake,
            [],
            f => f.Command == VivoCommands.HandshakeResponse,
            HandshakeTimeout,
            cancellationToken).ConfigureAwait(false);
        if (hello is null)
        {
            Logger.LogInformation("vivo handshake not answered");
            return false;
        }

        // Each registration is sent with an empty payload and no reply is awaited; the first send
        // that fails stops the loop.
        foreach (var command in VivoCommands.RegisterNotifications)
        {
            if (!await SendAsync(command, [], cancellationToken).ConfigureAwait(false))
            {
                return false;
            }
        }

        // The result is ignored: a session counts as started once the handshake is answered, even
        // if every query then times out.
        await QueryAllAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Returns Ok when at least one query in the sweep was answered, and Timeout only when
    /// all of them went unanswered.
    /// </summary>
    public override async Task<CommandResult> RefreshAsync(CancellationToken cancellationToken)
    {
        if (Closed.IsCompleted)
        {
            return CommandResult.NotConnected;
        }

        var answered = await QueryAllAsync(cancellationToken).ConfigureAwait(false);
        return answered
            ? CommandResult.Ok
            : new CommandResult(CommandStatus.Timeout, "The earbuds did not answer.");
    }

    /// <summary>
    /// Queries run one after another, each waiting up to QueryTimeout, and their results are ORed,
    /// so one answer makes the sweep succeed. Apply stores the replies. For example, an earbud
    /// model with noise control, equalizer and bass support and known firmware sends five queries
    /// here before QuerySettingsAsync.
    /// </summary>
    private async Task<bool> QueryAllAsync(CancellationToken ct)
    {
        var answered = await QueryAsync(
            VivoCommands.QueryBattery, [], VivoCommands.ReportBattery, ct).ConfigureAwait(false) is not null;

        // The 0x020D query, whose reply Apply parses as wear state, is skipped for headphone
        // models.
        if (!Model.Headphones)
        {
            answered |= await QueryAsync(
                VivoCommands.QueryWearState, [], VivoCommands.ReportWearState, ct).ConfigureAwait(false) is not null;
        }

        if (Supported(DeviceCapability.NoiseCancellation))
        {
            answered |= await QueryAsync(
                VivoCommands.QueryNoiseMode, Model.NoiseQueryPayload, VivoCommands.ReportNoiseMode,
                ct).ConfigureAwait(false) is not null;
        }

        if (Supported(DeviceCapability.Equalizer))
        {
            answered |= await QueryAsync(
                VivoCommands.QueryAudioEffect, [], VivoCommands.ReportAudioEffect, ct).ConfigureAwait(false) is not null;
        }

        if (Supported(DeviceCapability.GamingMode))
        {
            answered |= await QueryAsync(
                0x0251, [], 0x8251, ct).ConfigureAwait(false) is not null;
        }

        // The firmware version is asked for only until it is known.
        if (Store.Current.Firmware is null)
        {
            answered |= await QueryAsync(
                VivoCommands.QueryFirmware, [], VivoCommands.ReportFirmware, ct).ConfigureAwait(false) is not null;
        }

        // Settings queries run last and read the confirmed flags and the cached gestures as they
        // stand at that moment.
        answered |= await QuerySettingsAsync(ct).ConfigureAwait(false);
        return answered;
    }

    /// <summary>
    /// Queries only settings the earbuds have already shown they have; the result is true if any of
    /// these queries was answered.
    /// </summary>
    private async Task<bool> QuerySettingsAsync(CancellationToken ct)
    {
        var answered = false;
        VivoConfirmed confirmed;
        lock (_stateGate)
        {
            confirmed = _confirmed;
        }

        // Double tap itself is never queried here; its flag comes only from a 0x8202 report, and
        // it gates both queries below.
        if (HasEarbudSettings && confirmed.HasFlag(VivoConfirmed.DoubleTap))
        {
            answered |= await QueryAsync(
                VivoCommands.QueryLongPress, [], VivoCommands.ReportLongPress, ct).ConfigureAwait(false) is not null;

            byte? pressAndHold;
            // Read after the 0x0250 query completes. Apply stores a frame before OnReceived
            // completes the waiter, so a long-press answer that just arrived is already visible
            // here.
            lock (_stateGate)
            {
                pressAndHold = _longPress;
            }

            if (pressAndHold.HasValue)
            {
                // [0x05] is the same leading byte that the noise-cycle write and its fallback
                // query use.
                answered |= await QueryAsync(
                    VivoCommands.QueryNoiseCycle, [VivoConstants.NoiseCycleSubCommand], VivoCommands.ReportNoiseCycle, ct)
                    .ConfigureAwait(false) is not null;
            }
        }

        // Queried only when the profile allows it under the current experimental setting; Apply
        // keeps the reply only for dual-connection models.
        if (_profile.MayQuerySourceDevices(Context.AllowExperimental()))
        {
            answered |= await QueryAsync(
                VivoCommands.QuerySourceDevices, [], VivoCommands.ReportSourceDevices, ct).ConfigureAwait(false) is not null;
        }

        return answered;
    }

    /// <summary>
    /// Accepts only a target that matches one of the profile's noise options. A 0x8230 report
    /// showing the requested mode confirms the write; a 0x8130 reply does not.
    /// </summary>
    public override async Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken)
    {
        if (!Supported(DeviceCapability.NoiseCancellation)
            || !_profile.NoiseControlOptions.Any(o => o.Matches(target)))
        {
            return NotSupported("This noise control option");
        }

        var modeByte = VivoParsers.NoiseModeByte(target.Mode);
        // The write payload is the mode byte followed by the model's fixed suffix; the fallback
        // query sends Model.NoiseQueryPayload instead.
        byte[] payload = [modeByte, .. Model.NoiseSetSuffix];

        var result = await WriteConfirmedAsync(
            VivoCommands.SetNoiseMode,
            payload,
            f => f.Command == VivoCommands.ReportNoiseMode
                 && VivoParsers.TryParseNoise(f.Payload, out var mode)
                 && mode == target.Mode,
            VivoCommands.QueryNoiseMode,
            Model.NoiseQueryPayload,
            VivoCommands.ReportNoiseMode,
            cancellationToken).ConfigureAwait(false);

        if (result.IsSuccess)
        {
            // Apply may already have stored the same mode from the confirming report; this
            // overwrites it and marks it with the WriteConfirmed source.
            Store.TryUpdate(DeviceId, s => s with
            {
                NoiseControl = Observed.From(
                    new NoiseControlState(target.Mode),
                    Now,
                    StateSource.WriteConfirmed),
                LastUpdateSource = StateSource.WriteConfirmed
            });
        }

        return result;
    }

    /// <summary>
    /// The preset id must parse to an effect byte that the model lists; otherwise the call is
    /// refused before anything is sent.
    /// </summary>
    public override async Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken cancellationToken)
    {
        if (!Supported(DeviceCapability.Equalizer)
            || !VivoCatalog.TryParsePresetId(presetId, out var effect)
            || !Model.AudioEffectIds.Contains(effect))
        {
            return NotSupported("This equalizer preset");
        }

        // Either the write's own reply or the equalizer report confirms.
        var result = await WriteConfirmedAsync(
            VivoCommands.SetAudioEffect,
            [effect],
            f => (f.Command == VivoCommands.AckAudioEffect
                  || f.Command == VivoCommands.ReportAudioEffect)
                && VivoParsers.TryParseValue(f.Payload, out var reported)
                && VivoCatalog.NormalizeReportedEffect(reported) == effect,
            VivoCommands.QueryAudioEffect,
            [],
            VivoCommands.ReportAudioEffect,
            cancellationToken).ConfigureAwait(false);

        // The stored state keeps the caller's preset id and effect byte, replacing what Apply
        // derived from the confirming frame.
        if (result.IsSuccess)
        {
            Store.TryUpdate(DeviceId, s => s with
            {
                Equalizer = Observed.From(
                    new EqualizerState(presetId, effect), Now, StateSource.WriteConfirmed),
                LastUpdateSource = StateSource.WriteConfirmed
            });
        }

        return result;
    }

    /// <summary>
    /// In-ear detection takes the pending-command path; low latency is the only other toggle
    /// handled, and every other toggle is refused.
    /// </summary>
    public override async Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken cancellationToken)
    {
        if (toggle == DeviceToggle.InEarDetection)
        {
            return await SetWearDetectionAsync(enabled, cancellationToken)
                .ConfigureAwait(false);
        }

        if (toggle != DeviceToggle.LowLatency || !Supported(DeviceCapability.GamingMode))
        {
            return NotSupported(toggle.ToString());
        }

        // Bass is one byte, 0x01 for on and 0x00 for off; either the 0x8151 reply or the 0x8251
        // report carrying that byte confirms it.
        var value = (byte)(enabled ? 0x01 : 0x00);
        var result = await WriteConfirmedAsync(
            0x0151,
            [value],
            f =>
                (f.Command == 0x8151
                 || f.Command == 0x8251)
                && VivoParsers.TryParseValue(f.Payload, out var reported)
                && reported == value,
            0x0251,
            [],
            0x8251,
            cancellationToken).ConfigureAwait(false);

        if (result.IsSuccess)
        {
            Store.TryUpdate(DeviceId, s => s with
            {
                Toggles = s.Toggles.SetItem(
                    toggle,
                    Observed.From(enabled, Now, StateSource.WriteConfirmed)),
                LastUpdateSource = StateSource.WriteConfirmed
            });
        }

        return result;
    }

    /// <summary>
    /// Sends one ring or stop request and judges only its 0x8120 reply; this path has no fallback
    /// query.
    /// </summary>
    public override async Task<CommandResult> FindEarbudsAsync(bool ring, CancellationToken cancellationToken = default)
    {
        if (!Supported(DeviceCapability.FindMyEarbuds))
        {
            return NotSupported("Find earbuds");
        }

        var indication = (byte)(ring ? 0x01 : 0x00);
        var response = await RequestAsync(
            VivoCommands.SetFindDevice,
            [indication],
            f => f.Command == VivoCommands.AckFindDevice,
            ConfirmTimeout,
            cancellationToken).ConfigureAwait(false);
        // With no reply, the result is NotConnected if the session has closed and Timeout
        // otherwise. With a reply, success means its non-zero state equals ring: asking to ring
        // and getting 0x01 is Ok, and any mismatch is Rejected.
        var result = response is null
            ? (Closed.IsCompleted ? new CommandResult(CommandStatus.NotConnected) : new CommandResult(CommandStatus.Timeout, "The earbuds did not acknowledge."))
            : VivoParsers.TryParseValue(response.Payload, out var ok) && (ok != 0) == ring
                ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "The earbuds refused (are they in the case?).");

        // Only a successful ring request sets the finding flag; a stop request, or any failed
        // request, clears it.
        var active = ring && result.IsSuccess;
        Store.TryUpdate(DeviceId, s => s with { IsFindingEarbuds = active });
        return result;
    }

    /// <summary>
    /// Offered only when the rebuilt profile shows the switch; Apply confirms that switch on the
    /// first 0x8203 report that parses.
    /// </summary>
    private async Task<CommandResult> SetWearDetectionAsync(bool enabled, CancellationToken ct)
    {
        if (!CurrentProfile.OffersWearDetectionSwitch)
        {
            return NotSupported("InEarDetection");
        }

        var value = (byte)(enabled ? 0x01 : 0x00);
        // Runs as a pending command keyed by the toggle name, so the store shows it in progress
        // and gets a LastError if it fails. Only the 0x8203 report confirms it.
        var result = await RunPendingAsync(
            $"toggle:{DeviceToggle.InEarDetection}",
            c => WriteConfirmedAsync(
                VivoCommands.SetWearDetection,
                [value],
                f => f.Command == VivoCommands.ReportWearDetection
                     && VivoParsers.TryParseWearDetection(f.Payload, out var wearDetectionEnabled)
                     && wearDetectionEnabled == enabled,
                VivoCommands.QueryWearDetection,
                [],
                VivoCommands.ReportWearDetection,
                c),
            ct).ConfigureAwait(false);

        if (result.IsSuccess)
        {
            Store.TryUpdate(DeviceId, s => s with
            {
                Toggles = s.Toggles.SetItem(
                    DeviceToggle.InEarDetection,
                    Observed.From(enabled, Now, StateSource.WriteConfirmed)),
                LastUpdateSource = StateSource.WriteConfirmed
            });
        }

        return result;
    }

    /// <summary>
    /// Maps a gesture assignment to one of three writes; each needs its setting to have been
    /// reported first, and an assignment that fits none of them is refused without sending
    /// anything.
    /// </summary>
    public override async Task<CommandResult> SetKeyFunctionAsync(
        KeyFunction assignment,
        CancellationToken cancellationToken = default)
    {
        if (!HasEarbudSettings || !Supported(DeviceCapability.TouchCustomization))
        {
            return NotSupported("Gestures");
        }

        (byte Left, byte Right)? snapshot;
        byte? longPress;
        (byte Left, byte Right)? cycle;
        // All three caches are copied under one lock, so the branches below see a consistent
        // snapshot even if reports arrive meanwhile.
        lock (_stateGate)
        {
            snapshot = _doubleTap;
            longPress = _longPress;
            cycle = _noiseCycle;
        }

        var earbudSide = assignment.Side is EarSide.Left or EarSide.Right;

        // Double tap on button 0 for one earbud: the function must be a known double-tap code, and
        // a double-tap report must already have arrived.
        if (assignment is { Button: 0, Action: GestureAction.DoubleSqueeze } && earbudSide
            && VivoGestures.DoubleTapCodes.Contains(assignment.Function) && snapshot.HasValue)
        {
            var right = assignment.Side == EarSide.Right;
            // Right-side codes are offset by 0x10: function 3 on the right sends 0x13 and waits
            // for a report whose right value is 0x13. On the left it sends 0x03 and checks the
            // left value.
            var code = (byte)(assignment.Function + (right ? VivoConstants.RightDoubleTapBase : 0x00));
            var index = right ? 1 : 0;
            return await RunPendingAsync(
                "key-function",
                c => WriteConfirmedAsync(
                    VivoCommands.SetDoubleTap,
                    [code],
                    f => f.Command == VivoCommands.ReportDoubleTap
                         && VivoParsers.TryParseDoubleTap(f.Payload, out var l, out var r)
                         && (index == 0 ? l : r) == code,
                    VivoCommands.QueryDoubleTap,
                    [],
                    VivoCommands.ReportDoubleTap,
                    c),
                cancellationToken).ConfigureAwait(false);
        }

        // Press and hold on button 0 for both earbuds accepts only functions 1, 2 and 3, and the
        // write carries the leading byte 0x03.
        var pressAndHoldExtra = assignment is
        {
            Button: 0, Action: GestureAction.SqueezeAndHold, Side: EarSide.Both
        } && assignment.Function is 1 or 2 or 3;
        if (pressAndHoldExtra && longPress.HasValue)
        {
            var function = (byte)assignment.Function;
            return await RunPendingAsync(
                "key-function",
                c => WriteConfirmedAsync(
                    VivoCommands.SetLongPress,
                    [VivoConstants.LongPressSubCommand, function],
                    f => f.Command == VivoCommands.ReportLongPress
                         && VivoParsers.TryParseLongPress(f.Payload, out var applied)
                         && applied == function,
                    VivoCommands.QueryLongPress,
                    [],
                    VivoCommands.ReportLongPress,
                    c),
                cancellationToken).ConfigureAwait(false);
        }

        // The noise-cycle write for button 1 press and hold needs a known cycle and a long-press
        // value of exactly 2.
        if (assignment is { Button: 1, Action: GestureAction.SqueezeAndHold }
            && earbudSide && VivoGestures.CycleCodes.Contains(assignment.Function) && cycle is { } currentCycle
            && longPress is (byte)2)
        {
            // Both sides are always written, so the other side keeps its last reported code. If 3
            // is a cycle code, assigning it to the left with a cached cycle of (1, 2) sends [0x05,
            // 3, 2] and confirms only on a report of (3, 2).
            var left = assignment.Side == EarSide.Left ? (byte)assignment.Function : currentCycle.Left;
            var right = assignment.Side == EarSide.Right ? (byte)assignment.Function : currentCycle.Right;
            return await RunPendingAsync(
                "key-function",
                c => WriteConfirmedAsync(
                    VivoCommands.SetNoiseCycle,
                    [VivoConstants.NoiseCycleSubCommand, left, right],
                    f => f.Command == VivoCommands.ReportNoiseCycle
                         && VivoParsers.TryParseNoiseCycle(f.Payload, out var l, out var r)
                         && l == left && r == right,
                    VivoCommands.QueryNoiseCycle,
                    [VivoConstants.NoiseCycleSubCommand],
                    VivoCommands.ReportNoiseCycle,
                    c),
                cancellationToken).ConfigureAwait(false);
        }

        return NotSupported("This gesture setting");
    }

    /// <summary>
    /// Changes one paired source device, found by its address in the last reported list. A 0x8249
    /// list report confirms each operation when it shows the device in the expected state, or shows
    /// it gone after Remove.
    /// </summary>
    public override async Task<CommandResult> MultiConnectAsync(
        MultiConnectOperation operation,
        byte[] address,
        CancellationToken cancellationToken = default)
    {
        if (!Supported(DeviceCapability.DualDeviceConnection))
        {
            return NotSupported("Dual connection");
        }

        // The address must be exactly six bytes and the operation a defined enum value before the
        // cached list is consulted.
        if (address.Length != 6 || !Enum.IsDefined(operation))
        {
            return CommandResult.Unsupported("Invalid device operation.");
        }

        IReadOnlyList<VivoSourceDevice>? list;
        lock (_stateGate)
        {
            list = _sources;
        }

        var device = list?.FirstOrDefault(d =>
            d.Address.AsSpan().SequenceEqual(address));
        // Nothing is sent until a source list has been parsed and that list contains the address.
        if (list is null || device is null)
        {
            return CommandResult.Unsupported("Device is not in the current paired-device list.");
        }

        // States 0x01 and 0x02 both count as connected, matching ToSourceDevice.
        var connected = device.State is VivoConstants.SourceConnected or VivoConstants.SourceActive;
        var hostIsPeer = _hostAddress is not null && address.AsSpan().SequenceEqual(_hostAddress);

        // Finds the same address in a newly reported list; the completion tests below use it.
        VivoSourceDevice? Find(IReadOnlyList<VivoSourceDevice> sources)
            => sources.FirstOrDefault(d => d.Address.AsSpan().SequenceEqual(address));

        // Stays unset when no change applies, such as Connect on a device whose state is not 0x00
        // or Disconnect on one that is not connected; these calls end as Unsupported below.
        ushort command = 0;
        byte[]? payload = null;
        Func<IReadOnlyList<VivoSourceDevice>, bool>? done = null;
        var window = ConfirmTimeout;
        switch (operation)
        {
            case MultiConnectOperation.Connect:
                if (device.State == VivoConstants.SourceDisconnected)
                {
                    command = VivoCommands.SetSourceDevices;
                    payload = SourceTable(list, device, VivoConstants.SourceActive);
                    done = sources => Find(sources)?.State is VivoConstants.SourceConnected or VivoConstants.SourceActive;
                    // A connect waits SourceConnectTimeout, not ConfirmTimeout, before falling
                    // back to a query.
                    window = SourceConnectTimeout;
                }
                break;

            case MultiConnectOperation.Disconnect:
                // Refusing to disconnect this PC through an earbud command would leave the
                // earbuds offering a transport the host is not using.
                if (hostIsPeer)
                {
                    return CommandResult.Unsupported("Disconnect this PC from Windows Bluetooth settings.");
                }
                if (connected)
                {
                    command = VivoCommands.SetSourceDevices;
                    // Connect and Disconnect both resend the whole table with only the target's
                    // state changed: 0x02 to connect, 0x00 to disconnect.
                    payload = SourceTable(list, device, VivoConstants.SourceDisconnected);
                    done = sources => Find(sources)?.State == VivoConstants.SourceDisconnected;
                }
                break;

            // Remove is refused while the device is connected, and it needs the host address
            // because the payload carries it.
            case MultiConnectOperation.Remove:
                if (connected)
                {
                    return new CommandResult(CommandStatus.Rejected, "remove-connected");
                }
                if (device.State == VivoConstants.SourceDisconnected && _hostAddress is not null)
                {
                    command = VivoCommands.RemoveSourceDevice;
                    // The target address followed by the host address, which makes 12 bytes for
                    // six-byte addresses.
                    payload = [.. address, .. _hostAddress];
                    done = sources => Find(sources) is null;
                }
                break;
        }

        if (payload is null || done is null)
        {
            return CommandResult.Unsupported("This device operation is not available.");
        }

        // One test serves both the live wait and the fallback query; the query also waits for
        // 0x8249 and then runs this test on the report.
        Func<VivoFrame, bool> confirms = f =>
            f.Command == VivoCommands.ReportSourceDevices
            && VivoParsers.TryParseSourceDevices(f.Payload, out var reported)
            && done(reported);
        // The window is passed through, so a connect keeps its longer wait during the live wait.
        return await RunPendingAsync(
            "multi-connect",
            c => WriteConfirmedAsync(
                command,
                payload,
                confirms,
                VivoCommands.QuerySourceDevices,
                [],
                VivoCommands.ReportSourceDevices,
                c,
                window),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each device contributes its address and then one state byte, in list order. Two sources with
    /// six-byte addresses give 14 bytes.
    /// </summary>
    private static byte[] SourceTable(
        IReadOnlyList<VivoSourceDevice> sources,
        VivoSourceDevice target,
        byte state)
    {
        var bytes = new List<byte>(sources.Count * 7);
        foreach (var device in sources)
        {
            bytes.AddRange(device.Address);
            // Reference equality works because the target was taken from this same list; an equal
            // record from another list would not match.
            bytes.Add(ReferenceEquals(device, target) ? state : device.State);
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// The store lists the command in PendingCommands while it runs, and the previous LastError is
    /// cleared when it starts. Cancellation becomes a Cancelled result instead of an exception.
    /// </summary>
    private async Task<CommandResult> RunPendingAsync(
        string description,
        Func<CancellationToken, Task<CommandResult>> action,
        CancellationToken ct)
    {
        if (Closed.IsCompleted)
        {
            return CommandResult.NotConnected;
        }

        // A fresh Guid lets the removal below take out exactly this entry, even when two commands
        // share a description.
        var pending = new PendingCommand(Guid.NewGuid(), description, Now);
        Store.TryUpdate(DeviceId, s => s with { PendingCommands = s.PendingCommands.Add(pending), LastError = null });

        CommandResult result;
        try
        {
            result = await action(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            result = new CommandResult(CommandStatus.Cancelled);
        }

        // The pending entry is removed whatever the outcome. Success or cancellation leaves
        // LastError empty; a failure stores its detail, or the status name when there is no
        // detail.
        Store.TryUpdate(
            DeviceId,
            s =>
            {
                var cleared = s with { PendingCommands = s.PendingCommands.RemoveAll(p => p.Id == pending.Id) };
                return result.IsSuccess || result.Status == CommandStatus.Cancelled
                    ? cleared
                    : cleared with
                    {
                        LastError = new DeviceError(result.Detail ?? result.Status.ToString(), result.Status, Now)
                    };
            });
        return result;
    }

    /// <summary>
    /// Writes <paramref name="setCommand"/> and waits for a frame that
    /// <paramref name="confirms"/> accepts; when none arrives in time, queries
    /// the setting once and judges the report. <paramref name="window"/> lets
    /// longer waits keep their own expectation.
    /// </summary>
    private async Task<CommandResult> WriteConfirmedAsync(
        ushort setCommand,
        byte[] payload,
        Func<VivoFrame, bool> confirms,
        ushort queryCommand,
        byte[] queryPayload,
        ushort reportCommand,
        CancellationToken ct,
        TimeSpan? window = null)
    {
        // The waiter is registered before the write is sent, so a reply that arrives at once still
        // finds it.
        var waiter = Register(confirms);
        try
        {
            if (!await SendAsync(setCommand, payload, ct).ConfigureAwait(false))
            {
                return new CommandResult(CommandStatus.NotConnected);
            }

            // A failed send returns NotConnected without any fallback; a timeout falls through to
            // the query below.
            if (await AwaitAsync(waiter, window ?? ConfirmTimeout, ct).ConfigureAwait(false) is not null)
            {
                return CommandResult.Ok;
            }
        }
        finally
        {
            // The waiter is removed before the fallback query, so a confirming frame that arrives
            // late during the query no longer counts for it.
            Unregister(waiter);
        }

        // The fallback waits for any frame with the report command and then judges it with
        // confirms, so a report showing another value gives Rejected.
        var response = await RequestAsync(
            queryCommand,
            queryPayload,
            f => f.Command == reportCommand,
            QueryTimeout,
            ct).ConfigureAwait(false);
        return response is null
            ? (Closed.IsCompleted ? new CommandResult(CommandStatus.NotConnected) : new CommandResult(CommandStatus.Timeout, "The earbuds did not confirm the change."))
            : confirms(response)
                ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "The earbuds kept the previous setting.");
    }

    /// <summary>
    /// Returns the first frame with the report command within QueryTimeout, or null; OnReceived has
    /// already applied that frame to the store.
    /// </summary>
    private async Task<VivoFrame?> QueryAsync(
        ushort command,
        byte[] payload,
        ushort report,
        CancellationToken ct)
    {
        return await RequestAsync(command, payload, f => f.Command == report, QueryTimeout, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the send fails or no matching frame arrives in time; cancellation
    /// propagates as OperationCanceledException.
    /// </summary>
    private async Task<VivoFrame?> RequestAsync(
        ushort command,
        byte[] payload,
        Func<VivoFrame, bool> match,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var waiter = Register(match);
        try
        {
            return await SendAsync(command, payload, ct).ConfigureAwait(false)
                ? await AwaitAsync(waiter, timeout, ct).ConfigureAwait(false)
                : null;
        }
        finally
        {
            Unregister(waiter);
        }
    }

    /// <summary>
    /// A timeout becomes null; cancellation of ct is not caught and reaches the caller.
    /// </summary>
    private async Task<VivoFrame?> AwaitAsync(Waiter waiter, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            return await waiter.Completion.Task.WaitAsync(timeout, Context.Time, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    /// <summary>
    /// Encodes with the model's GaiaVersion in the framing chosen at construction and returns the
    /// base class write result, which callers read as false when the channel could not send.
    /// </summary>
    private Task<bool> SendAsync(ushort command, byte[] payload, CancellationToken ct)
    {
        var frame = new VivoFrame(command, payload);
        Logger.LogDebug("vivo TX {Frame}", frame);
        return WriteAsync(
            _gatt
                ? frame.EncodeGatt(Model.GaiaVersion)
                : frame.Encode(Model.GaiaVersion),
            ct);
    }

    private Waiter Register(Func<VivoFrame, bool> match)
    {
        // RunContinuationsAsynchronously stops the awaiting method from resuming inline inside
        // OnReceived while that loop is still walking frames.
        var waiter = new Waiter(match, new TaskCompletionSource<VivoFrame>(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (_waitersGate)
        {
            _waiters.Add(waiter);
        }

        return waiter;
    }

    /// <summary>
    /// Called from finally blocks, so each registered waiter is removed whether the wait succeeded,
    /// timed out or threw.
    /// </summary>
    private void Unregister(Waiter waiter)
    {
        lock (_waitersGate)
        {
            _waiters.Remove(waiter);
        }
    }

    /// <summary>
    /// Each frame is applied to the store before it is offered to waiters, so a request that
    /// resumes on its reply already sees the updated state.
    /// </summary>
    protected override void OnReceived(ReadOnlySpan<byte> data)
    {
        // A GATT notification yields at most one frame, and one that does not decode is dropped;
        // RFCOMM bytes go through the stream decoder.
        var frames = _gatt ? VivoFrame.DecodeGatt(data) is { } decoded ? [decoded] : Array.Empty<VivoFrame>() : _decoder.Feed(data);
        if (frames.Count == 0)
        {
            return;
        }

        // Touch runs only when at least one frame was decoded, so bytes that do not decode do not
        // count as activity.
        Touch();
        foreach (var frame in frames)
        {
            Logger.LogDebug("vivo RX {Frame}", frame);
            Apply(frame);

            // Matches are collected under the lock and completed outside it. One frame can
            // complete several waiters, and TrySetResult ignores a waiter that an earlier frame
            // already completed.
            Waiter[] matched;
            lock (_waitersGate)
            {
                matched = _waiters.Where(w => w.Match(frame)).ToArray();
            }

            foreach (var waiter in matched)
            {
                waiter.Completion.TrySetResult(frame);
            }
        }
    }

    /// <summary>
    /// Maps a frame's command to a store update; unknown commands, and payloads that fail to parse,
    /// change nothing.
    /// </summary>
    private void Apply(VivoFrame frame)
    {
        // Any registered waiter marks the update as Read, even when this frame is an unsolicited
        // report unrelated to that waiter.
        StateSource source;
        lock (_waitersGate)
        {
            source = _waiters.Count > 0 ? StateSource.Read : StateSource.Event;
        }

        var now = Now;
        var payload = frame.Payload;
        switch (frame.Command)
        {
            case VivoCommands.ReportBattery:
                // Left, right and case may each be missing; a missing value is stored as null
                // rather than keeping the previous one.
                if (VivoParsers.TryParseBattery(payload, out var left, out var right, out var @case))
                {
                    Store.TryUpdate(
                        DeviceId,
                        s => s with
                        {
                            Battery = new BatteryStatus(
                                left is null ? null : Observed.From(left, now, source),
                                right is null ? null : Observed.From(right, now, source),
                                @case is null ? null : Observed.From(@case, now, source)),
                            LastUpdateSource = source
                        });
                }

                break;

            case VivoCommands.ReportWearState:
                if (VivoParsers.TryParseWear(payload, out var wear))
                {
                    Store.TryUpdate(
                        DeviceId,
                        s => s with { Wear = Observed.From(wear, now, source), LastUpdateSource = source });
                }

                break;

            case VivoCommands.ReportNoiseMode:
                if (VivoParsers.TryParseNoise(payload, out var mode))
                {
                    Store.TryUpdate(
                        DeviceId,
                        s => s with
                        {
                            NoiseControl = Observed.From(new NoiseControlState(mode), now, source),
                            LastUpdateSource = source
                        });
                }

                break;

            case VivoCommands.AckAudioEffect:
            case VivoCommands.ReportAudioEffect:
                if (VivoParsers.TryParseValue(payload, out var effect))
                {
                    // The raw effect is always stored; the preset id is null when the normalized
                    // effect is not one the model lists.
                    var preset = VivoCatalog.NormalizeReportedEffect(effect) is { } normalizedEffect
                                 && Model.AudioEffectIds.Contains(normalizedEffect)
                        ? VivoCatalog.PresetId(normalizedEffect)
                        : null;
                    Store.TryUpdate(
                        DeviceId,
                        s => s with
                        {
                            Equalizer = Observed.From(new EqualizerState(preset, effect), now, source),
                            LastUpdateSource = source
                        });
                }

                break;

            case VivoCommands.AckLowLatency:
            case VivoCommands.ReportLowLatency:
                // Only 0x00 and 0x01 are accepted; any other value leaves the toggle unchanged.
                if (VivoParsers.TryParseValue(payload, out var lowLatencyEnabled) && lowLatencyEnabled <= 0x01)
                {
                    Store.TryUpdate(
                        DeviceId,
                        s => s with
                        {
                            Toggles = s.Toggles.SetItem(
                                DeviceToggle.LowLatency,
                                Observed.From(lowLatencyEnabled == 0x01, now, source)),
                            LastUpdateSource = source
                        });
                }

                break;

            // Firmware is always marked as Read and leaves LastUpdateSource untouched; once it is
            // stored, QueryAllAsync stops asking for it.
            case VivoCommands.ReportFirmware:
                if (VivoParsers.ParseFirmware(payload) is { } version)
                {
                    var info = new FirmwareInfo(version, Model.ProjectName, new Dictionary<string, string>());
                    Store.TryUpdate(
                        DeviceId,
                        s => s with
                        {
                            Firmware = Observed.From(
                                info,
                                now,
                                StateSource.Read)
                        });
                }

                break;

            // The time request is answered in the background, so the receive path does not wait on
            // the send.
            case VivoCommands.PeerTimeRequest:
                _ = AnswerTimeAsync();
                break;

            // The first wear-detection report that parses also confirms the switch, which is what
            // makes SetWearDetectionAsync available.
            case VivoCommands.ReportWearDetection:
                if (HasEarbudSettings && VivoParsers.TryParseWearDetection(payload, out var wearDetectionEnabled))
                {
                    Confirm(VivoConfirmed.WearDetectionSwitch);
                    Store.TryUpdate(
                        DeviceId,
                        s => s with
                        {
                            Toggles = s.Toggles.SetItem(
                                DeviceToggle.InEarDetection,
                                Observed.From(wearDetectionEnabled, now, source)),
                            LastUpdateSource = source
                        });
                }

                break;

            case VivoCommands.ReportDoubleTap:
                if (HasEarbudSettings && VivoParsers.TryParseDoubleTap(payload, out var tapLeft, out var tapRight))
                {
                    // Each cache is written under the lock before PublishGestures reads all three,
                    // so every published list includes all reports so far.
                    lock (_stateGate)
                    {
                        _doubleTap = (tapLeft, tapRight);
                    }

                    Confirm(VivoConfirmed.DoubleTap);
                    PublishGestures(now, source);
                }

                break;

            case VivoCommands.ReportLongPress:
                if (HasEarbudSettings && VivoParsers.TryParseLongPress(payload, out var hold))
                {
                    lock (_stateGate)
                    {
                        _longPress = hold;
                    }

                    Confirm(VivoConfirmed.LongPress);
                    PublishGestures(now, source);
                }

                break;

            case VivoCommands.ReportNoiseCycle:
                if (HasEarbudSettings && VivoParsers.TryParseNoiseCycle(payload, out var cycleLeft, out var cycleRight))
                {
                    lock (_stateGate)
                    {
                        _noiseCycle = (cycleLeft, cycleRight);
                    }

                    Confirm(VivoConfirmed.NoiseCycle);
                    PublishGestures(now, source);
                }

                break;

            // The list is cached only for dual-connection models, and MultiConnectAsync depends on
            // this cache.
            case VivoCommands.ReportSourceDevices:
                if (Model.DualConnection
                    && VivoParsers.TryParseSourceDevices(payload, out var sources))
                {
                    lock (_stateGate)
                    {
                        _sources = sources;
                    }

                    Confirm(VivoConfirmed.SourceDevices);
                    var listed = sources
                        .Select(ToSourceDevice)
                        .ToArray();
                    Store.TryUpdate(
                        DeviceId,
                        s => s with
                        {
                            SourceDevices = Observed.From(
                                (IReadOnlyList<SourceDevice>)listed,
                                now,
                                source),
                            LastUpdateSource = source
                        });
                }

                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Sets the flag only once. Only on that first time does it republish the rebuilt profile, and
    /// only if the store still holds a profile with the same ModelId.
    /// </summary>
    private void Confirm(VivoConfirmed flag)
    {
        lock (_stateGate)
        {
            if (_confirmed.HasFlag(flag))
            {
                return;
            }

            _confirmed |= flag;
        }

        // CurrentProfile copies the flags again, so the published profile includes this flag and
        // any flag set concurrently.
        var profile = CurrentProfile;
        Store.TryUpdate(
            DeviceId,
            s => s.Profile is VivoDeviceProfile p && p.ModelId == profile.ModelId
                ? s with { Profile = profile }
                : s);
    }

    /// <summary>
    /// Rebuilds the whole gesture list from the three caches, with each group added only when its
    /// cache is set: two double-tap entries, one press-and-hold entry for both earbuds and two
    /// button-1 entries, at most five in all.
    /// </summary>
    private void PublishGestures(DateTimeOffset now, StateSource source)
    {
        var functions = new List<KeyFunction>(5);
        lock (_stateGate)
        {
            if (_doubleTap is (var left, var right))
            {
                functions.Add(new KeyFunction(
                    EarSide.Left,
                    0,
                    GestureAction.DoubleSqueeze,
                    VivoGestures.DoubleTapFunction(EarSide.Left, left)));
                functions.Add(new KeyFunction(
                    EarSide.Right,
                    0,
                    GestureAction.DoubleSqueeze,
                    VivoGestures.DoubleTapFunction(EarSide.Right, right)));
            }

            if (_longPress is { } hold)
            {
                functions.Add(new KeyFunction(EarSide.Both, 0, GestureAction.SqueezeAndHold, hold));
            }

            if (_noiseCycle is (var cycleLeft, var cycleRight))
            {
                functions.Add(new KeyFunction(
                    EarSide.Left, 1, GestureAction.SqueezeAndHold, cycleLeft));
                functions.Add(new KeyFunction(
                    EarSide.Right, 1, GestureAction.SqueezeAndHold, cycleRight));
            }
        }

        Store.TryUpdate(
            DeviceId,
            s => s with
            {
                KeyFunctions = Observed.From((IReadOnlyList<KeyFunction>)functions, now, source),
                LastUpdateSource = source
            });
    }

    private SourceDevice ToSourceDevice(VivoSourceDevice device)
    {
        // State 0x00 maps to disconnected, 0x01 and 0x02 to connected, and any other value to
        // connecting.
        var state = device.State switch
        {
            VivoConstants.SourceDisconnected => SourceDeviceState.Disconnected,
            VivoConstants.SourceConnected or VivoConstants.SourceActive => SourceDeviceState.Connected,
            _ => SourceDeviceState.Connecting,
        };

        // The entry is flagged as this host when its address equals the host address, and the next
        // flag is true only for state 0x02.
        return new SourceDevice(
            device.Address,
            device.Name,
            state,
            _hostAddress is not null
                && device.Address.AsSpan().SequenceEqual(_hostAddress),
            device.State == VivoConstants.SourceActive,
            VivoParsers.DeviceType(device.DeviceClass));
    }

    /// <summary>
    /// Replies with the local time on Context.Time as seven bytes: the year split into its first
    /// two and last two digits, then month, day, hour, minute and second.
    /// </summary>
    private async Task AnswerTimeAsync()
    {
        var now = Context.Time.GetLocalNow();
        var payload = new[]
        {
            (byte)(now.Year / 100),
            (byte)(now.Year % 100),
            (byte)now.Month,
            (byte)now.Day,
            (byte)now.Hour,
            (byte)now.Minute,
            (byte)now.Second
        };
        // Send failures are logged at debug level and swallowed, because nothing awaits this task.
        try
        {
            await SendAsync(VivoCommands.HostTimeResponse, payload, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Logger.LogDebug(e, "Failed to answer the vivo time request");
        }
    }

    /// <summary>
    /// Whether the current profile offers <paramref name="capability"/>, taking
    /// experimental mode into account.
    /// </summary>
    private bool Supported(DeviceCapability capability)
    {
        // Checks the profile rebuilt with the confirmed flags, not the profile given at
        // construction.
        return CurrentProfile.Capabilities.IsAvailable(
            capability,
            Context.AllowExperimental());
    }
}
