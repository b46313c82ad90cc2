/*
 * The far end of an OPPO control channel for the tests: it decodes what the controller writes with
 * the brand's own decoder, keeps the few settings a headset holds, and answers each request with
 * frames built by OppoFrame, the way the earbuds answer queries and acknowledge writes.
 */
using System.Text;
using EncoDeck.Protocol.Oppo;

namespace EncoDeck.Tests.Oppo;

internal sealed class OppoTestDevice
{
    /// <summary>
    /// The decoder keeps partial bytes between Answer calls, so a frame written in pieces still
    /// decodes.
    /// </summary>
    private readonly OppoFrameDecoder _decoder = new();
    /// <summary>
    /// Guarded by a lock on itself in every access, because the channel calls Answer while tests
    /// read Received.
    /// </summary>
    private readonly List<OppoFrame> _received = [];

    /// <summary>
    /// Nine 0xFF bytes, sent after status 0 as the handshake's capability bitmap.
    /// </summary>
    public byte[] Bitmap { get; set; } = Enumerable.Repeat((byte)0xFF, 9).ToArray();
    public uint NoiseBitmap { get; set; } = 1u << 2;
    /// <summary>
    /// Noise-cycle masks keyed by the earbud byte; the cycle test writes to key 3 for the left
    /// side.
    /// </summary>
    public Dictionary<byte, uint> Cycles { get; } = new() { [3] = 0b111, [4] = 0b111 };
    public byte Equalizer { get; set; }
    /// <summary>
    /// Feature id to value. The tests treat 4 as in-ear detection and 24 as hi-res.
    /// </summary>
    public Dictionary<byte, byte> Features { get; } = new() { [4] = 1, [24] = 1, [17] = 1 };
    /// <summary>
    /// Four-byte key entries; a key write replaces the entry whose first three bytes match.
    /// </summary>
    public List<byte[]> Keys { get; } = [[1, 1, 1, 0], [2, 1, 1, 0]];
    public byte Spatial { get; set; }
    public byte GameSound { get; set; }
    public byte PromptVolume { get; set; } = 5;
    public sbyte BassLevel { get; set; } = 5;
    public byte HeadMotion { get; set; }
    public byte LeSwitch { get; set; }
    public byte BatteryLeft { get; set; } = 80;
    public List<(byte Id, string Name, bool Selected, sbyte[] Gains)> CustomEq { get; } = [(1, "Mine", false, new sbyte[10])];
    /// <summary>Addresses in display order; the wire carries them reversed.</summary>
    public List<(byte[] Address, byte State, string Name)> Sources { get; } = [([0xA0, 0, 0, 0, 0, 1], 0, "Phone")];
    public byte[]? Preferred { get; set; }
    /// <summary>Requests answered with this ack status instead of being carried out.</summary>
    public Dictionary<ushort, byte> Refuse { get; } = [];

