/*
 * Builds and reads device packets and their transport frames. To send, EncodePacket lays out the
 * five-byte packet header and payload, then OppoLink.Encode wraps the packet in one frame or
 * splits it into numbered fragments of at most 660 bytes. To receive, OppoFrameDecoder buffers the
 * byte stream across Push calls and resyncs on the magic byte. It then checks each frame header,
 * joins fragments in number order and only then passes the packet to TryParsePacket. TryParse runs
 * a fresh decoder over one buffer, so it accepts both a single frame and the joined fragments that
 * Encode returns.
 */
using System.Buffers.Binary;

namespace EncoDeck.Protocol.Oppo;

/// <summary>
/// One packet of the Link V1 protocol. Wire layout:
/// <code>
/// AA Lv CtrlFlag 00 [FragmentSn] Packet(…)
/// CtrlFlag: 0 single, 1 first, 2 middle, 3 last; other bits invalid.
/// Lv: 7-bit varint (one or two bytes) counting every byte after it.
/// Packet: command (u16 LE), sequence, payload length (u16 LE), payload.
/// </code>
/// Responses set command bit 15; <see cref="Group"/> is the high byte of the
/// command without that flag.
/// </summary>
public readonly record struct OppoFrame(ushort Command, byte Sequence, byte[] Payload)
{
    public const byte Magic = 0xAA;
    public const ushort ResponseFlag = 0x8000;
    public const int PacketHeaderLength = 5;
    public const int MaxLinkFrameLength = 660;
    /// <summary>
    /// This counts magic, one Lv byte, ctrl, reserved and the packet header: 1 + 1 + 2 + 5 = 9.
    /// </summary>
    public const int HeaderLength = 1 + 1 + 2 + PacketHeaderLength;
    /// <summary>
    /// 660 - 1 - 9 = 650. The extra 1 is the second Lv byte that every full-size frame needs. A
    /// 650-byte payload makes a 655-byte packet, Lv 657, and exactly 660 bytes on the wire.
    /// </summary>
    public const int MaxSingleFramePayload = MaxLinkFrameLength - 1 - HeaderLength;
    public const int MaxPayloadLength = 16384;

    public bool IsResponse => (Command & ResponseFlag) != 0;
    public ushort BaseCommand => (ushort)(Command & ~ResponseFlag);
    /// <summary>
    /// For example, command 0x8108 has BaseCommand 0x0108 and Group 0x01.
    /// </summary>
    public byte Group => (byte)(BaseCommand >> 8);

    public byte[] EncodePacket()
    {
        if (Payload.Length > MaxPayloadLength)
        {
            throw new ArgumentException($"Payload of {Payload.Length} bytes exceeds {MaxPayloadLength}.");
        }

        var packet = new byte[PacketHeaderLength + Payload.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(packet, Command);
        packet[2] = Sequence;
        // The length field holds only the payload size, without the five header bytes.
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(3), (ushort)Payload.Length);
        Payload.CopyTo(packet, PacketHeaderLength);
        return packet;
    }

    public static bool TryParsePacket(ReadOnlySpan<byte> packet, out OppoFrame frame)
    {
        frame = default;
        if (packet.Length < PacketHeaderLength)
        {
            return false;
        }

        // The declared length must match the bytes present exactly, so a packet with trailing or
        // missing bytes is rejected, not truncated.
        if (BinaryPrimitives.ReadUInt16LittleEndian(packet[3..]) !=
            packet.Length - PacketHeaderLength)
        {
            return false;
        }

        frame = new OppoFrame(
            BinaryPrimitives.ReadUInt16LittleEndian(packet),
            packet[2],
            packet[PacketHeaderLength..].ToArray());
        return true;
    }

    /// <summary>Link-V1 frame(s): one when the packet fits, fragments otherwise.</summary>
    public IReadOnlyList<byte[]> EncodeLinkFrames() => OppoLink.Encode(EncodePacket());

    /// <summary>All Link-V1 frames of this packet, concatenated (a single-frame
    /// packet is exactly that frame).</summary>
    public byte[] Encode()
    {
        var frames = EncodeLinkFrames();
        return frames.Count == 1 ? frames[0] : [.. frames.SelectMany(frame => frame)];
    }

    /// <summary>Decodes data that holds exactly one complete packet and nothing else.</summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out OppoFrame frame)
    {
        frame = default;
        var decoder = new OppoFrameDecoder();
        var frames = decoder.Push(data);
        // Leftover, skipped, or more than one packet all mean the data was not exactly one packet.
        if (frames.Count != 1 || decoder.PendingBytes != 0 || decoder.DiscardedBytes != 0)
        {
            return false;
        }

        frame = frames[0];
        return true;
    }

    public override string ToString() =>
        $"cmd=0x{Command:X4} seq=0x{Sequence:X2} len={Payload.Length} payload={Convert.ToHexString(Payload)}";
}

