/*
 * Drives one earbud session over a duplex byte channel. Incoming bytes are decoded into packets,
 * and packets the earbuds send unprompted update the shared state store. Commands write frames and
 * then poll the extended status until it shows the requested setting. A session starts with an
 * acknowledgement, a host hello and one status read that must parse, and only then does polling
 * start. Every command runs under the operation gate, so reads and write-then-readback sequences
 * never interleave, and a malformed status reply withdraws the settings it carried.
 */
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Brands.Samsung;

internal sealed class SamsungDeviceController : RequestReplyController
{
    /// <summary>
    /// ExtendedStatus is the query sent by ReadStatusAsync and the reply ExchangeAsync matches on,
    /// and it also arrives unprompted.
    /// </summary>
    internal const byte Ack = 0x51, StatusUpdated = 0x60, ExtendedStatus = 0x61, NoiseChanged = 0x77;
    internal const byte SetNoise = 0x78, SetAncLevel = 0x83, SetEqualizer = 0x86, HostHello = 0x88, LockTouch = 0x90;
    /// <summary>
    /// Readback allows six status reads with a 200 ms pause between them, so a setting has about
    /// one second of pauses to appear before the command fails.
    /// </summary>
    private const int ReadbackAttempts = 6;
    private static readonly TimeSpan ReadbackDelay = TimeSpan.FromMilliseconds(200);
    private readonly SamsungFrameDecoder _decoder = new();
    /// <summary>
    /// Replaced on every parsed or withdrawn status, so Model and the option lists checked by the
    /// setters follow the latest reply.
    /// </summary>
    private SamsungProfile _profile;

    public SamsungDeviceController(IDuplexByteChannel channel, ControllerContext context, SamsungProfile profile)
        : base(channel, context) => _profile = profile;

    private SamsungModel Model => _profile.Model;

    /// <summary>
    /// One decoder instance is fed every chunk; each frame's command is widened to ushort and its
    /// response flag becomes 1 or 0.
    /// </summary>
    protected override IReadOnlyList<BrandPacket> Decode(ReadOnlySpan<byte> bytes) =>
        [.. _decoder.Feed(bytes).Select(f => new BrandPacket((ushort)f.Command, f.Response ? (byte)1 : (byte)0, f.Payload))];

    protected override void HandlePacket(BrandPacket packet)
    {
        switch (packet.Command)
        {
            case ExtendedStatus:
                // An unprompted extended status is acknowledged with an Ack frame naming
                // ExtendedStatus before parsing. The write result is discarded, and an unparsable
                // payload is ignored here rather than withdrawn as in ReadStatusAsync.
                _ = WriteAsync(SamsungFrameCodec.Encode(Ack, [ExtendedStatus, 0], response: false), CancellationToken.None).GetAwaiter().GetResult();
                var status = SamsungProfiles.ParseStatus(Model, packet.Payload);
                if (status is not null)
                    Apply(status, StateSource.Event);
                break;
            // Seven bytes are needed because the case level sits at index 6, with left and right
            // at 1 and 2. Charging is unknown here. Example: bytes 80, 255 and 40 at those indexes
            // give left 80, no right reading, and case 40.
            case StatusUpdated when packet.Payload.Length >= 7:
                Store.TryUpdate(DeviceId, s => s with
                {
                    Battery = new(Reading(packet.Payload[1], null), Reading(packet.Payload[2], null), Reading(packet.Payload[6], null)),
                    LastResponseAt = Now,
                    LastUpdateSource = StateSource.Event,
                });
                break;
            // Takes a one-byte mode, at most 3 on the model with four modes and at most 2
            // otherwise, and only once the profile has a confirmed status. Mode 3 maps to
            // Adaptive.
            case NoiseChanged when packet.Payload is [var mode] && mode <= (Model == SamsungModel.Buds4Pro ? 3 : 2) && _profile.StatusConfirmed:
                var noise = mode switch { 0 => NoiseControlMode.Off, 1 => NoiseControlMode.NoiseCancellation, 2 => NoiseControlMode.Transparency, _ => NoiseControlMode.Adaptive };
                Store.TryUpdate(DeviceId, s =>
                {
                    // The stored level survives only when the mode was already NoiseCancellation; switching to it
                    // from another mode leaves the level unknown until a full status arrives.
                    var levelId = noise == NoiseControlMode.NoiseCancellation && s.NoiseControl?.Value.Mode == noise ? s.NoiseControl.Value.LevelId : null;
                    return s with { NoiseControl = Observed.From(new NoiseControlState(noise, levelId), Now, StateSource.Event), LastResponseAt = Now };
                });
                break;
        }
    }

