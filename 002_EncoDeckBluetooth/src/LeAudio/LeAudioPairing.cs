/*
 * Moves a pair of earbuds from Classic Bluetooth to LE Audio and back, and switches the Windows
 * audio transport between the two. SwitchToLeAudioAsync asks the caller's delegates to disable
 * multipoint and request LE/BR mode. It then watches the primary's pairing-mode advertisement to
 * learn the other earbud's address, removes every old bond and waits for Windows to drop the old
 * device nodes. Next it bonds the primary and then the secondary over LE, and waits for the links
 * and an LE render endpoint. SwitchTransportAsync, serialized by a static gate, changes the
 * transport preference, restarts the Bluetooth audio service when needed and restores the default
 * output, while RemoveLeAudioAsync undoes the LE bonds. The static KnownSecondaryAddresses map
 * carries the learned peer address into later bond lookups, and all diagnostics append to one
 * temp-folder log.
 */
namespace EncoDeck.Bluetooth.LeAudio;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Privacy;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Enumeration.Pnp;
using Windows.Foundation;
using Windows.Storage.Streams;

// Moves a pair of earbuds between Classic Bluetooth and LE Audio: re-pairs both earbuds over LE, removes the
// Classic bond and switches Windows' audio transport.
public static class LeAudioPairing
{
    /// <summary>
    /// Manufacturer data under this company ID is the only advertisement payload searched for the
    /// other earbud's address; entries under other IDs are ignored.
    /// </summary>
    public const ushort SecondaryAddressCompanyId = 0xBF0D;
    /// <summary>
    /// Attempts per PairLeAsync call; the primary can get a second PairLeAsync call, so it may see
    /// up to ten attempts in total.
    /// </summary>
    private const int PairAttempts = 5;
    /// <summary>
    /// HResult matched against exceptions from a pairing attempt; a match moves on to the next
    /// attempt instead of ending the whole call.
    /// </summary>
    private const int IllegalMethodCall = unchecked((int)0x8000000E);
    /// <summary>
    /// AEP property key requested in bond queries so each bond's container GUID can be used to
    /// group both earbuds.
    /// </summary>
    private const string AepContainerId = "System.Devices.Aep.ContainerId";

    /// <summary>
    /// How long WaitForPairingModeAsync waits for a connectable advertisement from the primary
    /// before it reports that pairing mode was never seen.
    /// </summary>
    private static readonly TimeSpan PairingModeTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Second wait, started only after the connectable advertisement, for manufacturer data that
    /// yields a valid peer address.
    /// </summary>
    private static readonly TimeSpan ScanResponseWait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Process-wide map from primary address to the other earbud's address. It is written when the
    /// advertisement or set discovery reveals the peer, and read by FindSecondaryBondsAsync as its
    /// exact-address fallback. Entries are overwritten but never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<ulong, ulong> KnownSecondaryAddresses = new();
    /// <summary>
    /// Single-slot semaphore so only one SwitchTransportAsync runs at a time in the process;
    /// SwitchToLeAudioAsync and RemoveLeAudioAsync do not take it.
    /// </summary>
    private static readonly SemaphoreSlim TransportSwitchGate = new(1, 1);
    /// <summary>
    /// Default total retry window for ReportLeTransportAsync when the caller passes no timeout.
    /// </summary>
    private static readonly TimeSpan LeTransportReportTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Pause after a successful LE transport report, before secondary pairing continues.
    /// </summary>
    private static readonly TimeSpan TwsBondSyncSettle = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Upper bound on polling for old device nodes to disappear; when it expires, the switch aborts
    /// with TimeoutException.
    /// </summary>
    private static readonly TimeSpan NodeRemovalTimeout = TimeSpan.FromSeconds(40);
    /// <summary>
    /// Extra delay after the old nodes are gone, before any new pairing starts.
    /// </summary>
    private static readonly TimeSpan NodeRemovalSettle = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Fixed file in the user's temp folder that Log appends to; the path is recomputed on each
    /// access.
    /// </summary>
    public static string DiagnosticLogPath => Path.Combine(Path.GetTempPath(), "enco-leaudio.log");

