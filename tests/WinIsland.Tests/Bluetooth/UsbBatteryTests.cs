/*
 * The USB battery engines over test report I/O: UsbVendorBattery's request, Razer PA remote and
 * listen strategies, the Barracuda X receiver exchange and the Logitech Centurion feature walk.
 * Requests are compared with the bytes the 004 protocol classes build; the receivers answer in the
 * layouts those classes parse. A receiver with nothing more to say ends the engine's wait at once,
 * as its reply window running out would, so no test waits out a real window.
 */
using EncoDeck.Bluetooth.Usb;
using EncoDeck.Protocol.Brands.Usb;
using Function = EncoDeck.Protocol.Brands.Usb.LogitechCenturionProtocol.Function;

namespace WinIsland.Tests.Bluetooth;

/// <summary>
/// Every request here is checked as a 64-byte report: the expected hex prefix must match and every
/// byte after it must be zero.
/// </summary>
public sealed class UsbBatteryTests
{
    /// <summary>Report I/O: records what was sent and queues the receiver's answers to it.</summary>
    private sealed class ReportIo(Func<byte[], IEnumerable<byte[]>> answer)
    {
        /// <summary>
        /// Filled only inside Send, so a reply exists only after the request that provoked it, in
        /// the order the answer function produced it.
        /// </summary>
        private readonly Queue<byte[]> _pending = new();
        public List<byte[]> Sent { get; } = [];

        public Task Send(byte[] report, CancellationToken ct)
        {
            Sent.Add(report);
            // The answer function is enumerated here, once per send, so iterator answers such as
            // the receivers' Answer methods run their logic at this point.
            foreach (var reply in answer(report)) _pending.Enqueue(reply);
            return Task.CompletedTask;
        }

        /// <summary>
        /// An empty queue faults at once with OperationCanceledException rather than waiting, so an
        /// unanswered request ends the engine's receive immediately.
        /// </summary>
        public Task<byte[]> Receive(CancellationToken ct) => _pending.TryDequeue(out var report)
            ? Task.FromResult(report)
            : Task.FromException<byte[]>(new OperationCanceledException());
    }

    /// <summary>
    /// The prefix goes at the start and the rest stays zero; Array.CopyTo throws if the prefix is
    /// longer than 64 bytes.
    /// </summary>
    private static byte[] Report64(params byte[] prefix)
    {
        var report = new byte[64];
        prefix.CopyTo(report, 0);
        return report;
    }

    /// <summary>
    /// For example, "556501" becomes 55 65 01 followed by 61 zero bytes.
    /// </summary>
    private static byte[] Hex64(string hex) => Report64(Convert.FromHexString(hex));

    private static void AssertReport(string expectedHex, byte[] report)
    {
        // Convert.ToHexString yields uppercase, so expected hex must be written in uppercase; the
        // next line requires every byte past the prefix to be zero.
        Assert.Equal(expectedHex, Convert.ToHexString(report)[..expectedHex.Length]);
        Assert.All(report[(expectedHex.Length / 2)..], b => Assert.Equal(0, b));
    }

    // Sends are separated by ';', several replies to one send by ','; an empty entry is no answer.
    [Theory]
    [InlineData(0x3837, 0x6045, "556501", "55654D02", 77, null, null)]                                    // MCHOSE X9
    [InlineData(0x03F0, 0x02CC, "0C0203010006;0C0203010048", "0C000000000A01,0C00000000063700;0D0000000A01", 55, true, null)] // Cloud III S: stray report skipped, readings merged
    [InlineData(0x03F0, 0x02CC, "0C0203010006;0C0203010048", "0C00000000063700;", 55, null, null)]        // charging unanswered: battery kept
    [InlineData(0x03F0, 0x02CC, "0C0203010006", "", null, null, null)]                                    // battery unanswered: sequence ends
    [InlineData(0x1038, 0x22A1, "00B0", "00B0035003", 80, false, true)]                                   // Arctis Nova 7: bare two-byte request
    [InlineData(0x35BB, 0xA226, "D035BB;D035BB", ";D035BB0A00015A", 90, null, true)]                      // HECATE G3 Max: retried once
    public async Task Request_receivers_are_queried_in_order_and_their_replies_merged(
        int vendor, int product, string sentHex, string answersHex, int? level, bool? charging, bool? connected)
    {
        // One queue entry per send. If the engine sends more often than the row lists entries,
        // Dequeue throws and the test fails.
        var answers = new Queue<string>(answersHex.Split(';'));
        // RemoveEmptyEntries turns an empty entry into no reply. In the HECATE row
        // ";D035BB0A00015A", the first send gets nothing and the retry gets one report.
        var io = new ReportIo(_ => answers.Dequeue().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Hex64));

