/*
 * Handles the traffic the device starts, together with helpers shared by the controller's partial
 * files. OnUnsolicitedFrame, attached by the constructor, refreshes the liveness timestamp at most
 * every 30 s, applies response and event frames through the same Apply methods the queries use,
 * and answers device-side queries so the device is not left waiting. Each Apply method parses one
 * frame shape and writes one part of the shared state store, tagged with the source it was given.
 * The remaining helpers filter requests by the capability bitmap, check model support, build masks
 * and map transport and ack statuses to command results.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Oppo.Models;

using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Oppo;

public sealed partial class OppoDeviceController
{
    private void OnUnsolicitedFrame(object? sender, OppoFrame frame)
    {
        // Connection refresh without a state read: timestamp the frame, rate-limited.
        var now = _time.GetUtcNow();
        // Reads Current first so the store is written at most once per interval; for example
        // frames at 0, 10 and 35 s write at 0 and 35 s.
        if (_store.Current.LastResponseAt is not { } last || now - last > LivenessUpdateInterval)
        {
            _store.TryUpdate(_identity.DeviceId, s => s with { LastResponseAt = now });
        }

        // Response frames arriving here are applied as Read through the same routing as query
        // answers.
        if (frame.IsResponse)
        {
            ApplyResponse(frame, StateSource.Read);
            return;
        }
        // Event frames: body[0] is the event kind. Unlisted kinds count as unhandled.
        if (frame.Command == OppoCommand.DeviceEvent && frame.Payload.Length > 0)
        {
            // Event kinds not listed fall through to the command switch below and usually end up
            // counted as unhandled.
            switch (frame.Payload[0])
            {
                case 0x01: ApplyBattery(frame, StateSource.Event); return;
                case 0x02: ApplyWear(frame, StateSource.Event); return;
                case 0x03: ApplyNoise(frame, StateSource.Event); return;
                case 0x04: ApplyFitTest(frame); return;
                case 0x06: ApplySourceDevices(frame); return;
                // These kinds need a reply; ReplyAsync is not awaited, so the handler returns at
                // once, and it logs its own send failures.
                case 0xF2: _ = ReplyAsync(frame, [0x00, 0xF2]); return;
                case 0xF4: _ = ReplyAsync(frame, TelemetryReply(frame.Payload)); return;
            }
        }
        switch (frame.Command)
        {
            case OppoCommand.EqualizerChangedNotification:
                if (OppoParsers.TryParseEqualizerChanged(frame, out var equalizerSlot))
                {
                    ApplyEqualizer(equalizerSlot, StateSource.Event);
                    return;
                }
                break;
            case OppoCommand.FeatureChangedNotification:
                if (OppoParsers.TryParseFeatureChanged(frame, out var changed))
                {
                    ApplyFeatures(changed, StateSource.Event);
                    return;
                }
                break;
            case OppoCommand.CustomEqualizerChangedNotification:
            case OppoCommand.BassEngineChangedNotification:
                ApplyFeatureResponse(frame, StateSource.Event);
                return;
            // Device-side queries: each gets an answer so the device's request does not stay open.
            case OppoCommand.TimeRequest: // time query
                _ = ReplyAsync(frame, TimeReply());
                return;
            case 0x051C: // second-bud proxy read: no secondary bud
                _ = ReplyAsync(frame, [0x00, 0x00, 0x00]);
                return;
            case 0x051D: // active-call query
                _ = ReplyAsync(frame, [0x01]);
                return;
            case 0x050C: // target-index query: no resume support
                _ = ReplyAsync(frame, [0x00, 0x01, 0x00]);
                return;
            case 0x0402: // telemetry upload
                _ = ReplyAsync(frame, [0x00]);
                return;
        }
        // Frames outside groups 1 to 5 and 0x0F get a one-byte nack; every frame that reaches this
        // point is counted and logged as unhandled, whether or not it was answered.
        if (frame.Group is not (>= 1 and <= 5 or 0x0F))
        {
            _ = ReplyAsync(frame, [0x01]); // unknown query - nack
        }
        Interlocked.Increment(ref _unknownFrames);
        _logger.LogDebug(
            "Unhandled frame {Command} seq={Sequence:X2} payload={Payload}",
            OppoCommand.Describe(frame.Command), frame.Sequence, OppoRedaction.PayloadHex(frame));
    }

    /// <summary>
    /// Generic frame nack/response so peripheral state machine is not stuck waiting for reply.
    /// </summary>
    private async Task ReplyAsync(OppoFrame request, byte[] payload)
    {
        try
        {
            // Answers with the request's response command and the same sequence number so the
            // device can match it; nothing cancels a reply.
            await _session.SendFrameAsync(
                new OppoFrame(OppoCommand.ResponseOf(request.Command), request.Sequence, payload),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            // A closed or failing link only costs a debug log line here.
            _logger.LogDebug(
                "Could not reply to {Command}: {Message}", OppoCommand.Describe(request.Command), ex.Message);
        }
    }

    /// <summary>
    /// Bud time reply: [0x00][unix seconds], followed by the UTC offset when the model expects it.
    /// </summary>
    private byte[] TimeReply()
    {
        var now = _time.GetUtcNow();
        var payload = new List<byte> { 0x00 };
        // Unix seconds as a 4-byte unsigned value in machine byte order, which is little-endian on
        // the usual platforms.
        payload.AddRange(BitConverter.GetBytes((uint)now.ToUnixTimeSeconds()));
        if (Model.TimeReplyIncludesOffset)
        {
            // Local offset in whole seconds as a signed 4-byte value; for example UTC+8 gives
            // 28800 and UTC-5 gives -18000.
            var offset = (int)TimeZoneInfo.Local.GetUtcOffset(now).TotalSeconds;
            payload.AddRange(BitConverter.GetBytes(offset));
        }
        return payload.ToArray();
    }

    /// <summary>
    /// Telemetry upload ack: [0x00][0xF4][{"cmd":"…"}], echoing the command from the device's JSON.
    /// </summary>
    private static byte[] TelemetryReply(byte[] payload)
    {
        // An empty cmd is echoed when the JSON is invalid or has no cmd property.
        var cmd = "";
        try
        {
            // Skips payload byte 0, the event kind, and parses the rest as JSON; the caller has
            // already checked that the payload is not empty.
            using var doc = System.Text.Json.JsonDocument.Parse(payload.AsMemory(1));
            if (doc.RootElement.TryGetProperty("cmd", out var element))
            {
                // ToString returns a string's value and the raw JSON text of any other value, so a
                // number 3 is echoed as "3".
                cmd = element.ToString();
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }
        // Serialised again rather than copied, so the reply always carries exactly one cmd
        // property.
        var body = System.Text.Encoding.UTF8.GetBytes(
            System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string> { ["cmd"] = cmd }));
        return [0x00, 0xf4, .. body];
    }

    private void ApplyBattery(OppoFrame frame, StateSource source)
    {
        if (!OppoParsers.TryParseBattery(frame, out var entries))
        {
            return;
        }
        var now = _time.GetUtcNow();
        _store.TryUpdate(_identity.DeviceId, state =>
        {
            // Starts from the stored battery, so a report that names only some components keeps
            // the others.
            var battery = state.Battery;
            foreach (var entry in entries)
            {
                var component = entry.Component switch
                {
                    0x01 => (BatteryComponent?)BatteryComponent.Left,
                    0x02 => BatteryComponent.Right,
                    0x03 => BatteryComponent.Case,
                    _ => null,
                };
                // Component ids other than 1, 2 and 3 are ignored.
                if (component is not null)
                {
                    battery = battery.With(component.Value,
                        Observed.From(new BatteryReading(entry.Level, entry.IsCharging), now, source));
                }
            }
            // A battery report also refreshes LastResponseAt; the other Apply methods leave it
            // alone.
            return state with { Battery = battery, LastUpdateSource = source, LastResponseAt = now };
        });
    }

    /// <summary>
    /// The case lid just opened with a bud docked — the OEM apps show a device control card then.
    /// Fires once per lid-open transition reported by an event.
    /// </summary>
    public event EventHandler? CaseLidOpened;

    private void ApplyWear(OppoFrame frame, StateSource source)
    {
        if (!OppoParsers.TryParseWearState(frame, out var entries))
        {
            return;
        }
        var now = _time.GetUtcNow();
        // The lid state is read before the update so that a closed-to-open transition can be
        // detected afterwards.
        var lidWasOpen = _store.Current.Wear?.Value.CaseLidOpen;
        WearStatus? wear = null;
        _store.TryUpdate(_identity.DeviceId, state =>
        {
            // Merges into the stored wear: each entry changes only its own component's fields,
            // starting from Unknown when nothing is stored.
            var value = state.Wear?.Value ?? WearStatus.Unknown;
            foreach (var entry in entries)
            {
                value = entry.Component switch
                {
                    1 => value with { LeftInEar = entry.IsInEar, LeftInCase = !entry.IsOutOfCase },
                    2 => value with { RightInEar = entry.IsInEar, RightInCase = !entry.IsOutOfCase },
                    3 => value with { CaseLidOpen = entry.IsLidOpen },
                    _ => value,
                };
            }
            wear = value;
            return state with { Wear = Observed.From(value, now, source), LastUpdateSource = source };
        });
        // Null only when the store did not run the callback; nothing else happens then.
        if (wear is null)
        {
            return;
        }
        // Finding auto-cancels when both buds are back in the case.
        StopFindingIfDocked(wear);
        // Only when the case holds a bud.
        if (source == StateSource.Event
            && lidWasOpen is false && wear.CaseLidOpen is true
            && (wear.LeftInCase is true || wear.RightInCase is true))
        {
            // Raised only for an event, only when the lid was known to be closed before rather
            // than unknown, and only when at least one bud is in the case.
            CaseLidOpened?.Invoke(this, EventArgs.Empty);
        }
    }

    private NoiseControlState? ApplyNoise(OppoFrame frame, StateSource source)
    {
        if (!OppoParsers.TryParseNoiseReport(frame, out var report))
        {
            return null;
        }
        var now = _time.GetUtcNow();
        // Only an ordinary mode report returns a state; cycle and smart-level reports update the
        // store and return null.
        switch (report.Subtype)
        {
            case 0x02: // cycle menu
                _store.TryUpdate(_identity.DeviceId, state =>
                {
                    var value = state.NoiseCycle?.Value ?? new NoiseCycleState(0, 0);
                    // Types 3 and 4 update one side; any other type writes the same mask to both
                    // sides, as a shared cycle does.
                    value = report.Type switch
                    {
                        3 => value with { LeftMask = report.Bitmap },
                        4 => value with { RightMask = report.Bitmap },
                        _ => value with { LeftMask = report.Bitmap, RightMask = report.Bitmap },
                    };
                    return state with { NoiseCycle = Observed.From(value, now, source) };
                });
                return null;
            case 0x04: // smart level
                // The smart level maps through the same bitmap table; an unknown bitmap stores a
                // null level.
                var level = Model.FindNoiseModeByReportedBitmap(report.Bitmap)?.Option.LevelId;
                _store.TryUpdate(_identity.DeviceId, state => state with { SmartLevelId = level });
                return null;
            case 0x01: // ordinary mode. Unknown bitmaps are logged and the report ignored.
                var mode = Model.FindNoiseModeByReportedBitmap(report.Bitmap);
                if (mode is null)
                {
                    _logger.LogInformation("Unrecognized noise-control bitmap 0x{Bitmap:X} for {Model}",
                        report.Bitmap, Model.ModelId);
                    return null;
                }
                var value = mode.Option.ToState();
                _store.TryUpdate(_identity.DeviceId, state => state with
                {
                    NoiseControl = Observed.From(value, now, source),
                    LastUpdateSource = source,
                });
                return value;
            default:
                return null;
        }
    }

    private void ApplyEqualizer(byte index, StateSource source)
    {
        // A slot without a known preset still stores its index, with a null id.
        var id = Model.EqualizerPresets.TryGetValue(index, out var preset) ? preset.Id : null;
        var now = _time.GetUtcNow();
        _store.TryUpdate(_identity.DeviceId, state => state with
        {
            Equalizer = Observed.From(new EqualizerState(id, index, null), now, source),
            LastUpdateSource = source,
        });
    }

    /// <summary>Firmware mutual exclusion: an active stock preset deselects any custom preset.</summary>
    private static DeviceState DeselectCustomEqualizer(DeviceState state, DateTimeOffset now, StateSource source)
    {
        // Rewritten only when some preset is selected, so an unselected list keeps its source and
        // timestamp.
        if (state.CustomEqualizers?.Value is { } presets && presets.Any(p => p.IsSelected))
        {
            state = state with
            {
                CustomEqualizers = Observed.From<IReadOnlyList<CustomEqualizer>>(
                    presets.Select(p => p with { IsSelected = false }).ToArray(), now, source),
            };
        }
        return state;
    }

    private void ApplyFeatures(IReadOnlyList<OppoFeatureValue> values, StateSource source)
    {
        var now = _time.GetUtcNow();
        _store.TryUpdate(_identity.DeviceId, state =>
        {
            var toggles = state.Toggles;
            foreach (var value in values)
            {
                // One feature id can drive several toggles, and each of them gets the same value.
                foreach (var feature in Model.FeatureSwitches.Where(f => f.FeatureId == value.FeatureId))
                {
                    toggles = toggles.SetItem(feature.Toggle,
                        Observed.From(value.Value != 0, now, source));
                }
            }
            // Without spatial audio V2, the spatial toggle's feature value also sets the spatial
            // mode to On or Off.
            if (!Model.HasSpatialAudioV2
                && Model.FeatureSwitches.FirstOrDefault(f => f.Toggle == DeviceToggle.SpatialAudio) is { } spatial
                && values.Any(v => v.FeatureId == spatial.FeatureId))
            {
                var spatialValue = values.FirstOrDefault(v => v.FeatureId == spatial.FeatureId);
                state = state with
                {
                    Spatial = Observed.From(
                        spatialValue.Value != 0 ? SpatialAudioMode.Fixed : SpatialAudioMode.Off, now, source),
                };
            }
            return state with { Toggles = toggles, LastUpdateSource = source };
        });
    }

    /// <summary>Applies the feature-specific responses and events by their shape.</summary>
    private void ApplyFeatureResponse(OppoFrame frame, StateSource source)
    {
        var now = _time.GetUtcNow();
        // Tries the parsers in a fixed order and applies the first that accepts the frame; a frame
        // none of them accepts changes nothing.
        if (OppoFeatureParsers.TryParseSpatialType(frame, out var spatial))
        {
            _store.TryUpdate(_identity.DeviceId, s => s with { Spatial = Observed.From(spatial, now, source) });
            return;
        }
        if (OppoFeatureParsers.TryParseGameSound(frame, out var gameSound))
        {
            _store.TryUpdate(_identity.DeviceId, s => s with { GameSound = Observed.From(gameSound, now, source) });
            return;
        }
        if (OppoFeatureParsers.TryParsePromptVolume(frame, out var volume))
        {
            _store.TryUpdate(_identity.DeviceId, s => s with { PromptVolume = Observed.From(volume, now, source) });
            return;
        }
        if (OppoFeatureParsers.TryParseBassEngine(frame, out var bass))
        {
            _store.TryUpdate(_identity.DeviceId, s => s with { BassEngine = Observed.From(bass, now, source) });
            return;
        }
        if (OppoFeatureParsers.TryParseKeyFunctions(frame, out var functions))
        {
            _store.TryUpdate(_identity.DeviceId, s => s with { KeyFunctions = Observed.From(functions, now, source) });
            return;
        }
        if (OppoFeatureParsers.TryParseCustomEqualizers(frame, out var presets))
        {
            _store.TryUpdate(_identity.DeviceId, s => s with { CustomEqualizers = Observed.From(presets, now, source) });
            return;
        }
        // The paired-device answer is recognised by its command code, because ApplySourceDevices
        // treats a query answer differently from an event.
        if (frame.Command == OppoCommand.ResponseOf(OppoCommand.QueryConnectedDevices))
        {
            ApplySourceDevices(frame);
            return;
        }
        if (OppoFeatureParsers.TryParsePreferredDevice(frame, out var preferred))
        {
            _store.TryUpdate(_identity.DeviceId, s => s with { PreferredDevice = Observed.From(preferred, now, source) });
            return;
        }
        if (OppoFeatureParsers.TryParseHeadMotionType(frame, out var headType))
        {
            _store.TryUpdate(_identity.DeviceId, s => s with { HeadMotionType = Observed.From(headType, now, source) });
            return;
        }
        if (OppoFeatureParsers.TryParseLeAudioSwitch(frame, out var leAudio))
        {
            _store.TryUpdate(_identity.DeviceId, s => s with { LeAudioSwitch = Observed.From(leAudio, now, source) });
        }
    }

    /// <summary>
    /// The paired-device list. A query answer always replaces it; an empty event only fills an unknown list.
    /// </summary>
    private void ApplySourceDevices(OppoFrame frame)
    {
        if (!OppoFeatureParsers.TryParseSourceDevices(frame, out var devices))
        {
            return;
        }
        var query = frame.Command == OppoCommand.ResponseOf(OppoCommand.QueryConnectedDevices);
        // For example a stored list of two devices survives an empty event but is cleared by an
        // empty query answer.
        if (query || devices.Count > 0 || _store.Current.SourceDevices is null)
        {
            var now = _time.GetUtcNow();
            _store.TryUpdate(_identity.DeviceId, s => s with
            {
                SourceDevices = Observed.From(devices, now, query ? StateSource.Read : StateSource.Event),
            });
        }
        _logger.LogDebug("Source-device list: {Count} entr(ies) (names/addresses not logged)", devices.Count);
    }

    private void ApplyFitTest(OppoFrame frame)
    {
        if (!OppoFeatureParsers.TryParseFitTest(frame, out var result))
        {
            return;
        }
        // Clears the running flag and wakes a waiting RunFitTestAsync; an event that arrives with
        // no waiter only updates the store.
        _store.TryUpdate(_identity.DeviceId, s => s with { FitTest = result, IsFitTestRunning = false });
        _fitTest?.TrySetResult(result);
    }

    /// <summary>
    /// Queries carry a transport timeout — without one, a firmware that ignores a command
    /// would block the user's next command for the transport default.
    /// </summary>
    /// <returns>
    /// <c>null</c> when the request is skipped because the capability bitmap forbids it,
    /// otherwise the transport result (<c>Timeout</c> when the device did not answer).
    /// </returns>
    private Task<RequestResult?> RequestIfAllowedAsync(OppoRequest request, CancellationToken cancellationToken)
    {
        if (_remoteCapabilities is { } remote && !remote.Allows(request.Command))
        {
            // The device declared this capability unsupported; a request it cannot answer would only
            // occupy the channel.
            _logger.LogDebug("Skipping {Request}: not in remote capability bitmap", request);
            return Task.FromResult<RequestResult?>(null);
        }
        return RequestAsync(request, cancellationToken);
    }

    private async Task<RequestResult?> RequestAsync(OppoRequest request, CancellationToken cancellationToken) =>
        await _session.RequestAsync(request, CommandTimeout, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The experimental switch is read again on every call.
    /// </summary>
    private bool IsAvailable(DeviceCapability capability) =>
        Model.Capabilities.IsAvailable(capability, _allowExperimental());

    /// <summary>
    /// Supported always passes, Experimental only with experimental features on, and every other
    /// support level never does.
    /// </summary>
    private bool IsAllowed(CapabilitySupport support) =>
        support == CapabilitySupport.Supported
        || support == CapabilitySupport.Experimental && _allowExperimental();

    internal static byte[] MaskBytes(int index)
    {
        // One-hot little-endian mask just long enough for the bit; for example index 3 gives
        // [0x08] and index 8 gives [0x00, 0x01].
        var bytes = new byte[index / 8 + 1];
        bytes[index / 8] = (byte)(1 << index % 8);
        return bytes;
    }

    /// <summary>Little-endian mask in as few bytes as it needs (at least one).</summary>
    private static byte[] MinimalMask(uint mask)
    {
        // For example 0x0105 needs two bytes and becomes [0x05, 0x01]; 0 still yields [0x00].
        var length = mask <= 0xFF ? 1 : mask <= 0xFFFF ? 2 : mask <= 0xFFFFFF ? 3 : 4;
        var bytes = new byte[length];
        for (var i = 0; i < length; i++)
        {
            bytes[i] = (byte)(mask >> 8 * i);
        }
        return bytes;
    }

    /// <summary>
    /// Closed and any other status not listed map to NotConnected.
    /// </summary>
    private static CommandResult ToCommandResult(RequestStatus status, string what) => status switch
    {
        RequestStatus.Success => CommandResult.Ok,
        RequestStatus.Timeout => new CommandResult(CommandStatus.Timeout, $"{what}: no response from the device."),
        RequestStatus.TransportError => new CommandResult(CommandStatus.TransportError, $"{what}: control channel error."),
        RequestStatus.Cancelled => new CommandResult(CommandStatus.Cancelled, null),
        _ => CommandResult.NotConnected,
    };

    /// <summary>
    /// Maps the device's ack status to a command result; every non-zero status is a device verdict.
    /// </summary>
    internal static CommandResult MapAckStatus(byte status) => status switch
    {
        0 => CommandResult.Ok,
        14 => new CommandResult(CommandStatus.Rejected, WearRequiredDetail),
        15 => new CommandResult(CommandStatus.Rejected, "busy-other-device"),
        16 => new CommandResult(CommandStatus.Rejected, "battery-low"),
        9 => new CommandResult(CommandStatus.Rejected, "busy-other-device"),
        _ => new CommandResult(CommandStatus.Rejected, $"Device answered status 0x{status:X2}."),
    };

    /// <summary>
    /// Whether the wear state is known and the buds are not both in the ears; the OEM apps refuse the
    /// fit test then. An unknown wear state does not block the test.
    /// </summary>
    internal static bool IsNotWornInBothEars(WearStatus? wear) =>
        wear is not null && !(wear.LeftInEar == true && wear.RightInEar == true);

    /// <summary>Finding auto-cancels when both buds are back in the case, as the devices do.</summary>
    private void StopFindingIfDocked(WearStatus wear)
    {
        if (_store.Current.IsFindingEarbuds && wear.BothInCase)
        {
            // Stops with ring false and is not awaited; ApplyWear calls this after every wear
            // update.
            _ = FindEarbudsAsync(ring: false);
        }
    }
}
