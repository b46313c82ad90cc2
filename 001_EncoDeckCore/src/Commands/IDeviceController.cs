/*
 * Contract for one device link. It inherits all advanced commands and async disposal, and adds
 * initialization, the basic commands, a Closed task and a case-lid event. Unlike the service
 * interface, its basic commands require a cancellation token.
 */
using EncoDeck.Core.State;

namespace EncoDeck.Core.Commands;

public interface IDeviceController : IAdvancedDeviceCommands, IAsyncDisposable
{
    /// <summary>
    /// Returns only a bool, so setup reports success or failure without a CommandResult.
    /// </summary>
    Task<bool> InitializeAsync(CancellationToken cancellationToken);

    Task<CommandResult> SetNoiseControlAsync(
        NoiseControlState target,
        CancellationToken cancellationToken);

    Task<CommandResult> SetEqualizerPresetAsync(
        string presetId,
        CancellationToken cancellationToken);

    Task<CommandResult> SetEqualizerBandsAsync(
        IReadOnlyList<int> bands,
        CancellationToken cancellationToken);

    Task<CommandResult> SetToggleAsync(
        DeviceToggle toggle,
        bool enabled,
        CancellationToken cancellationToken);

    Task<CommandResult> RefreshAsync(CancellationToken cancellationToken);

    Task Closed { get; }
    event EventHandler CaseLidOpened;
}
