/*
 * Finds the first Bluetooth radio, subscribes to its state changes and keeps a flag, read through
 * IsOff, that is true when it is off or disabled. Before StartAsync, or with no Bluetooth radio,
 * the flag stays false.
 */
using Windows.Devices.Radios;

namespace EncoDeck.Bluetooth.Discovery;

public sealed class BluetoothRadioMonitor : IDisposable
{
    private Radio? _radio;
    private volatile bool _off;

    public bool IsOff => _off;

    public async Task StartAsync()
    {
        try
        {
            var list = await Radio.GetRadiosAsync();
            var radio = list.FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
            if (radio is null) return;

            radio.StateChanged += OnStateChanged;
            _radio = radio;
            // Running the handler once now sets the flag before any change event arrives.
            OnStateChanged(radio, null); // snapshot initial state
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Radio access failures leave the monitor reporting "on".
        }
    }

    private void OnStateChanged(Radio sender, object? args)
    {
        _off = sender.State is RadioState.Off or RadioState.Disabled;
    }

    public void Dispose()
    {
        // The exchange lets repeated Dispose calls unsubscribe only once.
        var radio = Interlocked.Exchange(ref _radio, null);
        if (radio is not null)
        {
            radio.StateChanged -= OnStateChanged;
        }
    }
}
