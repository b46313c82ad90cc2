/*
 * Pairs one device through Windows custom pairing and, when the system raises its set-members
 * event, pairs each admitted member by calling PairAsync again with member discovery off.
 * PairingSetPreparation holds members back until the primary result and the optional preparation
 * step are known. PairingSetDiscovery counts running callbacks so the primary call waits for them
 * to drain before it returns. Member ids are claimed in a shared set under a lock, and counters
 * feed the summary log.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace EncoDeck.Bluetooth.LeAudio;

/// <summary>
/// Discovers additional LE Coordinated Set members during Windows OS pairing.
///
/// Discovered members are exposed through <c>PairingSetMembersRequested</c>; every accepted member is
/// also paired. If a set callback fails, the pairing fails rather than falling back to explicit pairing.
/// </summary>
internal sealed class LeAudioSetPairing
{
    private readonly object _gate = new();
    /// <summary>
    /// Holds ids that are being paired or are already paired, guarded by _gate because set
    /// callbacks can overlap. A failed or abandoned member is removed so a later callback can retry
    /// it.
    /// </summary>
    private readonly HashSet<string> _claimed =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly ulong _primary;
    private readonly ulong _secondary;
    private readonly Action<string> _log;
    /// <summary>
    /// When set, members that are not yet paired wait until this step has run after a successful
    /// primary pairing.
    /// </summary>
    private readonly Func<CancellationToken, Task>? _prepareMembers;
    /// <summary>
    /// Updated with Interlocked from callbacks; _paired also stops further SetMember candidates,
    /// and the others only feed the summary log.
    /// </summary>
    private int _events, _paired, _rejected;
    /// <summary>
    /// Holds the first paired member's address, or 0 for none; it is set once by CompareExchange,
    /// so later members never overwrite it.
    /// </summary>
    private long _pairedMember;

    public LeAudioSetPairing(
        ulong primary,
        ulong secondary,
        Action<string> log,
        Func<CancellationToken, Task>? prepareMembers = null)
    {
        _primary = primary;
        _secondary = secondary;
        _log = log;
        _prepareMembers = prepareMembers;
    }

    public ulong? PairedMember
    {
        get
        {
            var value = Interlocked.Read(ref _pairedMember);
            return value == 0 ? null : (ulong)value;
        }
    }

    internal bool RequiresPreparation => _prepareMembers is not null;

    internal enum MemberKind
    {
        Rejected,
        AdvertisedPeer,
        SetMember,
    }

    /// <summary>
    /// Example with primary 0x1 and secondary 0x2: an LE-prefixed id whose text after the last '-'
    /// parses to 0x2 is AdvertisedPeer, one that parses to 0x3 is SetMember, and one that parses to
    /// 0x1 or to no address is Rejected.
    /// </summary>
    internal static MemberKind Classify(string id, ulong primary, ulong secondary)
    {
        if (!id.StartsWith("BluetoothLE#", StringComparison.OrdinalIgnoreCase))
        {
            return MemberKind.Rejected;
        }

        var separator = id.LastIndexOf('-');
        if (separator < 0
            || !TryParseAddress(id.AsSpan(separator + 1), out var address)
            || address == primary)
        {
            return MemberKind.Rejected;
        }

        return address == secondary && secondary != primary
            ? MemberKind.AdvertisedPeer
            : MemberKind.SetMember;
    }

    /// <summary>
    /// Accepts only the 17-character form of six two-digit hex bytes separated by colons, in either
    /// letter case, and folds the twelve digits into a 48-bit value, most significant first.
    /// </summary>
    private static bool TryParseAddress(ReadOnlySpan<char> text, out ulong address)
    {
        address = 0;
        if (text.Length is not 17)
        {
            return false;
        }

        for (var i = 0; i < 17; i++)
        {
            var c = text[i];
            if (i % 3 == 2)
            {
                if (c is not ':')
                {
                    return false;
                }

                continue;
            }

            // OR-ing with 32 lowercases ASCII letters, so 'A' through 'F' map to 10 through 15
            // like their lowercase forms.
            var nibble = c is >= '0' and <= '9'
                ? c - '0'
                : ((c | 32) is >= 'a' and <= 'f'
                    ? (c | 32) - 'a' + 10
                    : -1);
            if (nibble < 0)
            {
                return false;
            }

            // Each digit shifts the value left four bits: "0A:1B:..." yields 0x0, then 0xA, then
            // 0xA1, then 0xA1B, and so on.
            address = (address << 4) | (uint)nibble;
        }

        return address is not 0;
    }

    // Snapshot the projected set before crossing an await boundary. The collection RCO may be recycled.
    internal static T[] SnapshotByIndex<T>(IReadOnlyList<T> members)
    {
        var values = new T[members.Count];
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = members[i];
        }

        return values;
    }

    /// <summary>
    /// Pairs one device with ConfirmOnly and returns the Windows status; with discoverMembers true
    /// it also returns only after set callbacks have drained. Throws InvalidOperationException
    /// wrapping the first callback fault, or a cancellation exception when ct fires.
    /// </summary>
    public async Task<DevicePairingResultStatus> PairAsync(
        DeviceInformationPairing pairing,
        DevicePairingProtectionLevel level,
        CancellationToken ct,
        bool discoverMembers = true)
    {
        var custom = pairing.Custom;
        var discovery = new PairingSetDiscovery();
        var preparation = new PairingSetPreparation();
        Exception? callbackError = null;
        // When false, no set callback is subscribed and the method returns right after the primary
        // pairing and the preparation step.
        var supported = discoverMembers
            && ApiInformation.IsEventPresent(
                "Windows.Devices.Enumeration.DeviceInformationCustomPairing",
                "PairingSetMembersRequested");

        custom.PairingRequested += Accept;
        if (supported)
        {
            custom.PairingSetMembersRequested += OnSetMembersRequested;
        }
        else if (discoverMembers)
        {
            _log("SET API unavailable; explicit LE address fallback remains enabled");
        }

        void Accept(
            DeviceInformationCustomPairing s,
            DevicePairingRequestedEventArgs a)
        {
            if (!ct.IsCancellationRequested
                && a.PairingKind == DevicePairingKinds.ConfirmOnly)
            {
                a.Accept();
            }
        }

        void OnSetMembersRequested(
            DeviceInformationCustomPairing sender,
            DevicePairingSetMembersRequestedEventArgs args)
        {
            // Returns null once discovery is closed, so callbacks after the wait window are
            // ignored; otherwise the token keeps the drain wait open until it is disposed.
            var callback = discovery.TryEnter();
            if (callback is null)
            {
                return;
            }

            _ = ProcessSetMembersAsync(args, callback);
        }

        async Task ProcessSetMembersAsync(
            DevicePairingSetMembersRequestedEventArgs args,
            IDisposable callback)
        {
            var stage = "read-discovery-status";
            try
            {
                Interlocked.Increment(ref _events);
                _log($"SET discovery={args.Status}; members={args.PairingSetMembers.Count}");
                // Only completed or partially completed protocol discovery carries members to
                // pair; any other status ends this callback.
                if (args.Status is not (
                    DevicePairingAddPairingSetMemberStatus.SetDiscoveryCompletedByProtocol or
                    DevicePairingAddPairingSetMemberStatus.SetDiscoveryPartiallyCompletedByProtocol))
                {
                    return;
                }

                stage = "snapshot-members-by-index";
                var snapshot = SnapshotByIndex(args.PairingSetMembers);
                _log($"SET indexed member snapshot ready; count={snapshot.Length}");
                for (var index = 0; index < snapshot.Length; index++)
                {
                    var member = snapshot[index];
                    ct.ThrowIfCancellationRequested();
                    stage = "read-member-id";
                    var id = member.Id;

                    // A SetMember is skipped once any member has paired in this instance, while
                    // the advertised peer is still tried.
                    var kind = Classify(id, _primary, _secondary);
                    if (kind is MemberKind.Rejected
                        || kind is MemberKind.SetMember
                            && Volatile.Read(ref _paired) > 0)
                    {
                        Interlocked.Increment(ref _rejected);
                        _log("SET ignored member: " +
                            (kind is MemberKind.Rejected
                                ? "not an LE earbud of this set"
                                : "the other earbud is already paired"));
                        continue;
                    }

                    _log(kind is MemberKind.AdvertisedPeer
                        ? "SET member is the advertised peer"
                        : "SET member differs from the advertised peer address; "
                            + "accepted as discovered by the set protocol");

                    // Claiming under the lock means two overlapping callbacks that report the same
                    // id pair it only once; the second sees the claim and skips it.
                    lock (_gate)
                    {
                        if (!_claimed.Add(id))
                        {
                            continue;
                        }
                    }

                    stage = "read-member-pairing";
                    var childPairing = member.Pairing;
                    var alreadyPaired = childPairing.IsPaired;
                    _log($"SET expected peer admitted; alreadyPaired={alreadyPaired}");
                    // Members that are already paired need no preparation; the others wait for the
                    // primary's outcome so they are not paired before the primary LE transport is
                    // prepared.
                    if (_prepareMembers is not null && !alreadyPaired)
                    {
                        stage = "wait-primary-preparation";
                        _log("SET member waiting for primary LE transport preparation");
                        // False means the primary did not pair, or preparation failed or was
                        // stopped; the claim is released and the remaining members are abandoned.
                        if (!await preparation.WaitAsync(ct).ConfigureAwait(false))
                        {
                            lock (_gate)
                            {
                                _claimed.Remove(id);
                            }
                            break;
                        }
                    }

                    stage = "pair-member";
                    // The recursive call passes discoverMembers false, so the child pairing
                    // neither subscribes to set events nor runs the preparation step.
                    var result = alreadyPaired
                        ? DevicePairingResultStatus.AlreadyPaired
                        : await PairAsync(
                                childPairing,
                                level,
                                ct,
                                discoverMembers: false)
                            .ConfigureAwait(false);
                    // Another pairing of the device is already running, so this waits for that
                    // pairing's outcome instead of reporting failure.
                    if (result is DevicePairingResultStatus.OperationAlreadyInProgress)
                    {
                        var memberAddress = await MemberAddressAsync(id).ConfigureAwait(false);
                        result = await LeAudioPairing
                            .WaitForExistingPairingAsync(memberAddress, ct, _log)
                            .ConfigureAwait(false);
                    }

                    if (result is DevicePairingResultStatus.Paired
                        or DevicePairingResultStatus.AlreadyPaired)
                    {
                        Interlocked.Increment(ref _paired);
                        // Records the address only if none is stored yet; it comes from the device
                        // object, or from the id suffix when that lookup yields nothing or fails.
                        Interlocked.CompareExchange(
                            ref _pairedMember,
                            (long)await MemberAddressAsync(id).ConfigureAwait(false),
                            0);
                    }
                    else
                    {
                        lock (_gate)
                        {
                            _claimed.Remove(id);
                        }
                    }
                    _log($"SET expected peer result={result}");
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Preserve the callback fault for the parent pairing task.
                Interlocked.CompareExchange(ref callbackError, ex, null);
                _log($"SET callback failed: stage={stage}; {ex.GetType().Name}; "
                    + $"HRESULT=0x{ex.HResult:X8}; stack={ex.StackTrace}");
            }
            finally
            {
                callback.Dispose();
            }
        }

        try
        {
            var result = await custom
                .PairAsync(DevicePairingKinds.ConfirmOnly, level)
                .AsTask(ct)
                .ConfigureAwait(false);
            var status = result.Status;

            if (discoverMembers)
            {
                // Runs the preparation step only after a paired or already-paired primary, then
                // releases waiting members with that outcome; a fault thrown by the preparation
                // step ends this call.
                await preparation.CompleteAsync(
                    status is DevicePairingResultStatus.Paired
                        or DevicePairingResultStatus.AlreadyPaired,
                    _prepareMembers,
                    ct).ConfigureAwait(false);
            }

            if (supported)
            {
                _log($"SET primary pairing returned {status}; waiting for discovery callback "
                    + "and member completion");
                // Waits up to 30 seconds for the first set callback, then closes discovery and
                // waits until every callback that did enter has finished.
                var received = await discovery
                    .WaitAndCloseAsync(TimeSpan.FromSeconds(30), ct)
                    .ConfigureAwait(false);
                _log(received
                    ? "SET callback processing drained"
                    : "SET no callback within discovery window; callbacks closed before explicit fallback");
            }

            ct.ThrowIfCancellationRequested();
            // Cancellation takes precedence over a captured callback fault; otherwise the first
            // fault is surfaced, so the caller does not start an explicit fallback on top of it.
            if (callbackError is not null)
            {
                throw new InvalidOperationException(
                    "Windows set-member pairing did not finish cleanly; stopped without overlapping "
                    + "explicit fallback.",
                    callbackError);
            }

            return status;
        }
        finally
        {
            // Stop releases any member still waiting with false, and Close turns away callbacks
            // that arrive after this call returns.
            preparation.Stop();
            discovery.Close();
            custom.PairingRequested -= Accept;
            if (supported)
            {
                custom.PairingSetMembersRequested -= OnSetMembersRequested;
            }
        }
    }

    private static async Task<ulong> MemberAddressAsync(string id)
    {
        try
        {
            using var device = await BluetoothLEDevice.FromIdAsync(id);
            if (device is not null)
            {
                return device.BluetoothAddress;
            }
        }
        catch (Exception ex) when (
            ex is ArgumentException or
                System.Runtime.InteropServices.COMException)
        {
        }

        // The device id itself still carries the address.
        var separator = id.LastIndexOf('-');
        return separator >= 0 && TryParseAddress(id.AsSpan(separator + 1), out var address)
            ? address
            : 0;
    }

    public void LogSummary() => _log(
        $"SET summary: events={Volatile.Read(ref _events)}; " +
        $"expectedPeerPaired={Volatile.Read(ref _paired)}; " +
        $"ignored={Volatile.Read(ref _rejected)}; synchronization=unverified");
}
