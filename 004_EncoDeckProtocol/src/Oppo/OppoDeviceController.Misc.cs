/*
 * Implements the remaining setting writes and device actions on top of the controller's shared
 * machinery. Settings are sent through ExecuteConfirmedAsync with a ReadBackAsync predicate or a
 * hand-written confirmation, and most pass an unchanged state as the prediction, so only the
 * pending marker is published. One-shot actions such as ringing and the fit test use
 * SendAckedAsync and rely on later events: the fit-test event completes a waiter, and ringing
 * stops by timer or when both buds are docked. Each method checks model support and its input
 * before anything is sent.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Oppo.Models;

using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Oppo;

public sealed partial class OppoDeviceController
{
    /// <returns>Result: the firmware tap is hardwired (silent for most models).</returns>
    public Task<CommandResult> SetSpatialAudioAsync(
        SpatialAudioMode mode, CancellationToken cancellationToken = default) =>
        IsAvailable(DeviceCapability.SpatialAudio) && Model.SpatialTypes.Contains((int)mode)
            ? SpatialCoreAsync(mode, cancellationToken)
            : Task.FromResult(CommandResult.Unsupported("Spatial audio is not available on this model."));

    private async Task<CommandResult> SpatialCoreAsync(
        SpatialAudioMode mode, CancellationToken cancellationToken)
    {
        // Turning spatial audio on for a model with the mutex first turns high-resolution audio
        // off, and a failure there ends the call before spatial audio is touched.
        if (Model.SpatialHiResMutex && mode != SpatialAudioMode.Off
            && Model.FeatureSwitches.Any(f => f.Toggle == DeviceToggle.HiRes))
        {
            // The firmware keeps spatial audio and high-resolution audio mutually exclusive.
            var hifi = await SetToggleAsync(DeviceToggle.HiRes, false, cancellationToken)
                .ConfigureAwait(false);
            if (!hifi.IsSuccess)
            {
                return hifi;
            }
        }
        // V2 models write the mode directly and confirm through the spatial-type read; other
        // models only have an on/off toggle.
        if (Model.HasSpatialAudioV2)
        {
            return await ExecuteConfirmedAsync("spatial",
                state => state,
                new OppoRequest(OppoCommand.SetSpatialAudio, [(byte)mode], SequenceMode.FixedSet),
                ct => ReadBackAsync(new OppoRequest(OppoCommand.QuerySpatialType, [], SequenceMode.Auto),
                    d => d.Spatial?.Value == mode, ct),
                cancellationToken).ConfigureAwait(false);
        }
        if (mode == SpatialAudioMode.HeadTracking)
        {
            return CommandResult.Unsupported("Head tracking needs spatial audio V2.");
        }
        // Any mode other than Off maps to the toggle being on.
        return await SetToggleAsync(DeviceToggle.SpatialAudio, mode != SpatialAudioMode.Off, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Writes an observed LE/BR source; switching it does not itself create an audio bond.
    /// </summary>
    public async Task<CommandResult> SetLeBrSwitchAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        // An answer that is not the switch shape counts as a mismatch rather than a failure, so
        // the settle retries still run.
        var result = await ExecuteConfirmedAsync("le-br-switch", s => s, new OppoRequest(OppoCommand.SetLeBrSwitch, [(byte)(enabled ? 1 : 0)], SequenceMode.FixedSet), async ct =>
        {
            var response = await _session.RequestAsync(new OppoRequest(OppoCommand.QueryLeBrSwitch, [], SequenceMode.Auto), CommandTimeout, ct).ConfigureAwait(false);
            if (response.Response is not { } frame)
            {
                return (false, response.Status);
            }
            if (!OppoFeatureParsers.TryParseLeAudioSwitch(frame, out var value))
            {
                return (false, RequestStatus.Success);
            }
            ApplyFeatureResponse(frame, StateSource.WriteConfirmed);
            return (value.Enabled == enabled, RequestStatus.Success);
        }, cancellationToken).ConfigureAwait(false);
        // Best-effort diagnostic trace.
        try
        {
            // Appends one line per call to a file in the temp folder; IO and permission errors are
            // ignored.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "enco-leaudio.log"),
                $"{DateTime.Now:O} 0x0433 [{enabled}] -> {result.Status}{Environment.NewLine}");
        }
        catch (IOException) { } // best-effort diagnostic log
        catch (UnauthorizedAccessException) { }
        return result;
    }

    /// <returns>Result.</returns>
    public Task<CommandResult> SetGameSoundAsync(int type, CancellationToken cancellationToken = default) =>
        IsAvailable(DeviceCapability.GamingMode) && Model.GameSoundTypes.Contains(type)
            ? ExecuteConfirmedAsync("game-sound",
                state => state,
                new OppoRequest(OppoCommand.SetGameSound, [(byte)type, 0x01], SequenceMode.FixedSet),
                ct => ReadBackAsync(new OppoRequest(OppoCommand.QueryGameSound, [], SequenceMode.Auto),
                    d => d.GameSound?.Value.SelectedType == type, ct),
                cancellationToken)
            : Task.FromResult(CommandResult.Unsupported("Game sound type not offered."));

    /// <summary>
    /// Re-reads the game mode toggles and the game sound state.
    /// </summary>
    public async Task<CommandResult> RefreshGameModeAsync(CancellationToken cancellationToken = default)
    {
        if (!IsAvailable(DeviceCapability.GamingMode))
        {
            return CommandResult.Unsupported("Game mode is not available on this model.");
        }
        if (!_session.IsOpen)
        {
            return CommandResult.NotConnected;
        }
        // Reads the game-mode and low-latency feature values in one request, plus the game-sound
        // state; RunQueriesAsync only ranks battery and noise failures, so here only a transport
        // error or closure changes the result.
        var toggles = Model.FeatureSwitches
            .Where(f => f.Toggle is DeviceToggle.GamingMode or DeviceToggle.LowLatency)
            .Select(f => f.FeatureId).ToArray();
        var requests = new List<OppoRequest>();
        if (toggles.Length > 0)
        {
            requests.Add(new OppoRequest(OppoCommand.QueryFeatureStatus, [(byte)toggles.Length, .. toggles], SequenceMode.FixedQuery));
        }
        if (Model.GameSoundTypes.Count > 0)
        {
            requests.Add(new OppoRequest(OppoCommand.QueryGameSound, [], SequenceMode.Auto));
        }
        return ToCommandResult(await RunQueriesAsync(requests, cancellationToken).ConfigureAwait(false), "Game mode");
    }

    /// <returns>Result.</returns>
    public Task<CommandResult> SetPromptVolumeAsync(int level, CancellationToken cancellationToken = default)
    {
        if (!IsAvailable(DeviceCapability.PromptVolume))
        {
            return Task.FromResult(CommandResult.Unsupported("Prompt volume is not available on this model."));
        }
        var (min, max) = Model.PromptVolumeRange;
        // The range is inclusive at both ends, and levels outside it are refused, not clamped.
        if (level < min || level > max)
        {
            return Task.FromResult(CommandResult.Unsupported($"Prompt volume must be {min}–{max}."));
        }
        return ExecuteConfirmedAsync("prompt-volume",
            state => state,
            new OppoRequest(OppoCommand.SetPromptVolume, [(byte)level], SequenceMode.FixedSet),
            ct => ReadBackAsync(new OppoRequest(OppoCommand.QueryPromptVolume, [], SequenceMode.Auto),
                d => d.PromptVolume?.Value == level, ct),
            cancellationToken);
    }

    /// <summary>
    /// Gain is not available on these models.
    /// </summary>
    public Task<CommandResult> SetGainAsync(int level, CancellationToken cancellationToken = default) =>
        Task.FromResult(CommandResult.Unsupported("Gain is not available on this model."));

    /// <returns>Result.</returns>
    public Task<CommandResult> SetBassEngineLevelAsync(int level, CancellationToken cancellationToken = default)
    {
        if (!IsAvailable(DeviceCapability.BassEngine))
        {
            return Task.FromResult(CommandResult.Unsupported("Bass engine is not available on this model."));
        }
        // The range comes from the last bass-engine read; without one nothing is sent.
        var range = _store.Current.BassEngine?.Value;
        if (range is null)
        {
            // The range arrives with the bass-engine read.
            return Task.FromResult(CommandResult.Unsupported("Bass engine range unknown."));
        }
        // Clamped rather than refused; for example level 12 with a range of 0 to 10 sends 10, and
        // the read-back compares against 10.
        var value = Math.Clamp(level, range.Min, range.Max);
        // The write carries the range followed by the value: min, max, value.
        return ExecuteConfirmedAsync("bass-engine",
            state => state,
            new OppoRequest(OppoCommand.SetBassEngine, [(byte)range.Min, (byte)range.Max, (byte)value], SequenceMode.FixedSet),
            ct => ReadBackAsync(new OppoRequest(OppoCommand.QueryBassEngine, [], SequenceMode.Auto),
                d => d.BassEngine?.Value.Current == value, ct),
            cancellationToken);
    }

    /// <summary>
    /// Assigns a model-supported side/button/action/function slot. Call-control actions use one
    /// explicit left/right/both choice; both-ears actions force the device's "both" marker.
    /// </summary>
    public Task<CommandResult> SetKeyFunctionAsync(
        KeyFunction assignment, CancellationToken cancellationToken = default)
    {
        if (!IsAvailable(DeviceCapability.TouchCustomization))
        {
            return Task.FromResult(CommandResult.Unsupported("Gestures are not available on this model."));
        }
        // The row is chosen by action and button; the side is not part of the match.
        var row = Model.GestureRows.FirstOrDefault(r =>
            r.Action == assignment.Action && r.Button == assignment.Button);
        if (row is null || !row.AllowedFunctions.Contains(assignment.Function))
        {
            return Task.FromResult(CommandResult.Unsupported("Function not offered for this gesture."));
        }
        // For call-control or both-ears rows the side sent is Both, whatever the caller chose, and
        // the read-back accepts a matching entry on any side.
        var sideAgnostic = row.IsCallControl || row.BothEars;
        var wireSide = sideAgnostic ? EarSide.Both : assignment.Side;
        var request = new OppoRequest(
            OppoCommand.SetKeyFunction,
            [0x01, (byte)wireSide, (byte)row.Button, (byte)assignment.Action, (byte)assignment.Function],
            SequenceMode.FixedSet);
        return ExecuteConfirmedAsync("gesture", s => s, request,
            ct => ReadBackAsync(new OppoRequest(OppoCommand.QueryTouchControls, [0x02, 0x03, 0x01], SequenceMode.Auto),
                d => d.KeyFunctions?.Value.Any(k => (k.Side == wireSide || sideAgnostic) && k.Button == row.Button
                    && k.Action == assignment.Action && k.Function == assignment.Function) == true,
                ct),
            cancellationToken);
    }

    /// <returns>Result.</returns>
    /// <param name="side">The earbud editing the cycle (the left-ear card is the only shared entry).</param>
    /// <param name="modeMask">Bit i selects noise mode index i for the cycle.</param>
    public Task<CommandResult> SetNoiseCycleAsync(
        EarSide side, uint modeMask, CancellationToken cancellationToken = default)
    {
        if (Model.NoiseCycleIndices.Count == 0)
        {
            return Task.FromResult(CommandResult.Unsupported("The long-press cycle is not available on this model."));
        }
        if (!Model.NoiseCycleShared && side is not (EarSide.Left or EarSide.Right))
        {
            return Task.FromResult(CommandResult.Unsupported("Choose the left or right earbud."));
        }
        // Bits outside the model's cycle indices are dropped before counting; for example indices
        // 0, 1 and 3 with a request of 0b1110 leave 0b1010, two modes.
        var supported = Model.NoiseCycleIndices.Aggregate(0u, (acc, i) => acc | (1u << i));
        var mask = modeMask & supported;
        // Too few modes is refused locally, with the model's minimum deciding the detail text.
        if (System.Numerics.BitOperations.PopCount(mask) < Model.NoiseCycleMinimum)
        {
            return Task.FromResult(new CommandResult(CommandStatus.Rejected, Model.NoiseCycleMinimum >= 2 ? "at-least-two" : "at-least-one"));
        }
        // Wire type 1 for a shared cycle, 3 for left and 4 for right; the same byte selects the
        // read-back query.
        var type = Model.NoiseCycleShared ? (byte)1 : side == EarSide.Left ? (byte)3 : (byte)4;
        return ExecuteConfirmedAsync("noise-cycle",
            state => state,
            new OppoRequest(OppoCommand.SetNoiseControl, [0x02, type, .. MinimalMask(mask)], SequenceMode.FixedSet),
            async ct =>
            {
                // A right-side edit of a split cycle compares RightMask; every other case compares
                // LeftMask, which ApplyNoise also fills for a shared cycle.
                return await ReadBackAsync(new OppoRequest(OppoCommand.QueryNoiseControl, [0x02, type], SequenceMode.Auto), d =>
                    (side == EarSide.Right && !Model.NoiseCycleShared ? d.NoiseCycle?.Value.RightMask : d.NoiseCycle?.Value.LeftMask)
                        == mask, ct).ConfigureAwait(false);
            },
            cancellationToken);
    }

    /// <returns>Result.</returns>
    /// <param name="type">Head gesture assignment: 0 or 1.</param>
    public Task<CommandResult> SetHeadMotionTypeAsync(int type, CancellationToken cancellationToken = default)
    {
        if (type is not (0 or 1))
        {
            return Task.FromResult(CommandResult.Unsupported("Unknown head gesture assignment."));
        }
        return ExecuteConfirmedAsync("head-motion",
            s => s,
            new OppoRequest(OppoCommand.SetHeadMotionType, [(byte)type], SequenceMode.FixedSet),
            ct => ReadBackAsync(new OppoRequest(OppoCommand.QueryHeadMotionType, [], SequenceMode.Auto),
                d => d.HeadMotionType?.Value == type, ct),
            cancellationToken);
    }

    public async Task<CommandResult> FindEarbudsAsync(
        bool ring, CancellationToken cancellationToken = default)
    {
        if (!IsAvailable(DeviceCapability.FindMyEarbuds))
        {
            return CommandResult.Unsupported("Find my earbuds is not available on this model.");
        }
        // Payload 1 starts ringing and 0 stops it.
        var result = await SendAckedAsync(
            new OppoRequest(OppoCommand.FindEarbuds, [(byte)(ring ? 1 : 0)], SequenceMode.FixedSet),
            cancellationToken).ConfigureAwait(false);
        // A failed start is followed by a stop that ignores the caller's cancellation; the stop's
        // own result is not checked.
        if (ring && !result.IsSuccess)
        {
            // Make sure a half-started ring is stopped.
            await SendAckedAsync(
                new OppoRequest(OppoCommand.FindEarbuds, [0x00], SequenceMode.FixedSet),
                CancellationToken.None).ConfigureAwait(false);
        }
        // Stopping, or a failed start, clears IsFindingEarbuds even when the stop write itself
        // fails.
        var active = ring && result.IsSuccess;
        _store.TryUpdate(_identity.DeviceId, s => s with { IsFindingEarbuds = active });
        // Any pending auto-stop is cancelled on every call, so a new ring starts a fresh 50 s
        // window and a manual stop leaves no timer behind.
        _findAutoStop?.Cancel();
        if (active)
        {
            // Never leave it ringing: stop automatically after FindAutoStop.
            var autoStop = new CancellationTokenSource();
            _findAutoStop = autoStop;
            // When the delay completes without cancellation, the continuation sends a stop, and
            // that call cancels this source in turn.
            _ = Task.Delay(FindAutoStop, _time, autoStop.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled)
                {
                    _ = FindEarbudsAsync(ring: false);
                }
            }, TaskScheduler.Default); // src-lint:allow fire-and-forget(self-retained inside FindEarbudsAsync)
        }
        return result;
    }

    /// <summary>Pre-condition: both buds must be worn.</summary>
    public async Task<CommandResult> RunFitTestAsync(CancellationToken cancellationToken = default)
    {
        if (!IsAvailable(DeviceCapability.FitTest))
        {
            return CommandResult.Unsupported("Fit test is not available on this model.");
        }
        var wear = _store.Current.Wear?.Value;
        if (IsNotWornInBothEars(wear))
        {
            // The displayed register can be stale: refresh before refusing, so the dialog only
            // appears when the buds really are out of the ears.
            var refreshFailure = await RefreshWearAsync(cancellationToken).ConfigureAwait(false);
            if (refreshFailure is not null)
            {
                return ToCommandResult(refreshFailure.Value, "Fit test");
            }
            if (IsNotWornInBothEars(_store.Current.Wear?.Value))
            {
                return new CommandResult(CommandStatus.Rejected, WearRequiredDetail);
            }
        }
        // The waiter is created before the start command, so an event arriving right after the ack
        // is not missed.
        _fitTest = new TaskCompletionSource<FitTestResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Clears the previous result and marks the test as running before anything is sent.
        _store.TryUpdate(_identity.DeviceId, s => s with
        {
            IsFitTestRunning = true,
            FitTest = null,
        });
        var ack = await SendAckedAsync(
            new OppoRequest(OppoCommand.FitTest, [0x01], SequenceMode.FixedSet), cancellationToken).ConfigureAwait(false);
        if (!ack.IsSuccess)
        {
            _store.TryUpdate(_identity.DeviceId, s => s with { IsFitTestRunning = false });
            return ack;
        }
        // The result is already in the store through ApplyFitTest, so only Ok is returned here; a
        // timeout is checked before cancellation.
        try
        {
            // The result arrives as an unsolicited event.
            await _fitTest.Task.WaitAsync(FitTestTimeout, _time, cancellationToken).ConfigureAwait(false);
            return CommandResult.Ok;
        }
        catch (TimeoutException)
        {
            // On timeout the test is stopped with payload 0, ignoring cancellation, and Failed
            // is stored for both sides.
            await SendAckedAsync(
                new OppoRequest(OppoCommand.FitTest, [0x00], SequenceMode.FixedSet), CancellationToken.None).ConfigureAwait(false);
            _store.TryUpdate(_identity.DeviceId, s => s with
            {
                IsFitTestRunning = false,
                FitTest = new FitTestResult(FitQuality.Failed, FitQuality.Failed),
            });
            return new CommandResult(CommandStatus.Timeout, "Fit test did not report a result.");
        }
        catch (OperationCanceledException)
        {
            // Cancelled: remove the interactive test mode, as the apps do.
            await SendAckedAsync(
                new OppoRequest(OppoCommand.FitTest, [0x00], SequenceMode.FixedSet), CancellationToken.None).ConfigureAwait(false);
            _store.TryUpdate(_identity.DeviceId, s => s with { IsFitTestRunning = false });
            return new CommandResult(CommandStatus.Cancelled, null);
        }
    }

    /// <returns>Result.</returns>
    /// <param name="address">The 6-byte MAC of a remembered bud, LSB first exactly as advertised.</param>
    public async Task<CommandResult> MultiConnectAsync(
        MultiConnectOperation operation, byte[] address, CancellationToken cancellationToken = default)
    {
        if (!IsAvailable(DeviceCapability.DualDeviceConnection))
        {
            return CommandResult.Unsupported("Dual connection is not available on this model.");
        }
        if (!Model.SupportsMultiConnectOperations)
        {
            return CommandResult.Unsupported("Remote device management is not advertised by this firmware.");
        }
        if (address.Length != 6)
        {
            return CommandResult.Unsupported("Invalid device address.");
        }
        // Operation values outside the enum are refused before they reach the wire.
        if (!Enum.IsDefined(operation))
        {
            return CommandResult.Unsupported("Invalid device operation.");
        }
        // The address must be in the stored paired-device list, so that list must have been read
        // first.
        var target = _store.Current.SourceDevices?.Value.FirstOrDefault(d => d.Address.AsSpan().SequenceEqual(address));
        if (target is null)
        {
            // The device side validates target == secondAddress; never send a stale address.
            return CommandResult.Unsupported("Device is not in the current paired-device list.");
        }
        if (operation == MultiConnectOperation.Disconnect && target?.IsThisDevice == true)
        {
            return CommandResult.Unsupported("Disconnect this PC from Windows Bluetooth settings.");
        }
        if (operation == MultiConnectOperation.Remove && target?.IsConnected == true)
        {
            return new CommandResult(CommandStatus.Rejected, "remove-connected");
        }
        // Payload is the operation byte followed by the six address bytes.
        return await ExecuteConfirmedAsync("multi-connect",
            s => s,
            new OppoRequest(OppoCommand.OperateMultiConnect, [(byte)operation, .. address], SequenceMode.FixedSet),
            async ct =>
            {
                // No read query exists — the confirmation is the refreshed paired-device list.
                var response = await _session.RequestAsync(new OppoRequest(OppoCommand.QueryConnectedDevices, [], SequenceMode.Auto), CommandTimeout, ct)
                    .ConfigureAwait(false);
                if (response.Response is not { } frame)
                {
                    return (false, response.Status);
                }
                if (!OppoFeatureParsers.TryParseSourceDevices(frame, out var devices))
                {
                    // An answer that does not parse counts as a mismatch, so the settle retries go
                    // on.
                    return (false, RequestStatus.Success);
                }
                ApplySourceDevices(frame);
                var entry = devices.FirstOrDefault(d => d.Address.AsSpan().SequenceEqual(address));
                // Connect is confirmed by the entry showing connected, Disconnect by its state
                // being 0 or 3, and Remove by the entry being gone.
                var confirmed = operation switch
                {
                    MultiConnectOperation.Connect => entry?.IsConnected == true,
                    MultiConnectOperation.Disconnect => entry?.State is 0 or 3,
                    MultiConnectOperation.Remove => entry is null,
                    _ => false,
                };
                return (confirmed, RequestStatus.Success);
            },
            cancellationToken,
            operation == MultiConnectOperation.Connect ? ConnectSettleDelays : null).ConfigureAwait(false);
    }

    /// <returns>Result.</returns>
    /// <param name="address">6-byte MAC from the device's 0x0112 list, or <c>null</c> for the OEM's clear value.</param>
    public async Task<CommandResult> SetPreferredDeviceAsync(
        byte[]? address, CancellationToken cancellationToken = default)
    {
        if (!IsAvailable(DeviceCapability.DualDeviceConnection))
        {
            return CommandResult.Unsupported("Dual connection is not available on this model.");
        }
        if (!Model.SupportsMultiConnectOperations)
        {
            return CommandResult.Unsupported("Remote device management is not advertised by this firmware.");
        }
        if (address is not null && address.Length != 6)
        {
            return CommandResult.Unsupported("Invalid device address.");
        }
        // A six-byte address sends 4, 1 and the address; null sends 4, 0, which the read-back
        // confirms as no preferred address.
        byte[] set = address is { Length: 6 }
            ? [0x04, 0x01, .. address]
            : [0x04, 0x00];
        return await ExecuteConfirmedAsync("preferred-device",
            s => s,
            new OppoRequest(OppoCommand.OperateMultiConnect, set, SequenceMode.FixedSet),
            ct => ReadBackAsync(
                new OppoRequest(OppoCommand.QueryPriorityDevice, [0x02], SequenceMode.Auto),
                d => address is null
                    ? d.PreferredDevice?.Value.Address is null
                    : d.PreferredDevice?.Value.Address?.AsSpan().SequenceEqual(address) == true,
                ct),
            cancellationToken).ConfigureAwait(false);
    }

    /// <returns>Result.</returns>
    public Task<CommandResult> SelectCustomEqualizerAsync(
        int id, CancellationToken cancellationToken = default)
    {
        // Only presets in the stored list can be chosen; that list comes from the custom EQ read.
        var preset = _store.Current.CustomEqualizers?.Value.FirstOrDefault(p => p.Id == id);
        if (preset is null)
        {
            return Task.FromResult(CommandResult.Unsupported("Unknown custom preset."));
        }
        // Selection sends action 2 with the stored preset as it is.
        return CustomEqualizerCoreAsync("custom-eq-select", 0x02, preset,
            d => d.CustomEqualizers?.Value.Any(p => p.Id == id && p.IsSelected) == true, cancellationToken);
    }

    /// <returns>Result: name must be non-empty and at most 42 characters.</returns>
    public Task<CommandResult> SaveCustomEqualizerAsync(
        CustomEqualizer preset, CancellationToken cancellationToken = default)
    {
        var spec = Model.CustomEqualizer;
        if (spec is null)
        {
            return Task.FromResult(CommandResult.Unsupported("Custom EQ is not available on this model."));
        }
        // The name is trimmed first, so a name of only spaces is refused; the length counts UTF-16
        // code units.
        var name = preset.Name.Trim();
        if (name.Length is 0 or > 42)
        {
            return Task.FromResult(new CommandResult(CommandStatus.Rejected, "invalid-name"));
        }
        // Gains are clamped into the model range, for example +15 with a range of -12 to +12
        // becomes +12, and the read-back compares against the clamped gains.
        var normalized = preset with
        {
            Name = name,
            MinGain = spec.MinGain,
            MaxGain = spec.MaxGain,
            Bands = preset.Bands.Select(b => b with { Gain = Math.Clamp(b.Gain, spec.MinGain, spec.MaxGain) }).ToArray(),
        };
        // Confirmation matches the id, the trimmed name and the gain sequence; band frequencies
        // are not compared.
        return CustomEqualizerCoreAsync("custom-eq-save", 0x02, normalized,
            d => d.CustomEqualizers?.Value.Any(p =>
                p.Id == preset.Id && p.Name == name && p.Bands.Select(b => b.Gain).SequenceEqual(normalized.Bands.Select(b => b.Gain))) == true,
            cancellationToken);
    }

    /// <returns>Result.</returns>
    public Task<CommandResult> AddCustomEqualizerAsync(CancellationToken cancellationToken = default)
    {
        var spec = Model.CustomEqualizer;
        if (spec is null)
        {
            return Task.FromResult(CommandResult.Unsupported("Custom EQ is not available on this model."));
        }
        var list = _store.Current.CustomEqualizers?.Value ?? [];
        // Refused locally once the stored list holds the model's maximum.
        if (list.Count >= spec.MaxPresets)
        {
            return Task.FromResult(new CommandResult(CommandStatus.Rejected, "max-presets"));
        }
        // The default name takes the highest number after the fixed prefix plus one; names without
        // the prefix count as 0, so prefix2 and prefix5 give prefix6, and an empty list gives
        // prefix1.
        var number = list.Select(p => p.Name.StartsWith("自定义", StringComparison.Ordinal) && int.TryParse(p.Name.AsSpan(3), out var n) ? n : 0)
            .DefaultIfEmpty(0).Max() + 1;
        // A new preset has id 0, a flat band at every model frequency and is not selected.
        var fresh = new CustomEqualizer(0, "自定义" + number, spec.MinGain, spec.MaxGain, false,
            [.. spec.BandFrequencies.Select(f => new EqualizerBand(f, 0))]);
        // Confirmation only checks that the list grew beyond its size at call time.
        var before = list.Count;
        return CustomEqualizerCoreAsync("custom-eq-add", 0x01, fresh, d => (d.CustomEqualizers?.Value.Count ?? 0) > before, cancellationToken);
    }

    /// <returns>Result.</returns>
    public Task<CommandResult> DeleteCustomEqualizerAsync(
        int id, CancellationToken cancellationToken = default)
    {
        var preset = _store.Current.CustomEqualizers?.Value.FirstOrDefault(p => p.Id == id);
        if (preset is null)
        {
            return Task.FromResult(CommandResult.Unsupported("Unknown custom preset."));
        }
        // A missing list in the store counts as deleted.
        return CustomEqualizerCoreAsync("custom-eq-delete", 0x03, preset,
            d => d.CustomEqualizers?.Value.All(p => p.Id != id) ?? true, cancellationToken);
    }

    private Task<CommandResult> CustomEqualizerCoreAsync(
        string name, byte action, CustomEqualizer preset,
        Func<DeviceState, bool> confirmed, CancellationToken cancellationToken)
    {
        if (!IsAvailable(DeviceCapability.CustomEqualizer))
        {
            return Task.FromResult(CommandResult.Unsupported("Custom EQ is not available on this model."));
        }
        // The action byte comes from the callers: 1 to add, 2 to select or save, 3 to delete.
        return ExecuteConfirmedAsync(name,
            s => s,
            new OppoRequest(OppoCommand.SetCustomEqualizer, OppoFeatureParsers.EncodeCustomEqualizer(action, preset), SequenceMode.Auto),
            async ct =>
            {
                var (read, status) = await ReadBackAsync(
                    new OppoRequest(OppoCommand.QueryEqualizerList, [], SequenceMode.Auto), confirmed, ct).ConfigureAwait(false);
                // The 0x010F read-back too — the firmware applies the mutual exclusion then;
                // without it the client holds a stale stock-preset selection.
                var response = await _session.RequestAsync(
                    new OppoRequest(OppoCommand.QueryEqualizer, [], SequenceMode.Auto), CommandTimeout, ct)
                    .ConfigureAwait(false);
                if (response.Response is { } frame)
                {
                    ApplyResponse(frame, StateSource.WriteConfirmed);
                }
                // The result comes only from the custom list check; the stock preset answer is
                // applied but never fails the command.
                return (read, status);
            },
            cancellationToken);
    }

    /// <summary>
    /// The answer is applied as WriteConfirmed and the predicate then runs against the whole store, so a
    /// stale value gives a mismatch rather than an error.
    /// </summary>
    private async Task<(bool Confirmed, RequestStatus Status)> ReadBackAsync(
        OppoRequest query, Func<DeviceState, bool> confirmed, CancellationToken cancellationToken)
    {
        var response = await _session.RequestAsync(query, CommandTimeout, cancellationToken)
            .ConfigureAwait(false);
        if (response.Response is not { } frame)
        {
            return (false, response.Status);
        }
        ApplyResponse(frame, StateSource.WriteConfirmed);
        return (confirmed(_store.Current), RequestStatus.Success);
    }

    /// <summary>Waits only for the ack; the action's effect arrives as a later 0x06xx event.</summary>
    private async Task<CommandResult> SendAckedAsync(OppoRequest request, CancellationToken cancellationToken)
    {
        // The same bitmap and open checks as ExecuteConfirmedAsync, but without a pending marker,
        // prediction or read-back.
        if (_remoteCapabilities is { } remote && !remote.Allows(request.Command))
        {
            return CommandResult.Unsupported($"0x{request.Command:X4} not advertised by the device.");
        }
        if (!_session.IsOpen)
        {
            return CommandResult.NotConnected;
        }
        var response = await _session.RequestAsync(request, CommandTimeout, cancellationToken)
            .ConfigureAwait(false);
        if (response.Response is not { } frame)
        {
            return ToCommandResult(response.Status, OppoCommand.Describe(request.Command));
        }
        if (!OppoParsers.TryParseAck(frame, request.Command, out var status))
        {
            return new CommandResult(CommandStatus.MalformedResponse, "Malformed acknowledgement.");
        }
        // Status 0 gives Ok; any other status becomes a device error through MapAckStatus.
        return MapAckStatus(status);
    }
}