    /// <summary>
    /// Levels are percentages, and anything over 100 yields no reading.
    /// </summary>
    private Observed<BatteryReading>? Reading(byte level, bool? charging) =>
        level > 100 ? null : Observed.From(new BatteryReading(level, charging), Now, StateSource.Read);

    private void Apply(SamsungStatus status, StateSource source)
    {
        _profile = _profile.WithStatus(status);
        // Level ids are one-based strings built from the zero-based AncLevel, so level 2 becomes
        // "level3". They are kept only in NoiseCancellation mode.
        var noise = new NoiseControlState(status.Noise, status.Noise == NoiseControlMode.NoiseCancellation && status.AncLevel is { } level ? $"level{level + 1}" : null);
        Store.TryUpdate(DeviceId, s =>
        {
            // Every setting is overwritten from the status, and a missing equalizer clears the
            // stored one. Except on the four-mode model, the TouchControls toggle stores the
            // negation of TouchLocked.
            return s with
            {
                Profile = _profile,
                Battery = new(Reading(status.Left, status.Charging?.Left), Reading(status.Right, status.Charging?.Right), Reading(status.Case, status.Charging?.Case)),
                NoiseControl = Observed.From(noise, Now, source),
                Equalizer = status.Equalizer is { } eq ? Observed.From(new EqualizerState(eq.ToString(), eq, null), Now, source) : null,
                Toggles = Model == SamsungModel.Buds4Pro ? s.Toggles : s.Toggles.SetItem(DeviceToggle.TouchControls, Observed.From(!status.TouchLocked, Now, source)),
                LastResponseAt = Now,
                LastUpdateSource = source,
            };
        });
    }

    /// <summary>
    /// Clears the profile's status and the settings derived from it but keeps battery readings and
    /// LastResponseAt.
    /// </summary>
    private void Withdraw()
    {
        _profile = _profile.WithStatus(null);
        Store.TryUpdate(DeviceId, s => s with
        {
            Profile = _profile,
            NoiseControl = null,
            Equalizer = null,
            Toggles = s.Toggles.Remove(DeviceToggle.TouchControls),
        });
    }

    /// <summary>
    /// Sends the query and classifies the response.
    /// A TimedOut result ends the session.
    /// </summary>
    private async Task<(ReadResult Result, SamsungStatus? Status)> ReadStatusAsync(CancellationToken ct)
    {
        // The query carries an empty payload.
        var query = SamsungFrameCodec.Encode(ExtendedStatus, default, false);
        var packet = await ExchangeAsync(query, p => p.Command == ExtendedStatus, ct).ConfigureAwait(false);
        if (packet is null)
        {
            Logger.LogInformation("Galaxy Buds status request timed out; ending the session");
            // A missing reply ends the whole session, not just this read, so callers must not
            // retry on TimedOut.
            EndSession();
            return (ReadResult.TimedOut, null);
        }

        var status = SamsungProfiles.ParseStatus(Model, packet.Payload);
        if (status is null)
        {
            // A reply that fails to parse removes the settings that came from the last good
            // status.
            Withdraw();
            return (ReadResult.Malformed, null);
        }
        Apply(status, StateSource.Read);
        return (ReadResult.Valid, status);
    }

    protected override async Task<bool> StartSessionAsync(CancellationToken cancellationToken)
    {
        // Any failed handshake write, or a status that times out or is malformed, aborts startup
        // before polling begins.
        if (!await WriteAsync(SamsungFrameCodec.Encode(Ack, [0x00], response: false), cancellationToken).ConfigureAwait(false))
            return false;
        if (!await WriteAsync(SamsungFrameCodec.Encode(HostHello, [0x01, 0x01, 0x00, 0x01], response: false), cancellationToken).ConfigureAwait(false))
            return false;
        if ((await ReadStatusAsync(cancellationToken).ConfigureAwait(false)).Result != ReadResult.Valid)
        {
            Logger.LogInformation("Galaxy Buds did not return a valid extended status");
            return false;
        }
        StartPolling();
        return true;
    }

    /// <summary>
    /// Maps the read outcome to a command result; a timeout has already ended the session.
    /// </summary>
    public override Task<CommandResult> RefreshAsync(CancellationToken cancellationToken) =>
        Serialized(async ct => (await ReadStatusAsync(ct).ConfigureAwait(false)).Result switch
        {
            ReadResult.Valid => CommandResult.Ok,
            ReadResult.Malformed => Malformed,
            _ => TimedOut,
        }, cancellationToken);

    private enum ReadResult { Valid, Malformed, TimedOut }
    private static CommandResult Malformed => new(CommandStatus.MalformedResponse, "Galaxy Buds returned a malformed extended status.");

