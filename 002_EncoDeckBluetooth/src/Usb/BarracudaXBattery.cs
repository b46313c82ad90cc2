/*
 * Reads a headset's battery level and cable state over a receiver's HID collection by sending
 * numbered query reports and matching the replies in the incoming report stream. ReadAsync
 * attaches an input listener and builds a sender that writes 64-byte output reports; for product
 * 1360, the sender also polls an acknowledgement report. It then hands both to ReadReportsAsync.
 * ReadReportsAsync steps through fixed stages, and its local functions share a decoder, a queue of
 * decoded frames and a sequence counter. Once the remote route may have been selected, a finally
 * block tries to switch back, and the listener is detached only after that.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Channels;

using EncoDeck.Protocol.Brands.Usb;

using Microsoft.Extensions.Logging;

using Windows.Devices.HumanInterfaceDevice;
using Windows.Foundation;

namespace EncoDeck.Bluetooth.Usb;

internal static class BarracudaXBattery
{
    /// <summary>
    /// Collections that IsCollection rejects get an all-null status without any I/O. Otherwise the
    /// listener is attached before anything is sent, and detach runs even when reading throws or is
    /// cancelled.
    /// </summary>
    public static async Task<UsbHeadsetStatus> ReadAsync(HidDevice device, CancellationToken ct, ILogger? logger = null)
    {
        if (!BarracudaXProtocol.IsCollection(device.VendorId, device.ProductId, device.UsagePage, device.UsageId))
        {
            return new UsbHeadsetStatus(null, null, null, null);
        }
        // Product id 1360 selects the replacement path throughout: other query builders,
        // acknowledged writes and a different decoder mode.
        var replacement = device.ProductId == RazerPaSettings.BarracudaX;
        var (receive, detach) = Listen(device);
        try
        {
            // The with expression overwrites only Product, so every status, including all-null
            // ones, carries the device's product id.
            return await ReadReportsAsync(Sender(device, replacement), receive, replacement, ct, logger).ConfigureAwait(false) with
            {
                Product = device.ProductId
            };
        }
        finally
        {
            detach();
        }
    }

    /// <summary>
    /// Reports raised on the event thread are buffered in an unbounded channel, so those arriving
    /// between reads are kept. Receive awaits the next one, and Detach unsubscribes; without
    /// Detach, the handler keeps filling the channel.
    /// </summary>
    internal static (Func<CancellationToken, Task<byte[]>> Receive, Action Detach) Listen(HidDevice device)
    {
        var reports = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
        TypedEventHandler<HidDevice, HidInputReportReceivedEventArgs> handler = (_, args) =>
        {
            // TryWrite on an unbounded channel fails only after the writer is completed, which
            // this code never does.
            reports.Writer.TryWrite(args.Report.Data.ToArray());
        };
        device.InputReportReceived += handler;
        return (token => reports.Reader.ReadAsync(token).AsTask(),
                () => device.InputReportReceived -= handler);
    }

    /// <summary>
    /// The first byte of data is the report id, and that id must map to a 64-byte output report.
    /// The original receiver returns after a full write. The replacement receiver is then polled
    /// with input report 2: a second byte of 79 ends the call, 70 pauses 50 ms and resends, and
    /// anything else throws. Because attempt runs 0 to 4, there are at most five writes before the
    /// busy error.
    /// </summary>
    internal static Func<byte[], CancellationToken, Task> Sender(HidDevice device, bool replacement) =>
        async (data, token) =>
        {
            for (var attempt = 0; ; attempt++)
            {
                if (attempt > 0)
                {
                    await Task.Delay(50, token).ConfigureAwait(false);
                }

                var report = device.CreateOutputReport(data[0]);
                if (report.Data.Length != BarracudaXProtocol.ReportLength)
                {
                    throw new IOException("Unexpected Barracuda HID report length");
                }

                report.Data = data.AsBuffer();
                // On expiry, WaitAsync throws TimeoutException rather than
                // OperationCanceledException, so ReadReportsAsync logs it with the current stage
                // and rethrows.
                var written = await device.SendOutputReportAsync(report).AsTask(token).WaitAsync(TimeSpan.FromMilliseconds(800), token).ConfigureAwait(false);
                if (written != BarracudaXProtocol.ReportLength)
                {
                    throw new IOException("Incomplete Barracuda HID report");
                }
                if (!replacement)
                {
                    return;
                }

                var input = await device.GetInputReportAsync(2).AsTask(token).WaitAsync(TimeSpan.FromMilliseconds(1200), token).ConfigureAwait(false);
                var ack = input.Data.ToArray();
                if (ack.Length != BarracudaXProtocol.ReportLength || ack[0] != 2 || ack[1] is not 79 and not 70)
                {
                    throw new IOException("Barracuda replacement receiver did not acknowledge HID output");
                }
                if (ack[1] == 79)
                {
                    return;
                }
                if (attempt == 4)
                {
                    throw new IOException("Barracuda replacement receiver stayed busy");
                }
            }
        };

    internal static async Task<UsbHeadsetStatus> ReadReportsAsync(
        Func<byte[], CancellationToken, Task> send,
        Func<CancellationToken, Task<byte[]>> receive,
        bool replacement,
        CancellationToken ct,
        ILogger? logger = null)
    {
        var decoder = new BarracudaXDecoder();
        var pending = new Queue<byte[]>();
        // Incremented before each numbered message, so the first sequence is 1; a byte wraps from
        // 255 to 0.
        byte sequence = 0;
        // Used only in log messages; it is updated before each step so that timeouts and failures
        // name the step in progress.
        var stage = replacement ? "remote route (E1)" : "handshake";
        var remoteMayChange = false;

        // Queued frames are checked first; after that, raw reports are fed to the decoder, which
        // may yield zero or several frames. Handshake mode skips the decoder and accepts only a
        // raw report starting 1, 64, 1, 1. A window timeout returns null with a warning, while
        // cancellation of the caller's token propagates.
        async Task<byte[]?> ReceiveMatching(Func<byte[], bool> match, CancellationToken token, bool handshake = false, int windowMs = 1200)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(windowMs);
            try
            {
                while (true)
                {
                    if (pending.TryDequeue(out var queued))
                    {
                        if (match(queued))
                        {
                            return queued;
                        }
                        // Frames that do not match are consumed, so no later wait can see them.
                        continue;
                    }
                    var report = await receive(timeout.Token).ConfigureAwait(false);
                    if (handshake)
                    {
                        if (report.Length >= 4 && report[0] == 1 && report[1] == 64 && report[2] == 1 && report[3] == 1)
                        {
                            return report;
                        }
                        continue;
                    }
                    foreach (var frame in decoder.Feed(report, replacement))
                    {
                        pending.Enqueue(frame);
                    }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                logger?.LogWarning("Barracuda X query timed out at {Stage}", stage);
                return null;
            }
        }

        async Task<bool> AcknowledgeAsync(bool remote, CancellationToken token)
        {
            // Success means an acknowledgement carrying this same sequence number arrived within
            // the default 1200 ms.
            var seq = ++sequence;
            await send(replacement ? BarracudaXProtocol.ReplacementQuery(seq, BarracudaXProtocol.SelectRouteCommand, remote) : BarracudaXProtocol.Query(seq, BarracudaXProtocol.SelectRouteCommand, remote), token).ConfigureAwait(false);
            return await ReceiveMatching(f => BarracudaXProtocol.IsAck(f, seq), token).ConfigureAwait(false) is not null;
        }

        async Task<int?> QueryAsync(byte command, CancellationToken token)
        {
            var seq = ++sequence;
            await send(replacement ? BarracudaXProtocol.ReplacementQuery(seq, command) : BarracudaXProtocol.Query(seq, command), token).ConfigureAwait(false);
            // The reply is matched by command only, not by sequence number.
            var reply = await ReceiveMatching(f => BarracudaXProtocol.Value(f, command) is not null, token, windowMs: replacement ? 1500 : 1200).ConfigureAwait(false);
            return reply is null ? null : BarracudaXProtocol.Value(reply, command);
        }

        try
        {
            try
            {
                if (replacement)
                {
                    // Set before the first route request is sent, so the restore runs even if that
                    // request fails or times out.
                    remoteMayChange = true;
                    if (!await AcknowledgeAsync(true, ct).ConfigureAwait(false))
                    {
                        return new UsbHeadsetStatus(null, null, null, null);
                    }

                    stage = "battery (21)";
                    var battery = await QueryAsync(0x21, ct).ConfigureAwait(false);
                    if (battery is null)
                    {
                        return new UsbHeadsetStatus(null, null, null, null);
                    }

                    stage = "charging cable (2A)";
                    var cable = await QueryAsync(0x2A, ct).ConfigureAwait(false);
                    // A cable value of 1 maps to true, any other value to false, and no reply to
                    // null. This path stops early when battery is missing, unlike the original
                    // path.
                    return new UsbHeadsetStatus(battery, cable is null ? null : cable == 1, true, null);
                }

                await send(BarracudaXProtocol.Handshake(), ct).ConfigureAwait(false);
                // The always-false match discards anything still queued, so only the raw handshake
                // check can end this wait.
                if (await ReceiveMatching(_ => false, ct, handshake: true).ConfigureAwait(false) is null)
                {
                    return new UsbHeadsetStatus(null, null, null, null);
                }

                stage = "wireless link (E3)";
                var linkSeq = ++sequence;
                await send(BarracudaXProtocol.Query(linkSeq, BarracudaXProtocol.LinkCommand), ct).ConfigureAwait(false);
                var acknowledged = false;
                byte[]? linkReply = null;
                // The acknowledgement and the link frame may arrive in either order, and each is
                // stored in a captured local. For example, a link frame first returns false but
                // sets linkReply; the later acknowledgement then returns true. A successful wait
                // therefore guarantees linkReply is set.
                if (await ReceiveMatching(f => { if (BarracudaXProtocol.IsAck(f, linkSeq)) acknowledged = true; if (BarracudaXProtocol.Link(f) is not null) linkReply = f; return acknowledged && linkReply is not null; }, ct).ConfigureAwait(false) is null)
                {
                    return new UsbHeadsetStatus(null, null, null, null);
                }
                // linkReply was captured only when Link returned a value, so anything but true
                // here means the link is reported down.
                if (BarracudaXProtocol.Link(linkReply!) != true)
                {
                    return new UsbHeadsetStatus(null, null, false, null);
                }

                stage = "local route (E0)";
                var routeSequence = ++sequence;
                await send(BarracudaXProtocol.Query(routeSequence, BarracudaXProtocol.RouteCommand, false), ct).ConfigureAwait(false);
                var route = await ReceiveMatching(f => BarracudaXProtocol.Route(f) is not null, ct).ConfigureAwait(false);
                // Switching requires route 0. A missing reply or any other route returns before
                // remoteMayChange is set, so no restore is attempted.
                if (route is null || BarracudaXProtocol.Route(route) != 0)
                {
                    return new UsbHeadsetStatus(null, null, true, null);
                }

                remoteMayChange = true;
                stage = "select headset route (E1)";
                if (!await AcknowledgeAsync(true, ct).ConfigureAwait(false))
                {
                    return new UsbHeadsetStatus(null, null, true, null);
                }
                stage = "battery (21)";
                var batteryValue = await QueryAsync(0x21, ct).ConfigureAwait(false);
                stage = "charging cable (2A)";
                var chargingValue = await QueryAsync(0x2A, ct).ConfigureAwait(false);
                return new UsbHeadsetStatus(batteryValue, chargingValue is null ? null : chargingValue == 1, true, null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                logger?.LogWarning("Barracuda X query failed at {Stage}: 0x{HResult:X8}", stage, ex.HResult);
                throw;
            }
        }
        finally
        {
            if (remoteMayChange)
            {
                // A separate two-second token lets the restore run even after ct is cancelled; it
                // bounds every send and wait below.
                using var restoreTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try
                {
                    stage = "restore local route";
                    var restored = await AcknowledgeAsync(false, restoreTimeout.Token).ConfigureAwait(false);
                    // The original receiver also re-queries the route and waits for 0, and that
                    // outcome replaces the acknowledgement result.
                    if (!replacement)
                    {
                        var seq = ++sequence;
                        await send(BarracudaXProtocol.Query(seq, BarracudaXProtocol.RouteCommand, false), restoreTimeout.Token).ConfigureAwait(false);
                        restored = await ReceiveMatching(f => BarracudaXProtocol.Route(f) == 0, restoreTimeout.Token).ConfigureAwait(false) is not null;
                    }
                    if (!restored)
                    {
                        logger?.LogWarning("Barracuda X local route restoration was not confirmed");
                    }
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    logger?.LogWarning("Barracuda X local route restoration failed: 0x{HResult:X8}", ex.HResult);
                }
            }
        }
    }
}
