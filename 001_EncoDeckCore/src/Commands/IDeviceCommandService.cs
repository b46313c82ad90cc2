/*
 * Basic command surface used to change noise control, the equalizer and toggles, and to refresh or
 * reconnect. Every method is async, returns a CommandResult and has an optional cancellation
 * token. It shares method shapes with IDeviceController, but it adds ReconnectAsync and the two
 * interfaces do not derive from each other.
 */
using EncoDeck.Core.State;

namespace EncoDeck.Core.Commands;

public interface IDeviceCommandService
{
    Task<CommandResult> SetNoiseControlAsync(
        NoiseControlState target,
        CancellationToken cancellationToken = default);

    Task<CommandResult> SetEqualizerPresetAsync(
        string presetId,
        CancellationToken cancellationToken = default);

    Task<CommandResult> SetEqualizerBandsAsync(
        IReadOnlyList<int> bands,
        CancellationToken cancellationToken = default);

    Task<CommandResult> SetToggleAsync(
        DeviceToggle toggle,
        bool enabled,
        CancellationToken cancellationToken = default);

    Task<CommandResult> RefreshAsync(CancellationToken cancellationToken = default);
    Task<CommandResult> ReconnectAsync(CancellationToken cancellationToken = default);
}
