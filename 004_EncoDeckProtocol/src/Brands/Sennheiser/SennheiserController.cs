/*
 * Drives one headset or earbud pair over a request-reply byte channel. Each command code has a set
 * code one below its read code, and replies come back with 0x100 or 0x180 added. RefreshAsync runs
 * the reads under the Operations lock, and the replies reach HandlePacket, where the handlers turn
 * payloads into Store state. The fields kept there (noise flags, firmware major, EQ layout, sound
 * mode) let later steps decide what is live. Each setter takes the same lock, refuses when Closed
 * has completed, writes, and then reads the value back so that it can return Ok, Rejected or
 * TimedOut.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Sennheiser;

internal sealed class SennheiserController : RequestReplyController
{
    /// <summary>
    /// Id of the single custom curve. Both SelectCustomEqualizerAsync and SaveCustomEqualizerAsync
    /// accept only this id.
    /// </summary>
    internal const int UserCurveId = 1;
    /// <summary>
    /// Delay after which a successful ring is stopped automatically by the timer that
    /// FindEarbudsAsync arms.
    /// </summary>
    private static readonly TimeSpan FindAutoStop = TimeSpan.FromSeconds(50);

    /// <summary>
    /// Sound mode that makes the custom curve active. PublishEqualizer marks the curve selected
    /// when the device reports this mode.
    /// </summary>
    private const byte CurveMode = 1;

    /// <summary>
    /// Last reported noise flags. Null means not yet heard. PublishNoise publishes nothing until
    /// both ANC and transparency are known.
    /// </summary>
    private bool? _ancEnabled, _transparencyEnabled, _adaptiveEnabled;
    /// <summary>
    /// Wind value of mode entry 1 from command 6657. RefreshNoiseAsync clears it when the mode list
    /// is not readable.
    /// </summary>
    private byte? _wind;
    private SennheiserProfile _profile;
    /// <summary>
    /// Whether battery replies carry 2–3 components instead of exactly one (see ValidBattery).
    /// </summary>
    private bool _earbuds;
    private readonly SennheiserFrameCodec _codec;
    /// <summary>
    /// Features confirmed by replies during refresh. Setters check it before sending, and
    /// PublishProfile merges it into the profile.
    /// </summary>
    private SennheiserLive _live;
    /// <summary>
    /// True only when the status endpoints are missing and the 0–100 level endpoint answered.
    /// SetSliderNoiseAsync then drives noise control.
    /// </summary>
    private bool _sliderReady;
    /// <summary>
    /// Band frequencies and signed gains in band order. A gains array is used only when its length
    /// equals the frequency count.
    /// </summary>
    private int[] _eqFrequencies, _eqGains;

    private byte? _soundMode;
    /// <summary>
    /// Filled from whichever firmware reply arrives first. Equalizer support requires a major of 3
    /// or more.
    /// </summary>
    private int? _firmwareMajor;
    /// <summary>
    /// Ringing flag per side, indexed by side byte 0 or 1 from find replies.
    /// </summary>
    private readonly bool[] _ringing;
    /// <summary>
    /// Cancels the pending automatic stop of a ring. It is replaced on every FindEarbudsAsync call.
    /// </summary>
    private CancellationTokenSource? _findStop;

    /// <summary>
    /// One host from the paired list. Index is both its slot in the list query and the single-byte
    /// address published to the Store.
    /// </summary>
    private sealed record PairedHost(int Index, byte Priority, bool Connected, string Name);
    private sealed record PairedSnapshot(
        IReadOnlyList<PairedHost> Hosts,
        int Own,
        int MaxConnections);

    /// <summary>
    /// Gain range from the last EQ config reply. It is exposed through _live.Equalizer only while
    /// gains and sound mode were both readable.
    /// </summary>
    private BandEqualizerSpec? _eqRange;
    /// <summary>
    /// A valid on/off payload is exactly one byte, 0 or 1. A null payload fails through the
    /// null-conditional length check.
    /// </summary>
    private static bool Boolean(byte[] p) => p?.Length == 1 && p[0] <= 1;

    /// <summary>
    /// Accepts three (id, value) pairs whose ids are 1, 2 and 3 in any order. Id 1 may carry up to
    /// 2, the others up to 1. For example, [3,1,1,2,2,0] passes, while [1,3,2,0,3,1] fails because
    /// id 1 carries 3.
    /// </summary>
    private static bool AncModes(byte[] p)
    {
        if (p.Length != 6
            || !p.Where((_, i) => i % 2 == 0).Order().SequenceEqual([(byte)1, (byte)2, (byte)3]))
        { return false; }
        for (int i = 0; i < p.Length; i += 2)
        { if (p[i + 1] > (p[i] == 1 ? 2 : 1)) { return false; } }
        return true;
    }

    /// <summary>
    /// Succeeds only if both the ANC and the transparency read answer. The values themselves are
    /// stored by HandleNoisePacket, not here.
    /// </summary>
    private async Task<bool> ReadStatusNoiseAsync(CancellationToken ct)
    {
        var anc = await Query(6661, [], Boolean, ct).ConfigureAwait(false);
        var transparency = await Query(6149, [], Boolean, ct).ConfigureAwait(false);
        return anc is not null && transparency is not null;
    }

    /// <summary>
    /// The mode list (6657) is read only when the profile declares anti-wind or adaptive, since
    /// only those two use its entries.
    /// </summary>
    private bool ModesWanted => Has(SennheiserTraits.AntiWind) || Has(SennheiserTraits.Adaptive);

    /// <summary>
    /// The status endpoints take priority. The slider level (6659) is probed only when status is
    /// absent, so at most one noise path is live. The wind and adaptive flags depend on the mode
    /// list answering after status succeeded.
    /// </summary>
    private async Task RefreshNoiseAsync(CancellationToken ct)
    {
        bool status = Has(SennheiserTraits.StatusNoise) && await ReadStatusNoiseAsync(ct).ConfigureAwait(false);
        bool modes = status && ModesWanted && await Query(6657, [], AncModes, ct).ConfigureAwait(false) is not null;
        // Clears stale mode values so that PublishNoise and the readback check never use a wind or
        // adaptive value from an earlier session.
        if (!modes) { _wind = null; _adaptiveEnabled = null; }
        _sliderReady = !status && Has(SennheiserTraits.Slider)
            && await Query(6659, [], p => p is [{ } v] && v <= 100, ct).ConfigureAwait(false) is not null;
        _live = _live with
        {
            Noise = status || _sliderReady, StatusNoise = status,
            Wind = modes && Has(SennheiserTraits.AntiWind),
            Adaptive = modes && Has(SennheiserTraits.Adaptive)
        };
        // Publishes the combined mode now, because the replies may have updated the flags during
        // the reads above.
        if (status) { PublishNoise(StateSource.Read); }
    }

    /// <summary>
    /// Marks each control live when its read answers. Gestures count as live if any of the slot
    /// reads on either side answers.
    /// </summary>
    private async Task RefreshControlsAsync(CancellationToken ct)
    {
        bool smartPause = Has(SennheiserTraits.SmartPause)
            && await Query(2061, [], Boolean, ct).ConfigureAwait(false) is not null;
        bool lowLatency = Has(SennheiserTraits.LowLatency)
            && await Query(2072, [], Boolean, ct).ConfigureAwait(false) is not null;
        bool gestures = false;
        if (Has(SennheiserTraits.Gestures))
        {
            foreach (var side in new[] { EarSide.Left, EarSide.Right })
            foreach (var action in SennheiserGestures.Actions)
            { gestures |= await ReadGestureAsync(side, action, ct).ConfigureAwait(false) is not null; }
        }

        _live = _live with { SmartPause = smartPause, LowLatency = lowLatency, Gestures = gestures };

    }

    /// <summary>
    /// Turns the two flags into one mode. With TransparencyNeedsAnc, ANC off always means Off, and
    /// transparency counts only while ANC is on. Otherwise transparency wins over ANC. For example,
    /// anc=false and transparency=true give Off with the trait and Transparency without it.
    /// Adaptive replaces NoiseCancellation only when the trait is set and the device reported it enabled.
    /// </summary>
    private void PublishNoise(StateSource source)
    {
        if (!(_ancEnabled is { } anc && _transparencyEnabled is { } transparency)) { return; }
        bool adaptive = Has(SennheiserTraits.Adaptive) && _adaptiveEnabled == true;
        var mode = Has(SennheiserTraits.TransparencyNeedsAnc)
            ? anc ? transparency ? NoiseControlMode.Transparency : adaptive ? NoiseControlMode.Adaptive : NoiseControlMode.NoiseCancellation : NoiseControlMode.Off
            : transparency ? NoiseControlMode.Transparency : !anc ? NoiseControlMode.Off : adaptive ? NoiseControlMode.Adaptive : NoiseControlMode.NoiseCancellation;
        // The wind level is attached only in plain NoiseCancellation mode. Value 0 gives "normal", 1 gives
        // "anti-wind", and any other value, such as 2, gives "wind:2".
        string? level = mode == NoiseControlMode.NoiseCancellation && Has(SennheiserTraits.AntiWind) && _wind is { } w
            ? w switch { 0 => "normal", 1 => "anti-wind", _ => $"wind:{w}" }
            : null;
        Store.TryUpdate(DeviceId, s => s with
        {
            NoiseControl = Observed.From(new NoiseControlState(mode, level), Now, source)
        });
    }

    /// <summary>
    /// Ignored entirely unless the profile has the status endpoints. A notification is recorded as
    /// Event and a query reply as Read.
    /// </summary>
    private bool HandleNoisePacket(BrandPacket packet, ushort command)
    {
        if (!Has(SennheiserTraits.StatusNoise))
        { return false; }
        var p = packet.Payload;
        // Update to the stored flag for the command, then republish.
        var source = packet.Type == SennheiserPacketType.Notification ? StateSource.Event : StateSource.Read;
        // Profiles where IsTw4 holds also move the transparency flag from slider notifications:
        // any level above 0 counts as on.
        if (command == 6661 && Boolean(p)) { _ancEnabled = p[0] == 1; }
        else if (command == 6149 && Boolean(p)) { _transparencyEnabled = p[0] == 1; }
        else if (_profile.IsTw4 && packet.Type == SennheiserPacketType.Notification && command == 6659 && p is [{ } v] && v <= 100)
        { _transparencyEnabled = v > 0; }
        else if (command == 6657 && AncModes(p))
        {
            for (int i = 0; i < p.Length; i += 2)
            {
                // Id 2 of the mode list is validated but not stored.
                if (p[i] == 1) { _wind = p[i + 1]; }
                else if (p[i] == 3) { _adaptiveEnabled = p[i + 1] == 1; }
            }
        }
        else { return false; }
        PublishNoise(source);
        return true;
    }



    /// <summary>
    /// Handles the two on/off controls and gesture slots. Gesture data is taken only from query
    /// replies, not from notifications.
    /// </summary>
    private bool HandleControlPacket(BrandPacket packet, ushort command)
    {
        var p = packet.Payload;
        var source = packet.Type == SennheiserPacketType.Notification ? StateSource.Event : StateSource.Read;
        // A toggle packet with an invalid payload falls through to the gesture check and then
        // returns false, so other handlers can still see it.
        if ((command == 2061 && Has(SennheiserTraits.SmartPause)) || (command == 2072 && Has(SennheiserTraits.LowLatency)))
        {
            if (Boolean(p))
            {
                var toggle = command == 2061 ? DeviceToggle.InEarDetection : DeviceToggle.LowLatency;
                Store.TryUpdate(DeviceId, s => s with
                {
                    Toggles = s.Toggles.SetItem(toggle, Observed.From(p[0] == 1, Now, source))
                });
                return true;
            }
        }
        if (Has(SennheiserTraits.Gestures) && packet.Type == SennheiserPacketType.Query && command == 5633
            && SennheiserGestures.ValidSlot(p))
        {
            // Slot payload is [side, action, function]. Side byte 1 maps to Right and any other
            // byte to Left, as WireSide writes them.
            var key = new KeyFunction(p[0] == 1 ? EarSide.Right : EarSide.Left, 0, (GestureAction)p[1], p[2]);
            // Replaces the entry with the same side and action, or appends it, so the list holds
            // at most one function per slot.
            Store.TryUpdate(DeviceId, s => s with
            {
                KeyFunctions = Observed.From<IReadOnlyList<KeyFunction>>(
                    [.. (s.KeyFunctions?.Value ?? []).Where(k => k.Side != key.Side || k.Action != key.Action), key],
                    Now, source)
            });
            return true;
        }
        return false;
    }

    /// <summary>
    /// Without status endpoints the request goes to the slider path. Otherwise the target is
    /// validated against the live features before anything is sent. Adaptive needs live adaptive
    /// and no level. A level is allowed only for NoiseCancellation with live wind, and only as "normal" or
    /// "anti-wind".
    /// </summary>
    public override async Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken)
    {
        if (!_live.StatusNoise)
        { return await SetSliderNoiseAsync(target, cancellationToken).ConfigureAwait(false); }
        if (target.Mode is not (NoiseControlMode.Off or NoiseControlMode.NoiseCancellation or NoiseControlMode.Transparency or NoiseControlMode.Adaptive)
            || target.Mode == NoiseControlMode.Adaptive && (!_live.Adaptive || target.LevelId is not null)
            || target.LevelId is not null && (target.Mode != NoiseControlMode.NoiseCancellation || !_live.Wind || target.LevelId is not ("normal" or "anti-wind")))
        {
            return NotSupported("Sennheiser noise mode");
        }

        await Operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Closed.IsCompleted) { return CommandResult.NotConnected; }
            var result = await WriteNoiseAsync(target, cancellationToken).ConfigureAwait(false);
            // The readback runs even when the write failed so that the Store reflects the device.
            // A write error is still returned in preference to a readback timeout.
            bool readback = await ReadStatusNoiseAsync(cancellationToken).ConfigureAwait(false);
            if (_live.Wind || _live.Adaptive)
            {
                readback &= await Query(6657, [], AncModes, cancellationToken).ConfigureAwait(false) is not null;
            }
            if (!result.IsSuccess) { return result; }
            if (!readback) { return TimedOut; }
            // Success needs the published mode to equal the target. For NoiseCancellation with wind live, the
            // stored wind value must also match (1 for "anti-wind", 0 otherwise).
            return Store.Current.NoiseControl?.Value.Mode == target.Mode
                && (target.Mode != NoiseControlMode.NoiseCancellation || !_live.Wind || _wind == (target.LevelId == "anti-wind" ? 1 : 0))
                ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "Noise-control readback did not match.");
        }
        finally { Operations.Release(); }
    }

    /// <summary>
    /// Sends the writes in an order that avoids passing through a wrong mode. Transparency may need
    /// ANC switched on first. Every other mode first clears transparency, then adjusts the adaptive
    /// and wind entries, and switches ANC last (0 only for Off). The first failing write stops the
    /// sequence and is returned.
    /// </summary>
    private async Task<CommandResult> WriteNoiseAsync(NoiseControlState target, CancellationToken ct)
    {
        if (target.Mode == NoiseControlMode.Transparency)
        {
            if (Has(SennheiserTraits.TransparencyNeedsAnc) && _ancEnabled != true)
            {
                var anc = await SetValueAsync(6660, [1], ct).ConfigureAwait(false);
                if (!anc.IsSuccess) { return anc; }
            }
            return await SetValueAsync(6148, [1], ct).ConfigureAwait(false);
        }

        // Transparency is cleared before anything else. Otherwise PublishNoise, in which
        // transparency wins, would keep reporting Transparency.
        var off = await SetValueAsync(6148, [0], ct).ConfigureAwait(false);
        if (!off.IsSuccess) { return off; }
        if (target.Mode == NoiseControlMode.Adaptive)
        {
            // Adaptive switches ANC on first and then sets mode entry 3 to 1.
            off = await SetValueAsync(6660, [1], ct).ConfigureAwait(false);
            return off.IsSuccess ? await SetValueAsync(6656, [3, 1], ct).ConfigureAwait(false) : off;
        }
        // NoiseCancellation with adaptive live first sets entry 3 to 0 so that the result is plain NoiseCancellation rather
        // than Adaptive.
        if (target.Mode == NoiseControlMode.NoiseCancellation && _live.Adaptive)
        { off = await SetValueAsync(6656, [3, 0], ct).ConfigureAwait(false); }
        if (off.IsSuccess && target.Mode == NoiseControlMode.NoiseCancellation && _live.Wind)
        { off = await SetValueAsync(6656, [1, (byte)(target.LevelId == "anti-wind" ? 1 : 0)], ct).ConfigureAwait(false); }
        return off.IsSuccess
            ? await SetValueAsync(6660, [(byte)(target.Mode == NoiseControlMode.Off ? 0 : 1)], ct).ConfigureAwait(false) : off;
    }

    /// <summary>
    /// The slider path can express only two states: level 100 for Transparency and 0 for NoiseCancellation. Off
    /// and levels are refused.
    /// </summary>
    private async Task<CommandResult> SetSliderNoiseAsync(NoiseControlState target, CancellationToken cancellationToken)
    {
        if (!_sliderReady || target.LevelId is not null
            || (target.Mode != NoiseControlMode.Transparency && target.Mode != NoiseControlMode.NoiseCancellation))
        {
            return CommandResult.Unsupported("This model exposes confirmed ANC/transparency endpoints only; ANC off is not inferred.");
        }

        await Operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Closed.IsCompleted) { return CommandResult.NotConnected; }
            byte level = target.Mode == NoiseControlMode.Transparency ? (byte)100 : (byte)0;
            // The set reply must have an empty payload. The separate read then confirms that the
            // stored level equals the written one.
            if (await Query(6658, [level], p => p.Length == 0, cancellationToken).ConfigureAwait(false) is null)
            { return TimedOut; }
            var confirmation = await Query(6659, [], p => p is [{ } v] && v <= 100, cancellationToken).ConfigureAwait(false);
            if (confirmation is null) { return TimedOut; }
            return confirmation.Payload[0] == level
                ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "Transparency readback did not match.");
        }
        finally { Operations.Release(); }
    }

    /// <summary>
    /// Only InEarDetection with live SmartPause, or LowLatency with live LowLatency, passes this check.
    /// </summary>
    public override async Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken cancellationToken)
    {
        if (toggle != DeviceToggle.InEarDetection && (toggle != DeviceToggle.LowLatency || !_live.LowLatency)
            || (toggle == DeviceToggle.InEarDetection && !_live.SmartPause))
        { return NotSupported(toggle.ToString()); }
        await Operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Closed.IsCompleted) { return CommandResult.NotConnected; }
            ushort set = toggle == DeviceToggle.InEarDetection ? (ushort)2060 : (ushort)2071;
            var result = await SetValueAsync(set, [enabled ? (byte)1 : (byte)0], cancellationToken).ConfigureAwait(false);
            // The read code is the set code plus one (2061 or 2072). The readback is attempted
            // even after a failed write.
            var confirmation = await Query((ushort)(set + 1), [], Boolean, cancellationToken).ConfigureAwait(false);
            return !result.IsSuccess ? result : confirmation is null ? TimedOut
                : confirmation.Payload[0] == 1 == enabled ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "Setting readback did not match.");
        }
        finally { Operations.Release(); }
    }

    /// <summary>
    /// Asks for one slot by [side, action] and accepts only a reply echoing that side and action,
    /// so a reply for another slot is not mistaken for this one.
    /// </summary>
    private Task<BrandPacket?> ReadGestureAsync(EarSide side, GestureAction action, CancellationToken ct)
        => Query(5633, [SennheiserGestures.WireSide(side), (byte)action],
            p => SennheiserGestures.ValidSlot(p) && p[0] == SennheiserGestures.WireSide(side) && p[1] == (byte)action, ct);

    /// <summary>
    /// Both the side and the function must be valid for the action before anything is sent.
    /// </summary>
    public override async Task<CommandResult> SetKeyFunctionAsync(KeyFunction assignment, CancellationToken cancellationToken = default)
    {
        if (!_live.Gestures || assignment.Side is not (EarSide.Left or EarSide.Right) || assignment.Button != 0
            || !SennheiserGestures.Functions(assignment.Action).Contains(assignment.Function))
        { return NotSupported("TW4 gesture"); }
        await Operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Closed.IsCompleted) { return CommandResult.NotConnected; }
            // Reads the slot first, so nothing is written to a slot the device does not answer
            // for.
            if (await ReadGestureAsync(assignment.Side, assignment.Action, cancellationToken).ConfigureAwait(false) is null)
            { return TimedOut; }
            var result = await SetValueAsync(5632, [
                SennheiserGestures.WireSide(assignment.Side),
                (byte)assignment.Action,
                (byte)assignment.Function], cancellationToken).ConfigureAwait(false);
            // The readback compares payload byte 2, the function byte of the slot.
            var confirmation = await ReadGestureAsync(assignment.Side, assignment.Action, cancellationToken).ConfigureAwait(false);
            return !result.IsSuccess ? result : confirmation is null ? TimedOut
                : confirmation.Payload[2] == assignment.Function ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "TW4 gesture readback did not match.");
        }
        finally { Operations.Release(); }
    }

    public SennheiserController(
        IDuplexByteChannel channel,
        ControllerContext context,
        SennheiserProfile profile,
        bool earbuds)
        : base(channel, context)
    {
        _profile = profile;
        _earbuds = earbuds;
        _codec = new SennheiserFrameCodec();
        // Every feature starts unconfirmed, and the noise flags start null, until the first
        // refresh fills them.
        _live = new SennheiserLive(false, false, false, false, false, false, false, null, false, false);
        _ringing = new bool[2];
        // Empty frequencies make the first equalizer refresh read the band layout.
        _eqFrequencies = [];
    }

    protected override IReadOnlyList<BrandPacket> Decode(ReadOnlySpan<byte> bytes)
        => _codec.Feed(bytes);

    private bool Has(SennheiserTraits trait) => _profile.Traits.HasFlag(trait);

    /// <summary>
    /// Sends a frame and waits for the matching reply. The request code with 0x180 added is
    /// accepted with any payload. With 0x100 added, the payload must also pass valid. For example,
    /// 6661 accepts reply code 7045 unconditionally and 6917 only with a valid payload.
    /// </summary>
    private Task<BrandPacket?> Exchange(ushort command, byte[] payload,
        Func<byte[], bool> valid, CancellationToken ct)
        => ExchangeAsync(SennheiserFrameCodec.Encode(command, payload),
            p => p.Command == (command | 0x180)
                || (p.Command == (command | 0x100) && valid(p.Payload)), ct);

    /// <summary>
    /// Returns the reply only when it is typed Query, so any other reply type reads as null to
    /// callers, just like a timeout.
    /// </summary>
    private async Task<BrandPacket?> Query(ushort command, byte[] payload,
        Func<byte[], bool> valid, CancellationToken ct)
        => await Exchange(command, payload, valid, ct).ConfigureAwait(false) is { Type: SennheiserPacketType.Query } packet
            ? packet : null;

    /// <summary>
    /// Subscribes each notification feature from the profile (the replies are ignored), then runs a
    /// full refresh. Polling starts only if that refresh succeeded.
    /// </summary>
    protected override async Task<bool> StartSessionAsync(CancellationToken ct)
    {
        foreach (byte feature in _profile.NotificationFeatures)
        { await Query(7, [feature], p => p.Length == 0, ct).ConfigureAwait(false); }
        if (!(await RefreshAsync(ct).ConfigureAwait(false)).IsSuccess)
        { return false; }
        StartPolling();
        return true;
    }

    /// <summary>
    /// Battery is the only required read, and its failure fails the whole refresh. The firmware
    /// reads come before the equalizer because RefreshEqualizerAsync needs the firmware major.
    /// PublishProfile runs last so that it sees every _live change made above.
    /// </summary>
    public override async Task<CommandResult> RefreshAsync(CancellationToken cancellationToken)
    {
        await Operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Closed.IsCompleted) { return CommandResult.NotConnected; }
            if (await Query(1539, [], ValidBattery, cancellationToken).ConfigureAwait(false) is null)
            { return TimedOut; }
            await Query(1538, [], p => p.Length is >= 1 and <= 3 && p.All(v => v <= 2 || v == 255), cancellationToken).ConfigureAwait(false);
            await Query(4609, [], p => p.Length == 6, cancellationToken).ConfigureAwait(false);
            // The three-byte firmware read is only a fallback. It is skipped once the six-byte
            // reply has set the major.
            if (_firmwareMajor is null)
            { await Query(4610, [], p => p.Length == 3, cancellationToken).ConfigureAwait(false); }
            await Query(4614, [], p => p.Length is > 0 and <= 100, cancellationToken).ConfigureAwait(false);
            await RefreshNoiseAsync(cancellationToken).ConfigureAwait(false);
            await RefreshControlsAsync(cancellationToken).ConfigureAwait(false);
            await RefreshEqualizerAsync(cancellationToken).ConfigureAwait(false);
            await RefreshPairedDevicesAsync(cancellationToken).ConfigureAwait(false);
            await RefreshFindAsync(cancellationToken).ConfigureAwait(false);
            PublishProfile();
            return CommandResult.Ok;
        }
        finally { Operations.Release(); }
    }

    private void PublishProfile()
        => Store.TryUpdate(DeviceId, s => s with
        { Profile = _profile.WithLive(_live) });

    /// <summary>
    /// Earbuds report 2–3 components and other devices exactly 1. Each value is a level of at most
    /// 100 or the marker 255, and at least one must be a real level.
    /// </summary>
    private bool ValidBattery(byte[] p)
        => p.Length >= (_earbuds ? 2 : 1) && p.Length <= (_earbuds ? 3 : 1)
           && p.All(v => v <= 100 || v == 255)
           && p.Any(v => v <= 100);

    /// <summary>
    /// Replies and notifications are normalized by stripping the 0x100/0x80 bits, so both map to
    /// the base command. The first handler that claims the packet wins, and Touch is called only
    /// for claimed packets.
    /// </summary>
    protected override void HandlePacket(BrandPacket packet)
    {
        if (packet.Type is not (SennheiserPacketType.Query or SennheiserPacketType.Notification))
        { return; }
        ushort command = (ushort)(packet.Command & ~0x180);
        if (HandleNoisePacket(packet, command) || HandleControlPacket(packet, command)
            || HandleEqualizerPacket(packet, command) || HandleDevicePacket(packet, command)
            || HandleBasicPacket(command, packet.Payload))
        { Touch(); }
    }

    private bool HandleBasicPacket(ushort command, byte[] p)
    {
        if (command == 1539 && ValidBattery(p))
        {
            // Payload position i is battery component i. 255 entries are skipped, and the charging
            // flag of that component is kept.
            for (int i = 0; i < p.Length; i++)
            {
                int index = i;
                if (p[i] > 100) { continue; }
                Store.TryUpdate(DeviceId, s => s with
                {
                    Battery = s.Battery.With((BatteryComponent)index, Observed.From(new BatteryReading(
                        p[index], s.Battery.Get((BatteryComponent)index)?.Value.IsCharging), Now, StateSource.Read))
                });
            }
            return true;
        }
        // A charging payload has 1–3 bytes. Only 1 means charging, and values above 2 (the 255
        // marker) leave that component untouched. For example, [1,0,255] sets component 0
        // charging, component 1 not charging, and leaves component 2 as it was.
        if (command == 1538 && p is [_, ..] && p.Length <= 3 && p.All(v => v <= 2 || v == 255))
        {
            for (int i = 0; i < p.Length; i++)
            {
                int index = i;
                if (p[i] > 2) { continue; }
                Store.TryUpdate(DeviceId, s => s with
                {
                    Battery = s.Battery.With((BatteryComponent)index, Observed.From(new BatteryReading(
                        s.Battery.Get((BatteryComponent)index)?.Value.Level, p[index] == 1), Now, StateSource.Read))
                });
            }
            return true;
        }
        // Slider levels are published only when the status endpoints are not live. Level 0 means
        // NoiseCancellation and anything above means Transparency. The level is attached only for values between
        // the ends, so 40 gives "percent:40".
        if (_profile.Traits.HasFlag(SennheiserTraits.Slider) && !_live.StatusNoise
            && command == 6659 && p is [{ } noise] && noise <= 100)
        {
            Store.TryUpdate(DeviceId, s => s with
            {
                NoiseControl = Observed.From(new NoiseControlState(
                    noise == 0 ? NoiseControlMode.NoiseCancellation : NoiseControlMode.Transparency,
                    noise is 0 or 100 ? null : "percent:" + p[0]), Now, StateSource.Read)
            });
        }
        else if (command == 4609 && p.Length == 6)
        {
            // Six bytes form three big-endian numbers. For example, 00 03 00 01 00 0A becomes
            // "3.1.10" with major 3.
            _firmwareMajor = BinaryPrimitives.ReadUInt16BigEndian(p);
            SetFirmware($"{_firmwareMajor}."
                + $"{BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(2))}."
                + $"{BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(4))}");
        }
        else if (command == 4610 && p.Length == 3 && _firmwareMajor is null)
        {
            // Accepted only while the major is unknown, so it never overwrites the six-byte
            // version.
            _firmwareMajor = p[0];
            SetFirmware($"{p[0]}.{p[1]}.{p[2]}");
        }
        else if (command == 4614 && ModelCode(p) is { } model)
        {
            Store.TryUpdate(DeviceId, s => s with
            {
                Firmware = Observed.From((s.Firmware?.Value ?? FirmwareInfo.Empty) with { ModelCode = model }, Now, StateSource.Read)
            });
        }
        else { return false; }
        return true;
    }

    /// <summary>
    /// Trailing zero bytes are trimmed. The result is null for input over 100 bytes, for input with
    /// nothing left, or for any byte outside printable ASCII 32–126.
    /// </summary>
    internal static string? ModelCode(byte[] p)
    {
        var value = p.AsSpan().TrimEnd((byte)0);
        if (p.Length > 100 || value.IsEmpty) { return null; }
        foreach (byte b in value)
        { if (b is < 32 or > 126) { return null; } }
        return Encoding.ASCII.GetString(value);
    }

    private void SetFirmware(string version)
        => Store.TryUpdate(DeviceId, s => s with
        {
            Firmware = Observed.From((s.Firmware?.Value ?? FirmwareInfo.Empty) with
            { Version = version }, Now, StateSource.Read)
        });

    /// <summary>
    /// A write succeeds when a reply with an empty payload arrives. An Error-typed reply becomes
    /// Rejected with the command in hex, and no reply becomes TimedOut.
    /// </summary>
    private async Task<CommandResult> SetValueAsync(ushort command, byte[] value, CancellationToken ct)
    {
        var packet = await Exchange(command, value, p => p.Length == 0, ct).ConfigureAwait(false);
        return packet is null ? TimedOut : packet.Type == SennheiserPacketType.Error
            ? new CommandResult(CommandStatus.Rejected, $"The device rejected command {command:X4}.")
            : CommandResult.Ok;
    }

    private Task RefreshPairedDevicesAsync(CancellationToken ct)
        => Has(SennheiserTraits.PairedDevices) ? RefreshPairedDevicesCoreAsync(ct) : Task.CompletedTask;

    /// <summary>
    /// Paired devices stay live only while a full list read succeeds. A failed read leaves the last
    /// published list in the Store.
    /// </summary>
    private async Task RefreshPairedDevicesCoreAsync(CancellationToken ct)
    {
        var snapshot = await ReadPairedAsync(ct).ConfigureAwait(false);
        _live = _live with { PairedDevices = snapshot is not null };
        if (snapshot is not null) { PublishPaired(snapshot, StateSource.Read); }
    }

    /// <summary>
    /// Reads the host count (at most 16), the own index and the connection limit (1–8), then each
    /// host by index. A single missing reply discards the whole snapshot. A host payload is [index,
    /// priority, connected, name…], with the name in UTF-8 and trailing zeros removed.
    /// </summary>
    private async Task<PairedSnapshot?> ReadPairedAsync(CancellationToken ct)
    {
        var count = await Query(5120, [], p => p.Length == 2
            && BinaryPrimitives.ReadUInt16BigEndian(p) <= 16, ct).ConfigureAwait(false);
        var own = await Query(5127, [], p => p.Length == 1, ct).ConfigureAwait(false);
        var max = await Query(5129, [], p => p is [>= 1 and <= 8], ct).ConfigureAwait(false);
        if (count is null || own is null || max is null) { return null; }
        var hosts = new List<PairedHost>();
        for (int i = 0; i < BinaryPrimitives.ReadUInt16BigEndian(count.Payload); i++)
        {
            byte index = (byte)i;
            var response = await Query(5121, [index], p => p.Length >= 3 && p[0] == index, ct).ConfigureAwait(false);
            if (response is null) { return null; }
            var d = response.Payload;
            hosts.Add(new PairedHost(
                index, d[1], d[2] != 0,
                Encoding.UTF8.GetString(d.AsSpan(3).TrimEnd((byte)0))));
        }
        return new PairedSnapshot(hosts, own.Payload[0], max.Payload[0]);
    }

    /// <summary>
    /// The host whose index equals the snapshot's own index is flagged as the own device.
    /// </summary>
    private void PublishPaired(PairedSnapshot snapshot, StateSource source)
    {
        var devices = snapshot.Hosts.Select(h => new SourceDevice(
            [(byte)h.Index], h.Name, h.Connected ? SourceDeviceState.Connected : SourceDeviceState.Disconnected,
            h.Index == snapshot.Own, false)).ToArray();
        Store.TryUpdate(DeviceId, s => s with
        {
            SourceDevices = Observed.From<IReadOnlyList<SourceDevice>>(devices, Now, source)
        });
    }

    private bool HandleDevicePacket(BrandPacket packet, ushort command)
    {
        var p = packet.Payload;
        // A connection report [index, state] changes only the matching device. Nothing is created
        // when no list has been published yet.
        if (Has(SennheiserTraits.PairedDevices) && command == 5124 && p is { Length: 2 } && p[1] <= 1)
        {
            Store.TryUpdate(DeviceId, state =>
            {
                var devices = state.SourceDevices;
                return devices is null ? state : state with
                {
                    SourceDevices = Observed.From<IReadOnlyList<SourceDevice>>(
                        devices.Value.Select(d => d.Address is [var address] && address == p[0]
                            ? d with { State = p[1] == 1 ? SourceDeviceState.Connected : SourceDeviceState.Disconnected }
                            : d).ToArray(), Now,
                        packet.Type == SennheiserPacketType.Notification ? StateSource.Event : StateSource.Read)
                };
            });
            return true;
        }
        // A find report is [state, side]. It sets that side's flag, and the Store shows finding
        // while either side rings.
        if (Has(SennheiserTraits.Find) && command == 11267 && p is [<= 1, <= 1])
        {
            _ringing[p[1]] = p[0] == 1;
            Store.TryUpdate(DeviceId, s => s with { IsFindingEarbuds = _ringing[0] || _ringing[1] });
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only Connect to a single-byte index is supported. The name shown to the user is captured
    /// before the lock so that the fresh list can be checked against what the user picked.
    /// </summary>
    public override async Task<CommandResult> MultiConnectAsync(
        MultiConnectOperation operation, byte[]? address, CancellationToken cancellationToken = default)
    {
        if (operation != MultiConnectOperation.Connect
            || !_profile.WithLive(_live).CanConnectPairedDevices || address is not [byte index])
        { return NotSupported("Remote disconnect or removal"); }
        var listed = Store.Current.SourceDevices?.Value.FirstOrDefault(d => d.Address is [var a] && a == index);
        string? expectedName = listed?.Name;
        await Operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Closed.IsCompleted) { return CommandResult.NotConnected; }
            var before = await ReadPairedAsync(cancellationToken).ConfigureAwait(false);
            if (before is null) { return TimedOut; }
            PublishPaired(before, StateSource.Read);
            var target = before.Hosts.FirstOrDefault(h => h.Index == index);
            // Nothing is sent unless all of these hold: the target still exists under the same
            // name, that name is unique, the target is not the own device, and the own device is
            // connected.
            if (target is null || target.Name != expectedName
                || before.Hosts.Count(h => h.Name == target.Name) != 1 || target.Index == before.Own
                || before.Hosts.FirstOrDefault(h => h.Index == before.Own) is not { Connected: true })
            { return new CommandResult(CommandStatus.Rejected, "The paired-device list changed; nothing was sent."); }
            // Already connected counts as success without sending anything.
            if (target.Connected) { return CommandResult.Ok; }
            if (before.Hosts.Count(h => h.Connected) >= before.MaxConnections)
            { return new CommandResult(CommandStatus.Rejected, "All connection slots are in use; disconnect a device from its own Bluetooth settings first."); }
            var set = await SetValueAsync(5122, [index], cancellationToken).ConfigureAwait(false);
            if (!set.IsSuccess) { return set; }
            bool connected = false;
            // Polls the connection state up to 27 times at 300 ms intervals, about 8.1 s in all,
            // stopping at the first report of 1.
            for (int attempt = 0; attempt < 27 && !connected; attempt++)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(300), Context.Time, cancellationToken).ConfigureAwait(false);
                var confirmation = await Query(5124, [index],
                    b => b.Length == 2 && b[1] is 0 or 1 && b[0] == index, cancellationToken).ConfigureAwait(false);
                connected = confirmation?.Payload[1] == 1;
            }
            var after = await ReadPairedAsync(cancellationToken).ConfigureAwait(false);
            if (after is null) { return TimedOut; }
            PublishPaired(after, StateSource.Read);
            // The final list must show the target connected under the same name and the own device
            // still connected.
            return connected && after.Hosts.Any(h => h.Index == index && h.Name == target.Name && h.Connected)
                && after.Hosts.Any(h => h.Index == after.Own && h.Connected)
                ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "The device did not report the host as connected.");
        }
        catch (OperationCanceledException) { return new CommandResult(CommandStatus.Cancelled); }
        finally { Operations.Release(); }
    }

    /// <summary>
    /// Probed only until find has been confirmed once, and later refreshes keep the flag as it is.
    /// </summary>
    private Task RefreshFindAsync(CancellationToken ct)
        => Has(SennheiserTraits.Find) && !_live.Find ? RefreshFindCoreAsync(ct) : Task.CompletedTask;

    private async Task RefreshFindCoreAsync(CancellationToken ct)
    {
        var ring = await ReadRingAsync(0, ct).ConfigureAwait(false);
        // An error reply still ends the exchange, but it leaves find off because only Query or
        // Notification types count.
        _live = _live with { Find = ring?.Type is SennheiserPacketType.Query or SennheiserPacketType.Notification };
    }

    /// <summary>
    /// Accepts, for request 11267, the error code 11651 (11267 plus 0x180), or a reply or
    /// notification (11523 or 11395) whose payload is [state ≤1, side] for the asked side.
    /// </summary>
    private Task<BrandPacket?> ReadRingAsync(byte side, CancellationToken ct)
        => ExchangeAsync(SennheiserFrameCodec.Encode(11267, [side]),
            p => p.Command == 11651 || ((p.Command is 11395 or 11523) && p.Payload is [<= 1, { } value] && value == side), ct);

    public override async Task<CommandResult> FindEarbudsAsync(
        bool ring, CancellationToken cancellationToken = default)
    {
        if (!_live.Find) { return NotSupported("Find earbuds"); }
        var result = CommandResult.Ok;
        await Operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Closed.IsCompleted) { return CommandResult.NotConnected; }
            // Both sides are always commanded. The first write error is kept, and a missing read
            // becomes TimedOut only if no error was recorded already.
            foreach (byte side in new[] { (byte)0, (byte)1 })
            {
                var written = await SetValueAsync(ring ? (ushort)11266 : (ushort)11265,
                    [side], cancellationToken).ConfigureAwait(false);
                if (!written.IsSuccess) { result = written; }
                var read = await ReadRingAsync(side, cancellationToken).ConfigureAwait(false);
                if (read is not { Type: SennheiserPacketType.Query or SennheiserPacketType.Notification })
                { result = result.IsSuccess ? TimedOut : result; }
            }
        }
        finally { Operations.Release(); }
        // A failed ring is undone by stopping both sides. This runs after Operations is released,
        // because the nested call waits on Operations itself.
        if (ring && !result.IsSuccess) { await FindEarbudsAsync(false, CancellationToken.None).ConfigureAwait(false); }
        // Even when every exchange succeeded, a ring counts only if a find report set a ringing
        // flag.
        bool anyRinging = ring && result.IsSuccess && (_ringing[0] || _ringing[1]);
        if (ring && result.IsSuccess && !anyRinging)
        { result = new CommandResult(CommandStatus.Rejected, "The earbuds did not report ringing."); }
        // Any earlier automatic stop is cancelled on every call. A stop request therefore also
        // cancels the pending timer.
        _findStop?.Cancel();
        if (anyRinging)
        {
            var stop = new CancellationTokenSource();
            _findStop = stop;
            // Schedules a stop after FindAutoStop. It is skipped if the ring was replaced or
            // stopped first, or if the channel has closed.
            _ = Task.Delay(FindAutoStop, Context.Time, stop.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled && !Closed.IsCompleted) { _ = FindEarbudsAsync(false); }
            }, TaskScheduler.Default);
        }
        return result;
    }
    /// <summary>
    /// Config is [band count 1–16, min gain as a negative signed byte, max gain as a positive
    /// signed byte]. For example, [10, 0xF4, 0x0C] gives 10 bands from −12 to +12.
    /// </summary>
    private static bool ValidEqConfig(byte[] p)
        => p.Length >= 3 && p[0] is >= 1 and <= 16 && (sbyte)p[1] < 0 && (sbyte)p[2] > 0;

    private async Task RefreshEqualizerAsync(CancellationToken ct)
    {
        // Requires both the trait and a firmware major of at least 3, so it depends on the
        // firmware reads made earlier in RefreshAsync.
        if (!Has(SennheiserTraits.Equalizer) || _firmwareMajor is not >= 3)
        { _live = _live with { Equalizer = null }; return; }
        var config = await Query(4096, [], ValidEqConfig, ct).ConfigureAwait(false);
        bool available = false;
        if (config is not null)
        {
            int bands = config.Payload[0];
            // Band frequencies are reread only when the band count changed. A partial read leaves
            // the list empty, so the gains check below fails and the next refresh tries again. Old
            // gains are dropped because they belong to the previous layout.
            if (_eqFrequencies.Length != bands)
            {
                var frequencies = new int[bands];
                int read = 0;
                while (read < bands)
                {
                    byte band = (byte)read;
                    var r = await Query(4107, [band],
                        p => p.Length == 3 && p[0] == band, ct).ConfigureAwait(false);
                    if (r is null) { break; }
                    frequencies[read++] = BinaryPrimitives.ReadUInt16BigEndian(r.Payload.AsSpan(1));
                }
                _eqFrequencies = read == bands ? frequencies : [];
                _eqGains = null;
            }
            _eqRange = new BandEqualizerSpec((sbyte)config.Payload[1], (sbyte)config.Payload[2], 10);
            // The gains read sends one zero byte and must return one byte per band. The sound-mode
            // read must answer with [0, mode]. Only then is the equalizer live.
            bool gains = _eqFrequencies.Length == bands
                && await Query(4099, new byte[1], p => p.Length == bands, ct).ConfigureAwait(false) is not null;
            bool mode = gains
                && await Query(0x0804, [], p => p is { Length: 2 } && p[0] == 0, ct).ConfigureAwait(false) is not null;
            available = gains && mode;
        }
        _live = _live with { Equalizer = available ? _eqRange : null };
        if (available) { PublishEqualizer(StateSource.Read); }
    }

    /// <summary>
    /// Gains come from a query reply to 4099 or a notification 4098. They are accepted only when
    /// their count matches the known frequencies, and each byte is read as signed.
    /// </summary>
    private bool HandleEqualizerPacket(BrandPacket packet, ushort command)
    {
        if (!Has(SennheiserTraits.Equalizer)) { return false; }
        var p = packet.Payload;
        var source = packet.Type == SennheiserPacketType.Notification ? StateSource.Event : StateSource.Read;
        if (((command == 4099 && packet.Type == SennheiserPacketType.Query)
            || (command == 4098 && packet.Type == SennheiserPacketType.Notification))
            && p.Length == _eqFrequencies.Length && p.Length != 0)
        { _eqGains = p.Select(b => (int)(sbyte)b).ToArray(); }
        else if (command == 0x0804 && p is [0, { } mode])
        { _soundMode = mode; }
        else { return false; }
        PublishEqualizer(source);
        return true;
    }

    /// <summary>
    /// Publishes nothing until gains, sound mode and range are all known. A preset is reported only
    /// for mode 0, or mode 2 on profiles with Podcast.
    /// </summary>
    private void PublishEqualizer(StateSource source)
    {
        if (_eqGains is not { } gains || _soundMode is not { } mode || _eqRange is not { } range) { return; }
        var preset = mode == 0 || (mode == 2 && Has(SennheiserTraits.Podcast)) ? SennheiserProfile.SoundModePreset(mode) : null;
        // The curve's bounds widen to include any current gain outside the device range. For
        // example, range −12..12 with a band at −15 gives −15..12.
        var curve = new CustomEqualizer(UserCurveId, string.Empty,
            Math.Min(range.MinGain, gains.Min()), Math.Max(range.MaxGain, gains.Max()),
            mode == CurveMode,
            [.. _eqFrequencies.Select((hz, i) => new EqualizerBand(hz, gains[i]))]);
        Store.TryUpdate(DeviceId, s => s with
        {
            Equalizer = Observed.From(new EqualizerState(preset, mode), Now, source),
            CustomEqualizers = Observed.From<IReadOnlyList<CustomEqualizer>>([curve], Now, source)
        });
    }

    public override Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken cancellationToken)
    {
        // Only ids among the live profile presets are accepted. The last character of the id is
        // used as the mode digit, so an id ending in "2" selects mode 2.
        int index = _profile.WithLive(_live).EqualizerPresets.Any(p => p.Id == presetId) ? presetId[^1] - '0' : -1;
        return index >= 0 ? SetSoundModeAsync((byte)index, cancellationToken)
            : Task.FromResult(NotSupported("Sound mode"));
    }

    public override Task<CommandResult> SelectCustomEqualizerAsync(int id, CancellationToken cancellationToken = default)
        => _live.Equalizer is not null && id == UserCurveId ? SetSoundModeAsync(CurveMode, cancellationToken)
        : Task.FromResult(NotSupported("Custom EQ"));

    /// <summary>
    /// Writes [0, mode], then reads up to 8 times, the first immediately and the rest 250 ms apart
    /// (about 1.75 s). It succeeds as soon as the device reports the mode.
    /// </summary>
    private async Task<CommandResult> SetSoundModeAsync(byte mode, CancellationToken ct)
    {
        await Operations.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (Closed.IsCompleted) { return CommandResult.NotConnected; }
            var result = await SetValueAsync(0x0803, [0, mode], ct).ConfigureAwait(false);
            if (!result.IsSuccess) { return result; }
            for (int attempt = 0; attempt < 8; attempt++)
            {
                if (attempt > 0) { await Task.Delay(TimeSpan.FromMilliseconds(250), Context.Time, ct).ConfigureAwait(false); }
                var confirmation = await Query(0x0804, [],
                    p => p is { Length: 2 } && p[0] == 0, ct).ConfigureAwait(false);
                if (confirmation is null) { return TimedOut; }
                if (confirmation.Payload[1] == mode) { return CommandResult.Ok; }
            }
            return new CommandResult(CommandStatus.Rejected, "Sound-mode readback did not match.");
        }
        catch (OperationCanceledException) { return new CommandResult(CommandStatus.Cancelled); }
        finally { Operations.Release(); }
    }

    /// <summary>
    /// Refuses unless the equalizer is live and the id is the single user curve. Under the lock,
    /// the band layout must still match the device.
    /// </summary>
    public override async Task<CommandResult> SaveCustomEqualizerAsync(CustomEqualizer preset, CancellationToken cancellationToken = default)
    {
        var range = _live.Equalizer;
        if (range is null || preset.Id != UserCurveId)
        { return NotSupported("Custom EQ"); }
        await Operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Closed.IsCompleted) { return CommandResult.NotConnected; }
            var current = _eqGains;
            if (current is null || preset.Bands.Count != current.Length
                || preset.Bands.Select(b => b.FrequencyHz).Where((hz, i) => hz != _eqFrequencies[i]).Any())
            { return new CommandResult(CommandStatus.Rejected, "The device EQ layout changed; nothing written."); }
            // Only changed bands are range-checked. An unchanged band may keep a gain outside the
            // range, matching the widened bounds that PublishEqualizer reports.
            if (preset.Bands.Where((b, i) => b.Gain != current[i]
                && (b.Gain < range.MinGain || b.Gain > range.MaxGain)).Any())
            { return new CommandResult(CommandStatus.Rejected, "EQ gain is outside the device range."); }
            var result = CommandResult.Ok;
            // Writes only the bands that differ, as [band, signed gain], and stops at the first
            // failure.
            for (int band = 0; band < current.Length && result.IsSuccess; band++)
            {
                if (preset.Bands[band].Gain != current[band])
                { result = await SetValueAsync(0x1001, [(byte)band, (byte)(sbyte)preset.Bands[band].Gain], cancellationToken).ConfigureAwait(false); }
            }
            // The readback runs even after a failed write. Success requires every reported gain to
            // equal the requested one.
            var confirmation = await Query(4099, new byte[1], p => p.Length == current.Length,
                cancellationToken).ConfigureAwait(false);
            if (!result.IsSuccess) { return result; }
            if (confirmation is null) { return TimedOut; }
            return confirmation.Payload.Select(b => (int)(sbyte)b)
                .SequenceEqual(preset.Bands.Select(b => b.Gain))
                ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "EQ readback did not match.");
        }
        finally { Operations.Release(); }
    }
}