    /// <summary>
    /// Appends one line stamped with local time in round-trip (O) format. Only IO and access
    /// failures are swallowed; other exceptions still reach the caller.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            File.AppendAllText(DiagnosticLogPath, $"{DateTime.Now:O} {message}{Environment.NewLine}");
        }
        catch (IOException)
        {
            // Diagnostics must never turn a successful pair into a failure.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Reads the other earbud's address from manufacturer data. Bytes 2 to 7 form a little-endian
    /// 48-bit address, and bytes 0 and 1 are not read. The loop starts at byte 7 so that byte ends
    /// up most significant: bytes 11 22 33 44 55 66 at offsets 2 to 7 give 0x665544332211. Data
    /// shorter than 8 bytes yields false, with secondary set to 0.
    /// </summary>
    public static bool TryParseSecondaryAddress(ulong primary, ReadOnlySpan<byte> data, out ulong secondary)
    {
        secondary = 0;
        if (data.Length < 8)
        {
            return false;
        }

        ulong candidate = 0;
        for (var i = 7; i >= 2; i--)
        {
            candidate = (candidate << 8) | data[i];
        }

        // Rejects the primary's own address and any candidate whose upper three bytes differ from
        // the primary's. For primary 0x665544AABBCC, 0x665544332211 is accepted but 0x775544332211
        // is rejected.
        if (candidate == primary || (candidate >> 24) != (primary >> 24))
        {
            return false;
        }

        secondary = candidate;
        return true;
    }

    /// <summary>
    /// Snapshots the LE bond and connection state of both earbuds, the Classic bond and the current
    /// audio endpoints. Every device opened here is disposed before returning, so callers only get
    /// plain flags. An ambiguous secondary match from FindSecondaryBondsAsync propagates as
    /// InvalidOperationException.
    /// </summary>
    public static async Task<LeAudioBondState> GetStateAsync(ulong primary, CancellationToken cancellationToken = default)
    {
        BluetoothLEDevice? primaryDevice = null;
        BluetoothDevice? classic = null;
        List<BluetoothLEDevice> secondaries = [];
        try
        {
            primaryDevice = await OpenLeAsync(primary, cancellationToken).ConfigureAwait(false);
            classic = await OpenClassicAsync(primary, cancellationToken).ConfigureAwait(false);
            bool primaryBonded = await LeAudioLink.IsBondedAsync(primary, cancellationToken).ConfigureAwait(false);
            // The name used to find the secondary comes from PairName, which prefers the Classic
            // device name.
            secondaries = await FindSecondaryBondsAsync(primary, PairName(primary, classic, primaryDevice), cancellationToken).ConfigureAwait(false);
            LeAudioEndpointInspection? endpoints = null;
            try
            {
                endpoints = await LeAudioClassicAudioEndpoint.InspectAsync(primary, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not (OperationCanceledException or OutOfMemoryException))
            {
                // An endpoint inspection failure becomes an Unknown endpoint state carrying the
                // error message, so the rest of the snapshot is still returned; cancellation and
                // out-of-memory still propagate.
                Log($"Audio endpoint inspection failed: 0x{e.HResult:X8}");
                endpoints = new(LeAudioAudioEndpointState.Unknown, null, null, null, e.Message);
            }
            // SecondaryBonded is true when at least one peer bond was found. ClassicBonded comes
            // from the Classic device's pairing state and is false when that device could not be
            // opened.
            return new(
                primaryBonded,
                primaryDevice?.ConnectionStatus == BluetoothConnectionStatus.Connected,
                secondaries.Count > 0,
                classic?.DeviceInformation.Pairing.IsPaired ?? false)
            {
                SecondaryConnected = secondaries.Any(d => d.ConnectionStatus == BluetoothConnectionStatus.Connected),
                AudioEndpoints = endpoints,
            };
        }
        finally
        {
            foreach (BluetoothLEDevice secondary in secondaries)
            {
                secondary.Dispose();
            }
            classic?.Dispose();
            primaryDevice?.Dispose();
        }
    }

    /// <summary>
    /// Order matters. Multipoint must be confirmed off, then LE/BR mode and the transport
    /// preference are requested. The pairing-mode advertisement, with the peer address, must be
    /// seen before any bond is removed, and only then are the old bonds replaced. Expected failures
    /// come back as outcomes. TimeoutException from node cleanup or pairing, and
    /// InvalidOperationException from unpairing or an ambiguous peer, propagate.
    /// </summary>
    public static async Task<LeAudioPairingResult> SwitchToLeAudioAsync(
        ulong primary,
        IProgress<LeAudioPairingStage>? progress,
        CancellationToken cancellationToken,
        Func<bool, CancellationToken, Task<CommandResult>>? setLeBrSwitch = null,
        Func<CancellationToken, Task<CommandResult>>? disableMultipoint = null,
        bool useSetPairing = true,
        Action<string>? diagnosticLog = null,
        Func<CancellationToken, Task<CommandResult>>? reportLeTransport = null)
    {
        // Every step is written both to the temp-file log and to the caller's optional sink.
        Action<string> log = message =>
        {
            Log(message);
            diagnosticLog?.Invoke(message);
        };
        cancellationToken.ThrowIfCancellationRequested();
        using IDisposable pairingOperation = LeAudioLink.BeginPairingOperation(primary);

        progress?.Report(LeAudioPairingStage.DisablingMultipoint);
        CommandResult multipoint;
        try
        {
            // A null delegate yields CommandResult.NotConnected and a throwing delegate yields
            // Failed; in every case the method continues only if IsSuccess holds.
            multipoint = disableMultipoint is null ? CommandResult.NotConnected : await disableMultipoint(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not (OperationCanceledException or OutOfMemoryException))
        {
            log($"Disabling multipoint threw: 0x{e.HResult:X8}");
            multipoint = new(CommandStatus.Failed);
        }

        cancellationToken.ThrowIfCancellationRequested();
        log($"Disable multipoint before LE Audio: {multipoint.Status}; confirmed={multipoint.IsSuccess}");
        // Stopping here happens before any bond or preference has been changed.
        if (!multipoint.IsSuccess)
        {
            return new(LeAudioPairingOutcome.MultipointNotDisabled, multipoint.Status.ToString());
        }

        var withoutLeBrSwitch = false;
        if (setLeBrSwitch is not null)
        {
            try
            {
                CommandResult brSwitch = await setLeBrSwitch(true, cancellationToken).ConfigureAwait(false);
                // Only a NoAck reply marks the earbuds as not having taken the LE/BR request,
                // which later enables the LE transport report before secondary pairing. A throw
                // leaves the flag false, and the switch continues.
                withoutLeBrSwitch = brSwitch.Status == CommandStatus.NoAck;
                log($"LE/BR mode request: {brSwitch.Status}; confirmed={brSwitch.IsSuccess}");
            }
            catch (Exception e) when (e is not (OperationCanceledException or OutOfMemoryException))
            {
                log($"LE/BR mode request threw: 0x{e.HResult:X8}");
            }
        }

        // The preference is written only when it currently reads Classic, and any other value is
        // left as is. COM or cast failures are logged and do not stop pairing.
        if (WindowsAudioTransport.ReadPreference() == AudioTransportPreference.Classic)
        {
            try
            {
                WindowsAudioTransport.SetPreference(AudioTransportPreference.LeAudio);
                log("Windows audio preference set to LE Audio (applies at the next service start)");
            }
            catch (Exception e) when (e is COMException or InvalidCastException)
            {
                log($"Setting the Windows audio preference failed: 0x{e.HResult:X8}");
            }
        }

        progress?.Report(LeAudioPairingStage.WaitingForPairingMode);
        // Fixed three-second pause before the scanner starts watching for the primary's
        // pairing-mode advertisement.
        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
        PairingAdvert? advert = await WaitForPairingModeAsync(primary, cancellationToken).ConfigureAwait(false);
        if (advert is null)
        {
            return new(LeAudioPairingOutcome.PairingModeNotSeen);
        }

        // Nothing has been unpaired yet, so returning here without the peer address leaves the
        // Classic bond intact.
        if (advert.Secondary is null)
        {
            return new(LeAudioPairingOutcome.PairingFailed, "The other earbud's identity was not advertised; existing pairings were kept.");
        }

        // Recorded before removal so that FindSecondaryBondsAsync can match the peer by exact
        // address even when no container links it to the primary.
        KnownSecondaryAddresses[primary] = advert.Secondary.Value;
        log($"pairing mode: secondary={(advert.Secondary is { } s ? new BluetoothAddress(s).ToRedactedString() : "none")}");

        var transportReportAttempted = false;
        // Held until the finally block, or released earlier by ReportBeforeSecondaryAsync just
        // before it sends the LE transport report.
        IDisposable pairingChange = LeAudioLink.BeginPairingChange(primary);
        try
        {
            // MarkPreferred runs before unpairing, inside the pairing-change scope.
            LeAudioLink.MarkPreferred(primary);

            progress?.Report(LeAudioPairingStage.RemovingPairings);
            await RemoveAllAsync(primary, cancellationToken).ConfigureAwait(false);
            progress?.Report(LeAudioPairingStage.WaitingForCleanup);
            // Waits on the BTH prefix, which also matches BTHLE instance IDs, so both Classic and
            // LE nodes of the primary and the advertised peer must vanish. A timeout throws and
            // ends the switch after the old bonds are already gone.
            await WaitForNodesRemovedAsync(primary, "BTH", cancellationToken, advert.Secondary).ConfigureAwait(false);

            // Set pairing gets the pre-secondary report callback only when the earbuds did not
            // acknowledge LE/BR mode and a reporter was supplied.
            Func<CancellationToken, Task>? reportBeforeSecondary = withoutLeBrSwitch && reportLeTransport is not null ? ReportBeforeSecondaryAsync : null;
            LeAudioSetPairing? setPairing = useSetPairing ? new LeAudioSetPairing(primary, advert.Secondary.Value, log, reportBeforeSecondary) : null;
            log("LE pairing strategy: " + (useSetPairing ? "Windows set discovery + explicit peer fallback" : "legacy explicit addresses"));

            progress?.Report(LeAudioPairingStage.PairingPrimary);
            log("pairing primary");
            // Each PairLeAsync call makes up to five attempts. If the first call does not end
            // Paired or AlreadyPaired, one more call follows after two seconds.
            DevicePairingResultStatus status = await PairLeAsync(primary, cancellationToken, setPairing, log).ConfigureAwait(false);
            if (status is not (DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired))
            {
                log($"primary failed ({status}), retrying once");
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
                status = await PairLeAsync(primary, cancellationToken, setPairing, log).ConfigureAwait(false);
            }

            setPairing?.LogSummary();
            // A success status alone is not enough: the bond must also be visible through
            // LeAudioLink.IsBondedAsync. Otherwise the switch reports PairingFailed with the
            // status text.
            bool primaryBonded = status is (DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired)
                && await LeAudioLink.IsBondedAsync(primary, cancellationToken).ConfigureAwait(false);
            log($"primary status: {status} bonded={primaryBonded}");
            if (!primaryBonded)
            {
                return new(LeAudioPairingOutcome.PairingFailed, status.ToString());
            }

            if (advert.Secondary is not { } peerAddress)
            {
                return new(LeAudioPairingOutcome.PrimaryOnly, "secondary address not advertised");
            }

            // A member bonded through set discovery supersedes the advertised peer address.
            ulong secondaryAddress = peerAddress;
            if (setPairing?.PairedMember is { } member && member != secondaryAddress)
            {
                log($"secondary bonded by set discovery at {new BluetoothAddress(member)} (advertised {new BluetoothAddress(secondaryAddress)})");
                secondaryAddress = member;
                KnownSecondaryAddresses[primary] = member;
            }

            // Polls up to 20 times at 500 ms, about ten seconds, for the primary's LE link. Giving
            // up is not an error, and secondary pairing goes ahead anyway.
            for (var peerAttempt = 0; peerAttempt < 20; peerAttempt++)
            {
                if (await LeAudioLink.IsConnectedAsync(primary, cancellationToken).ConfigureAwait(false))
                {
                    break;
                }
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
            }

            // If the secondary is not already bonded, the LE transport report is sent now. The
            // transportReportAttempted flag keeps it from running twice when set pairing has
            // already called it.
            if (withoutLeBrSwitch && reportLeTransport is not null
                && !await IsLeBondedAsync(secondaryAddress, cancellationToken).ConfigureAwait(false))
            {
                await ReportBeforeSecondaryAsync(cancellationToken).ConfigureAwait(false);
            }

            progress?.Report(LeAudioPairingStage.PairingSecondary);
            bool secondaryBonded = await IsLeBondedAsync(secondaryAddress, cancellationToken).ConfigureAwait(false);
            // Starts as AlreadyPaired so a secondary already bonded through set discovery reports
            // success without another pairing call.
            DevicePairingResultStatus secondaryStatus = DevicePairingResultStatus.AlreadyPaired;
            if (secondaryBonded)
            {
                log("Secondary already bonded; skipping explicit pairing");
            }
            else
            {
                log($"Secondary not yet bonded; pairing secondary {new BluetoothAddress(secondaryAddress)} explicitly");
                // No set-pairing helper is passed, so the secondary is paired by its address
                // alone.
                secondaryStatus = await PairLeAsync(secondaryAddress, cancellationToken, null, log).ConfigureAwait(false);
                secondaryBonded = secondaryStatus is (DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired)
                    && await IsLeBondedAsync(secondaryAddress, cancellationToken).ConfigureAwait(false);
                log($"secondary status: {secondaryStatus} bonded={secondaryBonded}");
            }

            if (!secondaryBonded)
            {
                // One retry after three seconds. If it also fails, the result is PrimaryOnly and
                // the primary's LE bond stays in place.
                await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
                log($"secondary retry {new BluetoothAddress(secondaryAddress)}");
                secondaryStatus = await PairLeAsync(secondaryAddress, cancellationToken, null, log).ConfigureAwait(false);
                secondaryBonded = secondaryStatus is (DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired)
                    && await IsLeBondedAsync(secondaryAddress, cancellationToken).ConfigureAwait(false);
                log($"secondary retry status: {secondaryStatus} bonded={secondaryBonded}");
            }

            if (!secondaryBonded)
            {
                return new(LeAudioPairingOutcome.PrimaryOnly, secondaryStatus.ToString());
            }

            progress?.Report(LeAudioPairingStage.WaitingForLinks);
            // Both bonds exist at this point. The connection wait is capped at 15 seconds and only
            // decides the classification and whether the endpoint work runs.
            bool bothConnected = await WaitForBothLinksAsync(primary, secondaryAddress, cancellationToken).ConfigureAwait(false);
            log($"LE pair complete: both bonded=true; both ACL connected={bothConnected}; audio streaming unverified");

            // The primary is dropped from the LE-only device list once both earbuds are bonded.
            LeAudioOnlyDevices.Remove(primary);
            // BlockedLeLinks stays when the links never came up, and ClassifyOutcome then returns
            // PairedWaitingForLinks regardless.
            LeAudioEndpointResult endpoint = new(LeAudioEndpointOutcome.BlockedLeLinks);
            if (bothConnected)
            {
                try
                {
                    log("Waiting up to 30 seconds for the LE Audio render endpoint");
                    // Waits up to 30 seconds for an LE render endpoint. If none appears and the
                    // service can be restarted, it restarts while GATT sessions hold the links,
                    // then waits once more without checking the result. SuppressAsync then reports
                    // what it finds.
                    if (!await WaitForAudioAsync(primary, true, cancellationToken).ConfigureAwait(false) && WindowsAudioTransport.CanRestartService)
                    {
                        log("No LE Audio endpoint: restarting the Bluetooth audio service");
                        progress?.Report(LeAudioPairingStage.ChangingWindowsAudio);
                        using (await HoldLeLinksAsync(primary, cancellationToken).ConfigureAwait(false))
                        {
                            await WindowsAudioTransport.RestartServiceAsync(cancellationToken).ConfigureAwait(false);
                            await WaitForAudioAsync(primary, true, cancellationToken).ConfigureAwait(false);
                        }
                    }

                    // SuppressAsync's outcome and inspection drive ClassifyOutcome. Its
                    // exceptions, other than cancellation and out-of-memory, become a Failed
                    // endpoint result.
                    endpoint = await LeAudioClassicAudioEndpoint.SuppressAsync(primary, true, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e) when (e is not (OperationCanceledException or OutOfMemoryException))
                {
                    log($"Classic audio endpoint suppression failed: 0x{e.HResult:X8}");
                    endpoint = new(LeAudioEndpointOutcome.Failed, e.Message);
                }
            }

            log($"Classic audio endpoint: {endpoint.Outcome}; {endpoint.Detail}");
            return new(ClassifyOutcome(bothConnected, endpoint), endpoint.Detail, endpoint.Inspection);
        }
        finally
        {
            pairingChange.Dispose();
        }

        // Used when the earbuds did not acknowledge the LE/BR request. It waits for the primary's
        // LE bond to be published, then sends the LE transport report before the secondary is
        // paired. It can be invoked by set pairing or directly, and the flag set before reporting
        // makes every later call return at once.
        async Task ReportBeforeSecondaryAsync(CancellationToken ct)
        {
            if (transportReportAttempted || !withoutLeBrSwitch || reportLeTransport is null)
            {
                return;
            }

            Stopwatch bondWait = Stopwatch.StartNew();
            // Polls every 250 ms. After ten seconds without a published bond it throws
            // TimeoutException, so secondary pairing never starts against an unpublished primary
            // bond.
            while (!await LeAudioLink.IsBondedAsync(primary, ct).ConfigureAwait(false))
            {
                if (bondWait.Elapsed >= TimeSpan.FromSeconds(10))
                {
                    throw new TimeoutException("Primary LE bond was not published; secondary pairing was not started.");
                }

                await Task.Delay(TimeSpan.FromMilliseconds(250), ct).ConfigureAwait(false);
            }

            transportReportAttempted = true;
            // The pairing-change scope ends before the report is sent.
            pairingChange.Dispose();
            progress?.Report(LeAudioPairingStage.ReportingLeTransport);
            log("Preparing primary LE control before secondary pairing (including Windows set members)");
            // The settle pause runs only after a successful report; a failed or timed-out report
            // still lets secondary pairing continue.
            if (await ReportLeTransportAsync(reportLeTransport, log, ct).ConfigureAwait(false))
            {
                await Task.Delay(TwsBondSyncSettle, ct).ConfigureAwait(false);
            }

            // The stage is reported again so progress returns to PairingSecondary after the
            // reporting stage.
            progress?.Report(LeAudioPairingStage.PairingSecondary);
        }
    }

    /// <summary>
    /// Maps link and endpoint results to an outcome, checking in this order: links, missing
    /// inspection, missing LE render, a missing render outcome, residual Classic
    /// audio, then the suppression outcome. Links up, LE render present, no residual Classic audio
    /// and outcome AlreadyLeAudioOnly give Paired; the same inputs with outcome Failed give
    /// PairedWithClassicAudio.
    /// </summary>
    public static LeAudioPairingOutcome ClassifyOutcome(bool bothConnected, LeAudioEndpointResult? endpoint)
    {
        if (!bothConnected)
        {
            return LeAudioPairingOutcome.PairedWaitingForLinks;
        }

        // Without an inspection nothing shows that the Classic endpoint was handled, so the
        // outcome assumes Classic audio remains.
        if (endpoint?.Inspection is null)
        {
            return LeAudioPairingOutcome.PairedWithClassicAudio;
        }

        if (!endpoint.Inspection.LeAudioRenderPresent)
        {
            return LeAudioPairingOutcome.PairedButLeAudioEndpointMissing;
        }

        if (endpoint.Outcome is LeAudioEndpointOutcome.BlockedLeAudioEndpointMissing)
        {
            return LeAudioPairingOutcome.PairedButLeAudioEndpointMissing;
        }

        // Residual Classic audio outranks a successful suppression outcome.
        if (endpoint.Inspection.HasResidualClassicAudio)
        {
            return LeAudioPairingOutcome.PairedWithClassicAudio;
        }

        return endpoint.Outcome is LeAudioEndpointOutcome.Disabled or LeAudioEndpointOutcome.AlreadyLeAudioOnly
            ? LeAudioPairingOutcome.Paired
            : LeAudioPairingOutcome.PairedWithClassicAudio;
    }

    /// <summary>
    /// Waits on the static gate so overlapping transport switches run one after another.
    /// Cancellation while waiting throws before the gate is taken, so Release only runs after a
    /// successful WaitAsync.
    /// </summary>
    public static async Task<LeAudioPairingResult> SwitchTransportAsync(
        ulong primary,
        bool toLeAudio,
        IProgress<LeAudioPairingStage>? progress,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task>? reconnectClassic = null,
        bool makeDefault = false)
    {
        await TransportSwitchGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await SwitchTransportCoreAsync(primary, toLeAudio, progress, reconnectClassic, makeDefault, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            TransportSwitchGate.Release();
        }
    }

    private static async Task<LeAudioPairingResult> SwitchTransportCoreAsync(
        ulong primary,
        bool toLeAudio,
        IProgress<LeAudioPairingStage>? progress,
        Func<CancellationToken, Task>? reconnectClassic,
        bool makeDefault,
        CancellationToken cancellationToken)
    {
        // Requires the primary LE bond, a secondary LE bond and the Classic bond; anything less
        // returns NotSetUp with nothing changed.
        LeAudioBondState state = await GetStateAsync(primary, cancellationToken).ConfigureAwait(false);
        if (!state.PrimaryBonded || !state.SecondaryBonded || !state.ClassicBonded)
        {
            return new(LeAudioPairingOutcome.NotSetUp);
        }

        // Most paths below restart the Bluetooth audio service, so without that ability the switch
        // stops before the preference is changed.
        if (!WindowsAudioTransport.CanRestartService)
        {
            return new(LeAudioPairingOutcome.NeedsServiceAccess);
        }

        Log($"Transport switch to {(toLeAudio ? "LE Audio" : "Classic")}; LE links up={state.BothConnected}");
        // Captured before any change, because the service restart or Classic audio removal can
        // change which endpoint is the default; makeDefault forces it true.
        bool wasDefault = makeDefault || IsEarbudsDefault(state.AudioEndpoints);
        progress?.Report(LeAudioPairingStage.ChangingWindowsAudio);
        WindowsAudioTransport.SetPreference(toLeAudio ? AudioTransportPreference.LeAudio : AudioTransportPreference.Classic);

        // Going to LE, GATT sessions keep the links up until the using block ends. Going to
        // Classic, hold is null and the using does nothing.
        IDisposable? hold = toLeAudio ? await HoldLeLinksAsync(primary, cancellationToken).ConfigureAwait(false) : null;
        bool ready;
        using (hold)
        {
            // When the LE links are down, Classic audio is disabled first and the caller's
            // reconnect delegate runs, then the links are awaited for up to 20 seconds. That
            // result is only logged.
            if (toLeAudio && !state.BothConnected)
            {
                progress?.Report(LeAudioPairingStage.ReconnectingLeAudio);
                await WindowsAudioTransport.SetClassicAudioAsync(primary, false, cancellationToken).ConfigureAwait(false);
                if (reconnectClassic is not null)
                {
                    await reconnectClassic(cancellationToken).ConfigureAwait(false);
                }

                bool linksUp = await WaitForLeLinksAsync(primary, TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
                Log($"LE links after reconnecting Classic: {linksUp}");
            }

            // A fast path exists only for LE: if Windows already applies LE Audio and an LE render
            // endpoint appears within eight seconds, the service restart is skipped. A switch to
            // Classic always takes the restart path.
            ready = toLeAudio
                && WindowsAudioTransport.ReadApplied() == AudioTransportPreference.LeAudio
                && await WaitForAudioAsync(primary, true, TimeSpan.FromSeconds(8), cancellationToken).ConfigureAwait(false);
            if (!ready)
            {
                progress?.Report(LeAudioPairingStage.ChangingWindowsAudio);
                await WindowsAudioTransport.RestartServiceAsync(cancellationToken).ConfigureAwait(false);
                if (!toLeAudio)
                {
                    progress?.Report(LeAudioPairingStage.RestoringClassicAudio);
                    // After a restart into Classic, Classic audio services are enabled again
                    // before waiting up to 30 seconds for an active, enabled A2DP render endpoint.
                    await WindowsAudioTransport.SetClassicAudioAsync(primary, true, cancellationToken).ConfigureAwait(false);
                }

                progress?.Report(LeAudioPairingStage.WaitingForAudio);
                ready = await WaitForAudioAsync(primary, toLeAudio, TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
            }

            // A failed LE switch enables Classic audio again so the earbuds keep an output. A
            // successful one removes any Classic A2DP output left next to the LE output.
            if (toLeAudio && !ready)
            {
                await WindowsAudioTransport.SetClassicAudioAsync(primary, true, cancellationToken).ConfigureAwait(false);
            }
            else if (toLeAudio)
            {
                await RemoveClassicAudioBesideLeAsync(primary, cancellationToken).ConfigureAwait(false);
            }
        }

        // The default output is moved only when the target endpoint is ready and the earbuds were
        // the default before, or makeDefault was set.
        if (ready & wasDefault)
        {
            await MakeDefaultAsync(primary, toLeAudio, cancellationToken).ConfigureAwait(false);
        }

        Log($"Transport switch to {(toLeAudio ? "LE Audio" : "Classic")}: output ready={ready}; was default={wasDefault}");
        LeAudioLink.NotifyAudioOutputChanged(primary);
        // For LE, ready maps to Paired and not ready to PairedButLeAudioEndpointMissing. For
        // Classic, ready maps to ClassicRestored and not ready to
        // ClassicAudioEndpointRestoreFailed.
        return new(toLeAudio
            ? ready ? LeAudioPairingOutcome.Paired : LeAudioPairingOutcome.PairedButLeAudioEndpointMissing
            : ready ? LeAudioPairingOutcome.ClassicRestored : LeAudioPairingOutcome.ClassicAudioEndpointRestoreFailed);
    }

    /// <summary>
    /// Returns true only when an LE render and a Classic A2DP output were both present and Classic
    /// audio was disabled. The default status is read before disabling, and when the earbuds were
    /// the default the LE output is made the default again.
    /// </summary>
    public static async Task<bool> RemoveClassicAudioBesideLeAsync(ulong primary, CancellationToken cancellationToken)
    {
        LeAudioEndpointInspection endpoints = await LeAudioClassicAudioEndpoint.InspectAsync(primary, cancellationToken).ConfigureAwait(false);
        if (!endpoints.LeAudioRenderPresent || !endpoints.ClassicA2dpPresent)
        {
            return false;
        }

        bool wasDefault = IsEarbudsDefault(endpoints);
        Log($"Classic A2DP output next to LE Audio: removing Classic audio services; default={wasDefault}");
        await WindowsAudioTransport.SetClassicAudioAsync(primary, false, cancellationToken).ConfigureAwait(false);
        if (wasDefault)
        {
            await MakeDefaultAsync(primary, true, cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// True when either the LE render or the A2DP render is the system default. COM or cast
    /// failures count as not default, so no default change is forced.
    /// </summary>
    private static bool IsEarbudsDefault(LeAudioEndpointInspection? endpoints)
    {
        try
        {
            return WindowsAudioEndpointPlatform.IsDefaultRender(endpoints?.LeAudioRender)
                || WindowsAudioEndpointPlatform.IsDefaultRender(endpoints?.ClassicA2dpRender);
        }
        catch (Exception e) when (e is COMException or InvalidCastException)
        {
            return false;
        }
    }

    /// <summary>
    /// Inspects the endpoints again instead of reusing earlier ones, because a restart or Classic
    /// audio change can alter them. A missing target logs false, and failures are logged rather
    /// than thrown.
    /// </summary>
    private static async Task MakeDefaultAsync(ulong primary, bool toLeAudio, CancellationToken cancellationToken)
    {
        LeAudioEndpointInspection endpoints = await LeAudioClassicAudioEndpoint.InspectAsync(primary, cancellationToken).ConfigureAwait(false);
        AudioEndpointInfo? target = toLeAudio ? endpoints.LeAudioRender : endpoints.ClassicA2dpRender;
        try
        {
            bool set = target is not null && WindowsAudioEndpointPlatform.SetDefaultRender(target);
            Log($"Default playback device set to the earbuds' {(toLeAudio ? "LE Audio" : "A2DP")} output: {set}");
        }
        catch (Exception e) when (e is COMException or InvalidCastException)
        {
            Log($"Setting the default playback device failed: 0x{e.HResult:X8}");
        }
    }

    private static Task<bool> WaitForAudioAsync(ulong primary, bool toLeAudio, CancellationToken cancellationToken) =>
        WaitForAudioAsync(primary, toLeAudio, TimeSpan.FromSeconds(30), cancellationToken);

    /// <summary>
    /// Inspects before checking the clock, so even a zero timeout gets one check; after that it
    /// polls each second, and the total can exceed the timeout by one inspection. LE needs any LE
    /// render endpoint; Classic needs an A2DP render that is active and not disabled.
    /// </summary>
    private static async Task<bool> WaitForAudioAsync(ulong primary, bool toLeAudio, TimeSpan timeout, CancellationToken cancellationToken)
    {
        Stopwatch deadline = Stopwatch.StartNew();
        while (true)
        {
            LeAudioEndpointInspection endpoints = await LeAudioClassicAudioEndpoint.InspectAsync(primary, cancellationToken).ConfigureAwait(false);
            bool present = toLeAudio
                ? endpoints.LeAudioRenderPresent
                : endpoints.ClassicA2dpRender is { IsActive: true, IsDisabled: false };
            if (present)
            {
                return true;
            }

            if (deadline.Elapsed >= timeout)
            {
                return false;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each poll runs a full GetStateAsync, which opens and disposes the devices and repeats the
    /// endpoint inspection every 500 ms, until both links report connected or the timeout passes.
    /// </summary>
    private static async Task<bool> WaitForLeLinksAsync(ulong primary, TimeSpan timeout, CancellationToken cancellationToken)
    {
        Stopwatch deadline = Stopwatch.StartNew();
        while (true)
        {
            if ((await GetStateAsync(primary, cancellationToken).ConfigureAwait(false)).BothConnected)
            {
                return true;
            }

            if (deadline.Elapsed >= timeout)
            {
                return false;
            }

            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
        }
    }

    // Keeps GATT sessions open on both earbuds so Windows does not drop the LE links while audio is reconfigured.
    private static async Task<IDisposable> HoldLeLinksAsync(ulong primary, CancellationToken cancellationToken)
    {
        // Only the GATT sessions outlive this method: the primary device object is disposed by
        // using, and the secondaries in the finally block. A device whose session is null or whose
        // open throws is skipped, so the returned Holds may have fewer sessions than earbuds, or
        // none.
        var sessions = new List<IDisposable>();
        using BluetoothLEDevice? le = await OpenLeAsync(primary, cancellationToken).ConfigureAwait(false);
        List<BluetoothLEDevice> secondaries = await FindSecondaryBondsAsync(primary, le?.Name, cancellationToken).ConfigureAwait(false);
        try
        {
            // Prepend puts the primary first, and OfType drops it when it could not be opened.
            foreach (BluetoothLEDevice device in secondaries.Prepend(le).OfType<BluetoothLEDevice>())
            {
                try
                {
                    GattSession? session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId).AsTask(cancellationToken).ConfigureAwait(false);
                    if (session is null)
                    {
                        continue;
                    }

                    // MaintainConnection keeps the link requested while the session exists;
                    // disposing Holds releases it.
                    session.MaintainConnection = true;
                    sessions.Add(session);
                }
                catch (Exception e) when (e is COMException or UnauthorizedAccessException or ArgumentException)
                {
                    Log($"LE link hold unavailable: 0x{e.HResult:X8}");
                }
            }
        }
        catch
        {
            new Holds(sessions).Dispose();
            throw;
        }
        finally
        {
            foreach (BluetoothLEDevice secondary in secondaries)
            {
                secondary.Dispose();
            }
        }

        return new Holds(sessions);
    }

    /// <summary>
    /// Sends the report repeatedly until the earbuds give a definite answer (Success, Rejected or
    /// NoAck) or the window runs out, 45 seconds by default, waiting one second between tries by
    /// default. The call always runs at least once, and throws other than cancellation and
    /// out-of-memory count as Failed and are retried. NotConnected twice then Success returns true
    /// after about two seconds; Rejected returns false at once.
    /// </summary>
    internal static async Task<bool> ReportLeTransportAsync(
        Func<CancellationToken, Task<CommandResult>> report,
        Action<string> log,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null,
        TimeSpan? interval = null)
    {
        Stopwatch deadline = Stopwatch.StartNew();
        CommandResult result = CommandResult.NotConnected;
        while (true)
        {
            try
            {
                result = await report(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not (OperationCanceledException or OutOfMemoryException))
            {
                log($"LE transport report threw: 0x{e.HResult:X8}");
                result = new(CommandStatus.Failed);
            }

            if (result.Status is CommandStatus.Success or CommandStatus.Rejected or CommandStatus.NoAck
                || deadline.Elapsed >= (timeout ?? LeTransportReportTimeout))
            {
                break;
            }

            await Task.Delay(interval ?? TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }

        log($"LE transport report before secondary: {result.Status}; waited {deadline.Elapsed.TotalSeconds:0.0}s");
        return result.IsSuccess;
    }

    /// <summary>
    /// Opens the primary by address and the secondary through its bond record, holds GATT sessions
    /// on both and polls every 500 ms until both report connected. The internal 15-second timeout
    /// returns false, while the caller's cancellation propagates. Sessions are disposed on every
    /// exit, so the hold ends with this call.
    /// </summary>
    private static async Task<bool> WaitForBothLinksAsync(ulong primary, ulong secondary, CancellationToken ct)
    {
        using BluetoothLEDevice? first = await OpenLeAsync(primary, ct).ConfigureAwait(false);
        using BluetoothLEDevice? second = await OpenBondedLeAsync(secondary, ct).ConfigureAwait(false);
        // Either device missing means there are no links to wait for.
        if (first is null || second is null)
        {
            return false;
        }

        GattSession? firstSession = null;
        GattSession? secondSession = null;
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            firstSession = await GattSession.FromDeviceIdAsync(first.BluetoothDeviceId).AsTask(timeout.Token).ConfigureAwait(false);
            secondSession = await GattSession.FromDeviceIdAsync(second.BluetoothDeviceId).AsTask(timeout.Token).ConfigureAwait(false);
            if (firstSession is not null)
            {
                firstSession.MaintainConnection = true;
            }

            if (secondSession is not null)
            {
                secondSession.MaintainConnection = true;
            }

            while (true)
            {
                if (first.ConnectionStatus == BluetoothConnectionStatus.Connected && second.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    return true;
                }

                await Task.Delay(500, timeout.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception e) when (e is COMException or UnauthorizedAccessException or ArgumentException)
        {
            Log($"LE link readiness unavailable: 0x{e.HResult:X8}");
            return false;
        }
        finally
        {
            firstSession?.Dispose();
            secondSession?.Dispose();
        }
    }

    /// <summary>
    /// Restores the Classic audio endpoint first; if that fails, no bond is touched and the failure
    /// is returned. Otherwise LE/BR mode is switched off, with errors ignored and a two-second
    /// pause, and all LE and Classic bonds of the pair are removed. The LE preference and the
    /// LE-only record are cleared once the LE nodes are gone.
    /// </summary>
    public static async Task<LeAudioPairingResult> RemoveLeAudioAsync(
        ulong primary,
        IProgress<LeAudioPairingStage>? progress,
        CancellationToken cancellationToken,
        Func<bool, CancellationToken, Task<CommandResult>>? setLeBrSwitch = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using IDisposable pairingOperation = LeAudioLink.BeginPairingOperation(primary);
        LeAudioEndpointResult endpointRestore;
        try
        {
            endpointRestore = await LeAudioClassicAudioEndpoint.RestoreAsync(primary, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not (OperationCanceledException or OutOfMemoryException))
        {
            Log($"Classic audio endpoint restore failed: 0x{e.HResult:X8}");
            endpointRestore = new(LeAudioEndpointOutcome.Failed, e.Message);
        }

        if (endpointRestore.Outcome == LeAudioEndpointOutcome.Failed)
        {
            return new(LeAudioPairingOutcome.ClassicAudioEndpointRestoreFailed, endpointRestore.Detail);
        }

        using IDisposable pairingChange = LeAudioLink.BeginPairingChange(primary);
        if (setLeBrSwitch is not null)
        {
            try
            {
                await setLeBrSwitch(false, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not (OperationCanceledException or OutOfMemoryException))
            {
            }

            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }

        progress?.Report(LeAudioPairingStage.RemovingPairings);
        ulong? removedSecondary = await RemoveAllAsync(primary, cancellationToken).ConfigureAwait(false);
        progress?.Report(LeAudioPairingStage.WaitingForCleanup);
        // Only BTHLE nodes are awaited here; the removed secondary's nodes are included when
        // RemoveAllAsync returned its address.
        await WaitForNodesRemovedAsync(primary, "BTHLE", cancellationToken, removedSecondary).ConfigureAwait(false);
        LeAudioLink.ClearPreferred(primary);
        LeAudioOnlyDevices.Remove(primary);
        return new(LeAudioPairingOutcome.Removed);
    }

    /// <summary>
    /// Polls PnP devices every second, for up to 40 seconds, until no instance ID containing the
    /// primary's (or the secondary's) 12-digit hex address starts with the enumerator prefix. For
    /// primary 0x665544AABBCC the filter matches IDs containing 665544AABBCC. Once the nodes are
    /// gone it waits NodeRemovalSettle more.
    /// </summary>
    private static async Task WaitForNodesRemovedAsync(ulong primary, string enumerator, CancellationToken cancellationToken, ulong? secondary = null)
    {
        var primaryId = primary.ToString("X12", CultureInfo.InvariantCulture);
        // ~~ is the AQS contains operator, so the filter matches the address anywhere in the
        // instance ID.
        var query = $"System.Devices.DeviceInstanceId:~~\"{primaryId}\"";
        if (secondary.HasValue)
        {
            query = $"({query}) OR (System.Devices.DeviceInstanceId:~~\"{secondary.Value:X12}\")";
        }
        DateTime deadline = DateTime.UtcNow + NodeRemovalTimeout;
        var removed = false;
        while (DateTime.UtcNow < deadline)
        {
            PnpObjectCollection nodes = await PnpObject.FindAllAsync(PnpObjectType.Device, ["System.Devices.DeviceInstanceId"], query).AsTask(cancellationToken).ConfigureAwait(false);
            // The query alone can match other enumerators; only IDs starting with the given prefix
            // count, compared case-insensitively.
            if (!nodes.Any(n => n.Properties.TryGetValue("System.Devices.DeviceInstanceId", out var id)
                && id is string identity
                && identity.StartsWith(enumerator, StringComparison.OrdinalIgnoreCase)))
            {
                removed = true;
                break;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }

        // Pairing against nodes whose removal is still in flight is exactly what this wait prevents; a
        // timeout here is failure, not permission to continue with stale audio endpoints.
        if (!removed)
        {
            throw new TimeoutException("Windows has not removed the old Bluetooth nodes; pairing was stopped to avoid duplicate audio endpoints. Retry after cleanup finishes.");
        }

        // The last node's removal is followed by a Bluetooth stack settle before the next pair.
        await Task.Delay(NodeRemovalSettle, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unpairs in a fixed order: secondary LE bonds, then the primary's LE bond, then the Classic
    /// bond. UnpairAsync throws on a failed unpair, which leaves the later bonds in place. Returns
    /// the secondary's address for the node wait when exactly one was found; more than one match
    /// has already thrown in FindSecondaryBondsAsync.
    /// </summary>
    private static async Task<ulong?> RemoveAllAsync(ulong primary, CancellationToken cancellationToken)
    {
        using BluetoothLEDevice? device = await OpenLeAsync(primary, cancellationToken).ConfigureAwait(false);
        using BluetoothDevice? classic = await OpenClassicAsync(primary, cancellationToken).ConfigureAwait(false);
        var secondaries = await FindSecondaryBondsAsync(primary, PairName(primary, classic, device), cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (BluetoothLEDevice secondary in secondaries)
            {
                await UnpairAsync(secondary.DeviceInformation.Pairing, cancellationToken).ConfigureAwait(false);
            }

            if (device is not null)
            {
                await UnpairAsync(device.DeviceInformation.Pairing, cancellationToken).ConfigureAwait(false);
            }

            if (classic is not null)
            {
                await UnpairAsync(classic.DeviceInformation.Pairing, cancellationToken).ConfigureAwait(false);
            }

            return secondaries.Count == 1 ? secondaries[0].BluetoothAddress : null;
        }
        finally
        {
            foreach (BluetoothLEDevice secondary in secondaries)
            {
                secondary.Dispose();
            }
        }
    }

    /// <summary>
    /// Tries the Classic name first, then the LE-only record's name, then the LE device name. Empty
    /// names count as missing, and null is returned when none exists. The result feeds the
    /// same-name fallback in FindSecondaryBondsAsync.
    /// </summary>
    private static string? PairName(ulong primary, BluetoothDevice? classic, BluetoothLEDevice? device) =>
        string.IsNullOrEmpty(classic?.Name) ? LeAudioOnlyDevices.Find(primary)?.Name ?? (string.IsNullOrEmpty(device?.Name) ? null : device.Name) : classic.Name;

    // The other earbud's LE bond: a bond in the same container as the primary, else the known peer address,
    // else a same-named bond next to the primary's address.
    internal static async Task<List<BluetoothLEDevice>> FindSecondaryBondsAsync(ulong primary, string? name, CancellationToken cancellationToken)
    {
        var found = new List<BluetoothLEDevice>();
        // Lists all paired LE association endpoints with their container GUIDs; this one snapshot
        // serves all three matching strategies.
        DeviceInformationCollection bonded = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true), [AepContainerId], DeviceInformationKind.AssociationEndpoint).AsTask(cancellationToken).ConfigureAwait(false);
        var leBonds = bonded.Select(i => (i.Id, Container: ContainerOf(i))).ToList();
        // The container comes from the primary's LE bond and, when that has none, from its Classic
        // bond.
        Guid? container = leBonds.FirstOrDefault(b => IsAddress(b.Id, primary)).Container
            ?? await FindClassicContainerAsync(primary, cancellationToken).ConfigureAwait(false);
        var containerPeers = SelectContainerPeers(primary, container, leBonds).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string? bondName = ResolveBondName(primary, name, bonded.Select(i => (i.Id, i.Name)));
        bool hasExactPeer = KnownSecondaryAddresses.TryGetValue(primary, out ulong exactPeer);
        string? peerSuffix = hasExactPeer ? "-" + new BluetoothAddress(exactPeer).ToFullString() : null;
        // With no container peers, no bond name and no known peer address there is nothing to
        // match, so an empty list returns without opening any device.
        if (containerPeers.Count == 0 && string.IsNullOrEmpty(bondName) && !hasExactPeer)
        {
            return found;
        }

        try
        {
            // Filter precedence: container peers if there are any, else an ID ending in the known
            // peer address, else bonds with the resolved name.
            foreach (DeviceInformation info in bonded.Where(i => containerPeers.Count > 0 ? containerPeers.Contains(i.Id) : hasExactPeer ? i.Id.EndsWith(peerSuffix!, StringComparison.OrdinalIgnoreCase) : i.Name == bondName))
            {
                BluetoothLEDevice device;
                try
                {
                    device = await BluetoothLEDevice.FromIdAsync(info.Id).AsTask(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e) when (e is ArgumentException or COMException)
                {
                    continue;
                }

                if (device is null)
                {
                    continue;
                }

                // The opened device's address is checked again. In the name fallback the peer must
                // differ from the primary but match it in all but the low 16 bits: primary
                // 0x665544AABBCC matches 0x665544AA1234 but not 0x665544AB1234.
                bool isPeer = containerPeers.Count > 0
                    ? device.BluetoothAddress != primary
                    : hasExactPeer
                        ? device.BluetoothAddress == exactPeer
                        : device.BluetoothAddress != primary && device.BluetoothAddress >> 16 == primary >> 16;
                if (isPeer)
                {
                    found.Add(device);
                }
                else
                {
                    device.Dispose();
                }
            }

            // More than one peer cannot be told apart, so the call throws. The catch below
            // disposes every device opened so far before rethrowing.
            if (found.Count > 1)
            {
                throw new InvalidOperationException("Multiple same-model LE peers match; enter pairing mode to identify the other earbud explicitly.");
            }

            return found;
        }
        catch
        {
            foreach (BluetoothLEDevice member in found)
            {
                member.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// An empty GUID counts as no container and selects nothing; otherwise every LE bond in that
    /// container except the primary's is selected.
    /// </summary>
    internal static IEnumerable<string> SelectContainerPeers(ulong primary, Guid? container, IEnumerable<(string Id, Guid? Container)> leBonds) =>
        container is { } c && c != Guid.Empty
            ? leBonds.Where(b => b.Container == c && !IsAddress(b.Id, primary)).Select(b => b.Id)
            : [];

    /// <summary>
    /// Matches an AEP ID by its suffix, a dash followed by the address in BluetoothAddress's full
    /// form, compared case-insensitively.
    /// </summary>
    private static bool IsAddress(string aepId, ulong address) => aepId.EndsWith("-" + new BluetoothAddress(address).ToFullString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null when the property is absent or not a GUID.
    /// </summary>
    private static Guid? ContainerOf(DeviceInformation info) => info.Properties.TryGetValue(AepContainerId, out var v) && v is Guid g ? g : null;

    /// <summary>
    /// The earbud's shared Bluetooth container, resolved from its Classic AEP.
    /// </summary>
    private static async Task<Guid?> FindClassicContainerAsync(ulong primary, CancellationToken cancellationToken)
    {
        var bonded = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromPairingState(true), [AepContainerId], DeviceInformationKind.AssociationEndpoint).AsTask(cancellationToken).ConfigureAwait(false);
        // Returns the container of the first Classic bond with the primary's address that has one,
        // or null if none does.
        return bonded.Where(i => IsAddress(i.Id, primary)).Select(ContainerOf).FirstOrDefault(c => c is not null);
    }

    /// <summary>
    /// The first bond whose ID ends with the primary's address and has a non-empty name wins.
    /// Otherwise the caller's name is returned unchanged, and it may be null.
    /// </summary>
    internal static string? ResolveBondName(ulong primary, string? deviceName, IEnumerable<(string Id, string Name)> bonds)
    {
        var suffix = "-" + new BluetoothAddress(primary).ToFullString();
        foreach (var bond in bonds)
        {
            if (bond.Id.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(bond.Name))
            {
                return bond.Name;
            }
        }

        return deviceName;
    }

    /// <summary>
    /// Accepts every pairing request as it arrives, so pairing does not wait for a confirmation or
    /// PIN entry.
    /// </summary>
    internal static void AcceptPairingRequest(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args) => args.Accept();

    /// <summary>
    /// Runs a two-stage wait on an active scan filtered to the primary's address. First a
    /// connectable advertisement must come within two minutes, or null is returned. Then
    /// manufacturer data yielding a valid peer address must come within ten more seconds, or an
    /// advert with no secondary is returned. If the address arrived earlier, the second wait ends
    /// at once. Cancellation throws, and the finally block detaches the handler and stops a running
    /// watcher.
    /// </summary>
    private static async Task<PairingAdvert?> WaitForPairingModeAsync(ulong primary, CancellationToken cancellationToken)
    {
        // Pairing mode shows as a connectable advertisement; its manufacturer data carries the other earbud's address.
        var connectable = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Asynchronous continuations keep the awaiting code from running inline on the watcher's
        // callback.
        var secondaryFound = new TaskCompletionSource<ulong>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Active scanning requests scan responses, so manufacturer data sent in them is also seen.
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> handler = (s, args) =>
        {
            if (args.BluetoothAddress != primary)
            {
                return;
            }

            if (args.IsConnectable)
            {
                // TrySetResult ignores later adverts, so only the first connectable advertisement
                // and the first valid address count.
                connectable.TrySetResult();
            }

            foreach (BluetoothLEManufacturerData data in args.Advertisement.GetManufacturerDataByCompanyId(SecondaryAddressCompanyId))
            {
                var bytes = new byte[data.Data.Length];
                using DataReader reader = DataReader.FromBuffer(data.Data);
                reader.ReadBytes(bytes);
                if (TryParseSecondaryAddress(primary, bytes, out ulong secondary))
                {
                    secondaryFound.TrySetResult(secondary);
                }
            }
        };

        watcher.Received += handler;
        try
        {
            watcher.Start();
            try
            {
                await connectable.Task.WaitAsync(PairingModeTimeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return null;
            }

            try
            {
                return new(await secondaryFound.Task.WaitAsync(ScanResponseWait, cancellationToken).ConfigureAwait(false));
            }
            catch (TimeoutException)
            {
                return new(null);
            }
        }
        finally
        {
            watcher.Received -= handler;
            if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                watcher.Stop();
            }
        }
    }

    /// <summary>
    /// Makes up to five attempts, 1.5 seconds apart, each on a freshly opened device. An attempt
    /// tries Encryption, then protection level None on a reopened device if that failed, and waits
    /// for a pairing already in flight instead of starting another. An already paired device
    /// returns AlreadyPaired at once. Otherwise the last attempt's status is returned, which is
    /// Failed if no attempt found a device.
    /// </summary>
    private static async Task<DevicePairingResultStatus> PairLeAsync(ulong address, CancellationToken cancellationToken, LeAudioSetPairing? setPairing = null, Action<string>? diagnosticLog = null)
    {
        // Shadows the class Log: messages go to the caller's sink when one is given, and to the
        // temp-file log otherwise.
        void Log(string message)
        {
            if (diagnosticLog is null)
            {
                LeAudioPairing.Log(message);
            }
            else
            {
                diagnosticLog(message);
            }
        }
        DevicePairingResultStatus status = DevicePairingResultStatus.Failed;
        for (var attempt = 0; attempt < PairAttempts; attempt++)
        {
            if (attempt > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(1.5), cancellationToken).ConfigureAwait(false);
            }

            using BluetoothLEDevice? device = await OpenLeAsync(address, cancellationToken).ConfigureAwait(false);
            if (device is null)
            {
                Log($"pair {new BluetoothAddress(address)} attempt {attempt}: device null");
                continue;
            }

            Log($"pair {new BluetoothAddress(address)} attempt {attempt}: conn={device.ConnectionStatus} canPair={device.DeviceInformation.Pairing.CanPair} paired={device.DeviceInformation.Pairing.IsPaired}");

            if (device.DeviceInformation.Pairing.IsPaired)
            {
                return DevicePairingResultStatus.AlreadyPaired;
            }

            using CancellationTokenSource attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Each attempt gets its own linked timeout, 120 seconds when set pairing needs
            // preparation and 60 otherwise. It covers the Encryption try, the None fallback and
            // any wait for an existing pairing.
            var attemptLimit = TimeSpan.FromSeconds(setPairing?.RequiresPreparation == true ? 120 : 60);
            attemptTimeout.CancelAfter(attemptLimit);
            try
            {
                status = setPairing is null
                    ? await PairAsync(device.DeviceInformation.Pairing, DevicePairingProtectionLevel.Encryption, attemptTimeout.Token).ConfigureAwait(false)
                    : await setPairing.PairAsync(device.DeviceInformation.Pairing, DevicePairingProtectionLevel.Encryption, attemptTimeout.Token, true).ConfigureAwait(false);
                // Only a Failed status triggers the fallback; other statuses go straight to the
                // checks below.
                if (status == DevicePairingResultStatus.Failed)
                {
                    Log($"pair {new BluetoothAddress(address)} attempt {attempt}: encryption failed, trying Just Works");
                    using BluetoothLEDevice? retry = await OpenLeAsync(address, cancellationToken).ConfigureAwait(false);
                    if (retry is null)
                    {
                        Log($"pair {new BluetoothAddress(address)} attempt {attempt}: device null for Just Works");
                    }
                    else
                    {
                        status = setPairing is null
                            ? await PairAsync(retry.DeviceInformation.Pairing, DevicePairingProtectionLevel.None, attemptTimeout.Token).ConfigureAwait(false)
                            : await setPairing.PairAsync(retry.DeviceInformation.Pairing, DevicePairingProtectionLevel.None, attemptTimeout.Token, true).ConfigureAwait(false);
                    }
                }

                if (status == DevicePairingResultStatus.OperationAlreadyInProgress)
                {
                    // WaitForExistingPairingAsync throws after 30 seconds without a bond. The
                    // attempt timeout can also end it, and is then turned into TimeoutException
                    // below.
                    status = await WaitForExistingPairingAsync(address, attemptTimeout.Token, Log).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A timed-out PairAsync may still complete after we stop waiting for it, so another PairAsync
                // against this device would overlap with it.
                Log("LE pairing attempt timed out; stopping without starting an overlapping retry");
                throw new TimeoutException($"Windows LE pairing did not finish within {attemptLimit.TotalSeconds:0} seconds. No overlapping retry was started; check the current bonds before trying again.");
            }
            catch (Exception e) when (e.HResult == IllegalMethodCall)
            {
                // This rejection counts as Failed and moves on to the next attempt.
                Log($"pair {new BluetoothAddress(address)} attempt {attempt}: Windows refused the call (0x{e.HResult:X8})");
                status = DevicePairingResultStatus.Failed;
                continue;
            }

            Log($"pair {new BluetoothAddress(address)} attempt {attempt}: {status}");
            if (status is DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired)
            {
                return status;
            }
        }

        return status;
    }

    /// <summary>
    /// Polls the bond once a second, 30 times. A published bond returns AlreadyPaired; otherwise it
    /// throws TimeoutException. It never calls PairAsync itself.
    /// </summary>
    internal static async Task<DevicePairingResultStatus> WaitForExistingPairingAsync(ulong address, CancellationToken ct, Action<string> log)
    {
        log("LE pairing already in progress; waiting for its bond without submitting another PairAsync");
        for (var wait = 0; wait < 30; wait++)
        {
            if (await LeAudioLink.IsBondedAsync(address, ct).ConfigureAwait(false))
            {
                return DevicePairingResultStatus.AlreadyPaired;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }

        throw new TimeoutException("An existing Windows pairing operation is still unresolved; no overlapping retry or fallback was started.");
    }

    /// <summary>
    /// The handler is attached only for this call and detached in finally, so retries do not stack
    /// handlers on the same pairing object. Cancelling the token ends the wait.
    /// </summary>
    private static async Task<DevicePairingResultStatus> PairAsync(DeviceInformationPairing pairing, DevicePairingProtectionLevel level, CancellationToken cancellationToken)
    {
        pairing.Custom.PairingRequested += AcceptPairingRequest;
        try
        {
            DevicePairingResult result = await pairing.Custom.PairAsync(DevicePairingKinds.ConfirmOnly | DevicePairingKinds.DisplayPin | DevicePairingKinds.ConfirmPinMatch, level).AsTask(cancellationToken).ConfigureAwait(false);
            return result.Status;
        }
        finally
        {
            pairing.Custom.PairingRequested -= AcceptPairingRequest;
        }
    }

    /// <summary>
    /// A bond that is already gone is a no-op. Any status other than Unpaired or AlreadyUnpaired
    /// throws, which stops the caller's remaining removals.
    /// </summary>
    private static async Task UnpairAsync(DeviceInformationPairing pairing, CancellationToken cancellationToken)
    {
        if (!pairing.IsPaired)
        {
            return;
        }

        DeviceUnpairingResult result = await pairing.UnpairAsync().AsTask(cancellationToken).ConfigureAwait(false);
        if (result.Status is not (DeviceUnpairingResultStatus.Unpaired or DeviceUnpairingResultStatus.AlreadyUnpaired))
        {
            throw new InvalidOperationException($"Windows could not remove the earbuds' pairing: {result.Status}");
        }
    }

    private static async Task<bool> IsLeBondedAsync(ulong address, CancellationToken cancellationToken)
    {
        return await FindLeBondIdAsync(address, cancellationToken).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Queries paired LE association endpoints with no extra properties and returns the first ID
    /// ending in the address, or null.
    /// </summary>
    private static async Task<string?> FindLeBondIdAsync(ulong address, CancellationToken cancellationToken)
    {
        DeviceInformationCollection bonded = await DeviceInformation.FindAllAsync(
            BluetoothLEDevice.GetDeviceSelectorFromPairingState(true), [], DeviceInformationKind.AssociationEndpoint).AsTask(cancellationToken).ConfigureAwait(false);
        return bonded.FirstOrDefault(i => IsAddress(i.Id, address))?.Id;
    }

    /// <summary>
    /// Opens the LE device through its bond record, falling back to a lookup by address.
    /// </summary>
    private static async Task<BluetoothLEDevice?> OpenBondedLeAsync(ulong address, CancellationToken cancellationToken)
    {
        // Any error in the bond lookup or open falls through to opening by address. A found bond
        // whose open returns null is returned as null, with no fallback.
        try
        {
            if (await FindLeBondIdAsync(address, cancellationToken).ConfigureAwait(false) is { } id)
            {
                return await BluetoothLEDevice.FromIdAsync(id).AsTask(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is ArgumentException or COMException)
        {
        }

        return await OpenLeAsync(address, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<BluetoothLEDevice?> OpenLeAsync(ulong address, CancellationToken cancellationToken)
    {
        try
        {
            // Always opens with a public address type; argument and COM errors become null.
            return await BluetoothLEDevice.FromBluetoothAddressAsync(address, BluetoothAddressType.Public).AsTask(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is ArgumentException or COMException)
        {
            return null;
        }
    }

    private static async Task<BluetoothDevice?> OpenClassicAsync(ulong address, CancellationToken cancellationToken)
    {
        try
        {
            // Argument and COM errors become null, so callers treat a Classic device that cannot
            // be opened as not bonded.
            return await BluetoothDevice.FromBluetoothAddressAsync(address).AsTask(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is ArgumentException or COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Disposes each collected GATT session in order when the hold is released.
    /// </summary>
    private sealed class Holds : IDisposable
    {
        private readonly List<IDisposable> items;

        public Holds(List<IDisposable> items)
        {
            this.items = items;
        }

        public void Dispose()
        {
            foreach (IDisposable item in items)
            {
                item.Dispose();
            }
        }
    }

    /// <summary>
    /// Secondary is null when the connectable advertisement was seen but no valid peer address
    /// arrived within the scan-response wait.
    /// </summary>
    private sealed record PairingAdvert(ulong? Secondary);
}