    /// <summary>
    /// Ten band frequencies in Hz, one per gain of a custom preset, each sent as two bytes with the
    /// low byte first.
    /// </summary>
    public static readonly ushort[] Frequencies = [31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while frames keep arriving.
    /// </summary>
    public IReadOnlyList<OppoFrame> Received { get { lock (_received) return [.. _received]; } }

    /// <summary>Payloads of every frame the device received with this command.</summary>
    public IReadOnlyList<byte[]> Payloads(ushort command) => [.. Received.Where(f => f.Command == command).Select(f => f.Payload)];

    public void Clear() { lock (_received) _received.Clear(); }

    /// <summary>
    /// Every decoded frame is recorded, but only requests get answers. Response frames are kept
    /// without a reply.
    /// </summary>
    public IEnumerable<byte[]> Answer(byte[] bytes)
    {
        var replies = new List<byte[]>();
        foreach (var frame in _decoder.Push(bytes))
        {
            lock (_received) _received.Add(frame);
            if (!frame.IsResponse) replies.AddRange(Handle(frame));
        }
        return replies;
    }

    private IEnumerable<byte[]> Handle(OppoFrame f)
    {
        var p = f.Payload;
        // Each reply uses the response form of the request's command, echoes its sequence, and
        // begins its payload with a status byte.
        byte[] Reply(params byte[] payload) => new OppoFrame(OppoCommand.ResponseOf(f.Command), f.Sequence, payload).Encode();
        // A refused command returns only its status and changes no state.
        if (Refuse.TryGetValue(f.Command, out var status))
        {
            yield return Reply(status);
            yield break;
        }
        switch (f.Command)
        {
            case 0x0100: yield return Reply([0, .. Bitmap]); break;
            // Battery id/level pairs. The case level 50 | 0x80 carries the top bit.
            case 0x0106: yield return Reply(0, 3, 1, BatteryLeft, 2, 70, 3, 50 | 0x80); break;
            case 0x0105: yield return Reply([0, 3, .. Encoding.UTF8.GetBytes("1,0,116,2,0,116,3,0,100")]); break;
            case 0x0103: yield return Reply(0, 0x10, 0xEC, 0x06); break;
            case 0x0109: yield return Reply(0, 2, 1, 0b011, 2, 0b011); break;
            case 0x010C:
                // A p[0] of 1 returns the noise bitmap and 2 returns the cycle mask of earbud
                // p[1], each as four BitConverter bytes. Other kinds answer with a zero.
                yield return p[0] switch
                {
                    1 => Reply([0, 1, 1, .. BitConverter.GetBytes(NoiseBitmap)]),
                    2 => Reply([0, 2, p[1], .. BitConverter.GetBytes(Cycles[p[1]])]),
                    _ => Reply(0, p[0], p[1], 0),
                };
                break;
            case 0x0404:
                // Payload [2, 3, 0x02, 0x08] stores Cycles[3] = 0x0802; a leading 1 replaces the
                // noise bitmap instead.
                if (p[0] == 1) NoiseBitmap = Mask(p[2..]);
                else Cycles[p[1]] = Mask(p[2..]);
                yield return Reply(0);
                break;
            case 0x010F: yield return Reply(0, Equalizer); break;
            case 0x0406: Equalizer = p[0]; yield return Reply(0); break;
            // Echoes p[0], then one id/value pair per requested id; unknown ids report 0.
            case 0x010D: yield return Reply([0, p[0], .. p[1..].SelectMany(id => new[] { id, Features.GetValueOrDefault(id) })]); break;
            case 0x0403: Features[p[0]] = p[1]; yield return Reply(0); break;
            case 0x0108: yield return Reply([0, (byte)Keys.Count, .. Keys.SelectMany(k => k)]); break;
            case 0x0401:
                Keys.RemoveAll(k => k[0] == p[1] && k[1] == p[2] && k[2] == p[3]);
                Keys.Add(p[1..5]);
                yield return Reply(0);
                break;
            case 0x012A: yield return Reply(0, Spatial); break;
            case 0x0422: Spatial = p[0]; yield return Reply(0); break;
            case 0x012B: yield return Reply(0, GameSound, 2, 3, 0); break;
            case 0x0423: GameSound = p[0]; yield return Reply(0); break;
            case 0x0130: yield return Reply(0, PromptVolume); break;
            case 0x0427: PromptVolume = p[0]; yield return Reply(0); break;
            case 0x0124: yield return Reply(0, 0, 10, (byte)BassLevel); break;
            // The level is the third byte, after the minimum and maximum the controller repeats.
            case 0x041B: BassLevel = (sbyte)p[2]; yield return Reply(0); break;
            case 0x0134: yield return Reply(0, HeadMotion); break;
            case 0x0431: HeadMotion = p[0]; yield return Reply(0); break;
            case 0x0136: yield return Reply(0, LeSwitch); break;
            case 0x0433: LeSwitch = p[0]; yield return Reply(0); break;
            case 0x0122: yield return Reply([0, (byte)CustomEq.Count, .. CustomEq.SelectMany(EncodePreset)]); break;
            case 0x0418: CustomEqualizer(p); yield return Reply(0); break;
            case 0x0112: yield return Reply([0, (byte)Sources.Count, .. Sources.SelectMany(EncodeSource)]); break;
            case 0x0429:
                // Operation 4 sets the preferred address from p[2..8] when p[1] is 1 and clears it
                // otherwise. Operation 3 removes the matched source. Operation 1 marks it
                // connected (2), and any other operation marks it 0.
                if (p[0] == 4) Preferred = p[1] == 1 ? p[2..8] : null;
                else
                {
                    var index = Sources.FindIndex(s => s.Address.SequenceEqual(p[1..7]));
                    if (p[0] == 3) Sources.RemoveAt(index);
                    else Sources[index] = Sources[index] with { State = (byte)(p[0] == 1 ? 2 : 0) };
                }
                yield return Reply(0);
                break;
            // The stored preferred address goes back on the wire reversed, like the source list.
            case 0x0132: yield return Preferred is { } a ? Reply([0, 2, 1, .. a.Reverse()]) : Reply(0, 2, 0); break;
            case 0x0405:
                yield return Reply(0);
                // The fit-test event follows the acknowledgement as a separate frame with sequence
                // 0xFF, so it cannot be taken as the request's reply.
                if (p[0] == 1) yield return new OppoFrame(OppoCommand.DeviceEvent, 0xFF, [4, 1, 1, 2, 0]).Encode();
                break;
            default: yield return Reply(0); break;
        }
    }

    private void CustomEqualizer(byte[] p)
    {
        // Layout: action, two range bytes, id, name length, name, a band count, then three bytes
        // per band with the gain last. For "Bass", the bands start at 6 + 4 = 10.
        var (action, id) = (p[0], p[3]);
        var name = Encoding.UTF8.GetString(p, 5, p[4]);
        var bands = p[(6 + p[4])..];
        var gains = Enumerable.Range(0, bands.Length / 3).Select(i => (sbyte)bands[i * 3 + 2]).ToArray();
        var index = CustomEq.FindIndex(e => e.Id == id);
        switch (action)
        {
            // An added preset gets the largest existing id plus one and starts unselected.
            case 1: CustomEq.Add(((byte)(CustomEq.Max(e => e.Id) + 1), name, false, gains)); break;
            case 2:
                // Action 2 clears every selection first, so the stored preset ends up the only
                // selected one.
                for (var i = 0; i < CustomEq.Count; i++) CustomEq[i] = CustomEq[i] with { Selected = false };
                CustomEq[index] = (id, name, true, gains);
                break;
            case 3: CustomEq.RemoveAt(index); break;
        }
    }

    private static IEnumerable<byte> EncodePreset((byte Id, string Name, bool Selected, sbyte[] Gains) e)
    {
        var name = Encoding.UTF8.GetBytes(e.Name);
        // Selected flag, range -6..6, id, name length and name, band count, then each band's
        // frequency low byte first and its gain.
        return [(byte)(e.Selected ? 1 : 0), unchecked((byte)-6), 6, e.Id, (byte)name.Length, .. name, (byte)e.Gains.Length,
            .. e.Gains.SelectMany((g, i) => new[] { (byte)Frequencies[i], (byte)(Frequencies[i] >> 8), unchecked((byte)g) })];
    }

    private static IEnumerable<byte> EncodeSource((byte[] Address, byte State, string Name) s)
    {
        var name = Encoding.UTF8.GetBytes(s.Name);
        // The length byte 3 + name length covers the state byte, a zero, the name-length byte and
        // the name.
        return [.. s.Address.Reverse(), (byte)(3 + name.Length), s.State, 0, (byte)name.Length, .. name];
    }

    /// <summary>
    /// Little-endian: byte i is shifted left by 8 * i, so [0x02, 0x08] gives 0x0802.
    /// </summary>
    private static uint Mask(byte[] bytes) => bytes.Select((b, i) => (uint)b << (8 * i)).Aggregate(0u, (a, b) => a | b);
}