/// <summary>
/// Link V1 transport framing. Frame: AA Lv CtrlFlag 00 [FragmentSn] Packet.
/// </summary>
public static class OppoLink
{
    public const byte CtrlSingle = 0x00;
    public const byte CtrlFirst = 0x01;
    public const byte CtrlMiddle = 0x02;
    public const byte CtrlLast = 0x03;

    /// <summary>
    /// Only two sizes exist: Lv below 128 takes one byte, anything else takes two.
    /// </summary>
    public static int VarintLength(int value) => value < 128 ? 1 : 2;

    /// <summary>Encodes a packet into one frame when it fits the 660-byte Link
    /// limit, or into first/middle/last fragments otherwise.</summary>
    public static IReadOnlyList<byte[]> Encode(ReadOnlySpan<byte> packet)
    {
        var lvValue = 2 + packet.Length;
        // Lv counts ctrl and reserved plus the packet. A 655-byte packet gives 1 + 2 + 657 = 660
        // and still goes out as one frame; one more byte forces fragments.
        if (1 + VarintLength(lvValue) + lvValue <= OppoFrame.MaxLinkFrameLength)
        {
            return [Build(CtrlSingle, null, packet)];
        }

        // Magic, two Lv bytes, ctrl, reserved and the fragment number leave 654 packet bytes per
        // fragment.
        const int fragmentBudget = OppoFrame.MaxLinkFrameLength - 1 - 2 - 2 - 1; // 654
        var frames = new List<byte[]>();
        var offset = 0;
        byte fragment = 0;
        while (offset < packet.Length)
        {
            var take = Math.Min(fragmentBudget, packet.Length - offset);
            // For example, a 656-byte packet becomes a 654-byte First fragment numbered 0 and a
            // 2-byte Last fragment numbered 1.
            var ctrl = offset == 0
                ? CtrlFirst
                : offset + take >= packet.Length ? CtrlLast : CtrlMiddle;
            frames.Add(Build(ctrl, fragment++, packet.Slice(offset, take)));
            offset += take;
        }

        return frames;
    }

    private static byte[] Build(byte ctrl, byte? fsn, ReadOnlySpan<byte> chunk)
    {
        var lvValue = 2 + (fsn is null ? 0 : 1) + chunk.Length;
        var lvLength = VarintLength(lvValue);
        var frame = new byte[1 + lvLength + lvValue];
        frame[0] = OppoFrame.Magic;
        if (lvLength == 1)
        {
            frame[1] = unchecked((byte)lvValue);
        }
        else
        {
            // The low seven bits come first with bit 7 set as the continuation mark, so 300
            // becomes AC 02.
            frame[1] = unchecked((byte)((lvValue & 0x7F) | 0x80));
            frame[2] = unchecked((byte)(lvValue >> 7));
        }

        var index = 1 + lvLength;
        frame[index++] = ctrl;
        frame[index++] = 0x00; // reserved
        if (fsn is not null)
        {
            frame[index++] = fsn.Value;
        }

        chunk.CopyTo(frame.AsSpan(index));
        return frame;
    }
}

