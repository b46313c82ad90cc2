/*
 * Reads a headset's battery through a receiver by finding two feature indexes, caching them per
 * device key, then sending one bridged battery query. ReadReportsAsync drives the flow. MatchAsync
 * walks the feature table twice: first with direct commands to find the bridge, then with bridged
 * commands to find the battery feature. The caller's send and receive delegates do all the I/O.
 * Every command waits through FirstMatchAsync, which skips unrelated reports and gives up after
 * the shared window. Known is the only shared state; it is filled after a full discovery and
 * cleared when the battery query returns nothing usable.
 */
using EncoDeck.Protocol.Brands.Usb;

namespace EncoDeck.Bluetooth.Usb;

using System.Collections.Concurrent;

/// <summary>
/// The Logitech Centurion battery read step. It locates the bridge feature
/// (0x0003) and the battery feature (0x0104) on demand, then reads the
/// headset's charge and state. It returns an empty reading when the headset
/// can't be reached. What it finds is recorded, so the next read goes
/// straight to the one operative feature instead of rediscovering.
/// </summary>
internal static class LogitechCenturionBattery
{
    // Offline detection has to be fast. A headset that is off at the radio
    // layer answers nothing, so every wait runs out its whole window. All
    // commands here share one window. An answering headset replies well
    // within it, so a real read is unaffected.
    private const int WindowMs = 1500;

    // Remembers what was learned, so the next read goes straight to the one
    // operative feature. Process-local and not persisted. A fresh process
    // costs one extra discovery read.
    private static readonly ConcurrentDictionary<string, (byte Bridge, byte BatteryIndex)> Known =
        new(StringComparer.OrdinalIgnoreCase);

    // Signals that the bridge accepted a command but the headset behind it
    // never answered it.
    private sealed class HeadsetOffline : Exception;

    /// <summary>
    /// Returns a parsed reading, the default reading when discovery or the query fails, or a
    /// reading with no values when the headset is offline. Cancellation of ct is not caught and
    /// reaches the caller.
    /// </summary>
    internal static async Task<UsbHeadsetReading> ReadReportsAsync(
        string key,
        Func<byte[], CancellationToken, Task> send,
        Func<CancellationToken, Task<byte[]?>> receive,
        CancellationToken ct)
    {
        try
        {
            // Discovery runs only on a cache miss. Lookup ignores case, so two keys that differ
            // only in letter case share one entry.
            if (!Known.TryGetValue(key, out var known))
            {
                // The bridge is searched with direct commands. The battery search below needs its
                // index to route its commands through it.
                var bridge = await MatchAsync(
                    (i, f, p) => SendAsync(send, receive, ct, i, f, p),
                    LogitechCenturionProtocol.Bridge).ConfigureAwait(false);
                if (bridge == null)
                    return default;

                var battery = await MatchAsync(
                    (i, f, p) => SendBridgedAsync(send, receive, ct, bridge.Value, i, f, p),
                    LogitechCenturionProtocol.Battery).ConfigureAwait(false);
                if (battery == null)
                    return default;

                // The entry is stored only after both indexes are found, so a half-finished
                // discovery never leaves a partial entry.
                known = (bridge.Value, battery.Value);
                Known[key] = known;
            }

            // The query is function BatteryState on the cached battery index, routed through the cached
            // bridge. If this throws HeadsetOffline, the removal below is skipped, so the learned
            // indexes survive while the headset is off.
            var raw = await SendBridgedAsync(
                send,
                receive,
                ct,
                known.Bridge,
                known.BatteryIndex,
                LogitechCenturionProtocol.Function.BatteryState).ConfigureAwait(false);
            if (raw != null && LogitechCenturionProtocol.ReadBattery(raw) is { } reading)
                return reading;

            // No answer or a wrong answer: forget what was learned, so the
            // next read rediscovers.
            Known.TryRemove(key, out _);
            return default;
        }
        catch (HeadsetOffline)
        {
            // Still a failed pass, but the bridge accepted the command, so
            // the headset is known to be offline rather than leaving the UI
            // blank.
            return new UsbHeadsetReading(null, null, false);
        }
    }

