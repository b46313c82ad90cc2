/*
 * The HONOR earbuds' side of the MBB protocol, for the controller tests here and the supervisor
 * and DeviceManager tests of WinIsland.Tests (which link this file).
 */
using EncoDeck.Protocol.Brands.Huawei;

namespace EncoDeck.Tests.Honor;

/// <summary>HONOR earbuds: their settings and their answer to every command the controller sends.</summary>
internal sealed class HonorEarbuds
{
    private static readonly byte[] Ack = [0x7F, 4, 0x00, 0x01, 0x86, 0xA0];
    private readonly MbbFrameCodec _in = new(), _out = new();
    public byte[] Battery = [80, 70, 50], Charging = [0, 0, 1];
    public byte NoiseLevel = 0, NoiseMode = 0, Wear = 1, Dual = 1, Eq = 4;

    public IEnumerable<byte[]> Answer(byte[] written) =>
        _in.Feed(written).SelectMany(Reply).Select(r => _out.Encode(r.Command, r.Payload)).ToList();

    private IEnumerable<(ushort Command, byte[] Payload)> Reply(HuaweiFrame frame)
    {
        var value = HuaweiWire.ParseTlv(frame.Payload).GetValueOrDefault((byte)1);
        switch (frame.Command)
        {
            case 0x0108: yield return (0x0108, [2, 3, .. Battery, 3, 3, .. Charging]); break;
            case 0x2B2A: yield return (0x2B2A, [1, 2, NoiseLevel, NoiseMode]); break;
            case 0x2B04: (NoiseMode, NoiseLevel) = (value![0], value[1]); yield return (0x2B04, Ack); break;
            case 0x2B11: yield return (0x2B11, [1, 1, Wear]); break;
            case 0x2B10: Wear = value![0]; yield return (0x2B10, Ack); break;
            case 0x2B2E: yield return (0x2B2E, [1, 1, Dual]); break;
            case 0x2B2F: Dual = value![0]; yield return (0x2B2F, Ack); break;
            case 0x2B6D: yield return (0x2B6D, [1, 1, Eq, 2, 3, 0, 4, 5]); break;
            case 0x2B6E: Eq = value![0]; yield return (0x2B6E, Ack); break;
        }
    }
}
