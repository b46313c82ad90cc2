/*
 * The receive half of the controller: Apply turns one decoded frame, whether a reply to a query or
 * an unsolicited push, into device state, and marks the feature it proves as confirmed. Replies
 * are stored as Read, pushes as Event. A frame whose command or payload is not understood changes
 * nothing and returns false, which the query paths read as no answer.
 */
using EncoDeck.Core.Commands;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Edifier;

public sealed partial class EdifierDeviceController
{
	/// <summary>
	/// True when the frame was understood and applied. Battery comes from 0xD0 (headphones, one
	/// level filed as Left) or 0xF2 (TWS state); noise from 0xCC; game mode or scene from 0x08;
	/// the power-off timer from 0xD3; the button cycle from 0xF0; the sound effect from 0xD5; the
	/// in-ear switch from 0xFB. A 0x16 notice carries no state; OnReceived has counted it.
	/// </summary>
	bool Apply(EdifierFrame frame, StateSource source)
	{
		var p = frame.Payload;
		switch (frame.Command)
		{
			case EdifierConstants.QueryBattery:
				if (p is not [var level, ..] || level > 100) return false;
				Store.TryUpdate(DeviceId, s => s with
				{
					Battery = s.Battery.With(BatteryComponent.Left, Observed.From(new BatteryReading(level), Now, source)),
					LastResponseAt = Now,
				});
				return true;

			case EdifierConstants.QueryTwsState:
				if (ParseTwsBattery(p, Now, source) is not { } battery) return false;
				Store.TryUpdate(DeviceId, s => s with { Battery = battery, LastResponseAt = Now });
				return true;

			case EdifierConstants.QueryNoiseMode:
				// The trailing ambient strength is read whenever the model lists ambient levels;
				// a level that comes back is what confirms them.
				if (EdifierSettings.DecodeNoise(Spec.Anc, p, Spec.Features.HasFlag(EdifierFeatures.AmbientLevel)) is not { } noise)
					return false;
				Store.TryUpdate(DeviceId, s => s with { NoiseControl = Observed.From(noise, Now, source), LastResponseAt = Now });
				Confirm(EdifierFeatures.Noise);
				if (EdifierSettings.TryParseAmbientLevelId(noise.LevelId, out var ambient))
				{
					lock (_gate) _ambientLevel = ambient;
					Confirm(EdifierFeatures.AmbientLevel);
				}

				return true;

			case EdifierConstants.QueryGameMode when Spec.Features.HasFlag(EdifierFeatures.SceneMode):
				// Scene models answer the scene and the extra byte every scene write repeats.
				if (p is not [var scene, var extra, ..]) return false;
				lock (_gate) _sceneExtra = extra;
				Store.TryUpdate(DeviceId, s => s with
				{
					Options = s.Options.SetItem(EdifierSettings.SceneOption, Observed.From(EdifierSettings.SceneModeOption(scene), Now, source)),
				});
				Confirm(EdifierFeatures.SceneMode);
				return true;

			case EdifierConstants.QueryGameMode:
				if (p is not [var game and (0 or 1), ..]) return false;
				Store.TryUpdate(DeviceId, s => s with { Toggles = s.Toggles.SetItem(DeviceToggle.GamingMode, Observed.From(game == 1, Now, source)) });
				Confirm(EdifierFeatures.GameMode);
				return true;

			case EdifierConstants.QueryPowerOffTimer:
				if (ParsePowerOffTimer(p) is not { } minutes) return false;
				Store.TryUpdate(DeviceId, s => s with
				{
					Options = s.Options.SetItem(PowerOffOption, Observed.From(PowerOffTimerOption(minutes), Now, source)),
				});
				Confirm(EdifierFeatures.PowerOffTimer);
				return true;

			case EdifierConstants.QueryKeyControl:
				if (p is not [EdifierConstants.KeyControlSlot, var mask, ..]) return false;
				var slot = EdifierSettings.KeyControlSlot;
				Store.TryUpdate(DeviceId, s => s with
				{
					KeyFunctions = Observed.From<IReadOnlyList<KeyFunction>>([new KeyFunction(slot.Side, slot.Button, slot.Action, mask)], Now, source),
				});
				Confirm(EdifierFeatures.KeyControl);
				return true;

			case EdifierConstants.QuerySoundEffect:
				if (p is not [var effect and <= 3, ..]) return false;
				Store.TryUpdate(DeviceId, s => s with { Equalizer = Observed.From(new EqualizerState(EdifierSettings.PresetId(effect), effect), Now, source) });
				Confirm(EdifierFeatures.SoundEffect);
				return true;

			case EdifierConstants.QueryInEarSwitch:
				if (p is not [var inEar and (0 or 1), ..]) return false;
				Store.TryUpdate(DeviceId, s => s with { Toggles = s.Toggles.SetItem(DeviceToggle.InEarDetection, Observed.From(inEar == 1, Now, source)) });
				Confirm(EdifierFeatures.InEarSwitch);
				return true;

			case EdifierConstants.StateNotice:
				return true;

			default:
				return false;
		}
	}
}
