/*
 * Turns framed replies from the earbuds into packets, parses each payload as tag/value fields, and
 * writes battery, noise, toggle and equalizer readings into the shared state store. Each of these
 * is gated by the model's capability flags. A session only starts once a valid battery reply
 * arrives; after that it reads the supported settings and starts polling. Public commands run one
 * at a time through Serialized, and each write goes through Confirm, which sends the set command,
 * checks its reply, reads the setting back and tests it. The profile is mutable: equalizer replies
 * that carry band data replace it, and later preset checks use the new copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EncoDeck.Core.Commands;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands.Huawei;
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Protocol.Brands.Honor;

/// <summary>HONOR's MBB-derived control/telemetry protocol. Commands and fields use HONOR's separate numeric namespace even when their meanings are equivalent to EncoDeck state concepts.</summary>
internal sealed class HonorDeviceController : RequestReplyController
{
    internal const ushort Battery = 0x108, BatteryNotify = 0x127, AncGet = 0x2B2A, AncSet = 0x2B04, WearGet = 0x2B11, WearSet = 0x2B10, DualGet = 0x2B2E, DualSet = 0x2B2F;
    internal const ushort EqGet = 0x2B6D, EqSet = 0x2B6E, EqNotify = 0x2B6F;
    /// <summary>
    /// Default payload for any get command that Query doesn't give a special payload.
    /// </summary>
    private static readonly byte[] EmptyQuery = [0x01, 0x00];
    private readonly MbbFrameCodec _codec = new();
    /// <summary>
    /// Replaced whenever an equalizer reply carries field 2, so capability and preset checks read
    /// the latest copy.
    /// </summary>
    private HonorDeviceProfile _profile;
    public HonorDeviceController(IDuplexByteChannel channel, ControllerContext context, HonorDeviceProfile profile) : base(channel, context) => _profile = profile;
    protected override IReadOnlyList<BrandPacket> Decode(ReadOnlySpan<byte> bytes)
    {
        // Every complete frame from the codec becomes one packet, and the packet's second argument
        // is always 0.
        var packets = new List<BrandPacket>(); packets.AddRange(_codec.Feed(bytes).Select(f => new BrandPacket(f.Command, 0, f.Payload)));
        return packets;
    }
    protected override void HandlePacket(BrandPacket packet)
    {
        // Payloads that fail TLV parsing or contain tag 0x7F are dropped for every command, so
        // such replies never change state.
        if (!HuaweiWire.TryParseTlv(packet.Payload, out var fields) || fields.ContainsKey(HuaweiCommands.ErrorTlv)) return;
        switch (packet.Command)
        {
            case Battery or BatteryNotify:
                if (!ValidBattery(fields)) return;
                Store.TryUpdate(DeviceId, s =>
                {
                    var battery = s.Battery;
                    // Field 2, when present, supplies up to three levels in Left, Right, Case
                    // order; otherwise field 1 supplies one value that only updates Left.
                    var values = fields.TryGetValue(2, out var cased) ? cased : fields[1];
                    fields.TryGetValue(3, out var charging);
                    var components = new[] { BatteryComponent.Left, BatteryComponent.Right, BatteryComponent.Case };
                    // Values above 100 are skipped and keep the earlier reading, so [80,255,40]
                    // updates Left to 80 and Case to 40. Charging flag i is set only if field 3
                    // has a byte at i that is 0 or 1, so charging [1,0,7] gives true, false and
                    // null.
                    for (var i = 0; i < Math.Min(3, values.Length); i++)
                        if (values[i] <= 100) battery = battery.With(components[i], Observed.From(new BatteryReading(values[i], charging is not null && charging.Length > i && charging[i] <= 1 ? charging[i] == 1 : null), Now));
                    return s with { Battery = battery, LastUpdateSource = StateSource.Read };
                });
                break;
            // Noise, wear, dual and equalizer replies have no effect unless the model flags that
            // feature.
            case AncGet when _profile.Model.Noise:
                var noise = ParseNoise(fields);
                if (noise is not null) Store.TryUpdate(DeviceId, s => s with { NoiseControl = Observed.From(noise, Now) });
                break;
            case WearGet when _profile.Model.Wear: ApplyToggle(DeviceToggle.InEarDetection, fields); break;
            case DualGet when _profile.Model.Dual: ApplyToggle(DeviceToggle.DualDeviceConnection, fields); break;
            case EqGet or EqNotify when _profile.Model.Eq:
                if (!fields.TryGetValue(1, out var current) || current.Length != 1) return; // never replace the only known state with an invented absence/default
                // A non-empty field 2 rebuilds the profile's equalizer data before the preset
                // check below, so the current preset is checked against the list that just
                // arrived.
                if (fields.TryGetValue(2, out var rawBands) && rawBands.Length > 0)
                {
                    _profile = _profile.WithEq(rawBands);
                    Store.TryUpdate(DeviceId, s => s with { Profile = _profile });
                }
                // Preset ids are the decimal text of the byte, so 3 becomes "3". An id the profile
                // doesn't list leaves the stored equalizer unchanged.
                var presetId = current[0].ToString();
                if (_profile.EqualizerPresets.Any(p => p.Id == presetId))
                    Store.TryUpdate(DeviceId, s => s with { Equalizer = Observed.From(new EqualizerState(presetId, current[0]), Now) });
                break;
        }
    }
    /// <summary>
    /// Without field 2, field 1 must be exactly one byte of at most 100. With field 2, that field
    /// must hold one to three bytes with at least one at most 100, so [255,255] fails and [255,60]
    /// passes.
    /// </summary>
    private static bool ValidBattery(Dictionary<byte, byte[]> fields)
    {
        if (!fields.TryGetValue(2, out var cased)) return fields.TryGetValue(1, out var bud) && bud.Length == 1 && bud[0] <= 100;
        return cased.Length is >= 1 and <= 3 && cased.Any(v => v <= 100);
    }
    /// <summary>
    /// Only a single byte of 0 or 1 is accepted; any other shape leaves the stored toggle as it
    /// was.
    /// </summary>
    private void ApplyToggle(DeviceToggle toggle, Dictionary<byte, byte[]> fields)
    {
        if (fields.TryGetValue(1, out var value) && value.Length == 1 && value[0] <= 1) Store.TryUpdate(DeviceId, s => s with { Toggles = s.Toggles.SetItem(toggle, Observed.From(value[0] == 1, Now)) });
    }
    private NoiseControlState? ParseNoise(Dictionary<byte, byte[]> fields)
    {
        // On Choice models, field 1 may be one or two bytes long and the mode comes from its last
        // byte.
        if (_profile.Model.Choice)
        {
            if (!fields.TryGetValue(1, out var value) || value.Length is not (1 or 2)) return null;
            return value[^1] switch
            {
                0 => new(NoiseControlMode.Off),
                1 => new(NoiseControlMode.NoiseCancellation),
                2 => new(NoiseControlMode.Transparency),
                _ => null
            };
        }
        // Other models need exactly two bytes: byte 0 is the level and byte 1 the mode. With
        // AncLevels, NoiseCancellation needs a known level, so [3,1] gives NoiseCancellation
        // "dynamic" while [7,1] gives null; without AncLevels the level is null.
        if (!fields.TryGetValue(1, out var bytes) || bytes.Length != 2) return null;
        var levelId = _profile.Model.AncLevels ? bytes[0] switch { 0 => "cozy", 1 => "general", 2 => "ultra", 3 => "dynamic", _ => null } : null;
        return bytes[1] switch
        {
            0 => new(NoiseControlMode.Off),
            1 when !_profile.Model.AncLevels || levelId is not null => new(NoiseControlMode.NoiseCancellation, levelId),
            2 => new(NoiseControlMode.Transparency),
            _ => null
        };
    }
    private Task<BrandPacket?> Query(ushort command, CancellationToken ct)
    {
        // Choice models send an empty payload for battery and noise reads. Other models send fixed
        // payloads for battery and equalizer reads, and EmptyQuery for everything else.
        var payload = _profile.Model.Choice && command is Battery or AncGet ? Array.Empty<byte>()
            : command == Battery ? new byte[] { 0x01, 0x00, 0x02, 0x00, 0x03, 0x00 }
            : command == EqGet ? new byte[] { 0x01, 0x00, 0x01, 0x00 } : EmptyQuery;
        // The filter skips same-command packets that parse as success acknowledgements, so only a
        // data-bearing reply completes the exchange. Failure reports a null reply as a timeout.
        return ExchangeAsync(_codec.Encode(command, payload), packet => packet.Command == command && !IsAck(packet), ct);
    }
    private static bool IsAck(BrandPacket packet) => HuaweiWire.TryParseTlv(packet.Payload, out var fields) && HuaweiWire.IsSuccessAck(fields);
    /// <summary>
    /// fields starts as an empty dictionary so it is assigned even on false. The result is false
    /// for a null packet, an unparseable payload or tag 0x7F.
    /// </summary>
    private static bool Fields(BrandPacket? packet, out Dictionary<byte, byte[]> fields)
    {
        fields = [];
        return packet is not null && HuaweiWire.TryParseTlv(packet.Payload, out fields) && !fields.ContainsKey(HuaweiCommands.ErrorTlv);
    }
    protected override async Task<bool> StartSessionAsync(CancellationToken cancellationToken)
    {
        // The session start fails unless the model is flagged Mbb and the first battery query
        // returns a valid reading.
        if (!_profile.Model.Mbb || !Fields(await Query(Battery, cancellationToken).ConfigureAwait(false), out var fields) || !ValidBattery(fields)) return false;
        await RefreshSettings(cancellationToken).ConfigureAwait(false); StartPolling(); return true;
    }
    /// <summary>
    /// Query results are discarded here, and only supported settings are queried, in a fixed order.
    /// </summary>
    private async Task RefreshSettings(CancellationToken ct)
    {
        if (_profile.Model.Noise) await Query(AncGet, ct).ConfigureAwait(false);
        if (_profile.Model.Wear) await Query(WearGet, ct).ConfigureAwait(false);
        if (_profile.Model.Dual) await Query(DualGet, ct).ConfigureAwait(false);
        if (_profile.Model.Eq) await Query(EqGet, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// A missing or invalid battery reply fails the refresh before any settings are read; the
    /// results of the settings reads don't affect the Ok result.
    /// </summary>
    public override Task<CommandResult> RefreshAsync(CancellationToken cancellationToken) => Serialized(async ct =>
    {
        var response = await Query(Battery, ct).ConfigureAwait(false);
        if (!Fields(response, out var fields) || !ValidBattery(fields)) return Failure(response);
        await RefreshSettings(ct).ConfigureAwait(false);
        return CommandResult.Ok;
    }, cancellationToken);
    /// <summary>
    /// A reply that arrived but was rejected is a protocol error, while no reply at all maps to
    /// Timeout.
    /// </summary>
    private static CommandResult Failure(BrandPacket? response) => response is not null ? new(CommandStatus.MalformedResponse, "HONOR returned an error or malformed control response.") : TimedOut;
    private async Task<CommandResult> Serialized(Func<CancellationToken, Task<CommandResult>> action, CancellationToken ct)
    {
        var entered = false;
        // entered ensures finally releases only a lock that was actually taken. Cancellation,
        // whether while waiting or inside the action, becomes Timeout. The action runs only while
        // Closed hasn't completed and the store's current device is this one.
        try { await Operations.WaitAsync(ct).ConfigureAwait(false); entered = true;
            return !Closed.IsCompleted && Store.Current.Device?.DeviceId == DeviceId ? await action(ct).ConfigureAwait(false) : CommandResult.NotConnected;
        }
        catch (OperationCanceledException) { return new(CommandStatus.Timeout); }
        finally { if (entered) Operations.Release(); }
    }
    private async Task<CommandResult> Confirm(ushort set, byte[] value, ushort get, Func<Dictionary<byte, byte[]>, bool> matches, CancellationToken ct)
    {
        // The set reply passes if it is absent, a success acknowledgement, or parses without 0x7F
        // and has field 1 all zero or no field 1. A missing reply still goes on to the read-back,
        // which then alone decides success.
        var acknowledged = await ExchangeAsync(_codec.Encode(set, value), p => p.Command == set, ct).ConfigureAwait(false);
        if (acknowledged is not null && !IsAck(acknowledged) && (!Fields(acknowledged, out var ackFields)
            || (ackFields.TryGetValue(1, out var code) && code.Any(b => b != 0))))
            return Failure(acknowledged);
        var response = await Query(get, ct).ConfigureAwait(false);
        // Returns NotConnected if another device became current while the read-back was in flight.
        if (Store.Current.Device?.DeviceId != DeviceId) return CommandResult.NotConnected;
        if (!Fields(response, out var fields)) return Failure(response);
        return matches(fields) ? CommandResult.Ok : new(CommandStatus.Rejected, "The earphones did not confirm the requested setting.");
    }
    public override Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken)
    {
        // A target without a level passes if any option has the same mode.
        if (!_profile.NoiseControlOptions.Any(o => o.Matches(target) || (target.LevelId is null && o.Mode == target.Mode))) return Task.FromResult(NotSupported("Noise control"));
        var mode = target.Mode == NoiseControlMode.Off ? (byte)0 : target.Mode == NoiseControlMode.NoiseCancellation ? (byte)1 : (byte)2;
        // An unknown level maps to 0xFF and Off always writes level 0, so NoiseCancellation "ultra"
        // on a non-Choice model writes [1,2,1,2].
        var level = target.Mode != NoiseControlMode.Off ? target.LevelId switch { "cozy" => (byte)0, "general" => (byte)1, "ultra" => (byte)2, "dynamic" => (byte)3, _ => (byte)0xFF } : (byte)0;
        var write = _profile.Model.Choice ? new byte[] { 0x01, 0x01, mode } : new byte[] { 0x01, 0x02, mode, level };
        // The read-back is parsed again with ParseNoise, and a target without a level accepts any
        // level.
        return Serialized(ct => Confirm(AncSet, write, AncGet, f => ParseNoise(f) is { } n && n.Mode == target.Mode && (target.LevelId is null || n.LevelId == target.LevelId), ct), cancellationToken);
    }
    public override Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken cancellationToken)
    {
        if (!_profile.Toggles.Contains(toggle)) return Task.FromResult(NotSupported(toggle.ToString()));
        // Every toggle other than in-ear detection maps to the dual-connection commands, so the
        // Toggles check above is what keeps other toggles out.
        var set = toggle == DeviceToggle.InEarDetection ? WearSet : DualSet;
        var get = toggle == DeviceToggle.InEarDetection ? WearGet : DualGet;
        return Serialized(ct => Confirm(set, [0x01, 0x01, enabled ? (byte)1 : (byte)0], get, f => f.TryGetValue(1, out var v) && v.Length == 1 && v[0] == (enabled ? 1 : 0), ct), cancellationToken);
    }
    public override Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken cancellationToken)
    {
        // The id must be both advertised and parse as a byte. It is written as a single value
        // byte, and the read-back must be exactly that byte.
        if (!_profile.EqualizerPresets.Any(p => p.Id == presetId) || !byte.TryParse(presetId, out var value)) return Task.FromResult(NotSupported("EQ preset has not been advertised by this device."));
        return Serialized(ct => Confirm(EqSet, [0x01, 0x01, value], EqGet, f => f.TryGetValue(1, out var v) && v is [var current] && current == value, ct), cancellationToken);
    }
}