/// <summary>
/// Incremental Link-V1 byte-stream decoder: skips garbage, parses 1–2 byte
/// varint lengths (lengths from 128 on take two bytes), strips the
/// transport header, and reassembles fragmented packets.
/// </summary>
public sealed class OppoFrameDecoder
{
    /// <summary>
    /// Longer lengths are treated as noise. This also keeps any frame (at most 1 + 2 + 1024 bytes)
    /// well inside the 4096-byte buffer, so a partial frame never fills it and Push always has room
    /// for new bytes.
    /// </summary>
    private const int MaxAcceptedLen = 1024; // far past the 660-byte device limit
    private readonly byte[] _buffer = new byte[4096];
    /// <summary>
    /// Count of unconsumed bytes; after each Drain they start at buffer index 0.
    /// </summary>
    private int _count;
    private readonly List<byte> _reassembly = new();
    /// <summary>
    /// The fragment number expected next, or -1 when no fragmented packet is in progress.
    /// </summary>
    private int _nextFsn = -1;

    /// <summary>
    /// These counters build up over the decoder's whole life; Reset leaves them alone.
    /// </summary>
    public long DiscardedBytes { get; private set; }
    public long DroppedFragmentedPackets { get; private set; }
    public int PendingBytes => _count;

    /// <summary>Feeds bytes and returns every completed packet frame.</summary>
    public IReadOnlyList<OppoFrame> Push(ReadOnlySpan<byte> data)
    {
        var frames = new List<OppoFrame>();
        while (!data.IsEmpty)
        {
            // Each pass copies only what fits. Drain then compacts the buffer, so the next pass
            // has space again.
            var space = _buffer.Length - _count;
            var take = Math.Min(data.Length, space);
            data[..take].CopyTo(_buffer.AsSpan(_count));
            _count += take;
            data = data[take..];
            Drain(frames);
        }

        return frames;
    }

    public void Reset()
    {
        _count = 0;
        _reassembly.Clear();
        _nextFsn = -1;
    }

    private enum ReadResult { Ok, NeedMore, Invalid }

    private void Drain(List<OppoFrame> frames)
    {
        var start = 0;
        while (true)
        {
            // Bytes before the next magic byte are garbage; with no magic byte at all, the whole
            // tail is dropped.
            var index = _buffer.AsSpan(start, _count - start).IndexOf(OppoFrame.Magic);
            if (index < 0)
            {
                DiscardedBytes += _count - start;
                start = _count;
                break;
            }

            DiscardedBytes += index;
            start += index;
            var result = TryReadFrame(_buffer.AsSpan(start, _count - start), out var consumed, out var ctrl, out var fsn, out var chunk);
            // The frame is incomplete, so it is kept from its magic byte onward for the next Push.
            if (result == ReadResult.NeedMore)
            {
                break;
            }

            if (result == ReadResult.Invalid)
            {
                // An 0xAA inside data can look like a frame start. Dropping only that byte lets a
                // real frame just after it still be found.
                start += 1; // misaligned magic: resync one byte later
                DiscardedBytes += 1;
                continue;
            }

            if (ctrl == OppoLink.CtrlSingle)
            {
                if (OppoFrame.TryParsePacket(chunk, out var frame))
                {
                    frames.Add(frame);
                }
                else
                {
                    start += 1;
                    DiscardedBytes += 1;
                    continue;
                }
            }
            else
            {
                AcceptFragment(ctrl, fsn, chunk, frames);
            }

            start += consumed;
        }

        // The unconsumed tail moves to the front so later data is appended after it.
        if (start > 0)
        {
            var remaining = _count - start;
            if (remaining > 0)
            {
                Buffer.BlockCopy(_buffer, start, _buffer, 0, remaining);
            }

            _count = remaining;
        }
    }

