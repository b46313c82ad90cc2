/*
 * A one-shot gate whose bool result tells waiting set members whether the primary paired and its
 * preparation step completed.
 */
namespace EncoDeck.Bluetooth.LeAudio;

// Runs the preparation step after the primary LE bond and before set members are paired; members
// wait for its outcome.
internal sealed class PairingSetPreparation
{
    private readonly TaskCompletionSource<bool> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<bool> WaitAsync(CancellationToken ct) => _ready.Task.WaitAsync(ct);

    public async Task CompleteAsync(
        bool primaryPaired,
        Func<CancellationToken, Task>? prepare,
        CancellationToken ct)
    {
        try
        {
            if (primaryPaired && prepare is not null)
            {
                await prepare(ct).ConfigureAwait(false);
            }

            ct.ThrowIfCancellationRequested();
            _ready.TrySetResult(primaryPaired);
        }
        finally
        {
            // If preparation throws or ct fires, no result is set above, so Stop releases the
            // waiters with false.
            Stop();
        }
    }

    /// <summary>
    /// Has no effect once a result is set.
    /// </summary>
    public void Stop() => _ready.TrySetResult(false);
}
