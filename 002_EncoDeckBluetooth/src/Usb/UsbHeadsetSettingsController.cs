/*
 * Handles every settings read and write for one headset, identified by its device id, through a
 * read delegate, a write delegate and a shared device state store. SyncAsync reads the full
 * offered list. It hands the bytes to Apply, which validates each value and folds it into the
 * stored state together with the set of settings seen so far; Clear undoes that when the link
 * drops. The setter methods check a request, then call WriteAsync, which takes a per-setting
 * ticket, waits on the shared gate, writes, and applies either the sent bytes or a fresh read. The
 * _linked, _stale and _completeAt fields are shared by the sync and write paths, and writes return
 * NotConnected until a sync has succeeded.
 */
using System.Collections.Immutable;
using EncoDeck.Core.Commands;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands.Usb;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Bluetooth.Usb;

/// <summary>
/// Settings a connected USB headset was asked for, write by write.
///
/// Owns the conversation with the device to the extent that is known safe
/// for this device: reading the settings it offered, and writes confirmed
/// by reading back what was stored. Nothing else reaches the device.
///
/// This is deliberately not the generic fire-and-forget path. A USB control
/// transfer blocks, so every write runs under the adapter's single-flight
/// gate. Coalescing is last-writer-wins: writing this device's settings is
/// idempotent (the latest value is what the device should hold). There is
/// no queue across devices, because the gate is the backend's and serving
/// every device its own writer would bypass it.
///
/// Consistency: a setting is only adopted into the state once its value has
/// been observed from the device after the write, and only while the link
/// stands. A write that cannot be confirmed keeps the last confirmed state,
/// marks it stale and arranges a re-read; no outcome is ever inferred from
/// a write that was not followed by a successful read.
/// </summary>
internal sealed class UsbHeadsetSettingsController
{
    private readonly string _deviceId;
    private readonly IDeviceStateStore _store;
    /// <summary>
    /// Passed in rather than created here; WriteAsync holds it across the write and any confirming
    /// read, and releases it in a finally on every path.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Returns bytes only for the settings the device reported; a missing key means that setting
    /// was not read, which WriteAsync treats as unconfirmed.
    /// </summary>
    private readonly Func<IReadOnlyList<RazerPaSetting>, CancellationToken, Task<IReadOnlyDictionary<RazerPaSetting, byte[]>>> _read;
    /// <summary>
    /// A false result does not mean the write failed outright; WriteAsync then reads the setting
    /// itself to learn what the device holds.
    /// </summary>
    private readonly Func<RazerPaSetting, byte[], CancellationToken, Task<bool>> _write;
    private readonly ILogger? _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Last ticket handed out per setting, guarded by locking the dictionary itself; entries are
    /// never removed, so counters keep rising across disconnects.
    /// </summary>
    private readonly Dictionary<RazerPaSetting, int> _latest;
    /// <summary>
    /// Time of the last sync that validated every offered setting; null after a partial read or
    /// Clear, which makes the next SyncAsync read regardless of age.
    /// </summary>
    private DateTimeOffset? _completeAt;
    /// <summary>
    /// Set by any read or write whose outcome could not be confirmed; volatile because the write
    /// and sync paths touch it from different calls.
    /// </summary>
    private volatile bool _stale;
    /// <summary>
    /// Only a successful read sets this to true, and only Clear sets it to false.
    /// </summary>
    private volatile bool _linked;

    /// <summary>
    /// How long a read-back picture is trusted before the next sync
    /// re-reads the headset. The controller keeps it current anyway; this
    /// only bounds how long that holds while connected, so a setting
    /// changed on the device outside this application is still picked up.
    /// </summary>
    public static readonly TimeSpan ResyncInterval = TimeSpan.FromMinutes(5);

