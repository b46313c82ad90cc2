/*
 * Keeps a lock-guarded map of paired devices fed by two WinRT device watchers. The classic paired
 * watcher fills _devices, and the bonded LE watcher fills _leBonds. Start must run before any
 * events arrive. Each watcher event updates its map under _gate and raises Changed only when the
 * visible list could differ. The Devices property joins both maps with the separate
 * LeAudioOnlyDevices list. It adds LE-only headsets and marks classic entries connected when a
 * matching LE bond is connected. Dispose detaches the handlers and stops both watchers.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Privacy;
using EncoDeck.Core.State;
using EncoDeck.Bluetooth.LeAudio;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace EncoDeck.Bluetooth.Discovery;

/// <summary>
/// Watches paired Bluetooth devices via WinRT <c>DeviceInformation</c> enumeration. Unlike the
/// "Connected" class selectors, this includes devices that are paired but not currently connected.
/// </summary>
public sealed partial class PairedDeviceWatcher : IDisposable
{
    /// <summary>
    /// Property keys requested from each association endpoint: the connection flag, the peer
    /// address text and the major class-of-device number. Only the first two are requested by the
    /// LE watcher and by the fallback classic watcher.
    /// </summary>
    private const string IsConnectedKey = "System.Devices.Aep.IsConnected";
    private const string AddressKey = "System.Devices.Aep.DeviceAddress";
    private const string CodMajorKey = "System.Devices.Aep.Bluetooth.Cod.Major";

    private readonly ILogger _logger;

    /// <summary>
    /// Paired devices are tracked by two watchers: the classic paired selector, and a separate
    /// watcher for bonded LE devices (for example LE Audio headsets), which the classic list does
    /// not report. Both event streams are serialized under one lock.
    /// </summary>
    private DeviceWatcher? _watcher;
    private DeviceWatcher? _leWatcher;
    /// <summary>
    /// Set once the LE watcher finishes its first batch. Until then a missing bond cannot be told
    /// apart from one not yet reported, so OnAdded does not prune the LE-only list.
    /// </summary>
    private bool _leEnumerated;
    private readonly System.Threading.Lock _gate = new();
    /// <summary>
    /// Classic entries are keyed by the watcher's device id and replaced whole, never mutated;
    /// updates build a new record with a with-expression.
    /// </summary>
    private readonly Dictionary<string, PairedDevice> _devices = new(StringComparer.Ordinal);
    /// <summary>
    /// Bonded LE entries are keyed by the LE watcher's id. They keep only address, name and
    /// connection flag, which is all that LeConnected and LeOnlyDevices compare.
    /// </summary>
    private readonly Dictionary<string, LeBond> _leBonds = new(StringComparer.Ordinal);
    private sealed record LeBond(ulong Address, string Name, bool IsConnected);

    public PairedDeviceWatcher(ILogger<PairedDeviceWatcher>? logger = null)
    {
        _logger = logger ?? NullLogger<PairedDeviceWatcher>.Instance;
    }

    /// <summary>Snapshot of currently known paired devices.</summary>
    public IReadOnlyList<PairedDevice> Devices
    {
        get
        {
            // The whole join and sort runs under _gate, so both maps are read at one consistent
            // moment. The ToList copy lets callers enumerate after the lock is released.
            using (_gate.EnterScope())
            {
                return _devices.Values
                    .Concat(LeOnlyDevices())
                    .Select(d =>
                    {
                        // The classic link status can miss LE links; a connected bonded LE entry
                        // for the same device marks it connected.
                        if (!d.IsConnected && LeConnected(d.Identity))
                        {
                            return d with { IsConnected = true };
                        }

                        return d;
                    })
                    .OrderBy(d => d.Identity.Name, StringComparer.CurrentCulture)
                    .ToList();
            }
        }
    }

    // Bonded LE audio devices the classic pairing list never reports. Left out once a matching
    // classic entry appears so the same headset is not listed twice.
    private IEnumerable<PairedDevice> LeOnlyDevices() =>
        LeAudioOnlyDevices.All
            .Where(d => _leBonds.Values.Any(b => b.Address == d.Address)
                        && !_devices.Values.Any(c =>
                            c.Identity.Address.Value == d.Address ||
                            string.Equals(c.Identity.DeviceId, d.DeviceId, StringComparison.OrdinalIgnoreCase)))
            .Select(d => new PairedDevice(
                new DeviceIdentity(d.DeviceId, d.Name, new BluetoothAddress(d.Address)),
                IsConnected: false,
                MajorClass: PairedDevice.AudioVideoMajorClass));

    /// <summary>True when a connected bonded LE entry matches the device's address, or its name
    /// and upper address bytes.</summary>
    private bool LeConnected(DeviceIdentity identity)
    {
        // A zero address is what OnAdded stores when none could be parsed, so it matches nothing.
        // Otherwise the upper test drops the low 16 bits. A device at 0x001122334455 matches a
        // connected bond at 0x00112233AABB with the same name, since both shift to 0x00112233.
        ulong address = identity.Address.Value;
        return address != 0 && _leBonds.Values.Any(b => b.IsConnected
            && (b.Address == address || (b.Address >> 16 == address >> 16 && b.Name == identity.Name)));
    }

    /// <summary>True once the initial enumeration batch has been delivered.</summary>
    public bool IsEnumerated { get; private set; }

    /// <summary>Raised whenever the known device set changes.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Starts watching paired devices.
    /// </summary>
    public void Start()
    {
        // A second Start does nothing while the classic watcher exists. Dispose clears the field,
        // so Start after Dispose creates fresh watchers.
        if (_watcher is not null)
        {
            return;
        }

        string pairedSelector = BluetoothDevice.GetDeviceSelectorFromPairingState(pairingState: true);

        try
        {
            // Association endpoints are requested so the Aep property keys above are filled in.
            _watcher = DeviceInformation.CreateWatcher(
                pairedSelector,
                new[] { IsConnectedKey, AddressKey, CodMajorKey },
                DeviceInformationKind.AssociationEndpoint);
        }
        catch (ArgumentException)
        {
            // The class-of-device property can be rejected. Retry with the
            // connectivity-only property set as a fallback.
            _watcher = DeviceInformation.CreateWatcher(
                pairedSelector,
                new[] { IsConnectedKey, AddressKey },
                DeviceInformationKind.AssociationEndpoint);
        }

        // Handlers are attached before Start so no event from the initial enumeration is missed.
        _watcher.Added += OnAdded;
        _watcher.Updated += OnUpdated;
        _watcher.Removed += OnRemoved;
        _watcher.EnumerationCompleted += OnEnumerationCompleted;
        _watcher.Start();

        // Edits to LeAudioOnlyDevices change what Devices returns, so they are forwarded as
        // Changed.
        LeAudioOnlyDevices.Changed += OnLeOnlyChanged;

        try
        {
            _leWatcher = DeviceInformation.CreateWatcher(
                BluetoothLEDevice.GetDeviceSelectorFromPairingState(pairingState: true),
                new[] { IsConnectedKey, AddressKey },
                DeviceInformationKind.AssociationEndpoint);
            _leWatcher.Added += OnLeAdded;
            _leWatcher.Updated += OnLeUpdated;
            _leWatcher.Removed += OnLeRemoved;
            _leWatcher.EnumerationCompleted += OnLeEnumerationCompleted;
            _leWatcher.Start();
        }
        catch (Exception ex) when (ex is ArgumentException or System.Runtime.InteropServices.COMException)
        {
            // The bonded LE watcher is an additional signal for pairings the classic selector does not
            // report. Without it, classic devices are still enumerated.
            _logger.LogInformation("Bonded LE watcher unavailable (0x{Result:X8})", ex.HResult);
            _leWatcher = null;
        }
    }

    private void OnLeOnlyChanged(object? sender, EventArgs e)
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnLeEnumerationCompleted(DeviceWatcher sender, object args)
    {
        // Raised after the flag is set, so listeners re-read Devices once all bonds are known.
        lock (_gate) _leEnumerated = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnLeAdded(DeviceWatcher sender, DeviceInformation info)
    {
        // The address property is preferred and the id suffix is the fallback. A bond with neither
        // is dropped, since every LE comparison is by address.
        ulong? address = ParseAddress(info.Properties.TryGetValue(AddressKey, out object? a) ? a as string : null)
                         ?? ParseAddressFromId(info.Id);
        if (address is null)
        {
            return;
        }
        // A missing or non-bool connection property counts as disconnected.
        bool connected = info.Properties.TryGetValue(IsConnectedKey, out object? c) && c is bool v && v;
        lock (_gate)
        {
            _leBonds[info.Id] = new LeBond(address.Value, info.Name, connected);
        }
        // A bond alters Devices only by marking a classic entry connected or by letting an LE-only
        // entry appear. Other bonds are stored without raising Changed.
        if (connected || LeAudioOnlyDevices.Find(address.Value) is not null)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnLeUpdated(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        bool changed = false;
        lock (_gate)
        {
            // Only changes of the connection flag for an already known bond are recorded. Name or
            // address updates, and ids never added, are ignored.
            if (_leBonds.TryGetValue(update.Id, out LeBond? previous)
                && update.Properties.TryGetValue(IsConnectedKey, out object? c) && c is bool connected
                && connected != previous.IsConnected)
            {
                _leBonds[update.Id] = previous with { IsConnected = connected };
                changed = true;
            }
        }

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnLeRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        bool changed;
        lock (_gate)
        {
            // Raised only if the removed bond could have shown in Devices, using the same test as
            // OnLeAdded.
            changed = _leBonds.Remove(update.Id, out LeBond? removed)
                      && (removed.IsConnected || LeAudioOnlyDevices.Find(removed.Address) is not null);
        }

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnAdded(DeviceWatcher sender, DeviceInformation info)
    {
        ulong? address = ParseAddress(info.Properties.TryGetValue(AddressKey, out object? a) ? a as string : null)
                         ?? ParseAddressFromId(info.Id);

        bool isConnected = info.Properties.TryGetValue(IsConnectedKey, out object? connected)
                           && connected is bool b && b;

        // Convert.ToInt32 accepts whatever numeric type the property arrives as. When the key was
        // not requested or is absent, the class stays null.
        int? codMajor = info.Properties.TryGetValue(CodMajorKey, out object? majorObj) && majorObj is not null
            ? Convert.ToInt32(majorObj, CultureInfo.InvariantCulture)
            : null;

        // An unparsed address becomes 0, which LeConnected treats as matching nothing.
        var device = new PairedDevice(
            new DeviceIdentity(info.Id, info.Name, new BluetoothAddress(address ?? 0)),
            isConnected,
            codMajor);

        bool noMatchingLeBond;
        lock (_gate)
        {
            _devices[info.Id] = device;
            // After LE enumeration completes, a device on the LE-only list that no bond matches is
            // taken off that list. A match is by address, or by name plus upper address bytes. The
            // removal runs after _gate is released.
            noMatchingLeBond = _leEnumerated && address is ulong resolved
                        && LeAudioOnlyDevices.Find(resolved) is not null
                        && !_leBonds.Values.Any(b => b.Address == resolved || (b.Address >> 16 == resolved >> 16 && b.Name == info.Name));
        }
        if (noMatchingLeBond)
        {
            LeAudioOnlyDevices.Remove(address!.Value);
        }
        // Changed is raised for every add, including a repeated add of a known id.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnUpdated(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        bool changed = false;
        lock (_gate)
        {
            // As in the LE handler, only the connection flag is taken from updates. Name, address
            // and class stay as first seen.
            if (_devices.TryGetValue(update.Id, out PairedDevice? device) &&
                update.Properties.TryGetValue(IsConnectedKey, out object? connected) &&
                connected is bool isConnected &&
                isConnected != device.IsConnected)
            {
                _devices[update.Id] = device with { IsConnected = isConnected };
                changed = true;
            }
        }

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        bool changed;
        lock (_gate)
        {
            // Only ids present in the map raise Changed.
            changed = _devices.Remove(update.Id);
        }

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnEnumerationCompleted(DeviceWatcher sender, object args)
    {
        // The initial list is now complete. Added events still arrive later for new pairings.
        IsEnumerated = true;
        _logger.LogInformation("Paired device enumeration completed ({Count} devices)", _devices.Count);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // "AA:BB:CC:DD:EE:FF" or "AABBCCDDEEFF" to ulong.
    internal static ulong? ParseAddress(string? text)
    {
        // Colons and dashes are removed, then exactly 12 hex digits are required.
        // "00:11:22:33:44:55" becomes "001122334455" and parses to 0x001122334455, while a
        // 10-digit or non-hex string yields null.
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        string hex = text.Replace(":", string.Empty).Replace("-", string.Empty);
        return hex.Length == 12 && ulong.TryParse(hex, NumberStyles.HexNumber, null, out ulong value)
            ? value
            : null;
    }

    // WinRT bonded-device IDs end with the peer address (e.g. "...-00:11:22:33:44:55").
    internal static ulong? ParseAddressFromId(string id)
    {
        // The pattern needs a dash followed by six colon-separated hex pairs at the very end of
        // the id. Only the captured pairs are passed to ParseAddress.
        Match match = DeviceAddressInId().Match(id);
        return match.Success ? ParseAddress(match.Groups[1].Value) : null;
    }

    [GeneratedRegex("-((?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2})$")]
    private static partial Regex DeviceAddressInId();

    public void Dispose()
    {
        // Unsubscribing first stops LeAudioOnlyDevices from calling into this instance after
        // disposal.
        LeAudioOnlyDevices.Changed -= OnLeOnlyChanged;
        // Interlocked.Exchange takes each watcher once, so repeated or concurrent Dispose calls
        // detach and stop it only one time.
        DeviceWatcher? leWatcher = Interlocked.Exchange(ref _leWatcher, null);
        if (leWatcher is not null)
        {
            leWatcher.Added -= OnLeAdded;
            leWatcher.Updated -= OnLeUpdated;
            leWatcher.Removed -= OnLeRemoved;
            leWatcher.EnumerationCompleted -= OnLeEnumerationCompleted;
            // Stop is called only in the running states Started and EnumerationCompleted. A
            // watcher in any other state is left as is.
            if (leWatcher.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)
            {
                leWatcher.Stop();
            }
        }
        DeviceWatcher? watcher = Interlocked.Exchange(ref _watcher, null);
        if (watcher is null)
        {
            return;
        }

        watcher.Added -= OnAdded;
        watcher.Updated -= OnUpdated;
        watcher.Removed -= OnRemoved;
        watcher.EnumerationCompleted -= OnEnumerationCompleted;
        if (watcher.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)
        {
            watcher.Stop();
        }
    }
}
