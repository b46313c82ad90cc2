/*
 * Wire constants and payload codecs for the earbuds' framed protocol. A request frame carries the
 * Flags kind byte; a response keeps the status in the sequence slot and starts its payload with
 * the request's sequence, which XiaomiConfigCodec.NormalizeResponse moves back into place.
 * Device-info, status and run-info payloads are lists of records laid out as a length byte, a
 * type byte and the value, where the length counts the type byte and the value. Config payloads
 * are lists of records laid out as a length byte, a big-endian 16-bit config id and the value,
 * where the length counts the id and the value; a config read lists the wanted ids, two
 * big-endian bytes each.
 */
using System.Buffers.Binary;
using System.Text;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Xiaomi;

public static class XiaomiProtocol
{
    /// <summary>
    /// Kind byte of every request this side starts: bits 7 and 6 set, so the earbuds treat it as
    /// a request that needs a reply. Replies use the same low bits (0x04) with bit 7 clear.
    /// </summary>
    public const byte Flags = 0xC4;

    public const byte TargetInfoOpCode = 0x02;
    public const byte WearDetectionSetOpCode = 0x08;
    public const byte RunInfoQueryOpCode = 0x09;
    public const byte StatusReportOpCode = 0x0E;
    public const byte AuthCheckOpCode = 0x50;
    public const byte AuthResultOpCode = 0x51;
    public const byte ConfigWriteStandardOpCode = 0xF2;
    public const byte ConfigQueryOpCode = 0xF3;
    public const byte ConfigChangedOpCode = 0xF4;

    public const ushort GesturesId = 2;
    public const ushort DualConnectionId = 4;
    public const ushort EqualizerPresetId = 7;
    public const ushort FindEarbudsId = 9;
    public const ushort NoiseControlId = 11;
    public const ushort WearDetectionStatusId = 12;
    /// <summary>Config 29: bit 0 is auto play/pause on wear.</summary>
    public const ushort WearDetectionId = 29;
    public const ushort NoiseControlSwitchId = 37;
    public const ushort GamingModeId = 47;
    public const ushort SpatialAudioId = 50;
    public const ushort CustomEqualizerId = 55;
    public const ushort PromptVolumeId = 161;
    /// <summary>
    /// Not a config id on the wire: marks in the profile that the run-info wear API (record 10)
    /// answered.
    /// </summary>
    public const ushort WearDetectionDeviceApiId = 61450;

    /// <summary>Preset value that selects the custom curve; the preset list leaves it out.</summary>
    public const byte CustomEqualizerSlotId = 10;

    public const byte NoiseControlOff = 0;
    public const byte NoiseControlOn = 1;
    public const byte NoiseControlTransparency = 2;

    public const int FirmwareRecord = 1;
    public const int ProductRecord = 3;
    public const int BatteryRecord = 7;
    public const int WearDetectionRecord = 10;

    // The repository does not hold the real service and characteristic UUIDs; these are chosen
    // placeholders (ASCII "xiaomi", "MMA") that the README lists.
    public static readonly Guid FastConnectSppUuid = new("7869616f-6d69-4d4d-4100-000000000001");
    public static readonly Guid XiaoAiSppUuid = new("7869616f-6d69-4d4d-4100-000000000002");
    public static readonly Guid MmaGattServiceUuid = new("7869616f-6d69-4d4d-4100-000000000003");
    public static readonly Guid MmaGattWriteUuid = new("7869616f-6d69-4d4d-4100-000000000004");
    public static readonly Guid MmaGattNotifyUuid = new("7869616f-6d69-4d4d-4100-000000000005");

    /// <summary>The device-info record types asked for: firmware, vendor and product, battery.</summary>
    public static IReadOnlyList<byte> TargetInfoQueryPayload { get; } = [FirmwareRecord, ProductRecord, BatteryRecord];

    public static IReadOnlyList<byte> RunInfoWearQueryPayload { get; } = [WearDetectionRecord];

    /// <summary>One run-info record 10; the device reads 0 as enabled.</summary>
    public static byte[] WearDetectionPayload(bool enabled) => [2, WearDetectionRecord, (byte)(enabled ? 0 : 1)];

    /// <summary>
    /// Reads records until the payload ends or a record overruns it; a malformed tail is dropped.
    /// </summary>
    public static IEnumerable<(int Type, byte[] Value)> ParseInfoRecords(byte[] payload)
    {
        TryReadRecords(payload, out var records);
        return records;
    }

