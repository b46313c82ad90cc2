/*
 * Tracks set-member callbacks for one pairing call. TryEnter admits a callback and counts it until
 * its token is disposed. Close stops admissions, so the drained task completes once the count
 * reaches zero.
 */
namespace EncoDeck.Bluetooth.LeAudio;

internal sealed class PairingSetDiscovery
{
    private readonly object _gate = new();
    private readonly TaskCompletionSource _firstCallback =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _drained =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Counts admitted callbacks whose tokens are not yet disposed; it changes only under _gate.
    /// </summary>
    private int _active;
    private bool _closed;

    public IDisposable? TryEnter()
    {
        lock (_gate)
        {
            if (_closed)
            {
                return null;
            }

            _active++;
            _firstCallback.TrySetResult();
            return new Callback(this);
        }
    }

    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
            if (_active is 0)
            {
                _drained.TrySetResult();
            }
        }
    }

    public async Task<bool> WaitAndCloseAsync(
        TimeSpan discoveryTimeout,
        CancellationToken ct)
    {
        try
        {
            await _firstCallback.Task.WaitAsync(discoveryTimeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // "None found" is indistinguishable from an early failure.
        }
        finally
        {
            // Closing even on timeout or cancellation means no callback can enter after this
            // point, so the drain wait below can finish.
            Close();
        }

        await _drained.Task.WaitAsync(ct).ConfigureAwait(false);
        // True when at least one callback was admitted before closing.
        return _firstCallback.Task.IsCompletedSuccessfully;
    }

    private void Leave()
    {
        lock (_gate)
        {
            _active--;
            if (_closed && _active is 0)
            {
                _drained.TrySetResult();
            }
        }
    }

    private sealed class Callback : IDisposable
    {
        private PairingSetDiscovery? _owner;
        public Callback(PairingSetDiscovery owner) => _owner = owner;

        public void Dispose()
        {
            // Exchanging out the owner makes a second Dispose do nothing, so the count drops only
            // once per token.
            Interlocked.Exchange(ref _owner, null)?.Leave();
        }
    }
}
