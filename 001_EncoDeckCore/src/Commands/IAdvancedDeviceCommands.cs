/*
 * Declares the extra device commands beyond the basic set. Each one is an async call that takes a
 * cancellation token and reports its outcome as a CommandResult. Implementers must supply the
 * eighteen members that have no body. The last three members have default bodies, so a device can
 * leave them out and callers still get an answer.
 */
using EncoDeck.Core.State;

namespace EncoDeck.Core.Commands;

public interface IAdvancedDeviceCommands
{
    Task<CommandResult> SetSpatialAudioAsync(SpatialAudioMode mode, CancellationToken cancellationToken = default);
    Task<CommandResult> SetGameSoundAsync(int type, CancellationToken cancellationToken = default);
    Task<CommandResult> RefreshGameModeAsync(CancellationToken cancellationToken = default);
    Task<CommandResult> SetPromptVolumeAsync(int level, CancellationToken cancellationToken = default);
    Task<CommandResult> SetGainAsync(int level, CancellationToken cancellationToken = default);
    Task<CommandResult> SetBassEngineLevelAsync(int level, CancellationToken cancellationToken = default);
    Task<CommandResult> SetKeyFunctionAsync(KeyFunction assignment, CancellationToken cancellationToken = default);
    Task<CommandResult> SetNoiseCycleAsync(EarSide side, uint modeMask, CancellationToken cancellationToken = default);
    Task<CommandResult> SetHeadMotionTypeAsync(int type, CancellationToken cancellationToken = default);
    Task<CommandResult> FindEarbudsAsync(bool ring, CancellationToken cancellationToken = default);
    Task<CommandResult> RunFitTestAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// One call covers connecting, disconnecting and removing. The operation and a raw byte-array
    /// address are passed together.
    /// </summary>
    Task<CommandResult> MultiConnectAsync(
        MultiConnectOperation operation,
        byte[] address,
        CancellationToken cancellationToken = default);
    Task<CommandResult> SetLeBrSwitchAsync(bool enabled, CancellationToken cancellationToken = default);
    Task<CommandResult> SetPreferredDeviceAsync(byte[] address, CancellationToken cancellationToken = default);
    Task<CommandResult> SelectCustomEqualizerAsync(int id, CancellationToken cancellationToken = default);
    Task<CommandResult> SaveCustomEqualizerAsync(CustomEqualizer preset, CancellationToken cancellationToken = default);
    Task<CommandResult> AddCustomEqualizerAsync(CancellationToken cancellationToken = default);
    Task<CommandResult> DeleteCustomEqualizerAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body returns an already-completed task with an Unsupported result. It sends
    /// nothing to the device and ignores the token, so awaiting it never waits on the device.
    /// </summary>
    Task<CommandResult> ReportLeAudioTransportAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(CommandResult.Unsupported("LE Audio transport report is not supported on this device."));

    /// <summary>
    /// The default message embeds the caller's id. For example, an id of "anc" yields "Option anc
    /// is not supported on this device."
    /// </summary>
    Task<CommandResult> SetOptionAsync(string id, int value, CancellationToken cancellationToken = default)
        => Task.FromResult(CommandResult.Unsupported($"Option {id} is not supported on this device."));

    Task<CommandResult> FactoryResetAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(CommandResult.Unsupported("Factory reset is not supported on this device."));
}
