/*
 * Plays an EarFun headset at the far end of the in-memory channel. It keeps one payload per read
 * command, answers a read with it, stores a write under its read command and acknowledges it, and
 * answers the paired-device list request with one frame per entry. Replies are built with the
 * brand's own EarFunFrameCodec; on GAIA models the first payload byte is the status, 0 here.
 */
using EncoDeck.Protocol.Brands.EarFun;

namespace EncoDeck.Tests.EarFun;

internal sealed class EarFunDevice
{
    private readonly EarFunModel _model;
    private readonly Dictionary<ushort, ushort> _writeToRead = [];

    public EarFunDevice(EarFunModel model)
    {
        _model = model;
        foreach (var setting in Enum.GetValues<EarFunSetting>())
            if (EarFunSettings.Command(model, setting) is { read: not 0, write: not 0 } pair)
                _writeToRead[pair.write] = pair.read;
        _writeToRead[EarFunGestures.Write(model)] = EarFunGestures.Read(model);
    }

    public EarFunModel Model => _model;

    /// <summary>Current payload per read command.</summary>
    public Dictionary<ushort, byte[]> Values { get; } = [];

    /// <summary>Paired-device records (26 bytes each) sent for a list request.</summary>
    public List<byte[]> Sources { get; } = [];

    /// <summary>Every command the device received, with its payload.</summary>
    public List<(ushort Command, byte[] Payload)> Received { get; } = [];

    public ushort Read(EarFunSetting setting) => EarFunSettings.Command(_model, setting).read;

    public ushort Write(EarFunSetting setting) => EarFunSettings.Command(_model, setting).write;

    public byte[] Frame(ushort command, params byte[] payload) =>
        EarFunFrameCodec.Encode(_model.Gaia, command, _model.Gaia ? [0, .. payload] : payload);

    public static byte[] Source(byte number, string name, bool connected, params byte[] mac)
    {
        var record = new byte[26];
        record[0] = number;
        System.Text.Encoding.UTF8.GetBytes(name).CopyTo(record, 1);
        mac.CopyTo(record, 26 - 1 - mac.Length);
        record[25] = connected ? (byte)1 : (byte)0;
        return record;
    }

    public IEnumerable<byte[]> Answer(byte[] written)
    {
        var replies = new List<byte[]>();
        foreach (var (command, payload) in Parse(written))
        {
            lock (Received) Received.Add((command, payload));
            if (Values.TryGetValue(command, out var value)) replies.Add(Frame(command, value));
            else if (command == EarFunSettings.DeviceList(_model)) replies.AddRange(Sources.Select(s => Frame(command, s)));
            else if (command == EarFunSettings.ConnectHost(_model) || command == EarFunSettings.DisconnectHost(_model))
            {
                foreach (var source in Sources.Where(s => s[0] == payload[0]))
                    source[25] = command == EarFunSettings.ConnectHost(_model) ? (byte)1 : (byte)0;
                replies.Add(Frame(command));
            }
            else if (_writeToRead.TryGetValue(command, out var read))
            {
                Values[read] = command == EarFunGestures.Write(_model) && _model.Gaia ? GaiaGesture(Values[read], payload) : payload;
                replies.Add(Frame(command));
            }
        }
        return replies;
    }

    /// <summary>A GAIA gesture write names one side: [tap, function, 0, 0] left or [0, 0, tap, function] right.</summary>
    private static byte[] GaiaGesture(byte[] current, byte[] write)
    {
        var right = write[0] == 0;
        var slot = (write[right ? 2 : 0] - 1) * 2 + (right ? 1 : 0);
        byte[] next = [.. current];
        next[2 * slot + 1] = write[right ? 3 : 1];
        return next;
    }

    private IEnumerable<(ushort, byte[])> Parse(byte[] bytes)
    {
        for (var i = 0; i < bytes.Length;)
        {
            if (_model.Gaia)
            {
                int length = bytes[i + 3];
                yield return ((ushort)(bytes[i + 6] << 8 | bytes[i + 7]), bytes[(i + 8)..(i + 8 + length)]);
                i += 8 + length;
            }
            else
            {
                int length = bytes[i + 3];
                yield return ((ushort)(bytes[i + 1] << 8 | bytes[i + 2]), bytes[(i + 4)..(i + 4 + length)]);
                i += 6 + length;
            }
        }
    }
}
