/*
 * Reads and writes headset firmware settings over a USB HID collection. The public methods open
 * the matching collection, attach a reply listener and a report sender from the battery helper,
 * and pass both as delegates to the internal report methods, so those methods can also run without
 * a real device. Each operation runs inside a private Session that turns on remote mode, sends
 * requests with rolling sequence numbers, and buffers decoded reply frames until one matches.
 * Remote mode is always turned off again in a finally block.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using EncoDeck.Protocol.Brands.Usb;
using Windows.Devices.HumanInterfaceDevice;

namespace EncoDeck.Bluetooth.Usb;

/// <summary>Wired firmware settings over the headset's Razer control interface.</summary>
public static class UsbHeadsetSettings
{
    public static async Task<IReadOnlyDictionary<RazerPaSetting, byte[]>> ReadAsync(
        Guid container, ushort product, IEnumerable<RazerPaSetting> settings, CancellationToken ct)
    {
        using HidDevice? device = await OpenAsync(container, product, ct).ConfigureAwait(false);
        // With no matching collection the caller gets an empty dictionary, not null.
        if (device is null)
            return new Dictionary<RazerPaSetting, byte[]>();

        // detach runs in the finally block so the listener is removed even when reading throws or
        // is cancelled.
        var (listen, detach) = BarracudaXBattery.Listen(device);
        try
        {
            return await ReadReportsAsync(device.ProductId, settings, BarracudaXBattery.Sender(device, device.ProductId == RazerPaSettings.BarracudaX), listen, ct).ConfigureAwait(false);
        }
        finally { detach(); }
    }

    public static async Task<bool> WriteAsync(
        Guid container, ushort product, RazerPaSetting setting, byte[] values, CancellationToken ct)
    {
        using HidDevice? device = await OpenAsync(container, product, ct).ConfigureAwait(false);
        // Values are checked against the device's actual product id, so invalid input returns
        // false before any report is sent.
        if (device is null || !RazerPaSettings.IsValid(device.ProductId, setting, values)) return false;

        var (listen, detach) = BarracudaXBattery.Listen(device);
        try
        {
            return await WriteReportsAsync(device.ProductId, setting, values, BarracudaXBattery.Sender(device, device.ProductId == RazerPaSettings.BarracudaX), listen, ct).ConfigureAwait(false);
        }
        finally { detach(); }
    }

    private static async Task<HidDevice?> OpenAsync(Guid container, ushort product, CancellationToken ct)
    {
        var ids = await UsbHidBattery.CollectionsAsync(container, ct).ConfigureAwait(false);
        foreach (var id in ids)
        {
            // The product is formatted as four uppercase hex digits, so 0x0550 gives "PID_0550".
            // The trailing & or # keeps a longer id such as PID_05501 from matching. A regex
            // pre-filter avoids opening collections that cannot match.
            if (!Regex.IsMatch(id.Id, $@"VID_1532&PID_{product:X4}(?:&|#)", RegexOptions.IgnoreCase)) continue;

            HidDevice? device = await HidDevice.FromIdAsync(id.Id, Windows.Storage.FileAccessMode.ReadWrite).AsTask(ct).ConfigureAwait(false);
            // The id match is checked again on the opened device, and only the collection with
            // usage page 0xFF00 and usage 0x01 is accepted. Every other opened device is disposed
            // before the loop moves on.
            if (device is { VendorId: BarracudaXProtocol.VendorId, ProductId: var p } && p == product
                && (p is RazerPaSettings.BarracudaX or RazerPaSettings.BlackSharkV2Pro) && device.UsagePage == 0xFF00 && device.UsageId == 0x01)
                return device;

            device?.Dispose();
        }

        return null;
    }

    /// <summary>Reads one reply per setting the product supports.</summary>
    internal static async Task<IReadOnlyDictionary<RazerPaSetting, byte[]>> ReadReportsAsync(
        ushort product, IEnumerable<RazerPaSetting> settings,
        Func<byte[], CancellationToken, Task> send, Func<CancellationToken, Task<byte[]?>> receive, CancellationToken ct)
    {
        var session = new Session(product, send, receive);
        var values = new Dictionary<RazerPaSetting, byte[]>();
        try
        {
            if (!await session.EnterAsync(ct).ConfigureAwait(false)) return values;

            // Unsupported settings are skipped without any request. A setting whose reply never
            // arrives is left out, so the result can be partial or empty.
            foreach (RazerPaSetting setting in settings.Where(s => RazerPaSettings.Supports(product, s)))
            {
                byte[]? value = await session.GetAsync(setting, ct).ConfigureAwait(false);
                if (value is not null) values[setting] = value;
            }

            return values;
        }
        finally { await session.LeaveAsync().ConfigureAwait(false); }
    }

    internal static async Task<bool> WriteReportsAsync(
        ushort product, RazerPaSetting setting, byte[] values,
        Func<byte[], CancellationToken, Task> send, Func<CancellationToken, Task<byte[]?>> receive, CancellationToken ct)
    {
        // This validation repeats WriteAsync's check because this method can also be called
        // directly with delegates.
        if (!RazerPaSettings.IsValid(product, setting, values)) return false;

        var session = new Session(product, send, receive);
        try
        {
            if (!await session.EnterAsync(ct).ConfigureAwait(false)) return false;
            // On 0x0555 the preset slot is not set with a plain set request. It is applied through
            // the longer preset sequence and confirmed by read-back, with four tries and a 100 ms
            // settle time before each read.
            if (product == RazerPaSettings.BlackSharkV2Pro && setting == RazerPaSetting.Equalizer)
            {
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    await session.ApplyPresetAsync(values[0], ct).ConfigureAwait(false);
                    await Task.Delay(100, ct).ConfigureAwait(false);
                    byte[]? readback = await session.GetAsync(setting, ct).ConfigureAwait(false);
                    if (readback is not null && readback.AsSpan().SequenceEqual(values)) return true;
                }
                return false;
            }

            // The set reply's result is ignored. Success depends only on the read-back matching
            // the written bytes exactly.
            await session.SetAsync(setting, values, ct).ConfigureAwait(false);
            byte[]? reply = await session.GetAsync(setting, ct).ConfigureAwait(false);
            return reply is not null && reply.AsSpan().SequenceEqual(values);
        }
        finally { await session.LeaveAsync().ConfigureAwait(false); }
    }

    private sealed class Session(
        ushort product, Func<byte[], CancellationToken, Task> send, Func<CancellationToken, Task<byte[]?>> receive)
    {
        private bool Barracuda => product == RazerPaSettings.BarracudaX;
        /// <summary>
        /// Next steps this value through 1 to 127 and never produces 0. The remote-mode and preset
        /// frames use sequence 0.
        /// </summary>
        private byte _sequence;
        private bool _remote;
        /// <summary>
        /// These frames were decoded but not yet consumed. WaitAsync drops frames that do not
        /// match, so a late reply to an earlier request cannot satisfy a later wait.
        /// </summary>
        private readonly Queue<byte[]> _pending = new();
        private readonly BarracudaXDecoder _decoder = new();

        /// <summary>
        /// From 0 this gives 1. From 0x7F, 127 % 127 + 1 wraps back to 1.
        /// </summary>
        private byte Next() => _sequence = (byte)(_sequence % 0x7F + 1);

        public async Task<bool> EnterAsync(CancellationToken ct)
        {
            // _remote is set only after the product check. Because of that order, LeaveAsync sends
            // the off request whenever an enter request was sent, even if 0x0550 never
            // acknowledged it.
            if (product is not RazerPaSettings.BarracudaX and not RazerPaSettings.BlackSharkV2Pro) return false;
            _remote = true;
            if (!Barracuda)
            {
                await RemoteAsync(true, ct).ConfigureAwait(false);
                return true;
            }

            byte seq = Next();
            await send(RazerPaSettings.Remote(product, seq, true), ct).ConfigureAwait(false);
            // On 0x0550 entry succeeds only if an acknowledgement with the same sequence number
            // arrives within 800 ms. Product 0x0555 is never waited on.
            return await WaitAsync(f => BarracudaXProtocol.IsAck(f, seq), 800, ct).ConfigureAwait(false) is not null;
        }

        public async Task LeaveAsync()
        {
            if (!_remote) return;
            // This uses its own 2-second token instead of the caller's, so cleanup still runs
            // after the caller has cancelled. Swallowing errors keeps cleanup from replacing the
            // operation's own result or exception.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                byte seq = Next();
                await send(RazerPaSettings.Remote(product, seq, false), cleanup.Token).ConfigureAwait(false);
                if (Barracuda) await WaitAsync(f => BarracudaXProtocol.IsAck(f, seq), 800, cleanup.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }

        public async Task<byte[]?> GetAsync(RazerPaSetting setting, CancellationToken ct)
        {
            // Product 0x0550 gets a single 1500 ms wait. Product 0x0555 gets up to three 200 ms
            // waits and re-sends remote mode before each, so it can wait about 3 × (35 + 200) =
            // 705 ms in all.
            for (int attempt = 0; attempt < (Barracuda ? 1 : 3); attempt++)
            {
                if (!Barracuda) await RemoteAsync(true, ct).ConfigureAwait(false);

                await send(RazerPaSettings.Get(product, Next(), setting), ct).ConfigureAwait(false);
                // The match only requires that the frame parses as values for this setting, not
                // that it carries this request's sequence number.
                byte[]? report = await WaitAsync(f => RazerPaSettings.Values(f, setting) is not null, Barracuda ? 1500 : 200, ct).ConfigureAwait(false);
                if (report is not null) return RazerPaSettings.Values(report, setting);
            }

            return null;
        }

        public async Task SetAsync(RazerPaSetting setting, byte[] values, CancellationToken ct)
        {
            if (!Barracuda) await RemoteAsync(true, ct).ConfigureAwait(false);
            await send(RazerPaSettings.Set(product, Next(), setting, values), ct).ConfigureAwait(false);
            await WaitAsync(f => RazerPaSettings.IsSetReply(f, setting), Barracuda ? 1500 : 200, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// None of these frames uses a sequence number or waits for a reply. Remote mode is re-sent
        /// around each step, and WriteReportsAsync confirms the result by reading it back.
        /// </summary>
        public async Task ApplyPresetAsync(byte preset, CancellationToken ct)
        {
            await RemoteAsync(true, ct).ConfigureAwait(false);
            await RemoteAsync(true, ct).ConfigureAwait(false);
            await send(RazerPaSettings.PrepareEq(0), ct).ConfigureAwait(false);
            await RemoteAsync(true, ct).ConfigureAwait(false);
            await send(RazerPaSettings.Set(product, 0, RazerPaSetting.Equalizer, new[] { preset }), ct).ConfigureAwait(false);
            await RemoteAsync(true, ct).ConfigureAwait(false);
            await send(RazerPaSettings.EqFamily(0, preset), ct).ConfigureAwait(false);
            await RemoteAsync(true, ct).ConfigureAwait(false);
        }

        private async Task RemoteAsync(bool enabled, CancellationToken ct)
        {
            await send(RazerPaSettings.Remote(product, 0, enabled), ct).ConfigureAwait(false);
            // This 35 ms pause after every remote-mode frame adds up in the preset sequence: five
            // calls cost at least 175 ms.
            await Task.Delay(35, ct).ConfigureAwait(false);
        }

        private async Task<byte[]?> WaitAsync(Func<byte[], bool> match, int windowMs, CancellationToken ct)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the wait after windowMs but still follows the caller's token.
            timeout.CancelAfter(windowMs);

            try
            {
                while (true)
                {
                    if (_pending.TryDequeue(out byte[]? queued))
                    {
                        if (match(queued)) return queued;
                        continue;
                    }

                    // When the buffer is empty, one more report is read and fed to the decoder. A
                    // single report may yield zero or several frames.
                    foreach (byte[] frame in _decoder.Feed(await receive(timeout.Token).ConfigureAwait(false), true))
                        _pending.Enqueue(frame);
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        }
    }
}