    /// <summary>
    /// Waits on the shared gate, then refuses work if the session has closed or the store now holds
    /// another device. Cancellation becomes Cancelled, and the gate is released only if it was
    /// acquired.
    /// </summary>
    private async Task<CommandResult> Serialized(Func<CancellationToken, Task<CommandResult>> action, CancellationToken ct)
    {
        var entered = false;
        try
        {
            await Operations.WaitAsync(ct).ConfigureAwait(false);
            entered = true;
            if (Closed.IsCompleted || Store.Current.Device?.DeviceId != DeviceId)
                return CommandResult.NotConnected;
            return await action(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return new(CommandStatus.Cancelled); }
        finally { if (entered) Operations.Release(); }
    }

    private async Task<CommandResult> WriteAndConfirm(
        IReadOnlyList<byte[]> writes, Func<SamsungStatus, bool> confirmed, CancellationToken ct)
    {
        // Writes stop at the first failure, and no readback follows.
        foreach (var write in writes)
            if (!await WriteAsync(write, ct).ConfigureAwait(false))
                return new(CommandStatus.TransportError);

        for (var attempt = 0; attempt < ReadbackAttempts; attempt++)
        {
            var (result, status) = await ReadStatusAsync(ct).ConfigureAwait(false);
            if (result == ReadResult.TimedOut)
                return TimedOut;
            if (result == ReadResult.Malformed)
                return Malformed;
            // The status is non-null here because only a Valid result reaches this check.
            if (confirmed(status!))
                return CommandResult.Ok;
            // No pause follows the last attempt.
            if (attempt < ReadbackAttempts - 1)
                await Task.Delay(ReadbackDelay, Context.Time, ct).ConfigureAwait(false);
        }
        return new(CommandStatus.Rejected, "The earbuds did not confirm the requested setting.");
    }

    public override Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken)
    {
        // The target must match an offered option, including its level when one is given, and the
        // model must have a byte for the mode.
        if (!_profile.NoiseControlOptions.Any(o => o.Mode == target.Mode && (target.LevelId is null || o.LevelId == target.LevelId))
            || SamsungProfiles.NoiseByte(Model, target.Mode) is not { } mode)
            return Task.FromResult(NotSupported("Noise control"));

        // Reverses the mapping in Apply: "level3" becomes byte 2.
        var level = target.LevelId is null ? null : (byte?)(int.Parse(target.LevelId.AsSpan("level".Length), System.Globalization.NumberStyles.Integer) - 1);
        return Serialized(ct =>
        {
            var current = Store.Current.NoiseControl?.Value;
            var writes = new List<byte[]>();
            // The mode frame is skipped when only the level changes. For example, going from NoiseCancellation
            // level1 to level3 sends only SetAncLevel with 2, while a target without a level
            // always resends the mode.
            if (level is null || current?.Mode != target.Mode)
                writes.Add(SamsungFrameCodec.Encode(SetNoise, [mode], false));
            if (level is { } l)
                writes.Add(SamsungFrameCodec.Encode(SetAncLevel, [l], false));
            return WriteAndConfirm(writes, s => s.Noise == target.Mode && (level is null || s.AncLevel == level), ct);
        }, cancellationToken);
    }

    public override Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken cancellationToken)
    {
        // Preset ids are numeric strings from 0 to 5 that the profile lists; the same byte is sent
        // and then compared with the readback.
        if (!_profile.EqualizerPresets.Any(p => p.Id == presetId) || !byte.TryParse(presetId, out var value) || value > 5)
            return Task.FromResult(NotSupported("EQ preset has not been confirmed by this device."));
        return Serialized(ct => WriteAndConfirm([SamsungFrameCodec.Encode(SetEqualizer, [value], false)], s => s.Equalizer == value, ct), cancellationToken);
    }

    public override Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken cancellationToken)
    {
        // Only the touch lock toggle is writable, and enabled means unlocked.
        if (toggle != DeviceToggle.TouchControls || !_profile.Toggles.Contains(toggle))
            return Task.FromResult(NotSupported(toggle.ToString()));
        var locked = !enabled;
        return Serialized(async ct =>
        {
            // A fresh status is read first because the lock payload is built from the current
            // status.
            var (result, status) = await ReadStatusAsync(ct).ConfigureAwait(false);
            if (result == ReadResult.TimedOut) return TimedOut;
            if (status is null || SamsungProfiles.TouchLockPayload(Model, locked, status) is not { } payload)
                return Malformed;
            return await WriteAndConfirm([SamsungFrameCodec.Encode(LockTouch, payload, false)], s => s.TouchLocked == locked, ct).ConfigureAwait(false);
        }, cancellationToken);
    }
}