    /// <summary>
    /// Asks the root feature (index 0) for the index of the feature set
    /// (0x0001), reads the feature count from it, then walks the entries
    /// until one carries the requested feature id.
    /// </summary>
    internal static async Task<byte?> MatchAsync(
        Func<byte, LogitechCenturionProtocol.Function, byte[], Task<byte[]?>> ask,
        ushort feature)
    {
        // The parameters [0x00, 0x01] are feature id 0x0001 as two bytes, high byte first. The
        // first reply byte is that feature's index.
        var rootReply = await ask(0, LogitechCenturionProtocol.Function.GetFeature,
            [0x00, 0x01]).ConfigureAwait(false);
        if (rootReply is not { Length: >= 1 } rootInfo)
            return null;
        var rootIndex = rootInfo[0];
        if (rootIndex == 0)
            return null; // not present

        // With function Count and no parameters, the feature set reports its entry count in the
        // first reply byte.
        var countReply = await ask(rootIndex, LogitechCenturionProtocol.Function.Count, []).ConfigureAwait(false);
        if (countReply is not { Length: >= 1 } countInfo)
            return null;
        var count = countInfo[0];

        // Entries are tried in order and the first whose id matches wins. With a count of 3 and
        // the wanted feature at entry 2, entries 0, 1 and 2 are queried and 2 is returned. An
        // entry with no reply costs up to one full window.
        for (byte n = 0; n < count; n++)
        {
            var entryReply = await ask(rootIndex, LogitechCenturionProtocol.Function.FeatureId, [n])
                .ConfigureAwait(false);
            if (entryReply != null && LogitechCenturionProtocol.FeatureId(entryReply) is { } entryFeature
                && entryFeature == feature)
                return n;
        }

        return null;
    }

    /// <summary>
    /// Sends a direct command and waits for its reply. Replies that don't
    /// belong to this command are skipped.
    /// </summary>
    private static async Task<byte[]?> SendAsync(
        Func<byte[], CancellationToken, Task> send,
        Func<CancellationToken, Task<byte[]?>> receive,
        CancellationToken ct,
        byte index,
        LogitechCenturionProtocol.Function function,
        params byte[] parameters)
    {
        await send(LogitechCenturionProtocol.Direct(index, function, parameters), ct).ConfigureAwait(false);
        var reply = await FirstMatchAsync(receive, ct, r =>
        {
            var (kind, payload) = LogitechCenturionProtocol.DirectReply(r, index, function);
            return kind != LogitechCenturionProtocol.ReplyKind.None ? (kind, payload) : null;
        }).ConfigureAwait(false);
        // Any ending kind other than Data also yields null, so callers can't tell a refused
        // command from a timeout.
        return reply is { Kind: LogitechCenturionProtocol.ReplyKind.Data } v ? v.Payload : null;
    }

    private static async Task<byte[]?> SendBridgedAsync(
        Func<byte[], CancellationToken, Task> send,
        Func<CancellationToken, Task<byte[]?>> receive,
        CancellationToken ct,
        byte bridge,
        byte index,
        LogitechCenturionProtocol.Function function,
        params byte[] parameters)
    {
        await send(LogitechCenturionProtocol.Bridged(bridge, index, function, parameters), ct).ConfigureAwait(false);

        // The bridge first acknowledges the command; the headset's answer
        // follows. An acknowledgement without an answer means the headset
        // is offline.
        var accepted = false;
        // The callback runs once per received report, so accepted records whether an
        // acknowledgement arrived at any point in the window.
        var reply = await FirstMatchAsync(receive, ct, r =>
        {
            var (kind, payload) = LogitechCenturionProtocol.BridgeReply(r, bridge, index, function);
            if (kind == LogitechCenturionProtocol.ReplyKind.Accepted)
            {
                // Returning null keeps the wait going for the headset's answer.
                accepted = true;
                return null;
            }
            return kind != LogitechCenturionProtocol.ReplyKind.None ? (kind, payload) : null;
        }).ConfigureAwait(false);

        // Only an acknowledgement with no answer throws. With no acknowledgement either, null is
        // returned as a plain failure.
        if (reply == null && accepted)
            throw new HeadsetOffline();

        return reply is { Kind: LogitechCenturionProtocol.ReplyKind.Data } v ? v.Payload : null;
    }

    /// <returns>The match, or null when the window elapses without one.</returns>
    private static async Task<(LogitechCenturionProtocol.ReplyKind Kind, byte[] Payload)?> FirstMatchAsync(
        Func<CancellationToken, Task<byte[]?>> receive,
        CancellationToken ct,
        Func<byte[], (LogitechCenturionProtocol.ReplyKind Kind, byte[] Payload)?> match)
    {
        // Linking to ct lets the caller still cancel. The catch separates that case from the
        // window's own timeout by checking ct.
        using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each call gets a fresh window starting here, so the limit applies to one command, not to
        // a whole discovery.
        window.CancelAfter(WindowMs);
        try
        {
            while (true)
            {
                var report = await receive(window.Token).ConfigureAwait(false);
                // Reports the callback rejects are dropped, and reading continues until a match
                // arrives or the window closes.
                if (match(report!) is { } found)
                    return found;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A timeout is an ordinary outcome here. A caller cancellation fails the filter and
            // propagates.
            return null;
        }
    }
}