        var reading = await UsbVendorBattery.RequestAsync(UsbVendorBatteryProtocol.Requests((ushort)vendor, (ushort)product),
            io.Send, io.Receive, CancellationToken.None);

        Assert.Equal(new UsbHeadsetReading(level, charging, connected), reading);
        var sent = sentHex.Split(';');
        // The count check catches both extra and missing sends; the battery-unanswered row expects
        // exactly one.
        Assert.Equal(sent.Length, io.Sent.Count);
        for (var i = 0; i < sent.Length; i++) AssertReport(sent[i], io.Sent[i]);
    }

    /// <summary>
    /// Replies only to exact matches of the battery query (0x21) or the cable query (0x2A) under
    /// vendor 0x1532, and only when that row's hex is non-empty. Remote-mode requests get no reply.
    /// </summary>
    private static ReportIo PaReceiver(ushort product, string batteryHex, string cableHex) => new(report =>
        report.SequenceEqual(UsbVendorBatteryProtocol.Query(0x1532, product, 0x21)) && batteryHex != "" ? [Hex64(batteryHex)]
        : report.SequenceEqual(UsbVendorBatteryProtocol.Query(0x1532, product, 0x2A)) && cableHex != "" ? [Hex64(cableHex)]
        : []);

    [Theory]
    [InlineData(0x053A, "0180085049000000000000000021010146", "018008504900000000000000002A010101", 70)] // Barracuda Pro
    [InlineData(0x0555, "02085049000000000000000021010132", "0208504900000000000000002A010101", 50)]     // BlackShark V2 Pro 2023
    public async Task Pa_remote_reads_battery_and_charging_inside_remote_mode(int product, string batteryHex, string cableHex, int level)
    {
        var id = (ushort)product;
        var io = PaReceiver(id, batteryHex, cableHex);

        var reading = await UsbVendorBattery.PaRemoteAsync(id, io.Send, io.Receive, CancellationToken.None);

        Assert.Equal(new UsbHeadsetReading(level, true, null), reading);
        byte[] on = UsbVendorBatteryProtocol.Remote(id, true), off = UsbVendorBatteryProtocol.Remote(id, false);
        // The expected order is remote on twice before the battery query, on again before the
        // cable query, and a single off at the end.
        Assert.Equal([on, on, UsbVendorBatteryProtocol.Query(0x1532, id, 0x21), on, UsbVendorBatteryProtocol.Query(0x1532, id, 0x2A), off], io.Sent);
    }

    [Theory]
    [InlineData("")]                                    // no answer
    [InlineData("018008504900000000000000002A010101")]  // reply to the charging command
    [InlineData("01800850490000000000000000210101FF")]  // level out of range
    [InlineData("02085049000000000000000021010146")]    // the other product's report layout
    public async Task Pa_remote_without_a_battery_reply_tries_three_times_and_still_leaves_remote_mode(string batteryHex)
    {
        const ushort product = 0x053A;
        // A valid cable reply is offered, but the expected sends below never include the cable
        // query, because no battery reading is obtained.
        var io = PaReceiver(product, batteryHex, "018008504900000000000000002A010101");

        var reading = await UsbVendorBattery.PaRemoteAsync(product, io.Send, io.Receive, CancellationToken.None);

        Assert.True(reading.IsEmpty);
        byte[] on = UsbVendorBatteryProtocol.Remote(product, true), query = UsbVendorBatteryProtocol.Query(0x1532, product, 0x21);
        // Three rounds of remote on and battery query follow the leading on; the off is still sent
        // last.
        Assert.Equal([on, on, query, on, query, on, query, UsbVendorBatteryProtocol.Remote(product, false)], io.Sent);
    }

    [Fact]
    public async Task Pa_remote_cancelled_by_the_caller_still_leaves_remote_mode()
    {
        const ushort product = 0x053A;
        var io = PaReceiver(product, "", "");

        // ThrowsAnyAsync also accepts types derived from OperationCanceledException. The token is
        // already cancelled before the call.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            UsbVendorBattery.PaRemoteAsync(product, io.Send, io.Receive, new CancellationToken(canceled: true)));

        // Even with a cancelled token, remote on and remote off are both expected to be sent.
        Assert.Equal([UsbVendorBatteryProtocol.Remote(product, true), UsbVendorBatteryProtocol.Remote(product, false)], io.Sent);
    }

    [Fact]
    public async Task Pa_remote_for_a_receiver_without_remote_mode_sends_nothing()
    {
        var io = PaReceiver(0x0528, "", "");

        // Product 0x0528 is expected to be refused with ArgumentException before anything is
        // written.
        await Assert.ThrowsAsync<ArgumentException>(() => UsbVendorBattery.PaRemoteAsync(0x0528, io.Send, io.Receive, CancellationToken.None));

        Assert.Empty(io.Sent);
    }

    [Fact]
    public async Task Listen_merges_pushed_reports_until_the_window_closes()
    {
        // The reports are handed over in queue order, and Receive faults once the queue is empty,
        // which stands for the listen window closing. The expected reading is what ReadPushed
        // makes of all four reports merged.
        var pushed = new Queue<byte[]>([[0x08, 77], [0x07, 1], [0x08, 101], [0x09, 0]]);

        var reading = await UsbVendorBattery.ListenAsync(bytes => UsbVendorBatteryProtocol.ReadPushed(0x0ECB, 0x2088, bytes),
            _ => pushed.TryDequeue(out var r) ? Task.FromResult(r) : Task.FromException<byte[]>(new OperationCanceledException()),
            CancellationToken.None);

        Assert.Equal(new UsbHeadsetReading(77, null, false), reading);
    }

    /// <summary>The Barracuda X receiver: acknowledges route requests and answers value queries in "PI" frames.</summary>
    private sealed class BarracudaReceiver
    {
        public byte[] Silent = [];
        public bool OriginalLayout, WrongSequence;

        public IEnumerable<byte[]> Answer(byte[] report)
        {
            // report[1] holds the frame length and the frame starts at byte 2. For example, a
            // length of 7 slices bytes 2 through 8.
            var frame = report[2..(2 + report[1])];   // 'P', 'A', group, sequence, length, body
            // WrongSequence echoes the request's sequence plus one, which wraps to 0 for 255, so
            // the acknowledgement names a different request.
            byte group = frame[2], sequence = (byte)(frame[3] + (WrongSequence ? 1 : 0)), command = frame[5];
            // A command listed in Silent gets no reply; in a route request the route command sits
            // at this same byte.
            if (Silent.Contains(command)) yield break;
            // Group 14 gets a bare ten-byte PI acknowledgement. Any other group gets a value frame
            // that echoes the command, ending in 80 for 0x21 and 1 otherwise.
            byte[] pi = group == 14
                ? [(byte)'P', (byte)'I', 14, sequence, 0, 0, 0, 0, 0, 0]
                : [(byte)'P', (byte)'I', 8, sequence, 0, 0, 0, 0, 4, 0, command, 1, 1, command == 0x21 ? (byte)80 : (byte)1];
            // OriginalLayout wraps the PI frame in a report 1 / 0x80 / length header instead of
            // YsTech. Those rows expect no reading.
            yield return OriginalLayout ? Report64([1, 0x80, (byte)pi.Length, .. pi]) : BarracudaXProtocol.YsTech(pi);
        }
    }

    // Expected sends: query commands, route requests marked + (headset route) or - (restore).
    [Theory]
    [InlineData("", false, false, 80, true, true, "E1+ 21 2A E1-")]
    [InlineData("2A", false, false, 80, null, true, "E1+ 21 2A E1-")]     // cable unanswered
    [InlineData("21", false, false, null, null, null, "E1+ 21 E1-")]      // battery unanswered: stop, restore
    [InlineData("E1", false, false, null, null, null, "E1+ E1-")]         // route not acknowledged
    [InlineData("", false, true, null, null, null, "E1+ E1-")]            // acknowledgement for another sequence
    [InlineData("", true, false, null, null, null, "E1+ E1-")]            // replies in the original receiver's report
    public async Task Barracuda_x_reads_battery_on_the_headset_route_and_restores_the_local_route(
        string silentHex, bool originalLayout, bool wrongSequence, int? level, bool? charging, bool? connected, string sent)
    {
        var receiver = new BarracudaReceiver { Silent = Convert.FromHexString(silentHex), OriginalLayout = originalLayout, WrongSequence = wrongSequence };
        var io = new ReportIo(receiver.Answer);

        var status = await BarracudaXBattery.ReadReportsAsync(io.Send, io.Receive, replacement: true, CancellationToken.None);

        Assert.Equal(new UsbHeadsetStatus(level, charging, connected), status);
        // Sequence numbers count from 1 across every send, route requests included.
        // Three-character steps are route selects (+ for the headset route, - for restore);
        // two-character steps are query commands. For example, "E1+ 21 E1-" gives sequence 1 route
        // on, sequence 2 query 0x21 and sequence 3 route restore.
        var expected = sent.Split(' ').Select((step, i) => step.Length == 3
            ? BarracudaXProtocol.ReplacementQuery((byte)(i + 1), BarracudaXProtocol.SelectRouteCommand, step[2] == '+')
            : BarracudaXProtocol.ReplacementQuery((byte)(i + 1), Convert.FromHexString(step)[0]));
        Assert.Equal(expected, io.Sent);
    }

    /// <summary>
    /// A Logitech receiver whose feature table has the bridge (0x0003) at index 2; behind it the
    /// headset's table has the battery (0x0104) at index 3.
    /// </summary>
    private sealed class CenturionReceiver
    {
        public const byte Bridge = 2, Battery = 3;
        /// <summary>
        /// These tables put 0x0003 at index 2 and 0x0104 at index 3, matching Bridge and Battery.
        /// The failure cases swap entries here to hide either one.
        /// </summary>
        public ushort[] ReceiverFeatures = [0x0000, 0x0001, 0x0003], HeadsetFeatures = [0x0000, 0x0001, 0x0100, 0x0104];
        public byte[]? BatteryAnswer = [80, 0, 2];   // null: the headset stays silent
        public bool Accepts = true, Rejects;

        /// <summary>
        /// Report id, payload length plus one, a zero byte, then the payload, padded to 64 bytes.
        /// </summary>
        private static byte[] Frame(params byte[] payload) => Report64([LogitechCenturionProtocol.ReportId, (byte)(payload.Length + 1), 0, .. payload]);

        public IEnumerable<byte[]> Answer(byte[] report)
        {
            var p = LogitechCenturionProtocol.Payload(report)!;
            // A frame is treated as bridged only when it is addressed to the bridge index and long
            // enough to carry the headset's index and function in bytes 5 and 6.
            if (p[0] == Bridge && p.Length >= 7)     // bridged: bridge, 0x11, length (2 bytes), 0, index, function
            {
                // Accepts yields the bridge's 0x11 acknowledgement. Rejects yields a frame
                // carrying 0xFF and the headset index, and it also blocks the battery answer in
                // Table.
                if (Accepts) yield return Frame(p[0], 0x11);
                if (Rejects) yield return Frame(p[0], 0x10, 0, 3, 0, 0xFF, p[5]);
                var data = Table(HeadsetFeatures, p[5], p[6], p[7..]);
                if (data is not null) yield return Frame([p[0], 0x10, 0, (byte)(3 + data.Length), 0, p[5], p[6], .. data]);
            }
            else if (Table(ReceiverFeatures, p[0], p[1], p[2..]) is { } data)
                yield return Frame([p[0], p[1], .. data]);
        }

        /// <summary>
        /// Index 0 function 0x01 gives the position of feature 0x0001 (1 here). Index 1 gives the
        /// feature count, or the feature id at a position, high byte first. The battery answer
        /// comes only from the headset table and only while Rejects is off.
        /// </summary>
        private byte[]? Table(ushort[] features, byte index, byte function, byte[] parameters) => (index, function) switch
        {
            (0, 0x01) => [(byte)Array.IndexOf(features, (ushort)0x0001)],
            (1, 0x01) => [(byte)features.Length],
            (1, 0x11) => [parameters[0], (byte)(features[parameters[0]] >> 8), (byte)features[parameters[0]]],
            (Battery, 0x01) when features == HeadsetFeatures && !Rejects => BatteryAnswer,
            _ => null
        };
    }

    private static Task<UsbHeadsetReading> ReadCenturion(string key, ReportIo io) =>
        LogitechCenturionBattery.ReadReportsAsync(key, io.Send, async t => await io.Receive(t), CancellationToken.None);

    [Fact]
    public async Task Centurion_discovers_bridge_and_battery_once_then_reads_the_battery_directly()
    {
        // A fresh key keeps indexes learned by other tests out of this one.
        var key = $@"HID\VID_046D&PID_0AF7\{Guid.NewGuid()}";
        var io = new ReportIo(new CenturionReceiver().Answer);

        Assert.Equal(new UsbHeadsetReading(80, true, true), await ReadCenturion(key, io));
        var query = LogitechCenturionProtocol.Bridged(CenturionReceiver.Bridge, CenturionReceiver.Battery, Function.BatteryState);
        // The expected discovery walk has 12 sends: root lookup, count and three ids on the
        // receiver, the same with four ids through the bridge, then the battery query.
        Assert.Equal(
        [
            LogitechCenturionProtocol.Direct(0, Function.GetFeature, [0, 1]), LogitechCenturionProtocol.Direct(1, Function.Count),
            .. Enumerable.Range(0, 3).Select(n => LogitechCenturionProtocol.Direct(1, Function.FeatureId, [(byte)n])),
            LogitechCenturionProtocol.Bridged(2, 0, Function.GetFeature, [0, 1]), LogitechCenturionProtocol.Bridged(2, 1, Function.Count),
            .. Enumerable.Range(0, 4).Select(n => LogitechCenturionProtocol.Bridged(2, 1, Function.FeatureId, [(byte)n])),
            query,
        ], io.Sent);

        io.Sent.Clear();
        // The key is lowercased, yet only the battery query is expected, so the learned indexes
        // must be found regardless of the key's case.
        Assert.Equal(new UsbHeadsetReading(80, true, true), await ReadCenturion(key.ToLowerInvariant(), io));
        Assert.Equal([query], io.Sent);
    }

    [Theory]
    [InlineData("no answer", false, false, 1)]    // bridge and headset silent: learned indexes dropped
    [InlineData("rejected", false, false, 1)]     // headset refuses: dropped
    [InlineData("out of range", false, false, 1)] // level above 100: dropped
    [InlineData("offline", true, true, 1)]        // bridge accepts, headset silent: offline, indexes kept
    [InlineData("no bridge", false, false, 5)]    // receiver lists no bridge: nothing learned
    [InlineData("no battery", false, false, 11)]  // headset lists no battery: nothing learned
    public async Task Centurion_failures_read_as_empty_or_offline(string failure, bool offline, bool keepsIndexes, int sends)
    {
        var key = Guid.NewGuid().ToString();
        var receiver = new CenturionReceiver();
        var io = new ReportIo(receiver.Answer);
        // Rows with one expected send first do a good read, so the failure read sends only the
        // bridged battery query.
        if (sends == 1) await ReadCenturion(key, io);
        io.Sent.Clear();
        switch (failure)
        {
            case "no answer": receiver.BatteryAnswer = null; receiver.Accepts = false; break;
            case "rejected": receiver.Rejects = true; break;
            case "out of range": receiver.BatteryAnswer = [101, 0, 2]; break;
            case "offline": receiver.BatteryAnswer = null; break;
            // Without 0x0003 the walk stops after the receiver table: 1 + 1 + 3 = 5 sends.
            case "no bridge": receiver.ReceiverFeatures = [0x0000, 0x0001, 0x0100]; break;
            // Without 0x0104 both tables are walked: 5 + 1 + 1 + 4 = 11 sends.
            case "no battery": receiver.HeadsetFeatures = [0x0000, 0x0001, 0x0100, 0x0100]; break;
        }

        var reading = await ReadCenturion(key, io);

        // Only the offline case reads as connected false with no level or charging; every other
        // failure reads as the default, empty reading.
        Assert.Equal(offline ? new UsbHeadsetReading(null, null, false) : default, reading);
        Assert.Equal(sends, io.Sent.Count);
        io.Sent.Clear();
        io = new ReportIo(new CenturionReceiver().Answer);
        await ReadCenturion(key, io);
        // A healthy receiver needs just the query if the indexes were kept, and the full 12-send
        // walk if they were dropped or never learned.
        Assert.Equal(keepsIndexes ? 1 : 12, io.Sent.Count);
    }
}
