/*
 * Drives a RACE request-reply session with an AKG Hybrid headset. Each refresh is serialized by
 * Operations: it learns which earbud is the agent, reads charging and then battery for each role,
 * reads the case level, and then probes noise control. Replies are decoded by one RaceFrameCodec
 * and routed to HandlePacket, which turns them into Store updates, while the query matchers only
 * decide when each exchange is answered. The noise-control probe publishes an AkgHybridProfile
 * whose status gates the options offered, and SetNoiseControlAsync reuses that probe before and
 * after its write to confirm the mode.
 */
using System.Collections.Concurrent;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Oppo;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Akg;

/// <summary>
/// AKG N9 Hybrid and N5 Hybrid over Airoha RACE: per-role battery (0x0CD6) and charging (0x0009)
/// reads, replied as [0x00, role, value]; the earbuds' case battery (0x000B) as [0x00, level],
/// and the agent channel (0x0CD4) tells which earbud is the right one.
/// Noise control is experimental (opt-in): the status read RACE 0x0901 module 5 and the change
/// RACE 0x0E06, which is read back. The chip name (RACE 0x0A00) selects the filter numbering;
/// Ambient is offered only when the chip's pass-through filter is known.
/// </summary>
internal sealed class AkgHybridController : RequestReplyController
{
    /// <summary>Commands whose payload the trace logs in full (other commands log a size).</summary>
    private static readonly HashSet<ushort> TracedCommands =
        [BatteryLevel, Charging, CaseBattery, AgentChannel, 0x0901, 0x0E06, 0x0A00];

    /// <summary>
    /// True for earbuds, so refreshes read two roles (0 and 1), the agent channel and the case;
    /// false reads role 0 only.
    /// </summary>
    private bool _earbuds;
    private readonly RaceFrameCodec _codec = new();
    private const ushort BatteryLevel = 0x0CD6;
    private const ushort Charging = 0x0009;
    private const ushort CaseBattery = 0x000B;
    private const ushort AgentChannel = 0x0CD4;
    /// <summary>
    /// Which role the agent channel named as right. It stays null until a valid 0x0CD4 reply
    /// arrives in the current refresh, and earbud battery frames are dropped while it is null.
    /// </summary>
    private bool? _agentRight;
    /// <summary>
    /// Last charging flag per role, indexed by role 0 or 1. It stays null for a role that never
    /// answered, and that null is passed on with the role's battery reading.
    /// </summary>
    private readonly bool?[] _charging = new bool?[2];
    /// <summary>
    /// Filter numbering from the chip name; default means unknown, which keeps Ambient hidden.
    /// </summary>
    private AirohaAncLayout _layout;
    /// <summary>
    /// Set before the chip-name request is sent, so the request goes out once per controller even
    /// if it gets no reply or its name does not parse.
    /// </summary>
    private bool _chipQueried;
    // Firmware can lag the reply after a write: read again once before deciding the write did
    // not take.
    private static readonly TimeSpan ReadbackRetryDelay = TimeSpan.FromMilliseconds(700);

    public AkgHybridController(IDuplexByteChannel channel, ControllerContext context, bool earbuds)
        : base(channel, context) => _earbuds = earbuds;

    protected override IReadOnlyList<BrandPacket> Decode(ReadOnlySpan<byte> bytes) =>
        _codec.Feed(bytes);

    protected override async Task<bool> StartSessionAsync(CancellationToken ct)
    {
        // Polling starts only after a successful first refresh; a failed one returns false without
        // starting it.
        bool ok = (await RefreshAsync(ct).ConfigureAwait(false)).IsSuccess;
        if (ok)
            StartPolling();
        return ok;
    }

    private Task<BrandPacket?> Send(
        ushort command, byte[]? payload, Func<BrandPacket, bool> match, CancellationToken ct)
    {
        Trace(FrameDirection.Sent, command, 0x5A, payload);
        return ExchangeAsync(RaceFrameCodec.Encode(command, payload, 0x5A),
            match, ct);
    }

