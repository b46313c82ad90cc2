/*
 * Drives a pair of earphones over a request/response frame protocol carried on a duplex byte
 * channel, and mirrors every confirmed device value into the shared state store. Incoming bytes
 * pass through a frame decoder under a lock; a reply whose feature and command match the single
 * outstanding request completes that request, and an unsolicited notification is applied to state
 * directly. Session start negotiates RFCOMM framing, reads the feature list and battery
 * components, runs one full refresh and then starts a 30-second poll. Refreshes and writes are
 * serialised by one semaphore and individual requests by another. Every write reads the value back
 * and reports Ok only when the device echoes the target.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace EncoDeck.Protocol.Brands.Moondrop;

/// <summary>
/// Inherits the channel, store, clock and logger wiring from BrandControllerBase and overrides the
/// session, receive, refresh and setter hooks.
/// </summary>
public sealed class MoondropDeviceController : BrandControllerBase
{
    /// <summary>
    /// Preset id of the single user-editable curve. Factory preset lists and factory ids always
    /// exclude it.
    /// </summary>
    internal const byte UserCurvePreset = 0x3F;
    /// <summary>
    /// PublishEqualizer widens this range whenever a band read from the device lies outside it.
    /// </summary>
    private const int MinCurveGain = -120, MaxCurveGain = 30; // -12.0…+3.0 dB
    /// <summary>
    /// Stateful frame decoder. It is fed and reset only while _gate is held.
    /// </summary>
    private readonly GaiaFrameDecoder _decoder = new();
    /// <summary>
    /// Guards the decoder, the burst timer re-arm and _pending, all of which are touched from
    /// receive callbacks and from requests.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Allows one request on the wire at a time, because replies are matched only by feature and
    /// command against a single pending slot.
    /// </summary>
    private readonly SemaphoreSlim _requests = new(1, 1);
    /// <summary>
    /// Serialises whole refreshes and whole write operations, so a poll cannot interleave its reads
    /// with a write's set-then-verify sequence.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    /// <summary>
    /// Cancelled on dispose. Every request, write and the poll loop link to it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly bool _rfcomm;
    /// <summary>
    /// One-shot timer that marks the end of an RFCOMM receive burst so the decoder can flush what
    /// it has buffered.
    /// </summary>
    private readonly ITimer _burstTimer;
    private readonly CancellationToken _stopToken;
    /// <summary>
    /// The one outstanding request. It is set before the write and always cleared in RequestAsync's
    /// finally, so a late reply finds no match.
    /// </summary>
    private (int Feature, int Command, TaskCompletionSource<GaiaFrame> Completion)? _pending;
    private MoondropProfile _profile;
    private Task? _poll;
    /// <summary>
    /// Preset ids as reported by the device, cached after the first valid list. Null means
    /// equalizer commands stay unsupported.
    /// </summary>
    private IReadOnlyList<byte>? _eqPresets;
    private MoondropPeq? _peq;
    private byte? _activePreset;
    /// <summary>
    /// User-curve band count, cached once a valid count of 1 to 7 is read. Zero means the curve is
    /// never read.
    /// </summary>
    private int _peqBands;
    /// <summary>
    /// Starts true so the first version probe on RFCOMM is sent with a header. Negotiation may turn
    /// it off.
    /// </summary>
    private bool _usesHeader = true;
    /// <summary>
    /// Battery component ids sent with the battery read. The session replaces them with the
    /// device's own distinct list when that list holds only ids 0 to 3.
    /// </summary>
    private byte[] _batteries = [0, 1, 2, 3];
    /// <summary>
    /// Left and right flags set once a side is reported individually. They are never cleared, so
    /// from then on a combined level no longer overwrites that side.
    /// </summary>
    private readonly bool[] _explicitBattery = new bool[2];

    public MoondropDeviceController(IDuplexByteChannel channel, ControllerContext context, MoondropProfile profile)
        : base(channel, context)
    {
        // RFCOMM is detected from the channel description prefix alone, ignoring case. It enables
        // header negotiation, burst timing and headered encoding.
        _rfcomm = channel.Description.StartsWith("RFCOMM", StringComparison.OrdinalIgnoreCase);
        _profile = profile;
        _stopToken = _stop.Token;
        // Created disarmed. Receive re-arms it for each RFCOMM chunk, and when it fires it calls
        // Receive with no data and burstEnd set.
        _burstTimer = Context.Time.CreateTimer(
            static state => ((MoondropDeviceController)state!).Receive(ReadOnlySpan<byte>.Empty, true),
            this,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Runs before any other request on RFCOMM. It decides once per session whether frames carry a
    /// header, and that choice drives both the encoder and the decoder reset used by every later
    /// request.
    /// </summary>
    private async Task NegotiateRfcommAsync(CancellationToken ct)
    {
        // SOF order is unreliable, so the first GET_VERSION is its own probe. The
        // firmware confirms header support only with MESSAGE_TYPE 0x03.
        _decoder.Reset();
        // Feature -1 makes RequestAsync send the version probe instead of a normal command. Only
        // the 0x83 reply (MESSAGE_TYPE 0x03) decodes as a feature -1 frame; no reply leaves the
        // link headerless.
        var version = await RequestAsync(-1, 0, [], ct).ConfigureAwait(false);
        if (version is not null) _usesHeader = true;
        else { _usesHeader = false; _decoder.Reset(); }
    }

    /// <summary>
    /// Returns false only when neither the feature list nor the first refresh produced a valid
    /// answer. In that case no poll is started.
    /// </summary>
    protected override async Task<bool> StartSessionAsync(CancellationToken cancellationToken)
    {
        if (_rfcomm) await NegotiateRfcommAsync(cancellationToken).ConfigureAwait(false);
        var features = new HashSet<int>();
        bool featuresAnswered = false;
        // At most 32 pages are read. A null reply ends discovery, and the feature set is then
        // published only if some page already ended the list.
        for (int page = 0; page < 32; page++)
        {
            // The first page is requested with command 1, later pages with 2.
            // A Last Page indicator of 0 ends the list.
            var frame = await RequestAsync(0, page == 0 ? 1 : 2, [], cancellationToken).ConfigureAwait(false);
            if (frame is null) break;
            var payload = frame.Payload;
            // An odd length of at least 3 with a first byte of 0 or 1 is treated as the paged
            // format. Every other byte from index 1 is taken as an id, so [1, 0x05, x, 0x0E, y]
            // adds 5 and 14.
            if (payload.Length >= 3 && payload.Length % 2 == 1 && payload[0] <= 1)
            {
                // CSR SDK MESSAGE_FEATURE_INFO_GET_RSP: one Last Page indicator
                // followed by ascending feature-ID bytes.
                for (int j = 1; j < payload.Length; j += 2) features.Add(payload[j]);
                // A first byte of 1 asks for another page with command 2. A first byte of 0
                // completes the list.
                if (payload[0] == 0) { featuresAnswered = true; break; }
                continue;
            }
            // Current firmware uses this denser format: pages of 32 IDs, four
            // big-endian bitmask bytes.
            if (payload.Length == 0 || payload.Length % 4 != 0) break;
            // Ids are numbered from the least significant bit of each big-endian word plus 8 times
            // the byte offset. For example, bytes 00 00 00 05 give features 0 and 2, and bit 3 of
            // the word at offset 4 gives feature 35.
            for (int j = 0; j < payload.Length; j += 4)
            {
                uint mask = BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(j));
                for (int bit = 0; bit < 32; bit++) if ((mask & (1u << bit)) != 0) features.Add(j * 8 + bit);
            }
            // One bitmask reply is taken as the complete list. No further page is requested.
            featuresAnswered = true;
            break;
        }
        if (featuresAnswered)
        {
            // The stored profile is replaced only when the list was answered, so an unanswered
            // discovery keeps the profile the controller was built with.
            _profile = _profile.WithFeatures(features);
            Store.TryUpdate(DeviceId, s => s with { Profile = _profile });
        }
        var components = await RequestAsync(13, 0, [], cancellationToken).ConfigureAwait(false);
        // Duplicates are dropped, so [1, 2, 2] becomes [1, 2]. An empty reply, or one holding any
        // id above 3, keeps the default list.
        if (components?.Payload is { Length: > 0 } p && p.All(b => b <= 3)) _batteries = p.Distinct().ToArray();
        // Runs through the public refresh, so it takes _operations like any poll.
        var initial = await RefreshAsync(cancellationToken).ConfigureAwait(false);
        if (!featuresAnswered && !initial.IsSuccess) return false;
        // Started only after the first refresh, so the first periodic refresh comes 30 seconds
        // later.
        _poll = PollAsync(_stopToken);
        return true;
    }

    protected override void OnReceived(ReadOnlySpan<byte> data)
    {
        Receive(data);
    }

    /// <summary>
    /// Called both for channel data and by the burst timer. Decoding and timer re-arm happen under
    /// _gate, while completions and state updates run outside it.
    /// </summary>
    private void Receive(ReadOnlySpan<byte> data, bool burstEnd = false)
    {
        IReadOnlyList<GaiaFrame> frames;
        lock (_gate)
        {
            frames = _decoder.Feed(data, _rfcomm, burstEnd);
            // Each non-final RFCOMM chunk pushes the burst end 40 ms further out. The timer's own
            // call passes burstEnd and does not re-arm.
            if (_rfcomm && !burstEnd) _burstTimer.Change(TimeSpan.FromMilliseconds(40), Timeout.InfiniteTimeSpan);
        }
        foreach (var frame in frames)
        {
            // Type 1 is handled as a notification, and types 2 and 3 as replies. Only these types
            // update liveness.
            if (frame.Type is 1 or 2 or 3) Touch(); // only valid ACK/RSP/ERR proves the device is alive
            TaskCompletionSource<GaiaFrame>? completion = null;
            lock (_gate)
            {
                // Only a reply or an error with the same feature and command as the pending
                // request completes it. A type 2 frame that matches nothing is dropped.
                if (frame.Type is 2 or 3
                    && _pending is var (feature, command, pendingCompletion)
                    && feature == frame.Feature && command == frame.Command)
                    completion = pendingCompletion;
            }
            // TrySetResult ignores a second matching frame if the request has already completed or
            // timed out.
            if (completion is not null) completion.TrySetResult(frame);
            else if (frame.Type == 1)
                Apply(frame, StateSource.Event);
        }
    }

    /// <summary>
    /// Returns null on a failed write, a 2-second timeout or an error reply (type 3), so callers
    /// treat all three as no answer. Cancellation from either token is thrown, not returned as
    /// null.
    /// </summary>
    private async Task<GaiaFrame?> RequestAsync(int feature, int command, byte[] payload, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stopToken);
        // Waits here while another request is outstanding. The wait counts toward neither this
        // request's timeout nor its reply.
        await _requests.WaitAsync(linked.Token).ConfigureAwait(false);
        var completion = new TaskCompletionSource<GaiaFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            lock (_gate)
            {
                // Headerless RFCOMM discards any decoder leftovers before each request, so the
                // reply is decoded from a clean buffer.
                if (_rfcomm && !_usesHeader) _decoder.Reset();
                // The pending slot is set before the bytes are written, so a reply that arrives
                // before WriteAsync returns still matches.
                _pending = (feature, command, completion);
            }
            var bytes = feature == -1 ? GaiaFrameCodec.EncodeVersionProbe(_rfcomm && _usesHeader)
                : GaiaFrameCodec.Encode(feature, command, payload, _rfcomm && _usesHeader);
            if (!await WriteAsync(bytes, linked.Token).ConfigureAwait(false)) return null;
            // The timeout uses the context clock, so a test clock controls it. A TimeoutException
            // becomes a null result below.
            var response = await completion.Task.WaitAsync(TimeSpan.FromSeconds(2), Context.Time, linked.Token)
                .ConfigureAwait(false);
            return response.Type == 3 ? null : response;
        }
        catch (TimeoutException) { return null; }
        finally
        {
            lock (_gate) _pending = null;
            _requests.Release();
        }
    }

    /// <summary>
    /// Takes the same lock as writes, so a poll waits for a write in progress and the reverse.
    /// </summary>
    public override async Task<CommandResult> RefreshAsync(CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await RefreshCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { _operations.Release(); }
    }

    /// <summary>
    /// Queries are sent in a fixed order: settings, battery, noise, 0x10 codec probing, toggles,
    /// spatial, prompt, equalizer. The result is Ok if any of them produced a frame that Apply
    /// accepted.
    /// </summary>
    private async Task<CommandResult> RefreshCoreAsync(CancellationToken ct)
    {
        bool answered = false;
        answered |= await RefreshSettingsAsync(ct).ConfigureAwait(false);
        // The battery read is first sent with the component list. If that returns nothing, it is
        // retried once with an empty payload.
        var battery = await RequestAsync(13, 1, _batteries, ct).ConfigureAwait(false)
            ?? await RequestAsync(13, 1, [], ct).ConfigureAwait(false);
        if (battery is not null) answered |= Apply(battery);
        if (_profile.AncFeature is { } anc)
        {
            // Feature 2 reads noise mode with command 1, and any other ANC feature uses command 3.
            // Apply and SetNoiseControlAsync use the same pairing.
            var noise = await RequestAsync(anc, anc == 2 ? 1 : 3, [], ct).ConfigureAwait(false);
            if (noise is not null) answered |= Apply(noise);
        }

        if (_profile.HasFeature(0x10))
        {
            // A switch already listed and available is not probed again. Otherwise a single 0 or 1
            // reply adds it to the profile through WithCodec, and Lhdc also needs LHDC
            // support to be supported or experimental.
            foreach (var toggle in new[] { DeviceToggle.Lhdc, DeviceToggle.Ldac, DeviceToggle.Lc3 })
            {
                if (_profile.Toggles.Contains(toggle) &&
                    _profile.Capabilities.IsAvailable(MoondropProfile.ToggleCapability(toggle), Context.AllowExperimental())) continue;
                var (getFeature, getCommand, _) = ToggleCommand(toggle);
                var response = await RequestAsync(getFeature, getCommand, [], ct).ConfigureAwait(false);
                if (response?.Payload is [var b] && b <= 1
                    && (toggle is not DeviceToggle.Lhdc
                        || _profile.LhdcSupport is CapabilitySupport.Supported or CapabilitySupport.Experimental))
                {
                    _profile = _profile.WithCodec(toggle);
                }
            }
            // Published even when nothing changed, so the store always holds the profile after
            // probing.
            Store.TryUpdate(DeviceId, s => s with { Profile = _profile });
        }
        foreach (var toggle in _profile.Toggles)
        {
            // The prompt switch comes from the VoiceConf read and the spatial pair from
            // RefreshSpatialAsync. ToggleCommand has no entry for PromptTone and would throw.
            if (toggle is DeviceToggle.PromptTone or DeviceToggle.SpatialAudio or DeviceToggle.HeadTracking) continue;
            // The two codec switches are read only when their capability is available under the
            // current experimental setting.
            if (toggle is DeviceToggle.Ldac or DeviceToggle.Lc3
                && !_profile.Capabilities.IsAvailable(MoondropProfile.ToggleCapability(toggle), Context.AllowExperimental()))
                continue;
            var (feature, command, _) = ToggleCommand(toggle);
            var response = await RequestAsync(feature, command, [], ct).ConfigureAwait(false);
            if (response is not null) answered |= Apply(response);
        }
        await RefreshSpatialAsync(ct).ConfigureAwait(false);
        if (_profile.Capabilities.IsAvailable(DeviceCapability.PromptVolume, Context.AllowExperimental()))
        {
            var voice = await RequestAsync(14, 1, [], ct).ConfigureAwait(false);
            if (voice is not null) answered |= Apply(voice);
        }
        answered |= await RefreshEqualizerAsync(ct).ConfigureAwait(false);
        return answered ? CommandResult.Ok : new CommandResult(CommandStatus.Failed, "No valid GAIA state response.");
    }

    /// <summary>
    /// Tries each known frame shape in turn: version, settings, battery, noise, switch, then
    /// VoiceConf. It returns true only when a valid value was stored, which is how refreshes and
    /// write verifications recognise a usable reply.
    /// </summary>
    private bool Apply(GaiaFrame frame, StateSource source = StateSource.Read)
    {
        var p = frame.Payload;
        // Version strings are UTF-8, possibly NUL-padded.
        if (frame is { Feature: 0, Command: 5 } && p.Length is > 0 and <= 128)
        {
            // Trailing NULs are removed. A string that is then blank, or that holds any control
            // character, is rejected.
            var version = Encoding.UTF8.GetString(p).TrimEnd('\0');
            if (string.IsNullOrWhiteSpace(version) || version.Any(char.IsControl)) return false;
            Store.TryUpdate(DeviceId, s => s with
            {
                Firmware = Observed.From(FirmwareInfo.Empty with
                {
                    Version = version
                }, Now, source),
                LastUpdateSource = source
            });
            return true;
        }
        if (ApplySettings(frame, source)) return true;
        // The payload is read as pairs of component id and level. All individual levels are
        // applied first, then the combined level. For example, [0, 80, 1, 75] sets left to 75 and
        // right to 80 when the right side has never been reported individually.
        if (frame is { Feature: 13, Command: 1 } && p.Length >= 2 && p.Length % 2 == 0)
        {
            bool updated = false;
            Store.TryUpdate(DeviceId, s =>
            {
                var battery = s.Battery;
                for (int i = 0; i < p.Length; i += 2)
                {
                    // Ids 1-3 name a single component; id 0 is a combined level
                    // used only for sides that are not reported on their own.
                    if (p[i] is >= 1 and <= 3 && p[i + 1] <= 100)
                    {
                        // 0 = left, 1 = right.
                        int component = p[i] - 1;
                        // Only left and right are tracked. Id 3 is stored but does not affect how
                        // the combined level is used.
                        if (component < 2) _explicitBattery[component] = true;
                        battery = battery.With((BatteryComponent)component, Observed.From(new BatteryReading(p[i + 1], default), Now, source));
                        updated = true;
                    }
                }
                for (int i = 0; i < p.Length; i += 2)
                {
                    if (p[i] == 0 && p[i + 1] <= 100)
                    {
                        var fallback = Observed.From(new BatteryReading(p[i + 1], default), Now, source);
                        if (!_explicitBattery[0]) battery = battery with { Left = fallback };
                        if (!_explicitBattery[1]) battery = battery with { Right = fallback };
                        updated = true;
                    }
                }
                // The snapshot is left untouched when no pair passed the range checks.
                return updated ? s with { Battery = battery, LastUpdateSource = source } : s;
            });
            return updated;
        }
        // The frame must be the profile's ANC read command with a one-byte payload, or a four-byte
        // payload when the feature is 8. Only the first byte is decoded, and a value the profile
        // cannot decode is ignored.
        if (frame.Feature == _profile.AncFeature && frame.Command == (frame.Feature == 2 ? 1 : 3)
            && (p.Length == 1 || (frame.Feature == 8 && p.Length == 4))
            && _profile.DecodeNoise(p[0]) is { } noise)
        {
            Store.TryUpdate(DeviceId, s => s with
            {
                NoiseControl = Observed.From(noise, Now, source),
                LastUpdateSource = source
            });
            return true;
        }
        DeviceToggle? toggle = frame switch
        {
            { Feature: 0x10, Command: 1 } => DeviceToggle.Lc3,
            { Feature: 0x10, Command: 2 } => DeviceToggle.Ldac,
            { Feature: 0x10, Command: 5 } => DeviceToggle.Lhdc,
            { Feature: 0x11, Command: 1 } => DeviceToggle.AutoNoiseControl,
            { Feature: 0x12, Command: 1 } => DeviceToggle.SpatialAudio,
            { Feature: 0x12, Command: 3 } => DeviceToggle.HeadTracking,
            { Feature: 0x14, Command: 1 } => DeviceToggle.DualDeviceConnection,
            { Feature: 0x1B, Command: 1 } => DeviceToggle.BassEngine,
            { Feature: 0x1E, Command: 1 } => DeviceToggle.ChannelSwap,
            _ => null
        };
        // Switch frames count only as exactly one byte that is 0 or 1. WriteToggleAsync relies on
        // this when it reads Payload[0] after a successful Apply.
        if (toggle is { } t && p.Length == 1 && p[0] <= 1)
        {
            Store.TryUpdate(DeviceId, s => s with
            {
                Toggles = s.Toggles.SetItem(t, Observed.From(p[0] == 1, Now, source)),
                // Switching this mode invalidates the reported bass-engine state.
                BassEngine = t == DeviceToggle.BassEngine ? Observed.From(new BassEngineState(0, 0, 0), Now, source) : s.BassEngine,
                LastUpdateSource = source
            });
            // A spatial switch update refreshes the combined spatial mode only after
            // RefreshSpatialAsync or a spatial write has created it.
            if (t is DeviceToggle.SpatialAudio or DeviceToggle.HeadTracking
                && Store.Current.Spatial is not null) UpdateSpatial(source);
            return true;
        }
        // VoiceConf sets two values: the first byte is the prompt switch and the second the prompt
        // volume. The third byte is required but not stored.
        if (frame is { Feature: 0x0E, Command: 1 } && ValidVoice(p))
        {
            Store.TryUpdate(DeviceId, s => s with
            {
                PromptVolume = Observed.From((int)p[1], Now, source),
                Toggles = s.Toggles.SetItem(DeviceToggle.PromptTone, Observed.From(p[0] == 1, Now, source)),
                LastUpdateSource = source
            });
            return true;
        }
        return false;
    }

    /// <summary>
    /// The combined mode is derived only when both spatial switches are known in the store.
    /// Otherwise it is cleared to null. Spatial off gives Off regardless of head tracking.
    /// </summary>
    private void UpdateSpatial(StateSource source = StateSource.Read) => Store.TryUpdate(DeviceId, s =>
        s with
        {
            Spatial = s.Toggles.TryGetValue(DeviceToggle.SpatialAudio, out var enabled)
            && s.Toggles.TryGetValue(DeviceToggle.HeadTracking, out var tracking)
                ? Observed.From(!enabled.Value ? SpatialAudioMode.Off
                    : tracking.Value ? SpatialAudioMode.HeadTracking : SpatialAudioMode.Fixed, Now, source)
                : null
        });

    public override Task<CommandResult> SetNoiseControlAsync(NoiseControlState target,
        CancellationToken cancellationToken)
    {
        // Requires the NoiseCancellation capability, an ANC feature the device listed and a target the
        // profile can encode. Otherwise nothing is queued.
        if (!_profile.Capabilities.IsAvailable(DeviceCapability.NoiseCancellation, Context.AllowExperimental())
            || _profile.AncFeature is not { } feature || !_profile.HasFeature(feature)
            || _profile.EncodeNoise(target) is not { } value) return Task.FromResult(NotSupported("Noise mode"));
        return RunWriteAsync("noise-control", async ct =>
        {
            // The set reply is ignored. Success is judged only by the read-back, which also
            // refreshes the stored noise mode through Apply.
            await RequestAsync(feature, feature == 2 ? 2 : 4, [value], ct).ConfigureAwait(false);
            var verify = await RequestAsync(feature, feature == 2 ? 1 : 3, [], ct).ConfigureAwait(false);
            if (verify is null || !Apply(verify)) return new CommandResult(CommandStatus.Failed);
            return Store.Current.NoiseControl?.Value == target
                ? CommandResult.Ok : new CommandResult(CommandStatus.Rejected, "Device reports a different noise mode.");
        }, cancellationToken);
    }

    /// <summary>
    /// Returns (feature, read command, write command) for each switch. PromptTone and any switch
    /// not listed throw, so callers must route those elsewhere.
    /// </summary>
    private static (int FeatureId, int Get, int Set) ToggleCommand(DeviceToggle toggle) => toggle switch
    {
        DeviceToggle.SpatialAudio => (0x12, 1, 2),
        DeviceToggle.Lc3 => (0x10, 1, 3),
        DeviceToggle.Ldac => (0x10, 2, 4),
        DeviceToggle.DualDeviceConnection => (0x14, 1, 2),
        DeviceToggle.HeadTracking => (0x12, 3, 4),
        DeviceToggle.AutoNoiseControl => (0x11, 1, 2),
        DeviceToggle.BassEngine => (0x1B, 1, 2),
        DeviceToggle.IndicatorLight => (0x13, 1, 2),
        DeviceToggle.ChannelSwap => (0x1E, 1, 2),
        DeviceToggle.Lhdc => (16, 5, 6),
        _ => throw new ArgumentOutOfRangeException(nameof(toggle))
    };

    public override Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken cancellationToken)
    {
        // The switch must be in the profile before any capability check. Prompt tone has its own
        // path because it shares the VoiceConf record with prompt volume.
        if (!_profile.Toggles.Contains(toggle)) return Task.FromResult(NotSupported(toggle.ToString()));
        if (toggle == DeviceToggle.PromptTone)
        {
            if (!CanWrite(DeviceCapability.PromptTone, 0x0E)) return Task.FromResult(NotSupported("Prompt tone"));
            return WriteVoiceAsync(enabled, null, cancellationToken);
        }
        // Lhdc is gated by LHDC support rather than by its own capability. Supported always
        // allows the write, Experimental needs experimental mode, and any other level is
        // refused.
        var support = toggle == DeviceToggle.Lhdc ? _profile.LhdcSupport
            : _profile.Capabilities.Get(MoondropProfile.ToggleCapability(toggle)).Support;
        if (support is not CapabilitySupport.Supported
            and not (CapabilitySupport.Experimental) || support == CapabilitySupport.Experimental && !Context.AllowExperimental())
            return Task.FromResult(NotSupported(toggle.ToString()));
        return RunWriteAsync($"toggle:{toggle}", async ct =>
        {
            // These two switches exclude each other; enabling one first clears the other.
            if (enabled && toggle is DeviceToggle.DualDeviceConnection or DeviceToggle.Lhdc)
            {
                var exclusive = toggle == DeviceToggle.Lhdc ? DeviceToggle.DualDeviceConnection : DeviceToggle.Lhdc;
                if (_profile.Toggles.Contains(exclusive))
                {
                    // If clearing the other switch fails, the requested switch is not written and
                    // the clearing result is returned.
                    var reset = await WriteToggleAsync(exclusive, false, ct).ConfigureAwait(false);
                    if (!reset.IsSuccess) return reset;
                }
            }
            return await WriteToggleAsync(toggle, enabled, ct).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <summary>
    /// Must run inside RunWriteAsync, which holds _operations. It writes through the set command
    /// and confirms through the read command from ToggleCommand.
    /// </summary>
    private async Task<CommandResult> WriteToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken ct)
    {
        var (feature, get, set) = ToggleCommand(toggle);
        await RequestAsync(feature, set, [(byte)(enabled ? 1 : 0)], ct).ConfigureAwait(false);
        var verify = await RequestAsync(feature, get, [], ct).ConfigureAwait(false);
        if (verify is null || !Apply(verify)) return new CommandResult(CommandStatus.Failed);
        // Compares the raw echoed byte with the requested value. Apply has already stored what the
        // device reported.
        return verify.Payload[0] == (enabled ? 1 : 0)
            ? CommandResult.Ok : new CommandResult(CommandStatus.Rejected, "Device reports a different switch state.");
    }

    public override Task<CommandResult> SetPromptVolumeAsync(int level, CancellationToken cancellationToken = default)
    {
        // The range is checked before capability, so an out-of-range level is rejected as
        // Unsupported even on a device without the feature.
        if (level is < 0 or > 100) return Task.FromResult(new CommandResult(CommandStatus.Unsupported, "Volume must be 0–100."));
        if (!CanWrite(DeviceCapability.PromptVolume, 0x0E)) return Task.FromResult(NotSupported("Prompt volume"));
        return WriteVoiceAsync(null, level, cancellationToken);
    }

    /// <summary>
    /// Wraps every write. It refuses when the link is closed, links the caller's token to the stop
    /// token, holds _operations for the whole action and lists the command as pending while it
    /// runs. A failing result is recorded as LastError.
    /// </summary>
    private async Task<CommandResult> RunWriteAsync(string description, Func<CancellationToken, Task<CommandResult>> action,
        CancellationToken ct)
    {
        if (Closed.IsCompleted) return CommandResult.NotConnected;
        var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stopToken);
        var pending = new PendingCommand(Guid.NewGuid(), description, Now);
        try
        {
            bool entered = false;
            try
            {
                await _operations.WaitAsync(linked.Token).ConfigureAwait(false);
                entered = true;
                // The pending entry is added and LastError cleared only after the operation lock
                // is acquired.
                Store.TryUpdate(DeviceId, s => s with
                {
                    PendingCommands = s.PendingCommands.Add(pending),
                    LastError = null
                });
                var result = await action(linked.Token).ConfigureAwait(false);
                if (!result.IsSuccess) Store.TryUpdate(DeviceId, s => s with
                {
                    LastError = new DeviceError(result.Detail ?? result.Status.ToString(), result.Status, Now)
                });
                return result;
            }
            catch (OperationCanceledException) { return new CommandResult(CommandStatus.Cancelled); }
            finally
            {
                // Runs even if the lock was never acquired. RemoveAll is then a no-op, and the
                // lock is released only when it was taken.
                Store.TryUpdate(DeviceId, s => s with
                {
                    PendingCommands = s.PendingCommands.RemoveAll(p => p.Id == pending.Id)
                });
                if (entered) _operations.Release();
            }
        }
        finally { linked.Dispose(); }
    }

    /// <summary>
    /// Refreshes every 30 seconds on the context clock until cancelled or closed. Any other
    /// exception ends polling for the session and is logged at debug level.
    /// </summary>
    private async Task PollAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30), Context.Time);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false) && !Closed.IsCompleted)
                await RefreshAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Logger.LogDebug(ex, "Moondrop polling stopped"); }
    }

    /// <summary>
    /// Cancels first so in-flight requests and the poll unwind, then stops the burst timer so no
    /// receive callback runs after disposal. It waits for the poll before disposing the token
    /// source the poll still observes.
    /// </summary>
    protected override async ValueTask DisposeCoreAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        await _burstTimer.DisposeAsync().ConfigureAwait(false);
        if (_poll is not null) await _poll.ConfigureAwait(false);
        _stop.Dispose();
    }

    /// <summary>
    /// The preset list and band count are read once and then cached, while the active preset and
    /// curve are read on every call. The result is true when either the active preset or a complete
    /// curve was read.
    /// </summary>
    private async Task<bool> RefreshEqualizerAsync(CancellationToken ct)
    {
        if (!_profile.HasFeature(5)) return false;
        bool answered = false;
        if (_eqPresets is null)
        {
            var list = await RequestAsync(5, 1, [], ct).ConfigureAwait(false);
            // Only a list that passes ValidPresetList is cached, and the length byte is dropped.
            // Without one, no equalizer state is published and later calls ask again.
            if (list is not null && ValidPresetList(list.Payload)) _eqPresets = list.Payload[1..];
        }
        if (_eqPresets is null) return false;
        var active = await RequestAsync(5, 2, [], ct).ConfigureAwait(false);
        if (active?.Payload is [var id]) { _activePreset = id; answered = true; }
        if (_eqPresets.Contains(UserCurvePreset))
        {
            if (_peqBands == 0)
            {
                var count = await RequestAsync(5, 4, [], ct).ConfigureAwait(false);
                // Counts outside 1 to 7 are ignored, so the curve is skipped and the count is
                // asked again on the next refresh.
                if (count?.Payload is [var n] && n is >= 1 and <= 7) _peqBands = n;
            }
            if (_peqBands > 0) answered |= await ReadCurveAsync(ct).ConfigureAwait(false) is not null;
        }
        PublishEqualizer();
        return answered;
    }

    // EQ_GET_PRESET_LIST is length-prefixed uint8 ids: the first byte counts
    // the remaining ids, followed by distinct in-range ids.
    private static bool ValidPresetList(byte[] p) => p.Length >= 2 && p[0] == p.Length - 1
        && p[1..].All(id => id is <= 31 or 0x3F) && p[1..].Distinct().Count() == p.Length - 1;

    /// <summary>
    /// Requests bands 0 through count − 1, so five bands send [0, 4]. A reply that does not start
    /// at band 0 or has another band count is rejected, and the cached curve is then left as it
    /// was.
    /// </summary>
    private async Task<MoondropPeq?> ReadCurveAsync(CancellationToken ct)
    {
        var frame = await RequestAsync(5, 5, [0, (byte)(_peqBands - 1)], ct).ConfigureAwait(false);
        var peq = frame is null ? null : MoondropPeq.Decode(frame.Payload);
        if (peq is not { Start: 0 } || peq.Bands.Count != _peqBands) return null;
        _peq = peq;
        return peq;
    }

    /// <summary>
    /// Rebuilds the equalizer part of the profile from the cached presets and curve, then stores
    /// the profile, the active preset and the user curve together. It does nothing until a preset
    /// list has been read.
    /// </summary>
    private void PublishEqualizer(StateSource source = StateSource.Read)
    {
        if (_eqPresets is null) return;
        var factory = _eqPresets.Where(a => a != UserCurvePreset).ToArray();
        var gains = _peq?.Bands.Select(b => MoondropPeq.Tenths(b.Gain)).ToArray() ?? [];
        // The gain range is at least −120 to 30 tenths and grows to cover any band gain read. A
        // band at −150 makes the minimum −150. The step is 10.
        var spec = _peq is null ? null
            : new BandEqualizerSpec(Math.Min(MinCurveGain, gains.Min()), Math.Max(MaxCurveGain, gains.Max()), 10);
        _profile = _profile.WithEqualizer(new MoondropEqualizerInfo(factory, _eqPresets.Contains(UserCurvePreset), spec));
        Store.TryUpdate(DeviceId, s => s with
        {
            Profile = _profile,
            Equalizer = _activePreset is { } active
                ? Observed.From(new EqualizerState(
                    factory.Contains(active) ? MoondropProfile.FactoryPresetId(active) : null,
                    active, null), Now, source)
                : s.Equalizer,
            // Persist only the single fully-known user curve; otherwise keep the previous list.
            CustomEqualizers = spec is not null && _peq is not null
                ? Observed.From((IReadOnlyList<CustomEqualizer>)[new CustomEqualizer(
                    UserCurvePreset, string.Empty, spec.MinGain, spec.MaxGain, _activePreset == UserCurvePreset,
                    _peq.Bands.Select((b, i) => new EqualizerBand(b.FrequencyHz, gains[i])).ToArray())], Now, source)
                : s.CustomEqualizers,
            LastUpdateSource = source
        });
    }

    /// <summary>
    /// Needs equalizer feature 5 and a preset list already read, so equalizer writes stay
    /// unsupported until a refresh has loaded the list.
    /// </summary>
    private bool CanUseEqualizer(DeviceCapability capability) =>
        _profile.HasFeature(5) && _eqPresets is not null && _profile.Capabilities.IsAvailable(capability, Context.AllowExperimental());

    public override Task<CommandResult> SetEqualizerPresetAsync(string presetId, CancellationToken cancellationToken)
    {
        // The string id is mapped back to the device byte through FactoryPresetId. An unknown
        // string finds no byte and is refused.
        var preset = _eqPresets?.Where(a => a != UserCurvePreset)
            .Select(a => (byte?)a).FirstOrDefault(a => MoondropProfile.FactoryPresetId(a!.Value) == presetId);
        if (!CanUseEqualizer(DeviceCapability.Equalizer) || preset is not { } id)
            return Task.FromResult(NotSupported("EQ preset"));
        return RunWriteAsync("equalizer", ct => SelectPresetAsync(id, ct), cancellationToken);
    }

    public override Task<CommandResult> SelectCustomEqualizerAsync(int id, CancellationToken cancellationToken = default) =>
        id == UserCurvePreset && CanUseEqualizer(DeviceCapability.CustomEqualizer) && _profile.BandEqualizer is not null
            ? RunWriteAsync("custom-eq", ct => SelectPresetAsync(UserCurvePreset, ct), cancellationToken)
            : Task.FromResult(NotSupported("Custom EQ"));

    /// <summary>
    /// The set reply is ignored. The active preset read back is stored and published even when it
    /// differs from the requested one.
    /// </summary>
    private async Task<CommandResult> SelectPresetAsync(byte id, CancellationToken ct)
    {
        await RequestAsync(5, 3, [id], ct).ConfigureAwait(false);
        var active = await RequestAsync(5, 2, [], ct).ConfigureAwait(false);
        if (active?.Payload is not [var actual]) return new CommandResult(CommandStatus.Failed);
        _activePreset = actual;
        PublishEqualizer();
        return actual == id ? CommandResult.Ok : new CommandResult(CommandStatus.Rejected, "Device reports a different EQ preset.");
    }

    public override async Task<CommandResult> SaveCustomEqualizerAsync(CustomEqualizer preset,
        CancellationToken cancellationToken = default)
    {
        // Only the user curve id can be saved, and only once the profile has a band range, which
        // PublishEqualizer sets after a complete curve read.
        if (preset.Id != UserCurvePreset || !CanUseEqualizer(DeviceCapability.CustomEqualizer)
            || _profile.BandEqualizer is not { } range) return NotSupported("Custom EQ");
        return await RunWriteAsync("custom-eq", async ct =>
        {
            MoondropPeq? current = null;
            // The device's real PEQ length varies with its DSP; never infer a
            // layout from the profile. Unknown layout or identity means no write.
            current = await ReadCurveAsync(ct).ConfigureAwait(false);
            if (current is null) return new CommandResult(CommandStatus.Failed, "Complete PEQ curve unavailable; nothing written.");
            // Band count and every frequency must match the fresh read. On a mismatch the fresh
            // curve is published and nothing is written.
            if (preset.Bands.Count != current.Bands.Count || preset.Bands.Where((b, i) => b.FrequencyHz != current.Bands[i].FrequencyHz).Any())
            {
                PublishEqualizer();
                return new CommandResult(CommandStatus.Failed, "The device PEQ layout changed; nothing written.");
            }
            var bands = current.Bands.Select((b, i) =>
            {
                int gain = preset.Bands[i].Gain;
                // A band whose requested tenths value equals its current value keeps its raw
                // bytes, so an unchanged band is rewritten exactly. A changed band gets the
                // requested value times 6.
                return gain == MoondropPeq.Tenths(b.Gain) ? b : b with { Gain = (short)(gain * 6) };
            }).ToArray();
            // The range check covers changed bands only, so a band already outside the range can
            // be kept as it is.
            if (bands.Where((b, i) => b != current.Bands[i]
                    && (preset.Bands[i].Gain < range.MinGain || preset.Bands[i].Gain > range.MaxGain))
                .Any())
                return new CommandResult(CommandStatus.Unsupported, "PEQ gain is outside the supported range.");
            var desired = current with { Bands = bands };
            byte[] target = desired.Encode();
            // A single top-byte lock ACK means EQ_SET was accepted for
            // processing, not written to NVM. Verify against a fresh read;
            // retransmit at most once if it does not appear.
            MoondropPeq? verify = null;
            // Two attempts at most. Each sends the full encoded curve and succeeds only if a fresh
            // read encodes to the same bytes.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                await RequestAsync(5, 6, target, ct).ConfigureAwait(false);
                verify = await ReadCurveAsync(ct).ConfigureAwait(false);
                if (verify?.Encode().SequenceEqual(target) == true) break;
            }
            // Publishes whatever curve was last read successfully, whether or not the write
            // matched.
            PublishEqualizer();
            return verify is null ? new CommandResult(CommandStatus.Failed)
                : verify.Encode().SequenceEqual(target) ? CommandResult.Ok : new CommandResult(CommandStatus.Rejected, "Device reports a different PEQ curve.");
        }, cancellationToken);
    }

    /// <summary>
    /// Also gates the reads in RefreshSpatialAsync and RefreshSettingsAsync, so a capability that
    /// is unavailable is neither polled nor written.
    /// </summary>
    private bool CanWrite(DeviceCapability capability, int feature) => _profile.HasFeature(feature) &&
        _profile.Capabilities.IsAvailable(capability, Context.AllowExperimental());

    /// <summary>
    /// Three bytes, with the switch 0 or 1 and the volume at most 100. The third byte may hold any
    /// value.
    /// </summary>
    private static bool ValidVoice(byte[] payload) => payload.Length == 3 && payload[0] <= 1 && payload[1] <= 100;

    /// <summary>
    /// Read-modify-write of the whole VoiceConf record. For example, a read of [1, 40, 2] with
    /// volume 70 writes [1, 70, 2], keeping the switch and the third byte.
    /// </summary>
    private Task<CommandResult> WriteVoiceAsync(bool? enabled, int? volume, CancellationToken cancellationToken) => RunWriteAsync(
        volume is null ? "prompt-tone" : "prompt-volume",
        async ct =>
        {
            // VoiceConf has no partial-set form: the device rewrites Enable,
            // Volume and Source from an initialized target. Source is inextricable
            // from the switch, so never substitute an unconfirmed 0.
            var before = await RequestAsync(14, 1, [], ct).ConfigureAwait(false);
            // Nothing is written unless a complete, valid record was read first.
            if (before is null || !ValidVoice(before.Payload)) return new CommandResult(CommandStatus.Failed, "Complete VoiceConf unavailable; nothing written.");
            byte[] target = [enabled is null ? before.Payload[0] : enabled.Value ? (byte)1 : (byte)0, (byte)(volume ?? before.Payload[1]), before.Payload[2]];
            await RequestAsync(14, 2, target, ct).ConfigureAwait(false);
            var verify = await RequestAsync(14, 1, [], ct).ConfigureAwait(false);
            if (verify is null || !Apply(verify)) return new CommandResult(CommandStatus.Failed);
            // All three bytes must match, including the preserved third byte.
            return verify.Payload.AsSpan().SequenceEqual(target) ? CommandResult.Ok
                : new CommandResult(CommandStatus.Rejected, "Device reports a different VoiceConf.");
        }, cancellationToken);

    public override Task<CommandResult> SetSpatialAudioAsync(SpatialAudioMode mode, CancellationToken cancellationToken = default)
    {
        // Head tracking also needs its own capability. Off and Fixed need only spatial audio.
        if (!CanWrite(DeviceCapability.SpatialAudio, 0x12) || mode == SpatialAudioMode.HeadTracking && !CanWrite(DeviceCapability.HeadTracking, 0x12))
            return Task.FromResult(NotSupported("Spatial audio"));
        return RunWriteAsync("spatial", async ct =>
        {
            // Opcodes 2 and 4 set spatial audio and head tracking with one
            // ENABLE octet; 1 and 3 read them back. Off and Fixed leave
            // head-tracking clear.
            await RequestAsync(0x12, 2, [(byte)(mode != SpatialAudioMode.Off ? 1 : 0)], ct).ConfigureAwait(false);
            await RequestAsync(0x12, 4, [(byte)(mode == SpatialAudioMode.HeadTracking ? 1 : 0)], ct).ConfigureAwait(false);
            var spatial = await RequestAsync(0x12, 1, [], ct).ConfigureAwait(false);
            var tracking = await RequestAsync(0x12, 3, [], ct).ConfigureAwait(false);
            // Both read-backs must be accepted by Apply, which stores the two switches that are
            // read below.
            if (spatial is null || tracking is null || !Apply(spatial) || !Apply(tracking))
                return new CommandResult(CommandStatus.Failed);
            bool on = Store.Current.Toggles[DeviceToggle.SpatialAudio].Value;
            bool head = Store.Current.Toggles[DeviceToggle.HeadTracking].Value;
            var actual = !on ? SpatialAudioMode.Off : head ? SpatialAudioMode.HeadTracking : SpatialAudioMode.Fixed;
            // Rebuilds the combined mode from the stored switches, even if Apply skipped it
            // because no combined mode existed yet.
            UpdateSpatial();
            return actual == mode ? CommandResult.Ok : new CommandResult(CommandStatus.Rejected, "Device reports a different spatial audio mode.");
        }, cancellationToken);
    }

    /// <summary>
    /// Slot order, where a slot's index is its byte index in the TOUCHV2 payload.
    /// </summary>
    private static readonly GestureAction[] GestureSlots =
        [GestureAction.SingleSqueeze, GestureAction.DoubleSqueeze, GestureAction.TripleSqueeze, GestureAction.QuadrupleSqueeze, GestureAction.SqueezeAndHold];

    public override Task<CommandResult> SetGainAsync(int level, CancellationToken cancellationToken = default)
    {
        if (!CanWrite(DeviceCapability.Gain, 0x0F)) return Task.FromResult(NotSupported("Gain"));
        // An unknown level is refused before anything is queued, with an Unsupported status.
        if (_profile.EncodeGain(level) is not { } value) return Task.FromResult(new CommandResult(CommandStatus.Unsupported, "Unknown gain level."));
        return RunWriteAsync("gain", async ct =>
        {
            await RequestAsync(0x0F, 2, [value], ct).ConfigureAwait(false);
            var verify = await RequestAsync(0x0F, 1, [], ct).ConfigureAwait(false);
            if (verify is null || !Apply(verify)) return new CommandResult(CommandStatus.Failed);
            return verify.Payload[0] == value ? CommandResult.Ok : new CommandResult(CommandStatus.Rejected,
                "Device reports a different gain.");
        }, cancellationToken);
    }

    public override Task<CommandResult> SetKeyFunctionAsync(KeyFunction key,
        CancellationToken cancellationToken = default)
    {
        if (!CanWrite(DeviceCapability.TouchCustomization, 0x16)) return Task.FromResult(NotSupported("Gestures"));
        // Slot is −1 for an action that is not in GestureSlots, and such a request is refused
        // below.
        var slot = Array.IndexOf(GestureSlots, key.Action);
        if (key.Button != 0 || key.Side is not (EarSide.Left or EarSide.Right) || slot < 0
            || key.Function is not (0 or 1 or 2 or 3 or 4 or 5 or 6 or 7))
            return Task.FromResult(new CommandResult(CommandStatus.Unsupported, "Only known TOUCHV2 actions on an individual ear are writable; unknown nibbles are preserved."));
        // Functions 4 and 5 are writable only in experimental mode.
        if (key.Function is 4 or 5 && !Context.AllowExperimental())
            return Task.FromResult(NotSupported("Inferred volume gesture action (experimental)"));
        return RunWriteAsync("key-function", async ct =>
        {
            // The whole five-byte table is read first, so the nibbles of the other ear and the
            // other slots are written back unchanged.
            var current = await RequestAsync(0x16, 2, [], ct).ConfigureAwait(false);
            if (current?.Payload is not { Length: 5 } payload)
                return new CommandResult(CommandStatus.Failed, "Complete TOUCHV2 configuration unavailable; nothing written.");
            var target = (byte[])payload.Clone();
            void Set(int index, int function)
            {
                // The left ear uses the high nibble and the right the low. With target[1] = 0x21
                // and function 3, left gives 0x31 and right gives 0x23.
                target[index] = key.Side == EarSide.Left ? (byte)((target[index] & 0x0F) | (function << 4))
                    : (byte)((target[index] & 0xF0) | function);
            }
            Set(slot, key.Function);
            // An action on one of the two paired slots clears the other.
            if (key.Function != 0 && slot is 3 or 4) Set(slot == 3 ? 4 : 3, 0);
            await RequestAsync(0x16, 3, target, ct).ConfigureAwait(false);
            var verify = await RequestAsync(0x16, 2, [], ct).ConfigureAwait(false);
            if (verify is null || !Apply(verify)) return new CommandResult(CommandStatus.Failed);
            return verify.Payload.AsSpan().SequenceEqual(target) ? CommandResult.Ok : new CommandResult(
                CommandStatus.Rejected, "Device reports a different complete TOUCHV2 configuration.");
        }, cancellationToken);
    }

    /// <summary>
    /// Reads both spatial switches and, only when both are valid, creates or refreshes the combined
    /// mode. Apply alone never creates it.
    /// </summary>
    private async Task RefreshSpatialAsync(CancellationToken ct)
    {
        if (!CanWrite(DeviceCapability.SpatialAudio, 0x12)) return;
        var spatial = await RequestAsync(0x12, 1, [], ct).ConfigureAwait(false);
        var tracking = await RequestAsync(0x12, 3, [], ct).ConfigureAwait(false);
        if (spatial is null || tracking is null || !Apply(spatial) || !Apply(tracking)) return;
        UpdateSpatial();
    }

    /// <summary>
    /// Read by RefreshSettingsAsync in order. Each query is skipped unless its capability is
    /// available and its feature is listed.
    /// </summary>
    private static readonly (int Feature, int Command, DeviceCapability Capability)[] SettingQueries =
    [
        (0x0F, 1, DeviceCapability.Gain),
        // The five raw per-action query commands return 0xFC00 in Sol's V28
        // image. Use the complete TOUCHV2 table command instead.
        (0x16, 2, DeviceCapability.TouchCustomization)
    ];

    /// <summary>
    /// True if any query produced a frame that Apply accepted.
    /// </summary>
    private async Task<bool> RefreshSettingsAsync(CancellationToken ct)
    {
        bool answered = false;
        foreach (var (feature, command, capability) in SettingQueries)
        {
            if (!CanWrite(capability, feature)) continue;
            var frame = await RequestAsync(feature, command, [], ct).ConfigureAwait(false);
            if (frame is not null) answered |= Apply(frame);
        }
        return answered;
    }

    /// <summary>
    /// Handles gain, dual-connection and TOUCHV2 frames, but only for features the profile lists.
    /// Apply checks it before battery and switch handling.
    /// </summary>
    private bool ApplySettings(GaiaFrame frame, StateSource source)
    {
        var payload = frame.Payload;
        if (!_profile.HasFeature(frame.Feature)) return false;
        // A gain byte the profile cannot decode falls through and is not stored.
        if (frame.Feature == 15 && frame.Command == 1 && payload.Length == 1)
            if (_profile.DecodeGain(payload[0]) is { } gain)
            {
                Store.TryUpdate(DeviceId, s => s with
                {
                    Gain = Observed.From(gain, Now, source),
                    LastUpdateSource = source
                });
                return true;
            }
        // The indicator light is read through the switch loop in RefreshCoreAsync, using feature
        // 0x13 from ToggleCommand.
        if (frame is { Feature: 19, Command: 1 } && payload is [<= 1])
        {
            Store.TryUpdate(DeviceId, s => s with
            {
                Toggles = s.Toggles.SetItem(DeviceToggle.IndicatorLight, Observed.From(payload[0] == 1, Now, source)),
                LastUpdateSource = source
            });
            return true;
        }
        // TOUCHV2 settings: five octets, one per action, with the left ear in
        // the high nibble and the right ear in the low nibble.
        if (frame is { Feature: 22, Command: 2 } && payload.Length == 5)
        {
            // Ten entries are built, left then right for each slot, so MoveToImmutable finds the
            // builder exactly full. A byte 0x31 gives left 3 and right 1.
            var assignments = ImmutableArray.CreateBuilder<KeyFunction>(10);
            for (int i = 0; i < GestureSlots.Length; i++)
            {
                assignments.Add(new KeyFunction(EarSide.Left, 0, GestureSlots[i], payload[i] >> 4));
                assignments.Add(new KeyFunction(EarSide.Right, 0, GestureSlots[i], payload[i] & 0x0F));
            }
            Store.TryUpdate(DeviceId, s => s with
            {
                KeyFunctions = Observed.From<IReadOnlyList<KeyFunction>>(assignments.MoveToImmutable(), Now, source),
                LastUpdateSource = source
            });
            return true;
        }
        return false;
    }
}
