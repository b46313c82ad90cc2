/*
 * The earbuds' side of a vivo control channel: the handshake is answered, each query 0x02xx gets
 * its report 0x82xx from a table, and each write 0x01xx replaces that table entry and is reported
 * back, unless a handler of its own answers it. Frames are read with VivoFrameDecoder and built
 * with VivoFrame.Encode.
 */
using System.Text;
using EncoDeck.Protocol.Brands.Vivo;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Vivo;

/// <summary>
/// Plays the earbuds for the controller tests. Everything the controller writes passes through
/// Answer, and the replies go back over the same in-memory channel.
/// </summary>
internal sealed class FakeVivo
{
    /// <summary>
    /// Host is the same address as the first one in DeviceId, so the controller can mark this
    /// source as itself.
    /// </summary>
    public static readonly byte[] Host = [0x00, 0x1A, 0x7D, 0xDA, 0x71, 0x13];
    public static readonly byte[] Phone = [0x11, 0x22, 0x33, 0x44, 0x55, 0x66];
    public static readonly byte[] Tablet = [0x21, 0x22, 0x23, 0x24, 0x25, 0x26];
    public const string DeviceId = "Bluetooth#Bluetooth00:1a:7d:da:71:13-aa:bb:cc:dd:ee:ff";

    /// <summary>
    /// A single decoder is kept across writes, so a frame split over two writes is still decoded
    /// once.
    /// </summary>
    private readonly VivoFrameDecoder _decoder = new();

    /// <summary>Report payloads keyed by their query command.</summary>
    public Dictionary<ushort, byte[]> Reports { get; } = new()
    {
        [0x0207] = [80, 0x80 | 75, 40],
        [0x020D] = [1, 0],
        [0x0230] = [0],
        [0x0218] = [0],
        [0x0251] = [0],
        [0x021C] = "2.11.1"u8.ToArray(),
        [0x0202] = [1, 0x12],
        [0x0203] = [1],
        [0x0250] = [3, 2],
        [0x0231] = [5, 11, 10],
    };

    /// <summary>The paired sources as (address, state, name), reported by 0x8249.</summary>
    public List<(byte[] Address, byte State, string Name)> Sources { get; } =
        [(Host, 2, "PC"), (Phone, 0, "Phone"), (Tablet, 1, "Tablet")];

    /// <summary>
    /// Tests hand Channel to the controller and use it to push unsolicited device frames.
    /// </summary>
    public InMemoryDuplexChannel Channel { get; } = new();

    /// <summary>
    /// Frames are added here during the controller's writes and read by tests through Last, so
    /// every access takes a lock on the list.
    /// </summary>
    public List<VivoFrame> Received { get; } = [];

    /// <summary>
    /// Setting Device means each controller write is answered within the same WriteAsync call.
    /// </summary>
    public FakeVivo() => Channel.Device = Answer;

    public VivoFrame? Last(ushort command)
    {
        lock (Received) return Received.LastOrDefault(f => f.Command == command);
    }

    /// <summary>
    /// Every reply uses the same Encode(4) form that the tests use to build expected frames.
    /// </summary>
    private static byte[] Frame(ushort command, byte[] payload) => new VivoFrame(command, payload).Encode(4);

    private byte[] SourceList()
    {
        // The source list starts with a count byte. Each entry is the 6-byte address, the state
        // byte, a 3-byte class value with its high byte first, a name-length byte and the UTF-8
        // name. For example, "PC" gives a 13-byte entry.
        var bytes = new List<byte> { (byte)Sources.Count };
        foreach (var (address, state, name) in Sources)
        {
            // This compares array references. It matches the entry that holds the Host array
            // itself, and the with-copy in case 0x014A keeps that same array.
            var cod = address == Host ? 0x00010C : 0x00020C;
            bytes.AddRange([.. address, state, (byte)(cod >> 16), (byte)(cod >> 8), (byte)cod, (byte)Encoding.UTF8.GetByteCount(name)]);
            bytes.AddRange(Encoding.UTF8.GetBytes(name));
        }
        return [.. bytes];
    }

    private IEnumerable<byte[]> Answer(byte[] written)
    {
        // All replies for one write are gathered here, and the channel sends them one by one once
        // Answer returns.
        var replies = new List<byte[]>();
        foreach (var frame in _decoder.Feed(written))
        {
            lock (Received) Received.Add(frame);
            var p = frame.Payload;
            switch (frame.Command)
            {
                // The handshake request gets an empty 0x8300 reply.
                case 0x0300: replies.Add(Frame(0x8300, [])); break;
                // The find-earbuds write is echoed unchanged.
                case 0x0120: replies.Add(Frame(0x8120, p)); break;
                case 0x0249: replies.Add(Frame(0x8249, SourceList())); break;
                case 0x0102:
                    var tap = Reports[0x0202];
                    // The stored 0x0202 array is changed in place. A value of 16 or more goes into
                    // the second byte and smaller values into the first, so 0x13 lands in byte 1.
                    tap[p[0] >= 16 ? 1 : 0] = p[0];
                    replies.Add(Frame(0x8202, tap));
                    break;
                case 0x014A:
                    // The payload holds 7 bytes per source, in Sources order: the address, then
                    // the new state at offset 6. With three sources that is 21 bytes.
                    for (int i = 0; i < Sources.Count; i++) Sources[i] = Sources[i] with { State = p[i * 7 + 6] };
                    replies.Add(Frame(0x8249, SourceList()));
                    break;
                case 0x014D:
                    // The source whose address equals the first six payload bytes is removed. The
                    // remaining list is then reported.
                    Sources.RemoveAll(s => s.Address.AsSpan().SequenceEqual(p.AsSpan(0, 6)));
                    replies.Add(Frame(0x8249, SourceList()));
                    break;
                // A 0x02xx query gets its table entry back with 0x8000 set, such as 0x0207
                // answered by 0x8207. A query with no table entry gets no reply.
                case var c when (c & 0xFF00) == 0x0200 && Reports.TryGetValue(c, out var report):
                    replies.Add(Frame((ushort)(c | 0x8000), report));
                    break;
                // The specific 0x01xx cases above take precedence because they come first. Any
                // other write lands here.
                case var c when (c & 0xFF00) == 0x0100:
                    // A write is stored under its matching query, so 0x0130 replaces
                    // Reports[0x0230] and is reported as 0x8230.
                    Reports[(ushort)(c + 0x100)] = p;
                    replies.Add(Frame((ushort)(c + 0x100 | 0x8000), p));
                    break;
            }
        }
        return replies;
    }
}