    /// <summary>
    /// Matches a reply to the same command that either has the expected type with a payload passing
    /// valid, or is a 0x5B frame with a nonzero first byte. The second case ends the wait early,
    /// and Answered then treats the query as unanswered because the type differs.
    /// </summary>
    private Task<BrandPacket?> Query(
        ushort command, byte[]? payload, byte type, Func<byte[], bool> valid, CancellationToken ct)
        => Send(command, payload, p => p.Command == command
            && ((p.Type == type && valid(p.Payload))
                || (p.Type == 0x5B && type != 0x5B
                    && p.Payload is [> 0, ..])), ct);

    /// <summary>Whether a frame of the given type answered the query.</summary>
    private static bool Answered(BrandPacket? packet, byte type) =>
        packet is { Type: var t } && t == type;

    public override async Task<CommandResult> RefreshAsync(CancellationToken cancellationToken)
    {
        // Operations serializes refreshes with SetNoiseControlAsync, so a probe never interleaves
        // with a write and its readback.
        await Operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Closed.IsCompleted)
                return CommandResult.NotConnected;

            // Cleared so that only this refresh's agent-channel reply decides the left/right
            // mapping. If that reply does not come, earbud battery frames are ignored and the
            // refresh reports TimedOut.
            _agentRight = null;
            if (_earbuds)
            {
                // Sent first because HandlePacket needs the agent side before it can file an
                // earbud battery reading. The reply is not used here, since HandlePacket sets
                // _agentRight from it.
                await Query(AgentChannel, [], 0x5B,
                    p => p is [0x00, <= 1], cancellationToken).ConfigureAwait(false);
            }

            bool battery = false;
            byte[] roles = _earbuds ? [0x00, 0x01] : [0x00];
            foreach (byte role in roles)
            {
                // Charging is read before battery for the same role, so _charging holds a fresh
                // flag when the battery frame is stored with it.
                await Query(Charging, [role], 0x5D,
                    p => p is [0x00, var r, _] && r == role && p[2] <= 1, cancellationToken).ConfigureAwait(false);
                // Battery counts as read if any role answered with 0x5D: for earbuds, a left
                // answer and a right timeout still give true.
                var b = await Query(BatteryLevel, [role], 0x5D,
                    p => p is [0x00, var r, _] && r == role && p[2] <= 100, cancellationToken).ConfigureAwait(false);
                battery |= Answered(b, 0x5D);
            }
            if (_earbuds)
            {
                // A case level of 0 fails the matcher and is never stored; the case result does
                // not affect the refresh outcome.
                await Query(CaseBattery, [], 0x5D,
                    p => p is [0x00, var l] && l > 0 && l <= 100, cancellationToken).ConfigureAwait(false);
            }