    public UsbHeadsetSettingsController(
        string deviceId,
        IDeviceStateStore store,
        SemaphoreSlim gate,
        Func<IReadOnlyList<RazerPaSetting>, CancellationToken, Task<IReadOnlyDictionary<RazerPaSetting, byte[]>>> read,
        Func<RazerPaSetting, byte[], CancellationToken, Task<bool>> write,
        ILogger? logger = null,
        TimeProvider? time = null)
    {
        _deviceId = deviceId;
        _store = store;
        _gate = gate;
        _read = read;
        _write = write;
        _logger = logger;
        // An injected TimeProvider lets the ResyncInterval check and pending-command timestamps
        // follow a controlled clock.
        _time = time ?? TimeProvider.System;
        _latest = new Dictionary<RazerPaSetting, int>();
    }

    /// <summary>
    /// Reads the settings once a headset is linked, re-reads a read-back
    /// picture that has gone stale or is older than
    /// <see cref="ResyncInterval"/>, and forgets everything when the link
    /// stands down.
    /// </summary>
    public async Task SyncAsync(bool linked, bool force, CancellationToken ct)
    {
        if (!linked)
        {
            // A dropped link wipes both this controller's flags and the stored settings, so
            // nothing from the old session stays visible.
            Clear();
            return;
        }

        // The cached time only counts while the store still lists every offered setting for this
        // device and a read has succeeded on this link; e.g. a profile listing 3 of 4 settings
        // gives null, so the read below always runs.
        var completeAt = Offered().Count == BarracudaXSettingValues.Offered.Count && _linked
            ? _completeAt : null;
        // Returns early only when not forced, not stale, and the last complete read is younger
        // than ResyncInterval: 2 minutes old returns, 6 minutes old re-reads.
        if (!force && !_stale && completeAt is { } at &&
            _time.GetUtcNow() - at < ResyncInterval)
        {
            return;
        }

        // Cleared before reading, so a failure in this read, or in a write running meanwhile,
        // marks it again instead of being erased afterwards.
        _stale = false;
        try
        {
            var values = await _read(BarracudaXSettingValues.Offered, ct).ConfigureAwait(false);
            _linked = true;
            var offered = Apply(values);
            // Only a read that left every offered setting validated records a time; a partial one
            // leaves null so the next sync reads again.
            _completeAt = offered == BarracudaXSettingValues.Offered.Count ? _time.GetUtcNow() : null;
            _logger?.LogInformation(
                "Barracuda X settings read back: {Count} of {Total}",
                offered, BarracudaXSettingValues.Offered.Count);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _stale = true;
            // Cancellation of the caller's own token propagates; an OperationCanceledException
            // from elsewhere, such as the adapter timing out, is logged and swallowed like any
            // other failure.
            if (ex is OperationCanceledException && ct.IsCancellationRequested)
            {
                throw;
            }

            _logger?.LogWarning(
                "Barracuda X settings read failed: 0x{HResult:X8}", ex.HResult);
        }
    }

    public void Clear()
    {
        _linked = false;
        _completeAt = null;
        // Returns the same record when nothing settings-related is present, so an already-clear
        // state is left untouched.
        _store.TryUpdate(_deviceId, static s =>
        {
            if (s.Profile is not UsbHeadsetProfile { Settings.Count: > 0 } &&
                s.Equalizer is null &&
                s.CustomEqualizers is null &&
                !s.Options.ContainsKey(AutoOffOption) &&
                !s.Toggles.ContainsKey(DeviceToggle.DoNotDisturb))
            {
                return s;
            }

            // The profile object is kept with an empty settings list, and options and toggles lose
            // only the two keys this controller owns.
            return s with
            {
                Profile = s.Profile is UsbHeadsetProfile usb
                    ? usb.WithSettings(Array.Empty<RazerPaSetting>())
                    : s.Profile,
                Equalizer = null,
                CustomEqualizers = null,
                Options = s.Options.Remove(AutoOffOption),
                Toggles = s.Toggles.Remove(DeviceToggle.DoNotDisturb),
            };
        });
    }