    private static ReadResult TryReadFrame(
        ReadOnlySpan<byte> span,
        out int consumed,
        out byte ctrl,
        out int fsn,
        out ReadOnlySpan<byte> chunk)
    {
        consumed = 0;
        ctrl = 0;
        fsn = -1;
        chunk = default;

        if (span.Length < 2)
        {
            return ReadResult.NeedMore;
        }

        int lv;
        int lvLength;
        if ((span[1] & 0x80) == 0)
        {
            lv = span[1];
            lvLength = 1;
        }
        else
        {
            if (span.Length < 3)
            {
                return ReadResult.NeedMore;
            }

            if ((span[2] & 0x80) != 0)
            {
                return ReadResult.Invalid;
            }

            lv = (span[1] & 0x7F) | (span[2] << 7);
            lvLength = 2;
            // Two-byte forms of values below 128 are rejected, so each length has only one valid
            // encoding.
            if (lv < 0x80)
            {
                return ReadResult.Invalid;
            }
        }

        if (lv < 2 || lv > MaxAcceptedLen)
        {
            return ReadResult.Invalid;
        }

        var body = 1 + lvLength;
        if (span.Length < body + 2)
        {
            return ReadResult.NeedMore;
        }

        var ctrlByte = span[body];
        // Only the two low ctrl bits may be set.
        if ((ctrlByte & 0xFC) != 0)
        {
            return ReadResult.Invalid;
        }

        ctrl = (byte)(ctrlByte & 0x03);
        if (ctrl == OppoLink.CtrlSingle)
        {
            // A single frame must hold ctrl, reserved and the five packet header bytes, so Lv must
            // be at least 7.
            if (lv < 2 + OppoFrame.PacketHeaderLength)
            {
                return ReadResult.Invalid;
            }

            if (span.Length < body + 2 + OppoFrame.PacketHeaderLength)
            {
                return ReadResult.NeedMore;
            }

            // The packet's own length field sits after ctrl, reserved, command and sequence and
            // must agree with Lv. For example, Lv 10 requires a payload length of 3.
            var payloadLength = BinaryPrimitives.ReadUInt16LittleEndian(
                span[(body + 2 + 3)..]);
            if (payloadLength != lv - 2 - OppoFrame.PacketHeaderLength)
            {
                return ReadResult.Invalid;
            }
        }
        else if (lv < 2 + 2 || span[body + 1] != 0x00)
        {
            // A fragment needs ctrl, reserved, the fragment number and at least one chunk byte,
            // and its reserved byte must be zero.
            return ReadResult.Invalid;
        }

        var total = body + lv;
        if (span.Length < total)
        {
            return ReadResult.NeedMore;
        }

        var headerEnd = body + 2;
        if (ctrl != OppoLink.CtrlSingle)
        {
            fsn = span[headerEnd];
            headerEnd++;
        }

        // The chunk points into the decoder buffer and stays valid only until Drain compacts it.
        chunk = span[headerEnd..total];
        consumed = total;
        return ReadResult.Ok;
    }

    private void AcceptFragment(byte ctrl, int fsn, ReadOnlySpan<byte> chunk, List<OppoFrame> frames)
    {
        if (ctrl == OppoLink.CtrlFirst)
        {
            // A new first fragment abandons the packet still in progress and counts it as dropped.
            if (_nextFsn >= 0)
            {
                DroppedFragmentedPackets++;
            }

            _reassembly.Clear();
            _reassembly.AddRange(chunk);
            // Fragment numbers wrap at 256, so after 255 the next expected number is 0.
            _nextFsn = (fsn + 1) & 0xFF;
            return;
        }

        // A fragment with no first fragment before it, one out of order, or one that would grow
        // the packet past 5 + 16384 bytes discards the whole packet. Each later fragment of that
        // packet is also counted as dropped until the next first fragment.
        if (_nextFsn < 0 || fsn != _nextFsn ||
            _reassembly.Count + chunk.Length > OppoFrame.PacketHeaderLength + OppoFrame.MaxPayloadLength)
        {
            DroppedFragmentedPackets++;
            _reassembly.Clear();
            _nextFsn = -1;
            return;
        }

        _reassembly.AddRange(chunk);
        _nextFsn = (fsn + 1) & 0xFF;
        if (ctrl == OppoLink.CtrlLast)
        {
            // The last fragment completes the packet, which must then pass the same length check
            // as a single frame.
            if (OppoFrame.TryParsePacket(_reassembly.ToArray(), out var frame))
            {
                frames.Add(frame);
            }
            else
            {
                DroppedFragmentedPackets++;
            }

            _reassembly.Clear();
            _nextFsn = -1;
        }
    }
}
