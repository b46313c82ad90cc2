/*
 * An immutable record of one device's state: every property is init-only, so a change means
 * building a new instance with a `with` expression rather than editing this one. Collection
 * properties default to empty instances, so a fresh state can be queried without null checks.
 * IsPending answers queries by scanning the pending-command list.
 */
using System.Collections.Immutable;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;

namespace EncoDeck.Core.State;

public sealed record DeviceState
{
    public DeviceIdentity? Device { get; init; }
    public IDeviceProfile? Profile { get; init; }

    public DeviceConnectionState Connection { get; init; }
    public bool IsLeAudio { get; init; }
    /// <summary>
    /// Starts as LeAudioLinkState.Empty rather than null, so the links can be read before any LE
    /// Audio information arrives.
    /// </summary>
    public LeAudioLinkState LeAudioLinks { get; init; } = LeAudioLinkState.Empty;
    public bool IsLeAudioBonded { get; init; }
    public BridgeAudioLink? Bridge { get; init; }
    public bool LinkViaBridge { get; init; }
    public BatteryStatus Battery { get; init; } = BatteryStatus.Unknown;
    public Observed<WearStatus> Wear { get; init; }
    public Observed<NoiseControlState> NoiseControl { get; init; }
    public Observed<EqualizerState> Equalizer { get; init; }

    /// <summary>
    /// Keyed by toggle; a toggle with no entry has not been recorded in this state.
    /// </summary>
    public ImmutableDictionary<DeviceToggle, Observed<bool>> Toggles { get; init; }
        = ImmutableDictionary<DeviceToggle, Observed<bool>>.Empty;

    /// <summary>
    /// Keyed by a string identifier instead of an enum, so any option name can be stored without a
    /// new type.
    /// </summary>
    public ImmutableDictionary<string, Observed<DeviceOption>> Options { get; init; }
        = ImmutableDictionary<string, Observed<DeviceOption>>.Empty;

    public Observed<FirmwareInfo> Firmware { get; init; }
    public bool WindowsCodecLogged { get; init; }
    public string? WindowsCodec { get; init; }
    public string? A2dpDriver { get; init; }
    public int LhdcKbps { get; init; }
    public uint? ProductId { get; init; }
    public int? ColorId { get; init; }
    public byte[]? ControlCapabilities { get; init; }
    public int? BudFirmware { get; init; }
    public Observed<SpatialAudioMode> Spatial { get; init; }
    public Observed<GameSoundState> GameSound { get; init; }
    public Observed<int> PromptVolume { get; init; }
    public Observed<int> Gain { get; init; }
    public Observed<BassEngineState> BassEngine { get; init; }
    public Observed<IReadOnlyList<KeyFunction>> KeyFunctions { get; init; }
    public Observed<NoiseCycleState> NoiseCycle { get; init; }
    public string? SmartLevelId { get; init; }
    public Observed<IReadOnlyList<SourceDevice>> SourceDevices { get; init; }
    public Observed<PreferredDeviceState> PreferredDevice { get; init; }
    public Observed<IReadOnlyList<CustomEqualizer>> CustomEqualizers { get; init; }
    public Observed<int> HeadMotionType { get; init; }
    public Observed<LeAudioSwitchState> LeAudioSwitch { get; init; }
    public FitTestResult? FitTest { get; init; }
    public bool IsFitTestRunning { get; init; }
    public bool IsFindingEarbuds { get; init; }
    /// <summary>
    /// Starts empty, so IsPending returns false on a new state.
    /// </summary>
    public ImmutableList<PendingCommand> PendingCommands { get; init; } = ImmutableList<PendingCommand>.Empty;
    public DateTimeOffset? LastResponseAt { get; init; }
    public StateSource? LastUpdateSource { get; init; }
    public DeviceError? LastError { get; init; }
    public long Revision { get; init; }

    /// <summary>
    /// Built with every default above; because the properties are init-only, it serves as the
    /// shared starting value.
    /// </summary>
    public static DeviceState Empty { get; } = new();

    /// <summary>
    /// Uses an ordinal, case-sensitive prefix test, so the prefix "Set" matches "SetEqualizer" but
    /// not "setEqualizer"; it stops at the first match and returns false on an empty list.
    /// </summary>
    public bool IsPending(string descriptionPrefix) =>
        PendingCommands.Any(p => p.Description.StartsWith(descriptionPrefix, StringComparison.Ordinal));
}
