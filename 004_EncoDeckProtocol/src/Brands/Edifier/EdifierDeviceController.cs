/*
 * Drives a pair of headphones over a duplex byte channel. Session start settles which framing
 * dialect the headset speaks by trying battery queries, reads the declared settings, then starts a
 * background poll that also fetches the deferred settings. Every request registers a waiter keyed
 * by command byte. OnReceived decodes the incoming bytes, XOR-decodes version 2 payloads when
 * needed, and either completes the first matching waiter or applies the frame as unsolicited
 * state. Writes send a command, read the setting back, and judge success against the store.
 * Framing flags, decoder, waiters, confirmed features and the scene quiet window are shared
 * between the receive callback, the poll loop and command callers, so they are read and changed
 * under _gate.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Oppo;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Brands.Edifier;

public sealed partial class EdifierDeviceController : BrandControllerBase
{
	/// <summary>The state detail the host reads as the prompt having been heard. The App pins this
	/// literal, so it is spelled out here rather than referenced across the project boundary.</summary>
	public const string SceneUnavailableDetail = "scene-unavailable";

	/// <summary>
	/// A request waits at most this long for its reply; RequestAsync turns the timeout into a null
	/// reply instead of an exception.
	/// </summary>
	internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(2);
	/// <summary>
	/// Time between background refreshes; a tick is skipped while any command is pending.
	/// </summary>
	internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
	/// <summary>
	/// Pause before the single retry used by the noise read-back on some models and by a failed
	/// scene write.
	/// </summary>
	static readonly TimeSpan PromptRetryDelay = TimeSpan.FromSeconds(2);
	/// <summary>
	/// Quiet window kept after a successful scene change, during which the next scene write is
	/// delayed.
	/// </summary>
	internal static readonly TimeSpan ScenePrompt = TimeSpan.FromMilliseconds(2500);

	/// <summary>
	/// Commands whose payloads are traced in full; any other payload longer than four bytes is
	/// traced only by its length.
	/// </summary>
	static readonly HashSet<byte> TracedPayloads = [EdifierConstants.QueryBattery, EdifierConstants.QueryTwsState, EdifierConstants.QueryNoiseMode, EdifierConstants.SetNoiseMode, EdifierConstants.QueryGameMode, EdifierConstants.SetGameMode, EdifierConstants.QueryPowerOffTimer, EdifierConstants.SetPowerOffTimer, EdifierConstants.DisablePowerOffTimer, EdifierConstants.QueryKeyControl, EdifierConstants.SetKeyControl, EdifierConstants.SetSoundEffect, EdifierConstants.QuerySoundEffect, EdifierConstants.QueryInEarSwitch, EdifierConstants.SetInEarSwitch];
	readonly Lock _gate = new();
	/// <summary>
	/// A list rather than a map, so two requests for the same command can wait at once; a reply
	/// completes the earliest one registered, because FindIndex returns the first match.
	/// </summary>
	readonly List<(byte Command, TaskCompletionSource<EdifierFrame> Waiter)> _waiters = [];
	readonly CancellationTokenSource _pollStop = new();
	/// <summary>
	/// Completes once the deferred settings read ends, whether it succeeded, failed or was
	/// cancelled. Continuations run asynchronously, so awaiters never run on the poll loop's
	/// thread.
	/// </summary>
	readonly TaskCompletionSource _deferredSettings = new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>
	/// Replaced on every framing change, which also drops any partial bytes buffered under the old
	/// dialect.
	/// </summary>
	EdifierFrameDecoder _decoder = new(false);
	/// <summary>
	/// Starts at the default value, so the first scene write never waits.
	/// </summary>
	DateTimeOffset _sceneQuietUntil;
	/// <summary>
	/// Counts unsolicited 0x16 frames; SetSceneAsync compares it before and after a write to spot a
	/// refusal.
	/// </summary>
	int _notices;
	Task? _pollTask;
	EdifierProfile _profile;
	EdifierFeatures _confirmed;
	/// <summary>
	/// Chooses version 2 encoding and decoding; _xor says whether version 2 payloads are XOR-ed;
	/// while _xorKnown is false, Decrypt lets the first qualifying reply decide _xor.
	/// </summary>
	bool _version2;
	bool _xor;
	bool _xorKnown;
	/// <summary>
	/// Sent as the second byte of every scene write.
	/// </summary>
	byte _sceneExtra = 6;
	/// <summary>
	/// Passed to the noise encoder with every noise write.
	/// </summary>
	int _ambientLevel;
	/// <summary>
	/// Key of the power-off timer in the state's Options map; SetOptionAsync and PowerOffMinutes
	/// use the same key.
	/// </summary>
	internal const string PowerOffOption = "edifier-power-off-timer";
	internal const int TracedShortPayload = 4;

	/// <summary>
	/// Framing flags follow the spec: V1 gives version 1; V2Xor gives version 2 with XOR already
	/// settled; Negotiate gives version 2 with _xor false and _xorKnown false, so the first state
	/// or battery reply decides it.
	/// </summary>
	public EdifierDeviceController(
		IDuplexByteChannel channel,
		ControllerContext context,
		EdifierProfile? profile = null)
		: base(channel, context)
	{
		_profile = profile ?? new EdifierProfile(
			"edifier", "EDIFIER headphones", "edifier",
			isGeneric: true);
		_version2 = Spec.Framing != EdifierFraming.V1;
		_xor = Spec.Framing == EdifierFraming.V2Xor;
		_xorKnown = Spec.Framing != EdifierFraming.Negotiate;
		// Rebuilt after the flags are set, because the field initializer made a version 1 decoder.
		_decoder = new(_version2);
	}

	EdifierSpec Spec => _profile.Spec;
	bool IsTws => _profile.IsTws;

	/// <summary>
	/// Takes a snapshot of the confirmed features under the lock, then merges it into the profile
	/// outside the lock.
	/// </summary>
	EdifierProfile CurrentProfile
	{
		get
		{
			EdifierFeatures confirmed;
			lock (_gate) confirmed = _confirmed;
			// Matched models report exactly the set their support row certifies on.
			// Unmatched devices keep the delivered experimental groups.
			return _profile.WithConfirmed(confirmed, Context.AllowExperimental());
		}
	}

	bool Has(EdifierFeatures feature) { lock (_gate) return _confirmed.HasFlag(feature); }

	/// <summary>
	/// No noise query is sent for None; Probe models are queried only in version 1; every other
	/// mode is always queried.
	/// </summary>
	bool CanQueryNoise => Spec.Anc switch
	{
		EdifierAnc.None => false,
		// Version 2 never volunteers a reading: the dialect's own state query answers the
		// cached mode, not the switch that just moved.
		EdifierAnc.Probe => !_version2,
		_ => true,
	};

	/// <summary>
	/// Order matters: framing must be settled by the battery query before any feature query is
	/// sent. Returning false means neither battery nor noise answered, and no settings are read and
	/// no poll is started.
	/// </summary>
	protected override async Task<bool> StartSessionAsync(CancellationToken cancellationToken)
	{
		// IsTws profiles start with no noise reading, so a stale value is not shown before the
		// first answer.
		Store.TryUpdate(DeviceId, s => s with { Profile = CurrentProfile, NoiseControl = IsTws ? null : s.NoiseControl });
		var battery = await RefreshBatteryAsync(cancellationToken).ConfigureAwait(false);

		// A negotiating device that does not answer in Version 2 is re-learnt in Version 1
		// before the feature queries below, which would otherwise time out against it.
		if (Spec.Framing == EdifierFraming.Negotiate && !battery)
		{
			// Framing is reset under the lock so that a reply arriving at the same moment is
			// decoded by a consistent decoder and flag set.
			lock (_gate)
			{
				_version2 = false;
				_xor = false;
				_xorKnown = true;
				_decoder = new(false);
			}

			battery = await RefreshBatteryAsync(cancellationToken).ConfigureAwait(false);
		}

		// The noise query is sent only when CanQueryNoise allows it; otherwise noise is simply
		// false.
		var noise = CanQueryNoise && await RefreshNoiseAsync(cancellationToken).ConfigureAwait(false) is not null;

		// A Version 1 profile that stays mute may be a headset that speaks the BES v2 dialect
		// instead; one blind battery frame decides it.
		if (battery is false && noise is false && Spec.Framing == EdifierFraming.V1)
		{
			battery = await TryBesFramingAsync(cancellationToken).ConfigureAwait(false);
		}

		if (!battery && !noise)
		{
			Logger.LogInformation("EDIFIER device answered neither battery nor noise query");
			return false;
		}

		// Only the declared settings are read during the handshake; the rest are read by the poll
		// task before its first tick.
		await QuerySettingsAsync(cancellationToken).ConfigureAwait(false);
		// The ??= keeps a single poll loop if the session starts again; passing
		// CancellationToken.None lets the loop start regardless of the handshake token.
		_pollTask ??= Task.Run(() => PollAsync(_pollStop.Token), CancellationToken.None);
		return true;
	}

	/// <summary>
	/// Switches to the BES v2 dialect and lets one battery frame decide whether the headset
	/// answers in it, and whether its payloads arrive XOR-ed.
	/// </summary>
	async Task<bool> TryBesFramingAsync(CancellationToken ct)
	{
		lock (_gate)
		{
			_profile = _profile.WithSpec(EdifierSpec.BesFallback(Spec));
			_confirmed = EdifierFeatures.None;
			_version2 = true;
			_xor = false;
			_xorKnown = false;
			_decoder = new(true);
		}

		if (!await RefreshBatteryAsync(ct).ConfigureAwait(false)) return false;

		bool xor;
		// Read after the reply, because Decrypt may have set the flag while handling it.
		lock (_gate) xor = _xor;
		Logger.LogInformation(
			"EDIFIER headset answered BES v2 framing ({Payloads} payloads); offering battery only",
			xor ? "XOR" : "plaintext");
		Store.TryUpdate(DeviceId, s => s with
		{
			Profile = CurrentProfile,
			// A v2 headset never volunteers a reading, so a noise-less model has nothing to say.
			NoiseControl = null,
		});
		return true;
	}

	/// <summary>
	/// Gated by the declared Spec.Features, not the confirmed set. Results are ignored, so an
	/// unanswered query just leaves that setting unread. The byte 10 sent with 0xF0 is the same
	/// slot byte the key function write uses.
	/// </summary>
	async Task QuerySettingsAsync(CancellationToken ct)
	{
		var features = Spec.Features;
		if (features.HasFlag(EdifierFeatures.KeyControl)) await QueryAsync(EdifierConstants.QueryKeyControl, [EdifierConstants.KeyControlSlot], ct).ConfigureAwait(false);
		if (features.HasFlag(EdifierFeatures.SoundEffect)) await QueryAsync(EdifierConstants.QuerySoundEffect, [], ct).ConfigureAwait(false);
		if (features.HasFlag(EdifierFeatures.InEarSwitch)) await QueryAsync(EdifierConstants.QueryInEarSwitch, [], ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Reads the settings the headphones are never asked by a host but still owe: the
	/// device's own controls, and the two preferences this install just taught it to hold.
	/// Runs off the connection handshake, because a headset that answers none of them would
	/// otherwise cost every device the remaining polling budget before the page could offer.
	/// </summary>
	async Task QueryDeferredSettingsAsync(CancellationToken ct)
	{
		// The finally block guarantees that DeferredSettingsRead completes even on cancellation or
		// failure, so anything awaiting it cannot hang.
		try
		{
			var features = Spec.Features;
			// A single 0x08 read serves both game mode and scene mode, because both settings are
			// read back with that command.
			if (features.HasFlag(EdifierFeatures.GameMode) || features.HasFlag(EdifierFeatures.SceneMode)) await QueryAsync(EdifierConstants.QueryGameMode, [], ct).ConfigureAwait(false);
			if (features.HasFlag(EdifierFeatures.PowerOffTimer)) await QueryAsync(EdifierConstants.QueryPowerOffTimer, [], ct).ConfigureAwait(false);
		}
		finally
		{
			_deferredSettings.TrySetResult();
		}
	}


	internal Task DeferredSettingsRead => _deferredSettings.Task;

	/// <summary>
	/// Returns the frame only when Apply accepted it, so null covers both no answer and a reply
	/// that was not applied.
	/// </summary>
	async Task<EdifierFrame?> QueryAsync(byte command, byte[] payload, CancellationToken ct)
	{
		var frame = await RequestAsync(command, payload, ct).ConfigureAwait(false);
		return frame is not null && Apply(frame, StateSource.Read) ? frame : null;
	}

	/// <summary>
	/// The decoder is fed under the lock because a framing switch can replace it at any time;
	/// version2 is captured at the same time for tracing.
	/// </summary>
	protected override void OnReceived(ReadOnlySpan<byte> data)
	{
		IReadOnlyList<EdifierFrame> frames;
		bool version2;
		lock (_gate)
		{
			frames = _decoder.Feed(data);
			version2 = _version2;
		}

		// Traces bytes that did not complete a frame, showing up to the first three bytes.
		if (frames.Count == 0)
			Context.Trace?.OnBrandFrame(FrameDirection.Received,
				$"EDIFIER no complete frame in {data.Length} bytes, head {Convert.ToHexString(data[..Math.Min(3, data.Length)])}", Now);
		foreach (var raw in frames)
		{
			Touch();
			// Decoded before matching, so waiters and Apply both see plaintext payloads.
			var frame = Decrypt(raw);
			TaskCompletionSource<EdifierFrame>? waiter = null;
			lock (_gate)
			{
				// Matching uses the command byte only, so an unsolicited frame that carries a
				// pending request's command is taken as that request's reply.
				var index = _waiters.FindIndex(w => w.Command == frame.Command);
				if (index >= 0)
				{
					waiter = _waiters[index].Waiter;
					_waiters.RemoveAt(index);
				}
			}

			TraceFrame(FrameDirection.Received, frame.Command, frame.Payload, version2, unsolicited: waiter is null);
			if (waiter is not null)
			{
				waiter.TrySetResult(frame);
			}
			else
			{
				// Counted for scene refusal detection and then applied like any other unsolicited
				// frame.
				if (frame.Command == EdifierConstants.StateNotice) Interlocked.Increment(ref _notices);
				Apply(frame, StateSource.Event);
			}
		}
	}

	/// <summary>
	/// Version 1 frames pass through unchanged. In version 2, while XOR is undecided, a 0xF2 first
	/// byte of 1 to 3 means plaintext, and a byte that becomes 1 to 3 after XOR with 0xA5 (such as
	/// 0xA6 to 3) means XOR. The plaintext test runs first, and once decided the flags never change
	/// again.
	/// </summary>
	EdifierFrame Decrypt(EdifierFrame frame)
	{
		byte[] payload;
		lock (_gate)
		{
			if (!_version2) return frame;
			// The state response starts with 1 to 3 in plaintext, which tells whether the
			// payloads arrive XOR-ed.
			if (!_xorKnown
				&& frame is { Command: EdifierConstants.QueryTwsState, Payload: [var plainState, ..] }
				&& plainState is >= 1 and <= 3)
			{
				_xorKnown = true;
			}
			else if (!_xorKnown
				&& frame is { Command: EdifierConstants.QueryTwsState, Payload: [var encryptedState, ..] }
				&& ((byte)(encryptedState ^ EdifierConstants.PayloadXor)) is >= 1 and <= 3)
			{
				_xorKnown = _xor = true;
			}

			// A battery level of at most 100 settles it too, when the battery is not read
			// through the state command.
			if (!_xorKnown && !Spec.StateBattery && frame is { Command: EdifierConstants.QueryBattery, Payload: [var plainLevel, ..] })
			{
				if (plainLevel <= 100) _xorKnown = true;
				else if ((plainLevel ^ EdifierConstants.PayloadXor) <= 100) _xorKnown = _xor = true;
			}

			if (!_xor) return frame;
		}

		// The spread makes a new array, so the XOR never touches the decoder's buffer.
		payload = [.. frame.Payload];
		EdifierFrameCodec.Xor(payload);
		return frame with { Payload = payload };
	}

	/// <summary>
	/// Ok requires a battery answer, plus a noise answer when noise is expected. Because &amp;&amp;
	/// binds tighter than ||, noise is expected when it can be queried and either the spec has
	/// StaticNoise on a non-IsTws model or Noise is confirmed. For example, battery true with noise
	/// false fails only in that expected case.
	/// </summary>
	public override async Task<CommandResult> RefreshAsync(CancellationToken cancellationToken)
	{
		var battery = await RefreshBatteryAsync(cancellationToken).ConfigureAwait(false);
		var noise = CanQueryNoise && await RefreshNoiseAsync(cancellationToken).ConfigureAwait(false) is not null;
		// Uses the confirmed features, whereas the deferred read uses the declared ones.
		if (Has(EdifierFeatures.GameMode) || Has(EdifierFeatures.SceneMode))
			await QueryAsync(EdifierConstants.QueryGameMode, [], cancellationToken).ConfigureAwait(false);
		// A headset that never echoes its noise mode is only proven alive by the battery
		// answer, or the host would read a dead profile as connected.
		var noiseAnswered = CanQueryNoise && (Spec.StaticNoise && !IsTws || Has(EdifierFeatures.Noise));
		return battery && (noise || !noiseAnswered)
			? CommandResult.Ok
			: new CommandResult(CommandStatus.Failed, "Device did not answer every query.");
	}

	/// <summary>Sets the noise mode and confirms it by reading the device back.</summary>
	public override async Task<CommandResult> SetNoiseControlAsync(
		NoiseControlState target, CancellationToken cancellationToken)
	{
		// Unsupported targets return before any state changes. The target is then shown as
		// assumed, and on failure it is rolled back to the state captured in before.
		var profile = CurrentProfile;
		if (profile.NoiseControlOptions.Count == 0)
			return NotSupported("Noise control has not been confirmed by this device.");

		int ambient;
		lock (_gate) ambient = _ambientLevel;
		if (!profile.NoiseControlOptions.Any(o => o.Matches(target)) ||
			EdifierSettings.EncodeNoise(Spec.Anc, target, Has(EdifierFeatures.AmbientLevel), ambient) is not { } payload)
			return NotSupported($"Noise mode {target.Mode}/{target.LevelId}");

		// Checked only after validation, so an unsupported request reports NotSupported even when
		// the device is disconnected.
		if (Closed.IsCompleted) return CommandResult.NotConnected;

		var pending = new PendingCommand(Guid.NewGuid(), "noise-control", Now);
		DeviceState? before = null;
		Store.TryUpdate(DeviceId, s =>
		{
			before = s;
			return s with
			{
				// Shown as assumed until the device confirms it: a refusal must not
				// leave an app claiming a mode the earphone never accepted.
				NoiseControl = Observed.From(target, Now, StateSource.OptimisticWrite),
				PendingCommands = s.PendingCommands.Add(pending),
				LastError = null,
			};
		});

		CommandResult result;
		try
		{
			var ack = await RequestAsync(EdifierConstants.SetNoiseMode, payload, cancellationToken).ConfigureAwait(false);
			var state = await RefreshNoiseAsync(cancellationToken).ConfigureAwait(false);
			// These models can leave the first read-back unanswered while they apply the
			// mode; one retry covers that without letting a refusal stall.
			if (state is null && Spec.Anc is EdifierAnc.SlotW860 or EdifierAnc.SlotW830)
			{
				await Task.Delay(PromptRetryDelay, Context.Time, cancellationToken).ConfigureAwait(false);
				state = await RefreshNoiseAsync(cancellationToken).ConfigureAwait(false);
			}

			// A null read-back fails with the detail "noise-control" when nothing was
			// acknowledged, or "Read-back" when the write was acknowledged. A mismatch counts as
			// Rejected only when an acknowledgement came back; otherwise it is Failed.
			result = state is null
				? new(CommandStatus.Failed, ack is null ? "noise-control" : "Read-back")
				: EdifierSettings.Satisfies(state, target)
					? CommandResult.Ok
					: new(ack is null ? CommandStatus.Failed : CommandStatus.Rejected,
						"Device reports a different noise mode.");
		}
		catch (OperationCanceledException) { result = new(CommandStatus.Cancelled); }
		catch (Exception ex)
		{
			Logger.LogWarning(ex, "Noise control command failed");
			result = new(CommandStatus.TransportError, ex.Message);
		}

		Store.TryUpdate(DeviceId, s =>
		{
			var next = s with { PendingCommands = s.PendingCommands.RemoveAll(p => p.Id == pending.Id) };
			if (!result.IsSuccess)
			{
				// A failed write must not leave an app showing the unverified target.
				if (before is not null && next.NoiseControl?.Source == StateSource.OptimisticWrite) next = next with { NoiseControl = before.NoiseControl };
				next = next with { LastError = new(result.Detail ?? result.Status.ToString(), result.Status, Now) };
			}

			return next;
		});
		Logger.LogInformation("Command noise-control -> {Result}", result);
		return result;
	}

	/// <summary>Writes a toggle and confirms it by reading the setting back.</summary>
	public override Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken cancellationToken)
	{
		var value = enabled ? (byte)1 : (byte)0;
		// Each toggle writes with one command and reads back with another; game mode uses 0x09,
		// the same command as the scene write, but with a single byte.
		return toggle switch
		{
			DeviceToggle.GamingMode when CurrentProfile.Offers(EdifierFeatures.GameMode) => WriteSettingAsync(
				$"toggle:{toggle}", EdifierConstants.SetGameMode, [value],
				EdifierConstants.QueryGameMode, [],
				s => s.Toggles.TryGetValue(toggle, out var observed) && observed.Value == enabled, cancellationToken),
			DeviceToggle.InEarDetection when CurrentProfile.Offers(EdifierFeatures.InEarSwitch) => WriteSettingAsync(
				$"toggle:{toggle}", EdifierConstants.SetInEarSwitch, [value],
				EdifierConstants.QueryInEarSwitch, [],
				s => s.Toggles.TryGetValue(toggle, out var observed) && observed.Value == enabled, cancellationToken),
			_ => Task.FromResult<CommandResult>(NotSupported(toggle.ToString())),
		};
	}

	public override Task<CommandResult> SetKeyFunctionAsync(KeyFunction assignment, CancellationToken cancellationToken = default)
	{
		if (!CurrentProfile.Offers(EdifierFeatures.KeyControl) ||
			!EdifierSettings.KeyControlSlot.Matches(assignment) ||
			!EdifierConstants.KeyControlMasks.Contains(assignment.Function))
			return Task.FromResult<CommandResult>(NotSupported("This button setting"));

		// The function's enum value is the byte sent, and the write predicate matches the same
		// byte in the slot the query reads.
		var mask = (byte)assignment.Function;
		return WriteSettingAsync(
			"key-function", EdifierConstants.SetKeyControl, [EdifierConstants.KeyControlSlot, mask],
			EdifierConstants.QueryKeyControl, [EdifierConstants.KeyControlSlot],
			s => s.KeyFunctions?.Value.Any(k => EdifierSettings.KeyControlSlot.Matches(k) && k.Function == mask) == true,
			cancellationToken);
	}

	public override Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken cancellationToken)
	{
		if (!CurrentProfile.Offers(EdifierFeatures.SoundEffect) ||
			!EdifierSettings.TryParsePresetId(presetId, out var preset))
			return Task.FromResult<CommandResult>(NotSupported("This equalizer preset"));

		// Success compares the store's active preset id with the requested id string exactly.
		return WriteSettingAsync("equalizer", EdifierConstants.SetSoundEffect, [preset], EdifierConstants.QuerySoundEffect, [],
			s => s.Equalizer?.Value.ActivePresetId == presetId, cancellationToken);
	}

	/// <summary>
	/// The power-off timer choices: off, the device's fixed steps, and the current value
	/// when it is not one of them.
	/// </summary>
	internal static DeviceOption PowerOffTimerOption(int minutes)
	{
		// Off comes first, then the fixed steps, then the current value only when it is neither
		// off nor a step, so the list is not sorted in that case. For labels, 120 becomes
		// PowerOff_Hours "2" and 90 becomes PowerOff_Minutes "90".
		int[] values = [0, .. EdifierConstants.PowerOffTimerMinutes, .. minutes == 0 || EdifierConstants.PowerOffTimerMinutes.Contains(minutes) ? Array.Empty<int>() : new[] { minutes }];
		return new(PowerOffOption, "PowerOff_Timer", minutes,
			values
				.Select(m => m == 0
					? new DeviceOptionChoice(0, "AutoOff_Off", null)
					: m % 60 is 0
						? new DeviceOptionChoice(m, "PowerOff_Hours", (m / 60).ToString(CultureInfo.InvariantCulture))
						: new DeviceOptionChoice(m, "PowerOff_Minutes", m.ToString(CultureInfo.InvariantCulture)))
				.ToArray(), Order: 10)
		{ DescriptionKey = "PowerOff_Timer_Description" };
	}

	/// <summary>
	/// Null when the option has not been read yet, so no predicate can pass before a read-back
	/// arrives.
	/// </summary>
	static int? PowerOffMinutes(DeviceState state) =>
		state.Options.TryGetValue(PowerOffOption, out var option) ? option.Value.Value : null;

	public override Task<CommandResult> SetOptionAsync(string id, int value, CancellationToken cancellationToken = default)
	{
		// Scene mode is sent here before the power-off checks, and SetSceneAsync does its own
		// feature and range checks.
		if (id == "edifier-scene-mode") return SetSceneAsync(value, cancellationToken);
		if (id != PowerOffOption || !CurrentProfile.Offers(EdifierFeatures.PowerOffTimer))
			return Task.FromResult<CommandResult>(NotSupported("Option " + id));

		var minutes = value;
		if (minutes != 0 && !EdifierConstants.PowerOffTimerMinutes.Contains(minutes))
			return Task.FromResult<CommandResult>(NotSupported($"A {minutes}-minute timer"));

		// Off has a command of its own with no payload; a timer carries its minutes big-endian.
		return minutes == 0
			? WriteSettingAsync("power-off-timer", EdifierConstants.DisablePowerOffTimer, [], EdifierConstants.QueryPowerOffTimer, [],
				s => PowerOffMinutes(s) == 0, cancellationToken)
			: WriteSettingAsync("power-off-timer", EdifierConstants.SetPowerOffTimer, [(byte)(minutes >> 8), (byte)minutes], EdifierConstants.QueryPowerOffTimer, [],
				s => PowerOffMinutes(s) == minutes, cancellationToken);
	}

	static int? SceneValue(DeviceState state) =>
		state.Options.TryGetValue("edifier-scene-mode", out var option) ? option.Value.Value : null;

	async Task<CommandResult> SetSceneAsync(int scene, CancellationToken ct)
	{
		if (!CurrentProfile.Offers(EdifierFeatures.SceneMode))
			return NotSupported("Scene mode");

		if (scene is not (EdifierSettings.SceneMusic or EdifierSettings.SceneGame or EdifierSettings.SceneSpatial))
			return NotSupported($"Scene {scene}");

		try
		{
			// One request outstanding at a time, and a quiet window after a voiced
			// prompt: the headset speaks each scene through the earpieces, and a
			// change inside that window is what its own notice reports.
			TimeSpan wait;
			// A zero or negative wait means the quiet window has passed, and no delay is made.
			lock (_gate) wait = _sceneQuietUntil - Now;
			if (wait > TimeSpan.Zero)
			{
				Logger.LogDebug("Scene write waits {Wait} ms for the headset's voice prompt", (int)wait.TotalMilliseconds);
				await Task.Delay(wait, Context.Time, ct).ConfigureAwait(false);
			}

			// Snapshot of the notice count, taken before the write so that a notice during the
			// exchange can be seen.
			var notices = Volatile.Read(ref _notices);
			var result = await WriteSceneAsync(scene, ct).ConfigureAwait(false);
			// Rejection detected after the fact: a notice arrived during the exchange
			// and the reply then carried the unchanged scene. Reported as a detail key,
			// which the host localises and which leaves the mode display untouched.
			if (!result.IsSuccess && result.Status != CommandStatus.Cancelled &&
				Volatile.Read(ref _notices) != notices)
			{
				result = new(CommandStatus.Rejected, SceneUnavailableDetail);
				Store.TryUpdate(DeviceId, s => s with { LastError = new(SceneUnavailableDetail, CommandStatus.Rejected, Now) });
				Logger.LogInformation("Command scene-mode -> refused by the headset ({Notice:X2} notice)", EdifierConstants.StateNotice);
			}
			// The headset rejects a write that arrives while it is still acting on the
			// button press that triggered it, and reports that with no notice at all. The
			// selection is never committed behind such a reply, so retry once after a
			// short pause rather than leaving the control pinned on its former value.
			else if (result.Status == CommandStatus.Failed)
			{
				await Task.Delay(PromptRetryDelay, Context.Time, ct).ConfigureAwait(false);
				result = await WriteSceneAsync(scene, ct).ConfigureAwait(false);
			}

			// A successful change plays a voice prompt; keep the next write out of it.
			if (result.IsSuccess)
				lock (_gate) _sceneQuietUntil = Now + ScenePrompt;
			return result;
		}
		catch (OperationCanceledException) { return new(CommandStatus.Cancelled); }
	}

	Task<CommandResult> WriteSceneAsync(int scene, CancellationToken ct)
	{
		byte extra;
		lock (_gate) extra = _sceneExtra;
		// Two bytes, scene then _sceneExtra, with command 0x09; the 0x08 read-back is checked
		// through the scene option in the store.
		return WriteSettingAsync("scene-mode", 0x09, [(byte)scene, extra],
			0x08, [],
			s => SceneValue(s) == scene, ct);
	}

	/// <summary>
	/// Unlike noise writes, this sets no assumed value. A read-back that disagrees is Rejected if
	/// the write was acknowledged and Failed if not. No read-back fails with the description or
	/// "Read-back". A cancellation records no error.
	/// </summary>
	async Task<CommandResult> WriteSettingAsync(
		string description, byte command, byte[] payload,
		byte queryCommand, byte[] queryPayload,
		Func<DeviceState, bool> applied, CancellationToken ct)
	{
		if (Closed.IsCompleted) return CommandResult.NotConnected;

		var pending = new PendingCommand(Guid.NewGuid(), description, Now);
		Store.TryUpdate(DeviceId, s => s with
		{
			PendingCommands = s.PendingCommands.Add(pending),
			LastError = null,
		});

		CommandResult result;
		try
		{
			var ack = await RequestAsync(command, payload, ct).ConfigureAwait(false);
			if (await QueryAsync(queryCommand, queryPayload, ct).ConfigureAwait(false) is not null)
				result = applied(Store.Current) ? CommandResult.Ok
					: new(ack is null ? CommandStatus.Failed : CommandStatus.Rejected, "The headset kept the previous setting.");
			else
				result = new(CommandStatus.Failed, ack is null ? description : "Read-back");
		}
		catch (OperationCanceledException) { result = new(CommandStatus.Cancelled); }
		catch (Exception ex)
		{
			Logger.LogWarning(ex, "Command {Description} failed", description);
			result = new(CommandStatus.TransportError, ex.Message);
		}

		Store.TryUpdate(DeviceId, s =>
		{
			var next = s with { PendingCommands = s.PendingCommands.RemoveAll(p => p.Id == pending.Id) };
			return result.IsSuccess || result.Status == CommandStatus.Cancelled
				? next
				: next with { LastError = new(result.Detail ?? result.Status.ToString(), result.Status, Now) };
		});
		Logger.LogInformation("Command {Description} -> {Result}", description, result);
		return result;
	}

	async Task<bool> RefreshBatteryAsync(CancellationToken cancellationToken)
	{
		// StateBattery models read battery through 0xF2, whose reply also settles XOR in Decrypt;
		// the others use 0xD0.
		var frame = await RequestAsync(Spec.StateBattery ? EdifierConstants.QueryTwsState : EdifierConstants.QueryBattery, [], cancellationToken).ConfigureAwait(false);
		return frame is not null && Apply(frame, StateSource.Read);
	}

	async Task<NoiseControlState?> RefreshNoiseAsync(CancellationToken cancellationToken)
	{
		var frame = await RequestAsync(EdifierConstants.QueryNoiseMode, [], cancellationToken).ConfigureAwait(false);
		if (frame is null || !Apply(frame, StateSource.Read)) return null;
		// The result is read from the store after Apply, not parsed from the frame here.
		return Store.Current.NoiseControl?.Value;
	}

	void Confirm(EdifierFeatures features)
	{
		lock (_gate)
		{
			// Returns early when every flag is already confirmed, so repeated frames cause no
			// store writes.
			if ((_confirmed & features) == features) return;
			_confirmed |= features;
		}

		// Inside this model's declared set (always true for matched models) this replaces
		// the merge with what was parsed; it exists to follow firmware that grows later.
		var profile = CurrentProfile;
		// The profile is stored only when none is set or the stored one has the same model, so
		// another model's profile is never overwritten.
		Store.TryUpdate(DeviceId, s => s.Profile is null || s.Profile.ModelId == profile.ModelId ? s with { Profile = profile } : s);
	}

	// A TWS battery frame: which buds it covers (1 left only, 2 right only, 3 both), the two
	// levels, then the case level; a fifth byte of 3 leaves the case level out.
	internal static BatteryStatus? ParseTwsBattery(byte[] payload, DateTimeOffset now, StateSource source)
	{
		// For example, [3, 80, 75, 50] gives left 80, right 75 and case 50; [1, 80, 0] gives left
		// 80, no right, and no case because the payload is only three bytes long; [3, 80, 75, 50,
		// 3] drops the case. Levels of 0 or above 100 read as null.
		if (payload.Length < 3 || payload[0] is < 1 or > 3) return null;
		static Observed<BatteryReading>? Level(byte value, DateTimeOffset now, StateSource source) =>
			value is < 1 or > 100 ? null
				: Observed.From(new BatteryReading(value), now, source);
		return new(payload[0] == 0x02 ? null : Level(payload[1], now, source),
			payload[0] == 0x01 ? null : Level(payload[2], now, source),
			payload.Length >= 4 && !(payload.Length >= 5 && payload[4] == 3) ? Level(payload[3], now, source) : null);
	}

	/// <summary>Minutes big-endian, or a lone zero for off.</summary>
	internal static int? ParsePowerOffTimer(byte[]? payload) => payload switch
	{
		[0] => 0,
		[var high, var low] => (high << 8) | low,
		_ => null,
	};

	async Task<EdifierFrame?> RequestAsync(byte command, byte[] payload, CancellationToken cancellationToken)
	{
		// The waiter is registered before the write, so a reply that arrives quickly cannot be
		// missed. It returns null on a failed write or a timeout, while a cancellation propagates
		// to the caller.
		var waiter = new TaskCompletionSource<EdifierFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
		bool version2, xor;
		lock (_gate)
		{
			_waiters.Add((command, waiter));
			version2 = _version2;
			xor = _xor;
		}

		try
		{
			// The dialect and XOR flag are snapshots taken at send time, so a framing switch
			// mid-request affects only later requests.
			var frame = version2
				? EdifierFrameCodec.EncodeV2(command, payload, xor: xor)
				: EdifierFrameCodec.Encode(command, payload);
			TraceFrame(FrameDirection.Sent, command, payload, version2);
			if (!await WriteAsync(frame, cancellationToken).ConfigureAwait(false)) return null;
			// The timeout runs on the context's time provider.
			return await waiter.Task.WaitAsync(RequestTimeout, Context.Time, cancellationToken).ConfigureAwait(false);
		}
		catch (TimeoutException)
		{
			return null;
		}
		finally
		{
			// Removes only this request's waiter, and does nothing if OnReceived already removed
			// it.
			lock (_gate) _waiters.RemoveAll(w => ReferenceEquals(w.Waiter, waiter));
		}
	}

	void TraceFrame(FrameDirection direction, byte command, byte[] payload, bool version2, bool unsolicited = false)
	{
		var trace = Context.Trace;
		if (trace is null) return;
		var text = TracedPayloads.Contains(command) || payload.Length <= TracedShortPayload
			? Convert.ToHexString(payload)
			: $"<{payload.Length} bytes>";
		trace.OnBrandFrame(direction, $"EDIFIER {(version2 ? "v2" : "v1")} {command:X2} {text}{(unsolicited ? " unsolicited" : string.Empty)}", Now);
	}

	async Task PollAsync(CancellationToken cancellationToken)
	{
		try
		{
			// Ahead of the first poll tick, so a headset that never answers these still sees
			// its whole polling budget.
			await QueryDeferredSettingsAsync(cancellationToken).ConfigureAwait(false);

			// Ticks on the context's time provider; the loop ends once the channel has closed.
			using var timer = new PeriodicTimer(PollInterval, Context.Time);
			while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false) && !Closed.IsCompleted)
			{
				// Skipped while a command is pending, so polls do not compete with its read-back
				// for same-command replies.
				if (Store.Current.PendingCommands.Count > 0) continue;
				await RefreshAsync(cancellationToken).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException) { }
		catch (Exception ex) { Logger.LogDebug(ex, "EDIFIER polling stopped"); }
	}

	protected override async ValueTask DisposeCoreAsync()
	{
		// The poll loop is cancelled first, then given up to two seconds to finish; a timeout is
		// swallowed before the token source is disposed.
		await _pollStop.CancelAsync().ConfigureAwait(false);
		if (_pollTask is not null)
		{
			try { await _pollTask.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
			catch (TimeoutException) { }
		}

		_pollStop.Dispose();
	}
}
