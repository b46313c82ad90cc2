/*
 * Drives one pair of earbuds or headphones over a request/reply byte channel. Incoming bytes are
 * decoded into packets, matched against the model's known reports and published to the shared
 * device-state store. The public setters encode a write, wait briefly for an acknowledgement, then
 * re-read the setting until a reply matches. Every public operation runs through Serialized, which
 * holds the base class's Operations gate, so only one exchange is in flight at a time.
 * StartSessionAsync must run first: it clears published state, reads firmware and battery,
 * requests the other reports and starts polling; RefreshAsync then re-reads confirmed settings.
 * The source-list fields are shared between the receive path and command tasks and are guarded by
 * _sourceGate.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using EncoDeck.Core;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Oppo;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Brands.EarFun;

/// <summary>
/// Per-connection controller; the base class supplies the channel, store, gate, clock and session
/// lifetime that the members below rely on.
/// </summary>
internal sealed class EarFunDeviceController : RequestReplyController
{
  /// <summary>
  /// Frame format is fixed at construction by Model.Gaia: decoding goes through Feed on this
  /// instance, encoding through the static EarFunFrameCodec.Encode.
  /// </summary>
  private readonly EarFunFrameCodec _codec;
  /// <summary>
  /// Last payload per command that Apply accepted from a notification; its key set is handed to the
  /// EarFunProfile constructor, whose Confirmed checks decide what RefreshAsync reads.
  /// </summary>
  private readonly ConcurrentDictionary<ushort, byte[]> _values;
  /// <summary>
  /// _traced lists commands whose payloads are traced in hex while other payloads show only their
  /// length; _reads holds every read command, used to spot reports that fail to parse; _unreadable
  /// remembers those already logged so each is logged once, and is guarded by its own lock.
  /// </summary>
  private readonly HashSet<ushort> _traced, _reads, _unreadable;
  /// <summary>
  /// Remaining refresh passes that re-request still unconfirmed reports; set to 3 at session start
  /// and decremented once per RefreshAsync.
  /// </summary>
  private int _rereads;
  /// <summary>
  /// Address parsed from the device identity, or null when it does not parse; IsThisHost then falls
  /// back to name matching.
  /// </summary>
  private readonly byte[]? _host;
  /// <summary>
  /// Guards _sources, _playing, _freshSources and _sourceRevision, which the receive path writes
  /// while command tasks read them.
  /// </summary>
  private readonly object _sourceGate;
  private readonly List<EarFunSource> _sources;
  /// <summary>
  /// Play state keyed by the hex of the first three payload bytes of a play-state frame.
  /// </summary>
  private readonly Dictionary<string, bool> _playing;
  /// <summary>
  /// Set just before a list request so that the next list frame clears the old list instead of
  /// merging into it.
  /// </summary>
  private bool _freshSources;
  /// <summary>
  /// Incremented for every accepted list frame; ReadSourcesAsync compares it before and after its
  /// wait to tell whether any frame arrived.
  /// </summary>
  private int _sourceRevision;
  /// <summary>
  /// Replaced, never mutated, whenever a notification is applied; it starts with no confirmed
  /// commands.
  /// </summary>
  private EarFunProfile _profile;

  /// <summary>
  /// Acknowledgement wait for a write; a missed acknowledgement is not an error because the
  /// readback decides.
  /// </summary>
  private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(1);
  /// <summary>
  /// Total readback time for one write, measured from before the write is sent.
  /// </summary>
  private static readonly TimeSpan ConfirmWindow = TimeSpan.FromSeconds(6);
  private static readonly TimeSpan ReadbackRetryDelay = TimeSpan.FromMilliseconds(500);

  /// <summary>
  /// Wait after a list request before checking whether any list frame came back; each
  /// MultiConnectAsync poll takes at least this long.
  /// </summary>
  private static readonly TimeSpan SourceListWindow = TimeSpan.FromMilliseconds(1200);

  /// <summary>
  /// Polling limit for a connect or disconnect to show up in the list.
  /// </summary>
  private static readonly TimeSpan HostSwitchWindow = TimeSpan.FromSeconds(12);

  /// <summary>
  /// Pause between frames sent without waiting for replies, used during session start, refresh and
  /// multi-frame equalizer writes.
  /// </summary>
  private static readonly TimeSpan FrameGap = TimeSpan.FromMilliseconds(40);

  /// <summary>
  /// Only the model of the passed profile is kept, so confirmation state starts empty for every new
  /// controller.
  /// </summary>
  public EarFunDeviceController(IDuplexByteChannel channel, ControllerContext context, EarFunProfile profile)
    : base(channel, context)
  {
    _codec = new EarFunFrameCodec(profile.Model.Gaia);
    _values = new ConcurrentDictionary<ushort, byte[]>();
    // Collects the read and write commands of every setting, skipping 0, which stands for a
    // command the model does not have, plus the gesture, host, reset and equalizer commands; the
    // last one matches the command WriteCurve traces.
    _traced = [.. Enum.GetValues<EarFunSetting>().SelectMany(s => new[] { EarFunSettings.Command(profile.Model, s).read, EarFunSettings.Command(profile.Model, s).write }).Where(static c => c != 0),
      EarFunGestures.Read(profile.Model), EarFunGestures.Write(profile.Model),
      EarFunSettings.ConnectHost(profile.Model), EarFunSettings.DisconnectHost(profile.Model), EarFunSettings.Reset(profile.Model),
      profile.Model.Gaia ? EarFunEqualizer.GaiaCommand : EarFunEqualizer.EfCommand];
    _reads = [.. Enum.GetValues<EarFunSetting>().Select(s => EarFunSettings.Command(profile.Model, s).read).Where(static c => c != 0), EarFunGestures.Read(profile.Model)];
    _unreadable = [];
    // A device id that does not parse leaves _host null.
    _host = EncoDeck.Protocol.Brands.Vivo.VivoParsers.TryParseHostAddress(context.Identity.DeviceId, out var host) ? host : null;
    _sourceGate = new object();
    _sources = [];
    _playing = [];
    _profile = new EarFunProfile(profile.Model);
  }

  private EarFunModel Model => _profile.Model;

  /// <summary>
  /// Feeds the raw chunk to the codec, wraps each decoded frame as a BrandPacket and traces it; an
  /// empty result still produces a trace line so silent framing failures can be seen.
  /// </summary>
  protected override IReadOnlyList<BrandPacket> Decode(ReadOnlySpan<byte> bytes)
  {
    var packets = _codec.Feed(bytes).Select(p => new BrandPacket(p.Command, p.Status, p.Payload)).ToArray();
    // The packet type is shown as a status only on Gaia models.
    foreach (var packet in packets) TraceFrame(FrameDirection.Received, packet.Command, Model.Gaia ? packet.Type : null, packet.Payload);
    // The framing claims bytes before the check byte validates them, so a
    // protocol change is otherwise invisible until the timeout.
    if (packets.Length == 0) Context.Trace?.OnBrandFrame(FrameDirection.Received,
      bytes.Length > 0 && bytes[0] == (Model.Gaia ? 0xFFu : 0xEFu)
        ? $"EARFUN no EarFun frame in {bytes.Length} bytes, head {Convert.ToHexString(bytes[..Math.Min(Model.Gaia ? 8 : 4, bytes.Length)])}"
        : $"EARFUN no EarFun frame in {bytes.Length} bytes", Now);
    return packets;
  }

  /// <summary>
  /// Does nothing without a trace sink; payloads of commands outside _traced appear only as a byte
  /// count.
  /// </summary>
  private void TraceFrame(FrameDirection direction, ushort command, byte? status, byte[] payload)
  {
    var trace = Context.Trace;
    if (trace is null) return;
    var shown = _traced.Contains(command) ? Convert.ToHexString(payload) : $"<{payload.Length} bytes>";
    trace.OnBrandFrame(direction, $"EARFUN {(Model.Gaia ? "GAIA" : "EF")} {command:X4}{(status is { } s ? $" status {s:X2}" : "")} {shown}", Now);
  }

  /// <summary>
  /// Only type-0 packets arriving while the session is open are applied. Source-list and play-state
  /// frames are handled first and stop here; any other packet is parsed by Apply as a notification.
  /// On success its payload is stored, the profile is rebuilt from the stored command set and
  /// published together with LastResponseAt. A packet that Apply rejects updates nothing.
  /// </summary>
  protected override void HandlePacket(BrandPacket packet)
  {
    if (!Closed.IsCompleted && packet.Type == 0 && Model.Has("list") && ApplySource(packet)) return;
    if (!Closed.IsCompleted && packet.Type == 0 && Apply(packet, StateSource.Event))
    {
      _values[packet.Command] = packet.Payload;
      _profile = new EarFunProfile(Model, _values.Keys.ToHashSet());
      Store.TryUpdate(DeviceId, s => s with { Profile = _profile, LastResponseAt = Now });
    }
    // Reports the model is expected to understand are logged once, so a
    // firmware change publishing a new layout shows in the diagnostics file.
    else if (packet.Type == 0 && _reads.Contains(packet.Command) && !_profile.Confirmed(packet.Command))
      lock (_unreadable) if (_unreadable.Add(packet.Command))
        Logger.LogInformation("EarFun report {Command:X4} not understood: {Payload}", packet.Command, Convert.ToHexString(packet.Payload));
  }

  /// <summary>
  /// Lists the settings this model supports, in the order StartSessionAsync requests them. Apply
  /// picks the first setting whose read command matches a packet, so order also decides ties.
  /// Headphones report one battery; Gaia earbuds report left, right and case levels; other earbuds
  /// report both levels in one packet plus case level and two charging reports.
  /// </summary>
  private IEnumerable<EarFunSetting> Settings()
  {
    yield return EarFunSetting.Firmware;
    yield return EarFunSetting.Battery;
    if (!Model.Headphones)
    {
      if (Model.Gaia) yield return EarFunSetting.RightBattery;
      yield return EarFunSetting.Case;
      if (!Model.Gaia)
      {
        yield return EarFunSetting.Charging;
        yield return EarFunSetting.CaseCharging;
      }
    }

    // Each entry is included only when the model has its feature string; Quality also needs at
    // least one codec bit for the model.
    foreach (var pair in new (string Feature, EarFunSetting Setting)[]
    {
      ("noise", EarFunSetting.Noise), ("game", EarFunSetting.Game), ("dual", EarFunSetting.Dual),
      ("ear", EarFunSetting.Wear), ("prompt", EarFunSetting.Prompt), ("find", EarFunSetting.Find),
      ("spatial", EarFunSetting.Spatial), ("sub", EarFunSetting.Sub), ("ambient", EarFunSetting.Ambient),
      ("autooff", EarFunSetting.AutoOff), ("mic", EarFunSetting.Mic), ("quality", EarFunSetting.Quality),
      ("lock", EarFunSetting.TouchLock)
    })
      if (Model.Has(pair.Feature) && (pair.Setting != EarFunSetting.Quality || EarFunSettings.CodecBits(Model).Count > 0))
        yield return pair.Setting;
  }

  /// Source-list and play-state frames; true when the frame belonged to this
  /// category.
  private bool ApplySource(BrandPacket packet)
  {
    if (packet.Command == EarFunSettings.DeviceList(Model))
    {
      // A list payload that does not parse returns false, so HandlePacket falls through to Apply.
      if (EarFunSettings.Source(Model, packet.Payload) is not { } source) return false;
      lock (_sourceGate)
      {
        // A complete list answers an explicit request or a TW600 list restart;
        // other pushes only replace the entry they carry.
        if (_freshSources || Model.Variant == "tw600" && source.Number == 0) { _sources.Clear(); _freshSources = false; }
        // Removes any entry with the same address first, so a repeated push replaces an entry
        // instead of duplicating it.
        _sources.RemoveAll(s => s.Mac.AsSpan().SequenceEqual(source.Mac));
        _sources.Add(source);
        _sourceRevision++;
      }
      PublishSources();
      return true;
    }
    // Play-state frames need at least four bytes: three identify the source and a fourth byte of 1
    // means playing; shorter frames fall through to Apply.
    if (Model.Has("play") && packet.Command == EarFunSettings.PlayList && packet.Payload is { Length: >= 4 } payload)
    {
      lock (_sourceGate) _playing[Convert.ToHexString(packet.Payload, 0, 3)] = payload[3] == 1;
      PublishSources();
      return true;
    }
    return false;
  }

  /// <summary>
  /// Builds the published list from the stored entries under the lock and writes it outside the
  /// lock. An empty list publishes nothing, so SourceDevices stays null after session start until
  /// the first entry arrives.
  /// </summary>
  private void PublishSources()
  {
    SourceDevice[] devices;
    lock (_sourceGate)
    {
      if (_sources.Count == 0) return;
      // Models with "connectedonly" publish only connected sources; the rest sorts by entry
      // number.
      devices = [.. _sources.Where(s => s.Connected || !Model.Has("connectedonly")).OrderBy(s => s.Number)
        .Select(s => new SourceDevice(new[] { s.Number }.Concat(s.Mac).ToArray(), s.Name,
          s.Connected ? SourceDeviceState.Connected : SourceDeviceState.Disconnected,
          IsThisHost(s), _playing.TryGetValue(Convert.ToHexString(s.Mac), out var p) && p))];
    }
    Store.TryUpdate(DeviceId, s => s with { SourceDevices = Observed.From<IReadOnlyList<SourceDevice>>(devices, Now, StateSource.Read) });
  }

  /// Matches the host's own address where it is known; otherwise the name
  /// carries it - matching hostnames on other machines are possible but
  /// harmless.
  private bool IsThisHost(EarFunSource source)
  {
    // Partial addresses of 1 to 5 bytes are compared with the same number of trailing host bytes,
    // in either byte order; for example, a 3-byte address is compared with the last three bytes of
    // _host, forwards and reversed.
    if (_host is { } host && source.Mac.Length is > 0 and < 6 &&
      (host[(6 - source.Mac.Length)..].AsSpan().SequenceEqual(source.Mac) || host[(6 - source.Mac.Length)..].AsSpan().SequenceEqual(Enumerable.Reverse(source.Mac).ToArray())))
      return true;
    var name = Environment.MachineName;
    // An empty name never matches; a 15-character machine name may be a truncated form, so a
    // source name that starts with it also matches.
    return source.Name.Length > 0 && (source.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
      || name.Length == 15 && source.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// Sends the list request and, on "play" models, the play-state request without waiting for
  /// replies; the second is skipped if the first write fails. Returns true only if every write
  /// succeeded.
  /// </summary>
  private async Task<bool> RequestSourcesAsync(CancellationToken ct)
  {
    lock (_sourceGate) _freshSources = true;
    return await Send(EarFunSettings.DeviceList(Model), [], ct).ConfigureAwait(false) && (!Model.Has("play") || await Send(EarFunSettings.PlayList, [], ct).ConfigureAwait(false));
  }

  /// <summary>
  /// Returns the store's published list once at least one list frame arrived within
  /// SourceListWindow, or null when the request failed or nothing arrived. One frame is enough to
  /// count, so the returned list may still be filling.
  /// </summary>
  private async Task<IReadOnlyList<SourceDevice>?> ReadSourcesAsync(CancellationToken ct)
  {
    int revision;
    lock (_sourceGate) revision = _sourceRevision;
    if (!await RequestSourcesAsync(ct).ConfigureAwait(false)) return null;
    await Task.Delay(SourceListWindow, Context.Time, ct).ConfigureAwait(false);
    lock (_sourceGate) if (_sourceRevision == revision) return null;
    return Store.Current.SourceDevices?.Value;
  }

  /// <summary>
  /// Needs a "list" model and an address of at least two bytes: the leading entry number plus
  /// address bytes. The list is read fresh first, and nothing is sent when the address no longer
  /// matches exactly. Only the entry number is sent. The loop then polls the list until the entry,
  /// matched without its leading number byte, reaches the wanted state. With polls of at least 1.2
  /// s, the request is resent once 3 s and once 6 s have elapsed, and it gives up after 12 s.
  /// </summary>
  public override Task<CommandResult> MultiConnectAsync(MultiConnectOperation operation, byte[] address, CancellationToken cancellationToken = default)
  {
    if (!Model.Has("list") || address.Length < 2)
      return Task.FromResult(NotSupported("Dual connection operation"));
    var connect = operation == MultiConnectOperation.Connect;
    return Serialized(async ct =>
    {
      var devices = await ReadSourcesAsync(ct).ConfigureAwait(false);
      // The session closed during the read, so no list can be trusted.
      if (Closed.IsCompleted) return TimedOut;
      var source = devices?.FirstOrDefault(d => d.Address.AsSpan().SequenceEqual(address));
      if (source is null) return new CommandResult(CommandStatus.Failed, "The paired-device list changed; nothing was sent.");
      // An entry already in the wanted state returns success without sending anything.
      if (source.IsConnected == connect) return CommandResult.Ok;
      if (!connect && source.IsThisDevice) return new CommandResult(CommandStatus.Unsupported, "This PC disconnects through Windows.");
      // Connecting a third source is refused while two are connected.
      if (connect && devices!.Count(d => d.IsConnected) >= 2) return new CommandResult(CommandStatus.Rejected, "Two devices are already connected; disconnect one first.");

      var command = connect ? EarFunSettings.ConnectHost(Model) : EarFunSettings.DisconnectHost(Model);
      // The acknowledgement is optional; only the list decides whether the switch happened.
      await Request(command, [address[0]], ct, AckTimeout, optional: true).ConfigureAwait(false);
      var start = Context.Time.GetTimestamp();
      var resends = 0;
      while (!Closed.IsCompleted && Context.Time.GetElapsedTime(start) < HostSwitchWindow)
      {
        if (await ReadSourcesAsync(ct).ConfigureAwait(false) is { } after && after.FirstOrDefault(d => d.Address.AsSpan(1).SequenceEqual(address.AsSpan(1))) is { } confirmed && confirmed.IsConnected == connect)
          return CommandResult.Ok;
        // The request is resent every three seconds, at most twice.
        if (!Model.Has("noresend") && resends < 2 && Context.Time.GetElapsedTime(start) >= TimeSpan.FromSeconds(3 * (resends + 1)))
        {
          resends++;
          await Request(command, [address[0]], ct, AckTimeout, optional: true).ConfigureAwait(false);
        }
      }
      return Closed.IsCompleted ? TimedOut
        : new CommandResult(CommandStatus.Rejected, $"The earbuds did not report the host as {(connect ? "connected" : "disconnected")}.");
    }, cancellationToken);
  }

  /// <summary>
  /// Clears every published value, so stale readings from an earlier session never show, and
  /// empties the source caches. Then firmware and battery are read with full replies, and the other
  /// reports are only requested; their answers arrive through HandlePacket as notifications. A
  /// failed write or a missing firmware or battery reply ends startup with false.
  /// </summary>
  protected override async Task<bool> StartSessionAsync(CancellationToken cancellationToken)
  {
    Store.TryUpdate(DeviceId, s => s with
    {
      Profile = _profile, Battery = BatteryStatus.Unknown, NoiseControl = null, Toggles = s.Toggles.Clear(),
      Options = s.Options.Clear(), PromptVolume = null, Spatial = null, Firmware = null, KeyFunctions = null,
      IsFindingEarbuds = false, SourceDevices = null
    });
    lock (_sourceGate) { _sources.Clear(); _playing.Clear(); }

    // Gaia models other than the "tw600" and "tw700" variants first receive this fixed list of
    // frames, each sent with FrameGap between them.
    if (Model.Gaia && Model.Variant != "tw600" && Model.Variant != "tw700")
      foreach (var body in new byte[][] { [0x00, 0x0A, 0x03, 0x00], [0x00, 0x1D, 0x00, 0x01],
        [0x00, 0x1D, 0x00, 0x0D, 0x07, 0x00, 0x00, 0x00, 0x04], [0x00, 0x1D, 0x00, 0x07, 0x0D],
        [0x00, 0x1D, 0x00, 0x07, 0x05], [0x00, 0x1D, 0x00, 0x07, 0x08], [0x00, 0x1D, 0x00, 0x07, 0x01],
        [0x00, 0x1D, 0x00, 0x07, 0x06], [0x00, 0x1D, 0x00, 0x07, 0x07], [0x00, 0x1D, 0x00, 0x07, 0x07] })
      {
        // Each frame has a four-byte header whose last byte is the body length minus 4; for
        // example, the first 4-byte body gets 0 and the 9-byte body gets 5.
        if (!await WriteAsync(new byte[] { 0xFF, 0x04, 0x00, (byte)(body.Length - 4) }.Concat(body).ToArray(), cancellationToken).ConfigureAwait(false))
          return false;
        await Task.Delay(FrameGap, Context.Time, cancellationToken).ConfigureAwait(false);
      }

    // Firmware and battery first, then the remaining reports.
    if (await Read(EarFunSetting.Firmware, cancellationToken).ConfigureAwait(false) is null
      || await Read(EarFunSetting.Battery, cancellationToken).ConfigureAwait(false) is null) return false;
    foreach (var setting in Settings().Where(s => s is not (EarFunSetting.Firmware or EarFunSetting.Battery)))
    {
      if (!await Send(EarFunSettings.Command(Model, setting).read, [], cancellationToken).ConfigureAwait(false)) return false;
      await Task.Delay(FrameGap, Context.Time, cancellationToken).ConfigureAwait(false);
    }
    if (Model.Has("keys") && !await Send(EarFunGestures.Read(Model), [], cancellationToken).ConfigureAwait(false)) return false;
    if (Model.Has("list") && !await RequestSourcesAsync(cancellationToken).ConfigureAwait(false)) return false;
    // One flat curve keeps EncoDeck's EQ available; flat means neutral, so
    // nothing about the audio changes.
    Store.TryUpdate(DeviceId, s => s.CustomEqualizers?.Value is [var equalizer] && EarFunEqualizer.Fits(Model, equalizer)
      ? s : s with { CustomEqualizers = Observed.From<IReadOnlyList<CustomEqualizer>>([EarFunEqualizer.Flat(Model)], Now, StateSource.OptimisticWrite) });
    // Reports still unconfirmed after startup are requested again on the next three refreshes.
    _rereads = 3;
    StartPolling();
    return true;
  }

  /// A write without the `EndSession` a read failure triggers.
  private Task<bool> Send(ushort command, byte[] payload, CancellationToken ct)
  {
    TraceFrame(FrameDirection.Sent, command, null, payload);
    return WriteAsync(EarFunFrameCodec.Encode(Model.Gaia, command, payload), ct);
  }

  /// <summary>
  /// Parses one reply or notification into the store and returns false when the command is unknown
  /// or the payload is out of range, leaving the store untouched. Callers use the result both to
  /// accept readbacks and to decide whether a notification confirms a command.
  /// </summary>
  private bool Apply(BrandPacket packet, StateSource source)
  {
    if (packet.Command == EarFunGestures.Read(Model) && Model.Has("keys"))
    {
      if (EarFunGestures.Decode(Model, packet.Payload) is not { } keys) return false;
      Store.TryUpdate(DeviceId, s => s with { KeyFunctions = Observed.From<IReadOnlyList<KeyFunction>>(keys, Now, source) });
      return true;
    }
    // When nothing matches, FirstOrDefault yields the enum's default value; the next check rejects
    // it unless its read command really is this one.
    var setting = Settings().FirstOrDefault(s => EarFunSettings.Command(Model, s).read == packet.Command);
    if (EarFunSettings.Command(Model, setting).read != packet.Command) return false;
    var payload = packet.Payload;
    if (setting == EarFunSetting.Firmware)
    {
      // Legacy models other than the listed ones may report three version
      // numbers; everything else is an ASCII version string.
      if (payload.Length is < 1 or > 128) return false;
      string? version;
      // The three-number form needs exactly three bytes with at least one below 32, for example
      // [1, 2, 7] giving "1.2.7". Otherwise every non-zero byte must be printable ASCII; trailing
      // zero bytes are trimmed and an empty result is rejected.
      if (!Model.Gaia && Model.Variant is not ("tw230" or "cw100" or "cw200" or "head") && payload is [var a, var b, var c] && payload.Any(v => v < 32))
        version = $"{a}.{b}.{c}";
      else if (payload.Any(v => v != 0 && v is < 32 or > 126)) return false;
      else
      {
        version = System.Text.Encoding.ASCII.GetString(payload).TrimEnd('\0');
        if (version.Length == 0) return false;
      }
      Store.TryUpdate(DeviceId, s => s with { Firmware = Observed.From(new FirmwareInfo(version, Model.Id, new Dictionary<string, string>()), Now, source) });
      return true;
    }
    if (setting == EarFunSetting.Battery && !Model.Gaia)
    {
      // Headphones send one byte and earbuds send two (left, right). Each byte must be 0 to 100 or
      // 0xFF, which Battery turns into an unknown level.
      if (payload.Length != (Model.Headphones ? 1 : 2) || payload.Any(v => v > 100 && v != 0xFF)) return false;
      Battery(BatteryComponent.Left, payload[0], null, source);
      if (!Model.Headphones) Battery(BatteryComponent.Right, payload[1], null, source);
      return true;
    }
    if (setting == EarFunSetting.Find && !Model.Gaia)
    {
      // Two flags, each 0 or 1; the buds count as ringing if either flag is set.
      if (payload.Length != 2 || payload.Any(v => v > 1)) return false;
      Store.TryUpdate(DeviceId, s => s with { IsFindingEarbuds = payload[0] != 0 || payload[1] != 0 });
      return true;
    }
    if (setting == EarFunSetting.TouchLock)
    {
      // The touch-lock payload is decoded by EarFunSettings in two steps: first to a number, then
      // to the published option.
      if ((EarFunSettings.TouchLockValue(Model, payload) is not { } value ||
        EarFunSettings.Option(Model, setting, (byte)value) is not { } option)) return false;
      Store.TryUpdate(DeviceId, s => s with { Options = s.Options.SetItem(option.Id, Observed.From(option, Now, source)) });
      return true;
    }
    // Every remaining setting is decoded from the first byte alone.
    if (payload.Length < 1) return false;
    var raw = payload[0];
    switch (setting)
    {
      case EarFunSetting.Battery or EarFunSetting.RightBattery or EarFunSetting.Case:
        // TW700's case byte carries its charging flag in the top bit.
        var masked = setting == EarFunSetting.Case && Model.Tw700 && raw != 0xFF ? (byte)(raw & 0x7F) : raw;
        if (masked is > 100 and not 0xFF) return false;
        Battery(setting == EarFunSetting.Battery ? BatteryComponent.Left : setting == EarFunSetting.RightBattery ? BatteryComponent.Right : BatteryComponent.Case,
          masked, setting == EarFunSetting.Case && Model.Tw700 && raw != 0xFF ? (raw & 0x80) != 0 : null, source);
        break;
      case EarFunSetting.Charging:
        // Only bits 1 and 3 may be set: 0x02 means left charging, 0x08 right, 0x0A both; any other
        // bit rejects the packet.
        if ((raw & ~0b1010) != 0) return false;
        Charge(BatteryComponent.Left, (raw & 2) != 0, source);
        Charge(BatteryComponent.Right, (raw & 8) != 0, source);
        break;
      case EarFunSetting.CaseCharging:
        if (raw is not (0 or 1)) return false;
        Charge(BatteryComponent.Case, raw == 1, source);
        break;
      case EarFunSetting.Noise:
        // Bytes without an entry in the model's noise table are rejected.
        if (EarFunSettings.NoiseModes(Model).FirstOrDefault(n => n.Value == raw) is not (_, { } state, _, _)) return false;
        Store.TryUpdate(DeviceId, s => s with { NoiseControl = Observed.From(state, Now, source) });
        break;
      case EarFunSetting.Game or EarFunSetting.Dual or EarFunSetting.Wear or EarFunSetting.Spatial:
        // Accepted ranges: wear is 0 or 1 except on Tw700, which takes any byte; other Gaia
        // toggles are 0 or 1; other legacy toggles are 1 or 2.
        if (setting == EarFunSetting.Wear ? !Model.Tw700 && raw > 1 : Model.Gaia ? raw > 1 : raw is not (1 or 2)) return false;
        // Enabled means: on Tw700 wear, a low nibble other than 0xF; on other wear, any value but
        // 1; otherwise 1 on Gaia and 2 elsewhere. ToggleValue writes the same encoding.
        var enabled = setting == EarFunSetting.Wear ? Model.Tw700 ? (raw & 0xF) != 0xF : raw != 1 : raw == (Model.Gaia ? 1 : 2);
        if (setting == EarFunSetting.Spatial)
          Store.TryUpdate(DeviceId, s => s with { Spatial = Observed.From(enabled ? SpatialAudioMode.HeadTracking : SpatialAudioMode.Off, Now, source) });
        else Store.TryUpdate(DeviceId, s => s with { Toggles = s.Toggles.SetItem(setting == EarFunSetting.Game ? DeviceToggle.GamingMode : setting == EarFunSetting.Dual ? DeviceToggle.DualDeviceConnection : DeviceToggle.InEarDetection, Observed.From(enabled, Now, source)) });
        break;
      case EarFunSetting.Prompt:
        if (Model.Gaia ? raw > 4 : raw is < 1 or > 5) return false;
        // Gaia steps 0 to 4 map to 100, 75, 50, 25, 0; other models map steps 1 to 5 to 0, 25, 50,
        // 75, 100.
        Store.TryUpdate(DeviceId, s => s with { PromptVolume = Observed.From(Model.Gaia ? 100 - 25 * raw : 25 * (raw - 1), Now, source) });
        break;
      case EarFunSetting.Find:
        // On this path any value from 0 to 3 is accepted, and any non-zero value means ringing.
        if (raw > 3) return false;
        Store.TryUpdate(DeviceId, s => s with { IsFindingEarbuds = raw != 0 });
        break;
      case EarFunSetting.Sub or EarFunSetting.Ambient or EarFunSetting.AutoOff or EarFunSetting.Mic:
        if (EarFunSettings.Option(Model, setting, raw) is not { } option) return false;
        Store.TryUpdate(DeviceId, s => s with { Options = s.Options.SetItem(option.Id, Observed.From(option, Now, source)) });
        break;
      case EarFunSetting.Quality:
        // The byte is a bit field, so every codec toggle of the model is published from its own
        // mask bit.
        Store.TryUpdate(DeviceId, s => s with { Toggles = EarFunSettings.CodecBits(Model).Aggregate(s.Toggles, (toggles, bit) => toggles.SetItem(bit.Key, Observed.From((raw & bit.Value) != 0, Now, source))) });
        break;
      default: return false;
    }
    return true;
  }

  /// <summary>
  /// A level of 0xFF clears the component's reading instead of storing 255; every call also records
  /// the source as LastUpdateSource.
  /// </summary>
  private void Battery(BatteryComponent component, byte value, bool? charging, StateSource source) =>
    Store.TryUpdate(DeviceId, s => s with
    {
      Battery = s.Battery.With(component, value == 0xFF ? null : Observed.From(new BatteryReading(value, charging), Now, source)),
      LastUpdateSource = source
    });

  /// <summary>
  /// Keeps the component's last known level, or null if there is none, and changes only the
  /// charging flag.
  /// </summary>
  private void Charge(BatteryComponent component, bool charging, StateSource source) =>
    Store.TryUpdate(DeviceId, s => s with { Battery = s.Battery.With(component, Observed.From(new BatteryReading(s.Battery.Get(component)?.Value.Level, charging), Now, source)) });

  /// <summary>
  /// Sends a frame and waits for the first reply with the same command. A missing reply ends the
  /// session unless the request is optional. Cancellation always ends the session and is then
  /// rethrown, which Run turns into a Timeout result.
  /// </summary>
  private async Task<BrandPacket?> Request(ushort command, byte[] payload, CancellationToken ct, TimeSpan? timeout = null, bool optional = false)
  {
    try
    {
      TraceFrame(FrameDirection.Sent, command, null, payload);
      var packet = await ExchangeAsync(EarFunFrameCodec.Encode(Model.Gaia, command, payload), p => p.Command == command, ct, timeout).ConfigureAwait(false);
      if (packet is null && !optional) EndSession();
      return packet;
    }
    catch (OperationCanceledException)
    {
      EndSession();
      throw;
    }
  }

  /// Acknowledged write, confirmed by reading back; a write that restarts
  /// the buds counts as applied when `restarts` is set.
  private async Task<CommandResult> WriteConfirmed(ushort write, byte[] payload, ushort read, Func<BrandPacket, bool> confirmed, CancellationToken ct, bool restarts = false)
  {
    // Taken before the write so that ConfirmWindow includes the acknowledgement wait.
    var started = Context.Time.GetTimestamp();
    var reply = await Request(write, payload, ct, AckTimeout, optional: true).ConfigureAwait(false);
    // A write that restarted the buds does not answer.
    if (Closed.IsCompleted) return Restarted(write, restarts);
    if (reply is null) Logger.LogInformation("EarFun write {Command:X4} not acknowledged; confirming by readback", write);
    else if (reply.Type != 0 || !Model.Gaia && reply.Payload.Length != 0 && !reply.Payload.AsSpan().SequenceEqual((ReadOnlySpan<byte>)[0])) return new CommandResult(CommandStatus.Rejected, "EarFun rejected the setting.");

    var attempts = 0;
    var answered = 0;
    do
    {
      attempts++;
      // Each readback is optional with the default timeout. The predicates passed in usually call
      // Apply, so every answered readback also refreshes the published value.
      if (await Request(read, [], ct, optional: true).ConfigureAwait(false) is { } check)
      {
        answered++;
        if (confirmed(check)) return CommandResult.Ok;
      }
      if (Closed.IsCompleted) return Restarted(write, restarts);
      // Checked after each attempt, so at least one readback is always made even if the
      // acknowledgement took the whole window.
      if (Context.Time.GetElapsedTime(started) >= ConfirmWindow) break;
      await Task.Delay(ReadbackRetryDelay, Context.Time, ct).ConfigureAwait(false);
    }
    while (true);
    Logger.LogInformation("EarFun write {Command:X4} not confirmed: {Answered} of {Attempts} readbacks answered", write, answered, attempts);
    // The buds answered but kept a different value, so the session stays open.
    if (answered > 0) return new CommandResult(CommandStatus.Rejected, "EarFun did not confirm the requested value.");
    // Nothing answered at all.
    EndSession();
    return TimedOut;
  }

  /// <summary>
  /// Maps a write that closed the session to success when the write is expected to restart the
  /// buds, and to a timeout otherwise.
  /// </summary>
  private CommandResult Restarted(ushort write, bool restarts)
  {
    if (!restarts) return TimedOut;
    Logger.LogInformation("EarFun restarts to apply write {Command:X4}", write);
    return CommandResult.Ok;
  }

  /// <summary>
  /// A non-optional request: a missing reply ends the session. The payload is returned only when
  /// the reply is type 0 and Apply accepts it.
  /// </summary>
  private async Task<byte[]?> Read(EarFunSetting setting, CancellationToken ct) =>
    await Request(EarFunSettings.Command(Model, setting).read, [], ct) is { } packet
    && packet.Type == 0 && Apply(packet, StateSource.Read) ? packet.Payload : null;

  /// One exchange in flight per device.
  private Task<CommandResult> Serialized(Func<CancellationToken, Task<CommandResult>> action, CancellationToken ct) => Run(action, ct);

  /// <summary>
  /// Holds the Operations gate for the whole action. The entered flag makes sure Release runs only
  /// after the wait succeeded. A closed session, or a store now showing another device, returns
  /// NotConnected without running the action. Cancellation, including while waiting for the gate,
  /// becomes a Timeout result.
  /// </summary>
  private async Task<CommandResult> Run(Func<CancellationToken, Task<CommandResult>> action, CancellationToken ct)
  {
    var entered = false;
    try
    {
      await Operations.WaitAsync(ct).ConfigureAwait(false);
      entered = true;
      if (Closed.IsCompleted || Store.Current.Device?.DeviceId != DeviceId) return CommandResult.NotConnected;
      return await action(ct).ConfigureAwait(false);
    }
    catch (OperationCanceledException) { return new CommandResult(CommandStatus.Timeout, null); }
    finally { if (entered) Operations.Release(); }
  }

  private Task<CommandResult> Change(EarFunSetting setting, byte[] payload, Func<byte[], bool> matches, CancellationToken ct, bool stopping = false) =>
    Serialized(token => ChangeCore(setting, payload, matches, token, stopping), ct);

  /// <summary>
  /// A write command of 0 means the model cannot write this setting. The feature check is skipped
  /// when stopping, so a stop request still goes out. A readback confirms only if it is type 0,
  /// Apply accepts it and it matches the requested value.
  /// </summary>
  private async Task<CommandResult> ChangeCore(EarFunSetting setting, byte[] payload, Func<byte[], bool> matches, CancellationToken token, bool stopping = false, bool restarts = false)
  {
    var commands = EarFunSettings.Command(Model, setting);
    if (commands.write == 0 || !stopping && !Model.Has(Feature(setting))) return NotSupported("EarFun setting");
    return await WriteConfirmed(commands.write, payload, commands.read,
      reply => reply.Type == 0 && Apply(reply, StateSource.Read) && matches(reply.Payload), token, restarts).ConfigureAwait(false);
  }

  /// <summary>
  /// Most feature strings equal the lowercase enum name, for example Game gives "game"; Wear and
  /// TouchLock use "ear" and "lock".
  /// </summary>
  private static string Feature(EarFunSetting setting) => setting switch
  {
    EarFunSetting.Wear => "ear",
    EarFunSetting.AutoOff => "autooff",
    EarFunSetting.TouchLock => "lock",
    _ => setting.ToString().ToLowerInvariant()
  };

  /// <summary>
  /// Wear is written as 0 when enabled and as 1, or 0xF on Tw700, when disabled. Other toggles use
  /// 1 and 0 on Gaia models and 2 and 1 elsewhere, as Apply decodes them.
  /// </summary>
  private byte ToggleValue(EarFunSetting setting, bool enabled) =>
    setting == EarFunSetting.Wear ? (byte)(enabled ? 0 : Model.Tw700 ? 0xF : 1) : (byte)(enabled ? Model.Gaia ? 1 : 2 : Model.Gaia ? 0 : 1);

  private Task<CommandResult> WriteToggle(EarFunSetting setting, bool enabled, CancellationToken ct, bool restarts = false)
  {
    var value = ToggleValue(setting, enabled);
    // Tw700 wear is compared by its low nibble, the same way Apply decodes it; every other toggle
    // must read back the exact byte written.
    return ChangeCore(setting, [value], p => setting == EarFunSetting.Wear && Model.Tw700 ? (p[0] & 0xF) != 0xF == enabled : p[0] == value, ct, restarts: restarts);
  }

  private async Task<CommandResult> SetDual(bool enabled, CancellationToken ct)
  {
    // Two connection methods cannot be active at once.
    if (enabled && Store.Current.Toggles.TryGetValue(DeviceToggle.Ldac, out var ldac) && ldac.Value)
      if (await WriteCodec(DeviceToggle.Ldac, false, ct).ConfigureAwait(false) is var lost && (!lost.IsSuccess || Closed.IsCompleted)) return lost;
    // Whether the dual write restarts the buds depends on the "dualrestart" and "dualrestartoff"
    // feature flags for the chosen direction.
    var result = await WriteToggle(EarFunSetting.Dual, enabled, ct, restarts: Model.Has(enabled ? "dualrestart" : "dualrestartoff")).ConfigureAwait(false);
    // After enabling, the source list is requested again so newly reachable sources get published.
    if (result.IsSuccess && enabled && Model.Has("list") && !Closed.IsCompleted) await RequestSourcesAsync(ct).ConfigureAwait(false);
    return result;
  }

  /// The codec bits share one packet: read-merge-write only, since
  /// neighbouring bits are codec toggles themselves.
  private async Task<CommandResult> WriteCodec(DeviceToggle toggle, bool enabled, CancellationToken ct)
  {
    // Both commands come from the Quality setting, since all codec toggles share its packet.
    var (read, write) = EarFunSettings.Command(Model, EarFunSetting.Quality);
    var bit = EarFunSettings.CodecBits(Model)[toggle];
    // The connection methods are mutually exclusive: enabling this one clears
    // dual connection first.
    if (enabled && toggle == DeviceToggle.Ldac && Store.Current.Toggles.TryGetValue(DeviceToggle.DualDeviceConnection, out var other) && other.Value && !Model.Has("dualrestartoff"))
      if (await WriteToggle(EarFunSetting.Dual, false, ct).ConfigureAwait(false) is { IsSuccess: false } lost) return lost;
    // The current byte is read with a full request, so a missing reply ends the session. It must
    // be type 0, carry at least one byte and pass Apply before it is used.
    if (await Request(read, [], ct).ConfigureAwait(false) is not { Type: 0 } current || current.Payload is not [var bits, ..] || !Apply(current, StateSource.Read)) return TimedOut;
    // For example, bits 0b0101 with mask 0b0010 enabled give 0b0111, while disabling mask 0b0100
    // gives 0b0001; an unchanged byte returns success without writing.
    var next = (byte)(enabled ? bits | bit : bits & ~bit);
    if (next == bits) return CommandResult.Ok;
    // Only the target bit is checked on readback, and the write is treated as restarting the buds.
    var result = await WriteConfirmed(write, [next], read, reply => reply.Type == 0 && Apply(reply, StateSource.Read) && reply.Payload is [var b, ..] && (b & bit) != 0 == enabled, ct, restarts: true).ConfigureAwait(false);
    // After enabling LDAC, dual connection is re-read so its published toggle follows whatever
    // the buds now report.
    if (result.IsSuccess && enabled && toggle == DeviceToggle.Ldac && Model.Has("dual") && !Closed.IsCompleted &&
      await Request(EarFunSettings.Command(Model, EarFunSetting.Dual).read, [], ct, optional: true).ConfigureAwait(false) is { Type: 0 } reread)
      Apply(reread, StateSource.Read);
    return result;
  }

  public override Task<CommandResult> RefreshAsync(CancellationToken cancellationToken) =>
    Serialized(async ct =>
    {
      // Firmware and battery are always read; other settings are read only once the buds have
      // confirmed their read command. Each read needs a reply, so a silent device ends the session
      // and the refresh reports a timeout.
      foreach (var setting in Settings().Where(s => s is EarFunSetting.Firmware or EarFunSetting.Battery || _profile.Confirmed(EarFunSettings.Command(Model, s).read)))
        if (await Read(setting, ct).ConfigureAwait(false) is null)
          return Closed.IsCompleted ? TimedOut : new CommandResult(CommandStatus.MalformedResponse, "EarFun returned an invalid or rejected refresh response.");
      // The list is only requested here; its frames are handled by HandlePacket.
      if (Model.Has("list"))
        await RequestSourcesAsync(ct).ConfigureAwait(false);
      if (_rereads > 0)
      {
        _rereads--;
        // For the first three refreshes, unconfirmed reports are requested again without waiting,
        // and gestures too while none have been published.
        foreach (var setting in Settings().Where(s => !_profile.Confirmed(EarFunSettings.Command(Model, s).read)))
        {
          if (!await Send(EarFunSettings.Command(Model, setting).read, [], ct).ConfigureAwait(false)) return TimedOut;
          await Task.Delay(FrameGap, Context.Time, ct).ConfigureAwait(false);
        }
        if (Model.Has("keys") && Store.Current.KeyFunctions is null) await Send(EarFunGestures.Read(Model), [], ct).ConfigureAwait(false);
      }
      return CommandResult.Ok;
    }, cancellationToken);

  public override Task<CommandResult> SetNoiseControlAsync(NoiseControlState target, CancellationToken cancellationToken)
  {
    // The default tuple has a null state, which marks a target missing from the model's noise
    // table.
    var option = EarFunSettings.NoiseModes(Model).FirstOrDefault(p => p.Level == target);
    if (option.Level is not null)
      return Change(EarFunSetting.Noise, [option.Value], p => p[0] == option.Value, cancellationToken);
    return Task.FromResult(NotSupported("Noise mode"));
  }

  public override Task<CommandResult> SetToggleAsync(DeviceToggle toggle, bool enabled, CancellationToken cancellationToken)
  {
    if (EarFunSettings.CodecBits(Model).ContainsKey(toggle)) return Serialized(ct => WriteCodec(toggle, enabled, ct), cancellationToken);
    var setting = toggle switch { DeviceToggle.GamingMode => EarFunSetting.Game, DeviceToggle.DualDeviceConnection => EarFunSetting.Dual, DeviceToggle.InEarDetection => EarFunSetting.Wear, _ => (EarFunSetting?)null };
    return setting is not { } s || !Model.Has(Feature(s)) ? Task.FromResult(NotSupported("Toggle")) : Serialized(ct =>
      s == EarFunSetting.Dual ? SetDual(enabled, ct) : WriteToggle(s, enabled, ct), cancellationToken);
  }

  /// <summary>
  /// Off is written as 1 and head tracking as 2; other modes are refused.
  /// </summary>
  public override Task<CommandResult> SetSpatialAudioAsync(SpatialAudioMode mode, CancellationToken cancellationToken = default) =>
    mode is SpatialAudioMode.Off or SpatialAudioMode.HeadTracking
      ? Change(EarFunSetting.Spatial, [mode == SpatialAudioMode.Off ? (byte)1 : (byte)2], p => p[0] == (mode == SpatialAudioMode.Off ? 1 : 2), cancellationToken)
      : Task.FromResult(NotSupported("Head tracking"));

  public override Task<CommandResult> SetPromptVolumeAsync(int level, CancellationToken cancellationToken = default)
  {
    // Only 0, 25, 50, 75 and 100 are accepted. For example, 75 becomes (100 - 75) / 25 = 1 on Gaia
    // and 1 + 75 / 25 = 4 elsewhere, and Apply maps both back to 75.
    if (level is < 0 or > 100 || level % 25 != 0) return Task.FromResult(NotSupported("Prompt volume"));
    // The protocol steps are 25 points; the order is inverted on GAIA models.
    var value = (byte)(Model.Gaia ? (100 - level) / 25 : 1 + level / 25);
    return Change(EarFunSetting.Prompt, [value], p => p[0] == value, cancellationToken);
  }

  public override Task<CommandResult> FindEarbudsAsync(bool ring, CancellationToken cancellationToken = default)
  {
    if (!Model.Has("find")) return Task.FromResult(NotSupported("Find earbuds"));
    // Gaia models take one byte, 3 to ring and 0 to stop; others take two equal flags, [1, 1] or
    // [0, 0], and must read back both.
    byte[] value = Model.Gaia ? [ring ? (byte)3 : (byte)0] : [ring ? (byte)1 : (byte)0, ring ? (byte)1 : (byte)0];
    return Change(EarFunSetting.Find, value, p => Model.Gaia ? p[0] == value[0] : p.AsSpan().SequenceEqual(value), cancellationToken, stopping: !ring);
  }

  public override Task<CommandResult> SetOptionAsync(string id, int value, CancellationToken cancellationToken = default)
  {
    // The option must already be published and must accept the value; ids are "earfun-" plus the
    // lowercase setting name, for example "earfun-autooff".
    if (!Store.Current.Options.TryGetValue(id, out var option) || !option.Value.Accepts(value)) return Task.FromResult(NotSupported("Option value"));
    var setting = new[] { EarFunSetting.Sub, EarFunSetting.Ambient, EarFunSetting.AutoOff, EarFunSetting.Mic, EarFunSetting.TouchLock }
      .Cast<EarFunSetting?>().FirstOrDefault(s => id == "earfun-" + s!.Value.ToString().ToLowerInvariant());
    if (setting is null) return Task.FromResult(NotSupported("Option"));
    if (setting != EarFunSetting.TouchLock)
      return Change(setting.Value, [(byte)value], p => EarFunSettings.Option(Model, setting.Value, p[0]) is { } reread && reread.Value == value, cancellationToken);
    var payload = EarFunSettings.TouchLockPayload(Model, value);
    return Change(EarFunSetting.TouchLock, payload, p => EarFunSettings.TouchLockValue(Model, p) == value, cancellationToken);
  }

  /// <summary>
  /// Resolves the assignment to a slot and an allowed choice, reads the current gestures, builds
  /// the new payload and confirms it by checking that only the chosen slot changed. Unsupported
  /// functions, slots, or choices that need a capability the profile lacks are refused before
  /// anything is sent.
  /// </summary>
  public override Task<CommandResult> SetKeyFunctionAsync(KeyFunction assignment, CancellationToken cancellationToken = default) =>
    Serialized(async ct =>
    {
      if (!Model.Has("keys")) return NotSupported("Gestures");
      var slots = EarFunGestures.Slots(Model);
      var index = Enumerable.Range(0, slots.Count).FirstOrDefault(i => slots[i].Matches(assignment), -1);
      if (index < 0 || slots[index].Choices.FirstOrDefault(c => c.Function == assignment.Function) is not { } choice ||
        choice.Requires is { } capability && !_profile.Capabilities.IsAvailable(capability)) return NotSupported("Gesture assignment");
      // A full request, so a missing reply ends the session; a payload that cannot be decoded is
      // treated as a timeout.
      if (await Request(EarFunGestures.Read(Model), [], ct).ConfigureAwait(false) is not { Type: 0 } current || EarFunGestures.Decode(Model, current.Payload) is not { } old) return TimedOut;
      byte[] payload;
      if (Model.Gaia)
      {
        // Gaia payloads name one side: an action and a function in that side's half, zeros in the
        // other half; an unknown action is sent as 0x11.
        var action = assignment.Action == default(GestureAction) ? (byte)0x11 : (byte)assignment.Action;
        payload = assignment.Side == EarSide.Left
          ? [action, (byte)assignment.Function, 0, 0]
          : [0, 0, action, (byte)assignment.Function];
      }
      else
      {
        // On other models the current payload is copied and the byte at the slot index is
        // replaced, so the other slots keep their current functions.
        payload = [.. current.Payload];
        payload[index] = (byte)assignment.Function;
      }
      return await WriteConfirmed(EarFunGestures.Write(Model), payload, EarFunGestures.Read(Model),
        reply => reply.Type == 0 && EarFunGestures.Decode(Model, reply.Payload) is { } keys && keys.Select((key, i) => key == (i == index ? assignment : old[i])).All(v => v), ct).ConfigureAwait(false);
    }, cancellationToken);

  public override Task<CommandResult> SaveCustomEqualizerAsync(CustomEqualizer preset, CancellationToken cancellationToken = default)
  {
    // Only preset id 1 that fits the model is written; the gains are sent in band order.
    return preset.Id is 1 && EarFunEqualizer.Fits(Model, preset)
      ? Serialized(ct => WriteCurve([.. preset.Bands.Select(b => b.Gain)], ct), cancellationToken)
      : Task.FromResult(NotSupported("EQ curve"));
  }

  public override Task<CommandResult> SelectCustomEqualizerAsync(int id, CancellationToken cancellationToken = default) =>
    Store.Current.CustomEqualizers?.Value is [var equalizer] && equalizer.Id == id ? SaveCustomEqualizerAsync(equalizer, cancellationToken) : Task.FromResult(NotSupported("EQ curve"));

  /// <summary>
  /// Encodes the gains into frames and sends them either as one combined write or frame by frame
  /// with FrameGap. There is no acknowledgement or readback, so the published curve is built from
  /// the gains that were sent.
  /// </summary>
  private async Task<CommandResult> WriteCurve(int[] gains, CancellationToken ct)
  {
    var frames = EarFunEqualizer.Encode(Model, gains);
    var command = Model.Gaia ? (ushort)0x0E01 : (ushort)0x2095;
    // Traces only the payload part of each frame: Gaia frames without their first 8 bytes, others
    // without 4 leading and 2 trailing bytes.
    foreach (var frame in frames) TraceFrame(FrameDirection.Sent, command, null, Model.Gaia ? frame[8..] : frame[4..^2]);
    if (EarFunEqualizer.Combined(Model)
      ? !await WriteAsync(frames.SelectMany(f => f).ToArray(), ct).ConfigureAwait(false)
      : !await FrameGaps(frames, ct).ConfigureAwait(false)) return TimedOut;
    Store.TryUpdate(DeviceId, s => s with { CustomEqualizers = Observed.From<IReadOnlyList<CustomEqualizer>>([EarFunEqualizer.Curve(Model, gains)], Now, StateSource.OptimisticWrite) });
    return CommandResult.Ok;

    async Task<bool> FrameGaps(IReadOnlyList<byte[]> all, CancellationToken token)
    {
      foreach (var frame in all)
      {
        if (!await WriteAsync(frame, token).ConfigureAwait(false)) return false;
        await Task.Delay(FrameGap, Context.Time, token).ConfigureAwait(false);
      }
      return true;
    }
  }

  /// <summary>
  /// Sends the reset command without waiting for a reply and reports success as soon as the write
  /// succeeds; non-Gaia models need the fixed two-byte payload.
  /// </summary>
  public override async Task<CommandResult> FactoryResetAsync(CancellationToken cancellationToken = default) =>
    await Serialized(async ct =>
    {
      if (!await Send(EarFunSettings.Reset(Model), Model.Gaia ? [] : [0xAF, 0xA5], ct).ConfigureAwait(false)) return TimedOut;
      Logger.LogInformation("EarFun factory reset sent");
      return CommandResult.Ok;
    }, cancellationToken);
}
