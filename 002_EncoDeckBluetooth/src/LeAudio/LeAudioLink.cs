/*
 * Process-wide LE Audio link facts and signals for one earbud set, keyed by its primary public
 * address. IsBondedAsync and IsConnectedAsync ask Windows about the primary's LE identity. A
 * pairing operation (the whole LE switch or removal) raises PairingOperationEnded when its scope is
 * disposed, so the device manager rebuilds the device; a pairing change (the span while bonds are
 * removed and created) makes IsPairingChanging true, so the control-channel supervisor does not
 * reopen into a bond that is being replaced. MarkPreferred records the set as LE Audio only (its
 * Classic bond is about to be removed) and ClearPreferred forgets it.
 */
using System.Collections.Concurrent;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace EncoDeck.Bluetooth.LeAudio;

public static class LeAudioLink
{
    /// <summary>Open pairing-change scopes per address; an address is changing while its count is above zero.</summary>
    private static readonly ConcurrentDictionary<ulong, int> Changing = new();

    /// <summary>Raised with the primary address when a pairing operation's scope is disposed.</summary>
    public static event Action<ulong>? PairingOperationEnded;

    /// <summary>Raised with the primary address when Windows' audio output for the set may have changed.</summary>
    public static event Action<ulong>? AudioOutputChanged;

    /// <summary>True when Windows holds an LE bond for the public address.</summary>
    public static async Task<bool> IsBondedAsync(ulong address, CancellationToken cancellationToken)
    {
        using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address, BluetoothAddressType.Public)
            .AsTask(cancellationToken).ConfigureAwait(false);
        return device?.DeviceInformation.Pairing.IsPaired == true;
    }

    /// <summary>True when the LE identity at the public address has a link up.</summary>
    public static async Task<bool> IsConnectedAsync(ulong address, CancellationToken cancellationToken)
    {
        using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address, BluetoothAddressType.Public)
            .AsTask(cancellationToken).ConfigureAwait(false);
        return device?.ConnectionStatus == BluetoothConnectionStatus.Connected;
    }

    public static IDisposable BeginPairingOperation(ulong address) =>
        new Scope(() => PairingOperationEnded?.Invoke(address));

    public static IDisposable BeginPairingChange(ulong address)
    {
        Changing.AddOrUpdate(address, 1, (_, count) => count + 1);
        return new Scope(() =>
        {
            if (Changing.AddOrUpdate(address, 0, (_, count) => count - 1) <= 0)
                Changing.TryRemove(KeyValuePair.Create(address, 0));
        });
    }

    /// <summary>True while a pairing-change scope is open for the address.</summary>
    public static bool IsPairingChanging(ulong address) =>
        Changing.TryGetValue(address, out var count) && count > 0;

    /// <summary>
    /// Records the set as LE Audio only under its Classic device's id and name, which are read now,
    /// before the Classic bond goes away.
    /// </summary>
    public static void MarkPreferred(ulong address)
    {
        using var classic = BluetoothDevice.FromBluetoothAddressAsync(address).AsTask().GetAwaiter().GetResult();
        if (classic is null) return;
        LeAudioOnlyDevices.Add(address, classic.DeviceId, classic.Name);
    }

    public static void ClearPreferred(ulong address) => LeAudioOnlyDevices.Remove(address);

    public static void NotifyAudioOutputChanged(ulong address) => AudioOutputChanged?.Invoke(address);

    private sealed class Scope(Action onDispose) : IDisposable
    {
        private Action? _onDispose = onDispose;

        public void Dispose() => Interlocked.Exchange(ref _onDispose, null)?.Invoke();
    }
}