    public Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken ct)
    {
        // Unknown preset ids are refused without touching the device; a known id maps to the
        // single byte written as the equalizer setting.
        if (BarracudaXSettingValues.PresetValue(presetId) is not { } value)
        {
            return Task.FromResult(CommandResult.Unsupported($"Unknown Barracuda X preset {presetId}."));
        }

        return WriteAsync(RazerPaSetting.Equalizer, [value], "equalizer", ct);
    }

    public Task<CommandResult> SelectCustomEqualizerAsync(int id, CancellationToken ct)
    {
        // 255 is the only custom slot; selecting it writes 255 as the equalizer value, which Apply
        // then uses to flag the custom entry as selected.
        if (id != BarracudaXSettingValues.CustomPresetId)
        {
            return Task.FromResult(CommandResult.Unsupported(
                "The Barracuda X has a single custom EQ."));
        }

        return WriteAsync(RazerPaSetting.Equalizer, [BarracudaXSettingValues.CustomPresetId], "equalizer", ct);
    }

    public Task<CommandResult> SaveCustomEqualizerAsync(CustomEqualizer preset, CancellationToken ct)
    {
        // A wrong id and gains the band mapper cannot convert both end as Rejected with the same
        // range message.
        if (preset.Id != BarracudaXSettingValues.CustomPresetId ||
            BarracudaXSettingValues.Bands(preset.Bands.Select(static b => b.Gain).ToArray()) is not { } bands)
        {
            return Task.FromResult(new CommandResult(CommandStatus.Rejected,
                "Band values outside the Barracuda X range."));
        }

        return WriteAsync(RazerPaSetting.CustomEqualizer, bands, "custom-eq", ct);
    }

    public Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken ct)
    {
        if (toggle != DeviceToggle.DoNotDisturb)
        {
            return Task.FromResult(CommandResult.Unsupported($"{toggle} is not a Barracuda X setting."));
        }

        // One byte, 1 for on and 0 for off, matching Apply, which counts only 1 as on.
        return WriteAsync(RazerPaSetting.DoNotDisturb, [enabled ? (byte)1 : (byte)0], $"toggle:{toggle}", ct);
    }

    public const string AutoOffOption = "usb-auto-power-off";

    public static DeviceOption AutoOffOptionFor(int minutes)
    {
        // The common times are offered, and a time nobody picked is kept
        // selectable rather than silently dropped from the list.
        var values = BarracudaXSettingValues.AutoOffMinutes.Contains(minutes)
            ? BarracudaXSettingValues.AutoOffMinutes
            : BarracudaXSettingValues.AutoOffMinutes.Concat([minutes]).ToArray();
        // Zero gets the off label; any other value passes its minutes as an invariant-culture
        // argument to the minutes label.
        var choices = values.Select(static m => m == 0
            ? new DeviceOptionChoice(0, "AutoOff_Off")
            : new DeviceOptionChoice(m, "AutoOff_Minutes",
                m.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToArray();
        return new DeviceOption(AutoOffOption, "AutoOff_Title", minutes, choices, 10)
        {
            DescriptionKey = "AutoOff_IdleDescription",
        };
    }

    public Task<CommandResult> SetOptionAsync(string id, int value, CancellationToken ct)
    {
        if (id != AutoOffOption)
        {
            return Task.FromResult(CommandResult.Unsupported(
                $"Option {id} is not a Barracuda X setting."));
        }

        // Writes accept only the listed times, checked before the int is narrowed to the single
        // byte sent.
        if (!BarracudaXSettingValues.AutoOffMinutes.Contains(value))
        {
            return Task.FromResult(new CommandResult(CommandStatus.Rejected, "Unsupported idle time."));
        }

        return WriteAsync(RazerPaSetting.AutoPowerOff, [(byte)value], "auto-power-off", ct);
    }

    /// <summary>
    /// Empty when the store holds another device or a non-USB profile, which makes WriteAsync
    /// report NotConnected for every setting.
    /// </summary>
    private IReadOnlyCollection<RazerPaSetting> Offered() =>
        _store.Current.Device?.DeviceId == _deviceId && _store.Current.Profile is UsbHeadsetProfile usb
            ? usb.Settings
            : Array.Empty<RazerPaSetting>();

    private async Task<CommandResult> WriteAsync(
        RazerPaSetting setting,
        byte[] values,
        string pending,
        CancellationToken ct)
    {
        // Checked before anything is queued, so an unlinked or unoffered setting leaves no pending
        // command behind.
        if (!_linked || !Offered().Contains(setting))
        {
            return CommandResult.NotConnected;
        }

        int ticket;
        lock (_latest)
        {
            // Tickets start at 1 and rise per setting; e.g. two quick equalizer writes get 1 and
            // 2, and the first, on reaching the gate, finds 2 stored and gives up.
            ticket = _latest.TryGetValue(setting, out var n) ? n + 1 : 1;
            _latest[setting] = ticket;
        }

        // Published so the state shows a write in flight; the outer finally removes this same
        // instance on every outcome.
        var command = new PendingCommand(Guid.NewGuid(), pending, _time.GetUtcNow());
        _store.TryUpdate(_deviceId, s => s with
        {
            PendingCommands = s.PendingCommands.Add(command),
        });

        try
        {
            // Requests queue here, so a later request can replace the ticket while this one waits.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                lock (_latest)
                {
                    // A newer value for this setting has arrived; this one
                    // would only be written and then overwritten.
                    if (_latest[setting] != ticket)
                    {
                        return new CommandResult(CommandStatus.Cancelled, "Superseded by a newer value.");
                    }
                }

                // Checked again because Clear or a profile change may have run while this call
                // waited for the gate.
                if (!_linked || !Offered().Contains(setting))
                {
                    return CommandResult.NotConnected;
                }

                if (await _write(setting, values, ct).ConfigureAwait(false))
                {
                    // A confirmed write is applied from the bytes that were sent, stamped as
                    // device-observed.
                    Apply(new Dictionary<RazerPaSetting, byte[]> { [setting] = values });
                    return CommandResult.Ok;
                }

                _logger?.LogWarning(
                    "Barracuda X setting {Setting:X2} was not confirmed by read-back",
                    (byte)setting);
                // The write may still have taken; find out what the device
                // holds before claiming either way.
                var confirm = await _read([setting], ct).ConfigureAwait(false);
                // If the read returned the setting, the device's actual value is adopted even
                // though the result stays Rejected; otherwise state is left as it was and marked
                // for the next sync.
                if (confirm.ContainsKey(setting))
                {
                    Apply(confirm);
                }
                else
                {
                    _stale = true;
                }

                return new CommandResult(
                    CommandStatus.Rejected, "The headset did not report the written value back.");
            }
            finally
            {
                _gate.Release();
            }
        }
        // The adapter's own timeout is reported as such; a caller's
        // cancellation never is, because Cancelled means superseded to both
        // the UI and the teardown paths that cancel through shutdown.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Whether the write reached the device is unknown at this point, so the next sync must
            // re-read.
            _stale = true;
            return new CommandResult(CommandStatus.Cancelled);
        }
        catch (OperationCanceledException)
        {
            _stale = true;
            return new CommandResult(CommandStatus.Failed, "The headset did not answer in time.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _stale = true;
            _logger?.LogWarning(
                "Barracuda X setting write failed: 0x{HResult:X8}", ex.HResult);
            return new CommandResult(CommandStatus.TransportError, "USB headset access is unavailable.");
        }
        finally
        {
            // Runs for every outcome, including the superseded and disconnected early returns,
            // because the command was added before the try.
            _store.TryUpdate(_deviceId, s => s with
            {
                PendingCommands = s.PendingCommands.Remove(command),
            });
        }
    }

    /// <summary>
    /// Applies settings that the device reported, and nothing else. Each
    /// value is checked to be well formed for its type, so a headset
    /// returning fewer bytes than expected cannot publish a short array.
    /// </summary>
    private int Apply(IReadOnlyDictionary<RazerPaSetting, byte[]> values)
    {
        // Set inside the update callback and returned afterwards; stays 0 when the store holds no
        // USB profile for this device.
        var offered = 0;
        // One timestamp covers every value applied in this batch.
        var now = _time.GetUtcNow();
        _store.TryUpdate(_deviceId, s =>
        {
            if (s.Profile is not UsbHeadsetProfile usb)
            {
                return s;
            }

            // Starts from the settings already known, so a partial read only adds; a setting once
            // validated stays listed until Clear.
            var validated = new HashSet<RazerPaSetting>(usb.Settings);
            foreach (var setting in BarracudaXSettingValues.Offered)
            {
                // Only offered settings that came back and pass the shape check are applied; any
                // other key in values is ignored.
                if (!values.TryGetValue(setting, out var raw) || !IsWellFormed(setting, raw))
                {
                    continue;
                }

                validated.Add(setting);
                switch (setting)
                {
                    // The raw byte is kept alongside the preset id so the custom slot, 255, can be
                    // recognised later.
                    case RazerPaSetting.Equalizer:
                        s = s with
                        {
                            Equalizer = Observed.From(
                                new EqualizerState(BarracudaXSettingValues.PresetId(raw[0]),
                                    raw[0], null),
                                now, StateSource.Read),
                        };
                        break;
                    case RazerPaSetting.CustomEqualizer:
                        // Each byte becomes one band paired with the frequency at the same index;
                        // the entry starts unselected and the block below sets the flag.
                        s = s with
                        {
                            CustomEqualizers = Observed.From<IReadOnlyList<CustomEqualizer>>(
                                [
                                    new CustomEqualizer(
                                        BarracudaXSettingValues.CustomPresetId, "",
                                        BarracudaXSettingValues.BandMin,
                                        BarracudaXSettingValues.BandMax, false,
                                        raw.Select((b, i) => new EqualizerBand(
                                            BarracudaXSettingValues.BandFrequencies[i],
                                            BarracudaXSettingValues.Gain(b))).ToArray()),
                                ],
                                now, StateSource.Read),
                        };
                        break;
                    // Any byte other than 1 is read as off.
                    case RazerPaSetting.DoNotDisturb:
                        s = s with
                        {
                            Toggles = s.Toggles.SetItem(
                                DeviceToggle.DoNotDisturb,
                                Observed.From(raw[0] == 1, now, StateSource.Read)),
                        };
                        break;
                    // The byte is taken as minutes; a value outside the standard list appears as
                    // an extra choice rather than being dropped.
                    case RazerPaSetting.AutoPowerOff:
                        s = s with
                        {
                            Options = s.Options.SetItem(AutoOffOption,
                                Observed.From<DeviceOption>(AutoOffOptionFor(raw[0]), now, StateSource.Read)),
                        };
                        break;
                }
            }

            // The custom equalizer's “selected” flag follows the equalizer
            // value, and the two are written by different paths; one result per value.
            if (s.CustomEqualizers is { Value: { Count: 1 } saved })
            {
                // An equalizer raw value of 255 marks the custom entry selected; any preset value,
                // or no equalizer yet, clears it. This runs on every Apply, so writing either
                // setting alone keeps both consistent.
                var selected = s.Equalizer?.Value.RawPresetValue == BarracudaXSettingValues.CustomPresetId;
                if (saved[0].IsSelected != selected)
                {
                    s = s with
                    {
                        CustomEqualizers = s.CustomEqualizers with
                        {
                            Value = [saved[0] with { IsSelected = selected }],
                        },
                    };
                }
            }

            // SyncAsync compares this count with the full offered list to decide whether the
            // picture is complete.
            offered = validated.Count;
            return s with { Profile = usb.WithSettings(validated) };
        });
        return offered;
    }

    /// <summary>
    /// Single-byte settings are checked by length here; the rest go to the protocol validator with
    /// the fixed argument shown.
    /// </summary>
    private static bool IsWellFormed(RazerPaSetting setting, byte[] raw) => setting switch
    {
        RazerPaSetting.Equalizer or RazerPaSetting.AutoPowerOff => raw.Length == 1,
        _ => RazerPaSettings.IsValid(
            RazerPaSettings.BarracudaX, setting, raw),
    };
}