    private static bool TryReadRecords(byte[] payload, out List<(int Type, byte[] Value)> records)
    {
        records = [];
        for (var i = 0; i < payload.Length;)
        {
            var length = payload[i];
            if (length < 1 || i + 1 + length > payload.Length)
                return false;
            records.Add((payload[i + 1], payload.AsSpan(i + 2, length - 1).ToArray()));
            i += 1 + length;
        }
        return true;
    }

    /// <summary>
    /// Needs a well-formed record list holding at least one known record: 1 firmware, 3 vendor and
    /// product (two big-endian 16-bit ids) or 7 battery (left, right, case).
    /// </summary>
    public static bool TryParseTargetInfo(byte[] payload, out XiaomiTargetInfo info)
    {
        info = new XiaomiTargetInfo();
        if (!TryReadRecords(payload, out var records))
            return false;
        var known = false;
        foreach (var (type, value) in records)
        {
            switch (type)
            {
                case FirmwareRecord when value.Length > 0:
                    info = info with { Firmware = FormatFirmware(value) };
                    known = true;
                    break;
                case ProductRecord when value.Length == 4:
                    info = info with
                    {
                        VendorId = BinaryPrimitives.ReadUInt16BigEndian(value),
                        ProductId = BinaryPrimitives.ReadUInt16BigEndian(value.AsSpan(2)),
                    };
                    known = true;
                    break;
                case BatteryRecord when value.Length == 3:
                    info = info with { Battery = [DecodeBattery(value[0]), DecodeBattery(value[1]), DecodeBattery(value[2])] };
                    known = true;
                    break;
            }
        }
        return known;
    }

    /// <summary>Printable text is kept as is; otherwise each byte is a dotted number, e.g. 1.2.3.</summary>
    private static string FormatFirmware(byte[] value) =>
        value.All(b => b is >= 0x20 and < 0x7F)
            ? Encoding.ASCII.GetString(value)
            : string.Join('.', value);

    /// <summary>
    /// Bit 7 is the charging flag and bits 0-6 the level. A level above 100 (0xFF for a bud that is
    /// not connected) gives null.
    /// </summary>
    public static BatteryReading? DecodeBattery(byte value)
    {
        var level = value & 0x7F;
        return level > 100 ? null : new BatteryReading(level, (value & 0x80) != 0);
    }
}

public static class XiaomiStatus
{
    public const byte OK = 0;
}

/// <summary>Battery lists left, right and case, each null when not reported.</summary>
public sealed record XiaomiTargetInfo
{
    public int? VendorId { get; init; }
    public int? ProductId { get; init; }
    public IReadOnlyList<BatteryReading?>? Battery { get; init; }
    public string? Firmware { get; init; }
}

public static class XiaomiConfigCodec
{
    /// <summary>
    /// Requests pass unchanged. A response gets its status from the sequence slot and its
    /// sequence from the first payload byte; a response without that byte is dropped.
    /// </summary>
    public static XiaomiFrame? NormalizeResponse(XiaomiFrame frame)
    {
        if (!frame.IsResponse)
            return frame;
        if (frame.Payload.Length == 0)
            return null;
        return new XiaomiFrame(frame.Kind, frame.OpCode, frame.Payload[0], frame.Payload[1..]) { Status = frame.Sequence };
    }

    public static byte[] ReadPayload(ushort[] ids)
    {
        var payload = new byte[ids.Length * 2];
        for (var i = 0; i < ids.Length; i++)
            BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(i * 2), ids[i]);
        return payload;
    }

    public static byte[] WritePayload(ushort id, byte[] value)
    {
        if (value.Length > byte.MaxValue - 2)
            throw new ArgumentOutOfRangeException(nameof(value));
        var payload = new byte[3 + value.Length];
        payload[0] = (byte)(2 + value.Length);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(1), id);
        value.CopyTo(payload, 3);
        return payload;
    }

    /// <summary>
    /// Fails on an empty payload or a record that is shorter than its id or overruns the payload.
    /// A later record for the same id replaces an earlier one.
    /// </summary>
    public static bool TryParse(byte[] payload, out IReadOnlyDictionary<ushort, byte[]> values)
    {
        var parsed = new Dictionary<ushort, byte[]>();
        values = parsed;
        if (payload.Length == 0)
            return false;
        for (var i = 0; i < payload.Length;)
        {
            var length = payload[i];
            if (length < 2 || i + 1 + length > payload.Length)
                return false;
            parsed[BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(i + 1))] = payload.AsSpan(i + 3, length - 2).ToArray();
            i += 1 + length;
        }
        return true;
    }
}