            // The ANC probe runs on every refresh, and its outcome does not change the result.
            await ProbeAncAsync(cancellationToken).ConfigureAwait(false);
            // Example: headphones with a battery answer give Ok, while earbuds whose battery
            // answered but whose agent channel did not give TimedOut.
            return battery && (!_earbuds || _agentRight.HasValue)
                ? CommandResult.Ok
                : TimedOut;
        }
        finally
        {
            Operations.Release();
        }
    }

    private async Task ProbeAncAsync(CancellationToken ct)
    {
        // Without opt-in nothing is sent: the profile reports NeedsOptIn and any stored noise mode
        // is cleared.
        if (!Context.AllowExperimental())
        {
            Publish(new AkgAncProbe(AkgAncStatus.NeedsOptIn, false, ""), clearNoise: true);
            return;
        }
        if (!_chipQueried)
        {
            _chipQueried = true;
            var chip = await Send(0x0A00, AkgRace.ChipNameRequest,
                p => p.Command == 0x0A00 && p.Type == 0x5B, ct)
                .ConfigureAwait(false);
            // If the chip reply is missing or does not parse, _layout stays default and only Off
            // and Noise cancelling are offered.
            if (chip != null && AkgRace.TryParseChipName(chip.Payload, out string chipName))
                _layout = AkgRace.Classify(chipName);
        }
        var reply = await ReadAncAsync(ct).ConfigureAwait(false);
        if (reply == null)
        {
            Publish(new AkgAncProbe(AkgAncStatus.Failed, false,
                "Noise control unavailable: no reply to the ANC status read (Airoha RACE 0x0901 " +
                "module 5) within 3 s."),
                clearNoise: true);
            return;
        }
        // ModeOf may refine the layout through ref. The copy is written back only when the filter
        // maps to a mode, so a failed parse leaves _layout unchanged.
        var layout = _layout;
        if (!AkgRace.TryParseAncStatus(reply.Payload, out byte filter)
            || AkgRace.ModeOf(filter, ref layout) is not { } mode)
        {
            // A nonzero third byte is reported as the headset's status; otherwise the whole
            // payload is shown in hex.
            string answer = reply.Payload is [_, _, var status, ..] && status != 0
                ? $"answered the ANC status read with status 0x{status:X2}"
                : "sent an unrecognized ANC status " + Convert.ToHexString(reply.Payload);
            Publish(new AkgAncProbe(AkgAncStatus.Failed, false,
                "Noise control unavailable: the headset " + answer +
                " (Airoha RACE 0x0901 module 5)."),
                clearNoise: true);
            return;
        }
        _layout = layout;
        bool ambient = _layout != default;
        string detail = "Experimental: ANC status read answered (RACE 0x0901 " +
            $"module 5, filter {filter}); changes use RACE " +
            "0x0E06 and are read back. " + (ambient
            ? $"Ambient uses the {_layout} pass-through filter."
            : "Ambient stays hidden until the chip's pass-through numbering is known.");
        var ready = new AkgAncProbe(AkgAncStatus.Ready, ambient, detail);
        // Profile and noise mode are set in one update, so the Ready status and the mode read with
        // it appear together.
        Store.TryUpdate(DeviceId, s => s with
        {
            Profile = Same(s.Profile, ready) ? s.Profile : new AkgHybridProfile(_earbuds, ready),
            NoiseControl = Observed.From(new NoiseControlState(mode), Now, StateSource.Event),
        });
    }

    private Task<BrandPacket?> ReadAncAsync(CancellationToken ct) => Send(0x0901,
        AkgRace.AncStatusRequest, p => p.Command == 0x0901
            && p.Type == 0x5B && AkgRace.IsAncStatusReply(p.Payload), ct);

    /// <summary>
    /// clearNoise drops the stored mode, so a failed or un-opted probe never leaves an old mode on
    /// show.
    /// </summary>
    private void Publish(AkgAncProbe probe, bool clearNoise) => Store.TryUpdate(DeviceId, s => s with
    {
        Profile = Same(s.Profile, probe) ? s.Profile : new AkgHybridProfile(_earbuds, probe),
        NoiseControl = clearNoise ? null : s.NoiseControl,
    });

    /// <summary>
    /// AkgAncProbe is a record, so an equal status, Ambient flag and Detail keep the existing
    /// profile object instead of replacing it on every refresh.
    /// </summary>
    private static bool Same(IDeviceProfile profile, AkgAncProbe probe) =>
        profile is AkgHybridProfile p && p.Anc == probe;

    protected override void HandlePacket(BrandPacket packet)
    {
        Trace(FrameDirection.Received, packet.Command, packet.Type, packet.Payload);
        byte[] payload = packet.Payload;
        // Every received frame is traced first. The branches then accept only payloads that the
        // matching queries would also accept.
        if (packet.Type == 0x5B && packet.Command == AgentChannel && payload is [0x00, <= 1])
        {
            _agentRight = payload[1] == 1;
        }
        else if (packet.Type == 0x5D && packet.Command == Charging
            && payload is [0x00, <= 1, <= 1])
        {
            // The pattern keeps role and flag within 0..1, so the index stays inside the two-slot
            // array.
            _charging[payload[1]] = payload[2] == 1;
        }
        else if (packet.Type == 0x5D && packet.Command == BatteryLevel
            && payload is [0x00, <= 1, <= 100])
        {
            // This returns before Touch, so such frames do not count as activity either.
            if (_earbuds && !_agentRight.HasValue)
                return;
            // Role 0 is right exactly when the agent channel said right. With _agentRight true,
            // role 0 is Right and role 1 is Left; with false, role 0 is Left and role 1 is Right.
            // Headphones always file under Left.
            var component = _earbuds && (payload[1] == 0) == _agentRight!.Value
                ? BatteryComponent.Right
                : BatteryComponent.Left;
            Battery(component, payload[2], _charging[payload[1]]);
        }
        else if (packet.Type == 0x5D && packet.Command == CaseBattery
            && payload is [0x00, > 0 and <= 100])
        {
            Battery(BatteryComponent.Case, payload[1], null);
        }
        else if (packet.Command is not (0x0901 or 0x0A00 or 0x0E06))
        {
            return;
        }

        Touch();
    }

    private void Battery(BatteryComponent component, int value, bool? charging) =>
        Store.TryUpdate(DeviceId, s => s with
        {
            Battery = s.Battery.With(component,
                Observed.From(new BatteryReading(value, charging), Now, StateSource.Event)),
        });

    private void Trace(FrameDirection direction, ushort command, byte type, byte[] payload)
    {
        if (Context.Trace is not { } trace)
            return;
        // Known commands log their payload; all others log only their size.
        string detail = TracedCommands.Contains(command)
            ? Convert.ToHexString(payload)
            : $"<{payload.Length} bytes>";
        trace.OnBrandFrame(direction, $"AKG RACE {type:X2} {command:X4} {detail}", Now);
    }

    public override async Task<CommandResult> SetNoiseControlAsync(
        NoiseControlState target, CancellationToken cancellationToken)
    {
        // Checked before taking the lock: level-based targets and modes other than these three are
        // rejected at once.
        if (target.LevelId is not null || target.Mode is not (NoiseControlMode.Off
            or NoiseControlMode.NoiseCancellation or NoiseControlMode.Transparency))
            return CommandResult.Unsupported("Unsupported ANC mode.");
        await Operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Closed.IsCompleted)
                return CommandResult.NotConnected;
            if (!Context.AllowExperimental())
                return CommandResult.Unsupported("AKG Hybrid noise control is experimental; enable experimental features first.");
            // Probing first refreshes the status, the layout and the current mode that the checks
            // below read.
            await ProbeAncAsync(cancellationToken).ConfigureAwait(false);
            if (Store.Current.Profile is not AkgHybridProfile { Anc.Status: AkgAncStatus.Ready })
                return CommandResult.Unsupported("The headset did not answer the ANC status read.");
            byte[]? payload = AkgRace.AncPayload(target.Mode, _layout);
            if (payload == null)
                return CommandResult.Unsupported("Ambient sound needs the chip's pass-through numbering, which is not known yet.");
            // If the headset is already in the target mode, this returns Ok without sending a
            // change.
            if (Store.Current.NoiseControl?.Value.Mode == target.Mode)
                return CommandResult.Ok;

            var reply = await Send(0x0E06, payload,
                p => p.Command == 0x0E06 && p.Type == 0x5B
                    && AkgRace.IsAncReply(payload, p.Payload), cancellationToken).ConfigureAwait(false);
            // A missing reply is not a failure, because the readback below decides. Only an answer
            // with a nonzero first byte fails here.
            if (reply != null && reply.Payload[0] != 0)
                return new CommandResult(CommandStatus.Failed, $"Device rejected the ANC change (status 0x{reply.Payload[0]:X2}).");

            // Up to two readbacks run, the second after ReadbackRetryDelay. A probe that no longer
            // reaches Ready gives TimedOut, and two mismatches give Failed.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(ReadbackRetryDelay, Context.Time, cancellationToken).ConfigureAwait(false);
                await ProbeAncAsync(cancellationToken).ConfigureAwait(false);
                if (Store.Current.Profile is not AkgHybridProfile { Anc.Status: AkgAncStatus.Ready })
                    return TimedOut;
                if (Store.Current.NoiseControl?.Value.Mode == target.Mode)
                    return CommandResult.Ok;
            }
            return new CommandResult(CommandStatus.Failed, "ANC readback did not match.");
        }
        finally
        {
            Operations.Release();
        }
    }
}
