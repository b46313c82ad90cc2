/*
 * Plays an EDIFIER headset at the far end of the in-memory channel. It speaks one dialect (v1, or
 * v2 with plain or XOR-ed payloads) and stays silent on frames of the other. A query is answered
 * with the payload kept for its command; a write is stored under the query that reads it back and
 * acknowledged with an empty frame. Replies are built with the brand's own EdifierFrameCodec.
 */
using EncoDeck.Protocol.Brands.Edifier;

namespace EncoDeck.Tests.Edifier;

internal sealed class EdifierDevice(bool version2 = false, bool xor = false)
{
    /// <summary>Write command → the query that reads the setting back.</summary>
    private static readonly Dictionary<byte, byte> WriteToQuery = new()
    {
        [0xC1] = 0xCC, [0x09] = 0x08, [0xD1] = 0xD3, [0xD2] = 0xD3, [0xF1] = 0xF0, [0xC4] = 0xD5, [0xFC] = 0xFB,
    };

    public bool Version2 { get; set; } = version2;

    /// <summary>Current payload per query command.</summary>
    public Dictionary<byte, byte[]> Values { get; } = [];

    /// <summary>Every frame the device understood: command and plain payload.</summary>
    public List<(byte Command, byte[] Payload)> Received { get; } = [];

    public byte[] Frame(byte command, params byte[] payload) => Version2
        ? EdifierFrameCodec.EncodeV2(command, payload, head: 0xBB, xor: xor)
        : EdifierFrameCodec.Encode(0xBB, command, payload);

    public IEnumerable<byte[]> Answer(byte[] written)
    {
        if ((written[1] == 0xEC) != Version2) return [];
        var command = written[2];
        byte[] payload;
        if (Version2)
        {
            payload = written[5..^1];
            if (xor) EdifierFrameCodec.Xor(payload);
        }
        else payload = written[3..^2];
        lock (Received) Received.Add((command, payload));

        if (WriteToQuery.TryGetValue(command, out var query))
        {
            Values[query] = command == 0xD2 ? [0] : payload;
            return [Frame(command)];
        }
        return Values.TryGetValue(command, out var value) ? [Frame(command, value)] : [];
    }
}
