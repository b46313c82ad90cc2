/*
 * Reads a wired headset's battery level, charging state and connection state over HID, using the
 * per-device query style that UsbVendorBatteryProtocol reports. ReadAsync first checks that the
 * HID collection and report size match. It then subscribes to input reports and feeds each report
 * into an unbounded channel. The chosen strategy sends output reports and pulls replies from that
 * channel until a parser accepts one. RequestAsync, PaRemoteAsync, ListenAsync and WaitAsync take
 * send and receive delegates instead of the device, so they work on any byte source. The handler
 * stays subscribed only for the duration of one ReadAsync call.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Channels;
using EncoDeck.Protocol.Brands.Usb;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Foundation;

namespace EncoDeck.Bluetooth.Usb;

internal static class UsbVendorBattery
{
    /// <summary>
    /// Returns null when the device is not a recognised battery collection, when its report size is
    /// wrong, or when no reply is usable; otherwise it returns whatever fields the strategy filled.
    /// Timeouts on sending and caller cancellation are not caught here and reach the caller.
    /// </summary>
    public static async Task<UsbHeadsetStatus?>
        ReadAsync(
            HidDevice device,
            string interfaceId,
            CancellationToken ct
        )
    {
        ushort vendor = device.VendorId, product = device.ProductId;
        // Composite headsets expose several HID collections, and only the one matching the
        // expected usage page and usage ID is queried.
        if (!UsbVendorBatteryProtocol.IsCollection(
            vendor,
            product,
            device.UsagePage,
            device.UsageId
        ))
            return null;
        if (UsbVendorBatteryProtocol.Kind(vendor, product) is not { } queryKind)
            return null;
        // Feature-report devices are polled directly and report level only, so charging and
        // connection stay null.
        if (queryKind == UsbQueryKind.Feature)
        {
            int? level = await ReadFeatureAsync(device, ct)
                .ConfigureAwait(false);
            return level is { } value
                ? new UsbHeadsetStatus(value, null, null, null)
                : null;
        }
        // When the protocol names an exact report length, every output report must have that size;
        // a null value accepts any size that can hold the request.
        int? exact =
            UsbVendorBatteryProtocol.ReportLength(vendor, product);
        // Passive devices only push reports, so no output report is probed for them.
        if (queryKind != UsbQueryKind.Passive)
        {
            try
            {
                HidOutputReport probe = device.CreateOutputReport(
                    UsbVendorBatteryProtocol.ReportId(vendor, product));
                // Creating a throwaway output report checks the report ID and its size before
                // subscribing; a mismatch means this is not the expected interface.
                if (exact is { } length &&
                    probe.Data.Length != length)
                    return null;
            }
            catch (Exception exception) when (
                exception is not OperationCanceledException and
                not OutOfMemoryException)
            {
                return null;
            }
        }
        // Replies arrive on the HID event thread and are consumed by one awaiting reader, so an
        // unbounded queue keeps reports that arrive before the reader asks. Late replies from an
        // earlier attempt stay queued and are seen by the next wait.
        Channel<byte[]> reports = Channel.CreateUnbounded<byte[]>(
            new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });
        // The buffer is copied to an array because the report object belongs to the event.
        TypedEventHandler<HidDevice,
            HidInputReportReceivedEventArgs> handler = (_, args) =>
            reports.Writer.TryWrite(
                args.Report.Data.ToArray()
            );
        // Subscribing before any request is sent means a fast reply is not lost.
        device.InputReportReceived += handler;
        try
        {
            // The three send lambdas are identical; each builds a zero-padded report of the
            // device's declared size from bytes whose first byte is the report ID.
            UsbHeadsetReading reading = queryKind switch
            {
                UsbQueryKind.Request => await RequestAsync(
                    UsbVendorBatteryProtocol.Requests(vendor, product),
                    async (data, token) =>
                    {
                        HidOutputReport report = device.CreateOutputReport(
                            data[0]);
                        int size = (int)report.Data.Length;
                        // For example, a 3-byte request on a 64-byte report passes and is padded
                        // with 61 zeros, while a 65-byte request is rejected.
                        if (data.Length > size
                            || exact is { } expected
                            && size != expected)
                            throw new IOException(
                                "Unexpected HID report length");
                        byte[] value = new byte[size];
                        data.CopyTo(value.AsSpan());
                        report.Data = value.AsBuffer();
                        // Each send is capped at one second, and a TimeoutException from WaitAsync
                        // propagates rather than being treated as no reply.
                        uint written = await device
                            .SendOutputReportAsync(report)
                            .AsTask(token)
                            .WaitAsync(TimeSpan.FromSeconds(1), token)
                            .ConfigureAwait(false);
                        // A short write means the device took only part of the report, so the
                        // exchange is treated as failed.
                        if (written != size)
                            throw new IOException(
                                "Incomplete HID output report");
                    },
                    async token =>
                        await reports.Reader.ReadAsync(token)
                            .AsTask(),
                    ct
                ).ConfigureAwait(false),
                UsbQueryKind.PaRemote => await PaRemoteAsync(
                    product,
                    async (data, token) =>
                    {
                        HidOutputReport report = device.CreateOutputReport(
                            data[0]);
                        int size = (int)report.Data.Length;
                        if (data.Length > size
                            || exact is { } expected
                            && size != expected)
                            throw new IOException(
                                "Unexpected HID report length");
                        byte[] value = new byte[size];
                        data.CopyTo(value.AsSpan());
                        report.Data = value.AsBuffer();
                        uint written = await device
                            .SendOutputReportAsync(report)
                            .AsTask(token)
                            .WaitAsync(TimeSpan.FromSeconds(1), token)
                            .ConfigureAwait(false);
                        if (written != size)
                            throw new IOException(
                                "Incomplete HID output report");
                    }, async token =>
                        await reports.Reader.ReadAsync(token)
                            .AsTask(),
                    ct
                ).ConfigureAwait(false),
                UsbQueryKind.Passive => await ListenAsync(
                    bytes => UsbVendorBatteryProtocol.ReadPushed(
                        vendor, product, bytes),
                    async token =>
                        await reports.Reader.ReadAsync(token)
                            .AsTask(), ct).ConfigureAwait(false),
                UsbQueryKind.LogitechCenturion =>
                    await LogitechCenturionBattery.ReadReportsAsync(
                        interfaceId, async (data, token) =>
                    {
                        HidOutputReport report =
                            device.CreateOutputReport(data[0]);
                        int size = (int)report.Data.Length;
                        if (data.Length > size
                            || exact is { } expected
                            && size != expected)
                            throw new IOException(
                                "Unexpected HID report length");
                        byte[] value = new byte[size];
                        data.CopyTo(value.AsSpan());
                        report.Data = value.AsBuffer();
                        uint written = await device
                            .SendOutputReportAsync(report)
                            .AsTask(token)
                            .WaitAsync(TimeSpan.FromSeconds(1), token)
                            .ConfigureAwait(false);
                        if (written != size)
                            throw new IOException(
                                "Incomplete HID output report");
                    }, async token =>
                        await reports.Reader.ReadAsync(token)
                            .AsTask()
                    , ct
                ).ConfigureAwait(false),
                _ => default
            };
            // An empty reading, including the default from an unknown query kind, becomes null so
            // callers see "no data" rather than zeros.
            return reading.IsEmpty
                ? null
                : new UsbHeadsetStatus(
                    reading.Level, reading.IsCharging,
                    reading.IsConnected, null
                );
        }
        finally
        {
            // Unsubscribing in finally stops the handler from writing to a queue that nobody reads
            // once this call ends, even when it fails.
            device.InputReportReceived -= handler;
        }
    }
    /// <summary>
    /// Sends a query in feature report 255 and then polls the same report up to five times, 100 ms
    /// apart, so the worst case is about 0.5 s of delay plus up to 1 s per read.
    /// </summary>
    private static async Task<int?> ReadFeatureAsync(
        HidDevice device, CancellationToken ct)
    {
        ushort vendor = device.VendorId, product = device.ProductId;
        HidFeatureReport request = device.CreateFeatureReport(255);
        // Only devices whose feature report 255 is 64 bytes are queried; other layouts return null
        // without sending anything.
        if (request.Data.Length != 64)
            return null;
        request.Data = UsbVendorBatteryProtocol.Query(vendor, product)
            .AsBuffer();
        await device.SendFeatureReportAsync(request).AsTask(ct)
            .WaitAsync(TimeSpan.FromSeconds(1), ct)
            .ConfigureAwait(false);
        for (int attempt = 0; attempt < 5; attempt++)
        {
            await Task.Delay(100, ct).ConfigureAwait(false);
            HidFeatureReport response = await device
                .GetFeatureReportAsync(255).AsTask(ct)
                .WaitAsync(TimeSpan.FromSeconds(1), ct)
                .ConfigureAwait(false);
            if (UsbVendorBatteryProtocol.Parse(
                vendor, product, response.Data.ToArray()
            ) is { } level)
            {
                return level;
            }
        }
        return null;
    }
    /// <summary>
    /// Runs requests in order and merges each reply into one reading, so later requests add fields
    /// to earlier ones.
    /// </summary>
    internal static async Task<UsbHeadsetReading> RequestAsync(
        IReadOnlyList<UsbRequest> requests,
        Func<byte[], CancellationToken, Task> send,
        Func<CancellationToken, Task<byte[]>> receive,
        CancellationToken ct)
    {
        UsbHeadsetReading reading = default;
        foreach (UsbRequest request in requests)
        {
            UsbHeadsetReading? value = null;
            // A request with zero Attempts is never sent and counts as unanswered.
            for (int attempt = 0;
                attempt < request.Attempts && value is null;
                attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(100, ct).ConfigureAwait(false);
                await send(request.Report, ct).ConfigureAwait(false);
                value = await WaitAsync(
                    receive, request.Parse, request.WindowMs, ct
                ).ConfigureAwait(false);
            }
            // An unanswered request ends the whole sequence, so later requests are skipped and the
            // fields gathered so far are returned.
            if (value is not { } item)
                break;
            reading = reading.Merge(item);
            // Only an explicit false stops the sequence; a null connection state continues to the
            // next request.
            if (item.IsConnected == false)
                break;
        }
        return reading;
    }
    /// <summary>
    /// Sends Remote(product, true), then asks for commands 0x21 and 0x2A in turn, and always sends
    /// Remote(product, false) at the end.
    /// </summary>
    internal static async Task<UsbHeadsetReading> PaRemoteAsync(
        ushort product, Func<byte[], CancellationToken, Task> send,
        Func<CancellationToken, Task<byte[]>> receive,
        CancellationToken ct)
    {
        UsbHeadsetReading reading = default;
        // The reply window for each attempt depends on the product: 200 ms for 0x0555 and 600 ms
        // for all others.
        int window = product == RazerPaSettings.BlackSharkV2Pro ? 200 : 600;
        try
        {
            await send(
                UsbVendorBatteryProtocol.Remote(product, true), ct
            ).ConfigureAwait(false);
            await Task.Delay(35, ct).ConfigureAwait(false);
            foreach (byte command in new[] { (byte)0x21, (byte)0x2A })
            {
                UsbHeadsetReading? value = null;
                for (int attempt = 0;
                    attempt < 3 && value is null;
                    attempt++)
                {
                    // Remote(product, true) is sent again before every query attempt, followed by
                    // the same 35 ms pause, so each attempt starts from the same state.
                    await send(
                        UsbVendorBatteryProtocol.Remote(product, true), ct
                    ).ConfigureAwait(false);
                    await Task.Delay(35, ct).ConfigureAwait(false);
                    await send(
                        UsbVendorBatteryProtocol.Query(
                            BarracudaXProtocol.VendorId, product, command), ct
                    ).ConfigureAwait(false);
                    value = await WaitAsync(
                        receive, bytes => UsbVendorBatteryProtocol.ReadPa(
                            product, bytes, command), window, ct
                    ).ConfigureAwait(false);
                }
                if (value is not { } item)
                    break;
                reading = reading.Merge(item);
            }
            return reading;
        }
        finally
        {
            using CancellationTokenSource cleanup = new(
                TimeSpan.FromSeconds(1));
            // The closing Remote(product, false) uses its own one-second token, so it is still
            // sent after the caller cancels; its failures are swallowed so they cannot hide the
            // result or the original exception.
            try
            {
                await send(
                    UsbVendorBatteryProtocol.Remote(product, false),
                    cleanup.Token
                ).ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is not OutOfMemoryException)
            {
            }
        }
    }
    /// <summary>
    /// Collects pushed reports for windowMs (1500 ms by default) and merges every report that
    /// parses. Reports that do not parse are ignored.
    /// </summary>
    internal static async Task<UsbHeadsetReading> ListenAsync(
        Func<byte[], UsbHeadsetReading?> parse,
        Func<CancellationToken, Task<byte[]>> receive,
        CancellationToken ct, int windowMs = 1500)
    {
        UsbHeadsetReading reading = default;
        using CancellationTokenSource timeout = CancellationTokenSource
            .CreateLinkedTokenSource(ct);
        timeout.CancelAfter(windowMs);
        try
        {
            // The loop only ends through cancellation: the window closing returns the merged
            // reading, and the caller's token rethrows.
            while (true)
            {
                byte[] bytes = await receive(timeout.Token)
                    .ConfigureAwait(false);
                if (parse(bytes) is { } value)
                    reading = reading.Merge(value);
            }
        }
        catch (OperationCanceledException)
            when (!ct.IsCancellationRequested)
        {
            return reading;
        }
    }
    /// <summary>
    /// Skips reports until parse accepts one or windowMs elapses. It returns null on timeout and
    /// rethrows if the caller's token was cancelled.
    /// </summary>
    internal static async Task<UsbHeadsetReading?> WaitAsync(
        Func<CancellationToken, Task<byte[]>> receive,
        Func<byte[], UsbHeadsetReading?> parse,
        int windowMs, CancellationToken ct)
    {
        using CancellationTokenSource timeout = CancellationTokenSource
            .CreateLinkedTokenSource(ct);
        timeout.CancelAfter(windowMs);
        try
        {
            UsbHeadsetReading? value;
            do
            {
                byte[] bytes = await receive(timeout.Token)
                    .ConfigureAwait(false);
                value = parse(bytes);
            } while (value is null);
            return value;
        }
        catch (OperationCanceledException)
            when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
