/*
 * Plays a pair of Xiaomi earbuds at the far end of the in-memory channel: decodes each request
 * with the brand's own frame decoder, keeps the config values, and answers with frames built by
 * the brand's own encoder and config codec.
 */
using EncoDeck.Protocol.Brands.Xiaomi;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Xiaomi;

/// <summary>
/// Request handling depends on the state kept between requests: the config table, the battery
/// bytes, the wear value, and the ordered list of every non-response frame the earbuds received.
/// </summary>
internal sealed class XiaomiDevice
{
    /// <summary>
    /// The decoder is kept as a field so that bytes from one write that stop mid-frame can be
    /// completed by the next write.
    /// </summary>
    private readonly XiaomiFrameDecoder _decoder = new();

    /// <summary>
    /// Entries are keyed by config id. ConfigQuery answers from this table, and each write replaces
    /// an entry or merges into it through Apply. The gestures value is a table of three-byte
    /// entries, each a key followed by two side bytes, which is the layout Merge walks.
    /// </summary>
    public Dictionary<ushort, byte[]> Configs { get; } = new()
    {
        [XiaomiProtocol.GesturesId] = [1, 1, 1, 2, 0, 0, 3, 6, 6],
        [XiaomiProtocol.DualConnectionId] = [0],
        [XiaomiProtocol.EqualizerPresetId] = [0],
        [XiaomiProtocol.NoiseControlId] = [0, 0],
        [XiaomiProtocol.WearDetectionStatusId] = [0x03],
        [XiaomiProtocol.WearDetectionId] = [0],
        [XiaomiProtocol.NoiseControlSwitchId] = [0],
        [XiaomiProtocol.GamingModeId] = [0],
        [XiaomiProtocol.SpatialAudioId] = [0x00],
        // min -6, max 6, two bands (100 Hz at 0, 1000 Hz at 0), named "Mine".
        [XiaomiProtocol.CustomEqualizerId] = [0xFA, 6, 2, 0, 100, 0, 3, 0xE8, 0, .. "Mine"u8],
        [XiaomiProtocol.PromptVolumeId] = [5, 0, 10, 1],
    };

    /// <summary>
    /// These bytes are appended to every TargetInfo reply, so a test that changes Battery sees the
    /// change on the next query.
    /// </summary>
    public byte[] Battery { get; set; } = [0x50, 0xC6, 0x64];
    /// <summary>
    /// RunInfoQuery echoes this value, and WearDetectionSet overwrites it.
    /// </summary>
    public byte RunInfoWear { get; set; } = 1;
    public List<XiaomiFrame> Requests { get; } = [];

    /// <summary>
    /// Answer becomes the channel's device callback. The same channel is returned so the call can
    /// be chained.
    /// </summary>
    public InMemoryDuplexChannel Attach(InMemoryDuplexChannel channel)
    {
        channel.Device = Answer;
        return channel;
    }

    /// <summary>
    /// This is a lazy iterator: it records requests and builds replies only while the channel
    /// enumerates it. One written chunk can yield zero, one or several replies.
    /// </summary>
    private IEnumerable<byte[]> Answer(byte[] written)
    {
        foreach (var frame in _decoder.Feed(written))
        {
            if (frame.IsResponse)
                continue; // our acks to the earbuds' own requests
            Requests.Add(frame);
            // A request with no reply, such as an unhandled opcode, is still recorded in Requests.
            if (Reply(frame) is { } reply)
                yield return reply.Encode();
        }
    }

    private XiaomiFrame? Reply(XiaomiFrame request)
    {
        // Every reply echoes the request's opcode and sequence so the host can pair it with its
        // request.
        XiaomiFrame Ok(byte[] data) => XiaomiFrame.Response(0x04, request.OpCode, request.Sequence, data);
        switch (request.OpCode)
        {
            case XiaomiProtocol.AuthCheckOpCode:
                return Ok([1, .. new byte[16]]);
            case XiaomiProtocol.TargetInfoOpCode:
                // The reply ends with the current Battery bytes.
                return Ok([4, 1, .. "1.2"u8, 5, 3, 0x27, 0x17, 0x50, 0x35, 4, 7, .. Battery]);
            case XiaomiProtocol.ConfigQueryOpCode:
                // The config id is read big-endian from the first two payload bytes; for example,
                // payload 00 0B gives id 0x000B. A payload shorter than two bytes throws.
                var id = (ushort)((request.Payload[0] << 8) | request.Payload[1]);
                // An unknown id gets an empty response with status 1 instead of a payload.
                return Configs.TryGetValue(id, out var value)
                    ? Ok(XiaomiConfigCodec.WritePayload(id, value))
                    : XiaomiFrame.Response(0x04, request.OpCode, request.Sequence, [], status: 1);
            case XiaomiProtocol.ConfigWriteStandardOpCode:
                // A malformed write fails the test here, inside the fake device.
                Assert.True(XiaomiConfigCodec.TryParse(request.Payload, out var writes));
                foreach (var (key, written) in writes)
                    Configs[key] = Apply(key, written);
                return Ok([]);
            case XiaomiProtocol.RunInfoQueryOpCode:
                return Ok([2, 10, RunInfoWear]);
            case XiaomiProtocol.WearDetectionSetOpCode:
                // The third payload byte becomes the new wear value. A payload shorter than three
                // bytes throws.
                RunInfoWear = request.Payload[2];
                return Ok([]);
            default:
                // Answer yields nothing for this case.
                return null;
        }
    }

    /// <summary>
    /// Gesture writes merge into the stored table. Custom equalizer writes keep the stored first
    /// two bytes (min and max) and the name "Mine" around the written bytes. Prompt volume keeps
    /// only the first written byte, with the other three fixed. Any other id is replaced whole.
    /// </summary>
    private byte[] Apply(ushort id, byte[] written) => id switch
    {
        XiaomiProtocol.GesturesId => Merge(Configs[id], written),
        XiaomiProtocol.CustomEqualizerId => [.. Configs[id][..2], .. written, .. "Mine"u8],
        XiaomiProtocol.PromptVolumeId => [written[0], 0, 10, 1],
        _ => written,
    };

    /// <summary>
    /// The table is copied, so the stored array changes only when Apply's result is assigned back.
    /// For example, table [1,1,1, 2,0,0, 3,6,6] with entry [2,5,KeepSide] gives [1,1,1, 2,5,0,
    /// 3,6,6]. A key with no match leaves the table unchanged.
    /// </summary>
    private static byte[] Merge(byte[] table, byte[] entry)
    {
        var merged = table.ToArray();
        for (var i = 0; i < merged.Length; i += 3)
            if (merged[i] == entry[0])
                for (var side = 1; side <= 2; side++)
                    if (entry[side] != XiaomiGestures.KeepSide)
                        merged[i + side] = entry[side];
        return merged;
    }

    /// <summary>The last config write the earbuds received, as "id:value in hex".</summary>
    public string LastWrite()
    {
        // Last throws if no config write was ever recorded, and Assert.Single below fails if that
        // write carried more than one record. The id is formatted in decimal, so id 11 with value
        // [1] gives "11:01".
        var frame = Requests.Last(r => r.OpCode == XiaomiProtocol.ConfigWriteStandardOpCode);
        Assert.True(XiaomiConfigCodec.TryParse(frame.Payload, out var values));
        var (id, value) = Assert.Single(values);
        return $"{id}:{Convert.ToHexString(value)}";
    }
}
