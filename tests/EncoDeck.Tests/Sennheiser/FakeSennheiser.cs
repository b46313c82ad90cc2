/*
 * The headset's side of a Sennheiser control channel: it answers each read from a table of
 * values, applies each write to the value its read code (the write code plus one) returns, and
 * answers anything it does not know with the error code (command plus 0x180). Frames are built
 * with the brand's own SennheiserFrameCodec.
 */
using EncoDeck.Protocol.Brands.Sennheiser;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Sennheiser;

internal sealed class FakeSennheiser
{
    /// <summary>Read values keyed by "command:payload hex".</summary>
    public Dictionary<string, byte[]> Reads { get; } = new();

    /// <summary>Writes with their own effect; other writes replace the plain read one code above.</summary>
    public Dictionary<ushort, Action<byte[]>> Sets { get; } = new() { [7] = _ => { } };

    public InMemoryDuplexChannel Channel { get; } = new();

    /// <summary>Every (command, payload) the headset received, in order.</summary>
    public List<(ushort Command, string Payload)> Received { get; } = [];

    public FakeSennheiser() => Channel.Device = Answer;

    public static string Key(ushort command, params byte[] payload) => $"{command}:{Convert.ToHexString(payload)}";

    public byte[] this[ushort command, params byte[] key]
    {
        get => Reads[Key(command, key)];
        set => Reads[Key(command, key)] = value;
    }

    public bool Got(ushort command, params byte[] payload)
    {
        lock (Received) return Received.Contains((command, Convert.ToHexString(payload)));
    }

    private IEnumerable<byte[]> Answer(byte[] frame)
    {
        var command = (ushort)(frame[6] << 8 | frame[7]);
        var payload = frame[8..];
        lock (Received) Received.Add((command, Convert.ToHexString(payload)));
        if (Reads.TryGetValue(Key(command, payload), out var value))
            return [SennheiserFrameCodec.Encode((ushort)(command | 0x100), value)];
        if (Sets.TryGetValue(command, out var set)) set(payload);
        else if (Reads.ContainsKey(Key((ushort)(command + 1)))) Reads[Key((ushort)(command + 1))] = payload;
        else return [SennheiserFrameCodec.Encode((ushort)(command | 0x180), [])];
        return [SennheiserFrameCodec.Encode((ushort)(command | 0x100), [])];
    }

    /// <summary>A MOMENTUM TW 4 with every feature its traits name answering.</summary>
    public static FakeSennheiser Tw4()
    {
        var d = new FakeSennheiser();
        d[1539] = [80, 70, 50];
        d[1538] = [0, 0, 1];
        d[4609] = [0, 3, 0, 1, 0, 10];
        d[6661] = [1];
        d[6149] = [0];
        d[6657] = [1, 0, 2, 0, 3, 0];
        d.Sets[6656] = p => { var m = d[6657]; for (int i = 0; i < m.Length; i += 2) if (m[i] == p[0]) m[i + 1] = p[1]; };
        d[2061] = [1];
        d[2072] = [0];
        foreach (byte side in new byte[] { 0, 1 })
            for (byte action = 1; action <= 4; action++)
                d[5633, side, action] = [side, action, 0];
        d.Sets[5632] = p => d[5633, p[0], p[1]] = p;
        d[4096] = [3, 0xF4, 0x0C];
        for (byte band = 0; band < 3; band++) d[4107, band] = [band, 0, (byte)(50 * (band + 1))];
        d[4099, 0] = [0, 0, 0];
        d.Sets[0x1001] = p => d[4099, 0][p[0]] = p[1];
        d[0x0804] = [0, 1];
        d[5120] = [0, 1];
        d[5127] = [0];
        d[5129] = [2];
        d[5121, 0] = [0, 1, 1, .. "PC"u8];
        d[11267, 0] = [0, 0];
        d[11267, 1] = [0, 1];
        d.Sets[11266] = p => d[11267, p[0]] = [1, p[0]];
        d.Sets[11265] = p => d[11267, p[0]] = [0, p[0]];
        return d;
    }
}
