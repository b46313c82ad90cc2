/*
 * Decides which commands may be sent to a headset, names command codes for logs, and hands out
 * sequence numbers for outbound frames. OppoCapabilityBitmap.TryParse accepts only the handshake
 * response (0x8100) whose first payload byte is zero, and keeps the bytes after it as the bitmap.
 * Allows then strips the response bit, passes a fixed set of commands, and looks up every other
 * command's bit in a static table built once when the type loads. OppoCommand supplies the codes
 * both sides use, and its ResponseOf sets the 0x8000 bit that Allows and Describe mask off.
 * OppoSequenceAllocator shares one counter across callers and advances it with compare-and-swap,
 * so each call moves it exactly one step even when calls run concurrently.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using EncoDeck.Core;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Oppo;

/// <summary>
/// The command-capability bitmap reported by command 0x0100.
/// </summary>
/// <remarks>
/// Bit positions follow the bit-to-command table. <see cref="IsBitSet"/>
/// stays total over the whole range and <see cref="Allows"/> answers per
/// command.
/// </remarks>
public sealed class OppoCapabilityBitmap
{
    /// <summary>
    /// Private copy of the bitmap. Bit n lives in byte n / 8 at position n % 8, so bit 0 is the
    /// lowest bit of the first byte. The constructor and ToArray both copy, so no caller can change
    /// these bytes.
    /// </summary>
    private readonly byte[] _bits;

    /// <summary>command code (without the 0x8000 response bit) -> bit.</summary>
    private static readonly FrozenDictionary<ushort, int> CommandToBit = BuildTable();

    /// <summary>
    /// Commands that match no capability bit. Allowed unconditionally.
    /// </summary>
    private static readonly FrozenSet<ushort> AlwaysAllowed = FrozenSet.ToFrozenSet<ushort>(
    [
        OppoCommand.Handshake,
        OppoCommand.QueryMtu,
        OppoCommand.QueryVid,
        OppoCommand.QueryProductId,
        0x0104,
        OppoCommand.QueryBattery,
        OppoCommand.QueryColor,
        OppoCommand.QueryFeatureStatus,
        0x0F00,
        0x0F03,
        0x0F04,
        OppoCommand.QueryEventCodes,
        0x0201
    ]);

    /// <summary>
    /// Copies the span, so later writes to the caller's buffer leave the bitmap unchanged. An empty
    /// span gives zero bits, and IsBitSet then returns false for every bit.
    /// </summary>
    public OppoCapabilityBitmap(ReadOnlySpan<byte> bits) => _bits = [.. bits];

    /// <summary>
    /// Number of addressable bits. For example, 9 bytes give 72 bits, which covers the highest bit
    /// the table uses, 68.
    /// </summary>
    public int BitCount => _bits.Length * 8;

    /// <summary>
    /// Returns a fresh array, so changes to it never reach the stored bits.
    /// </summary>
    public byte[] ToArray() => [.. _bits];

    /// <summary>
    /// Parses the capability bytes out of a 0x0100 response. The first byte
    /// is the message ID (0x00); the bitmap is the bytes that follow.
    /// </summary>
    public static bool TryParse(OppoFrame handshakeResponse, out OppoCapabilityBitmap? bitmap)
    {
        // Set first so that every false return leaves the out value null.
        bitmap = null;
        // Rejects a frame that is not the handshake response (0x8100), has a payload shorter than
        // two bytes, or has a non-zero first byte. The two-byte minimum means an accepted bitmap
        // always has at least one byte.
        var payload = handshakeResponse.Command != OppoCommand.ResponseOf(OppoCommand.Handshake)
            || handshakeResponse.Payload.Length < 2
            || handshakeResponse.Payload[0] != 0
                ? (OppoFrame?)null : handshakeResponse;
        if (payload is null) return false;

        // Skips the leading zero byte. A payload of 00 FF 01 gives bitmap bytes FF 01, so bits 0
        // to 8 are set.
        bitmap = new OppoCapabilityBitmap(payload.Value.Payload.AsSpan(1));
        return true;
    }

    /// <summary>
    /// A negative bit or one past the last byte reads as unset instead of throwing. Example: bit 10
    /// checks byte 1 against the mask 1 &lt;&lt; 2 = 0x04.
    /// </summary>
    public bool IsBitSet(int bit) => bit >= 0 && bit / 8 < _bits.Length
        && (_bits[bit / 8] & (1 << (bit % 8))) != 0;

    /// <summary>
    /// Whether this model implements and wants <paramref name="command"/>.
    /// Unlisted commands pass.
    /// </summary>
    public bool Allows(ushort command)
    {
        // Clears the response bit, so a response code such as 0x8406 is judged as its request
        // 0x0406.
        command &= 0x7FFF;
        // Commands in the fixed set pass even when the bitmap is empty or too short to hold their
        // bit.
        if (AlwaysAllowed.Contains(command)) return true;
        // A command with no table entry passes, and a listed one passes only if its bit is set.
        // Example: 0x0404 maps to bit 8, which is byte 1 mask 0x01. With a one-byte bitmap
        // IsBitSet returns false, so the command is refused.
        return !CommandToBit.TryGetValue(command, out var bit) || IsBitSet(bit);
    }

    /// <summary>
    /// Lazily yields the set positions in ascending order. For example, the single byte 05 yields 0
    /// and 2.
    /// </summary>
    public IEnumerable<int> SetBits()
    {
        for (var i = 0; i < BitCount; i++)
            if (IsBitSet(i)) yield return i;
    }

    /// <summary>
    /// Hex of the stored bytes in order, so bytes 05 01 print as 0501.
    /// </summary>
    public override string ToString() => Convert.ToHexString(_bits);

    /// <summary>
    /// Builds the command-to-bit table; the first bit listed for a command wins.
    /// </summary>
    private static FrozenDictionary<ushort, int> BuildTable()
    {
        // Maps each bit to the commands it gates, and bits not listed gate nothing. Clearing one
        // bit refuses every command listed under it. QueryBattery sits under bit 1, but it is also
        // in the fixed set, so Allows never consults that bit for it.
        var directory = new Dictionary<int, ushort[]>
        {
            [0] = [OppoCommand.QueryFirmware],
            [1] = [OppoCommand.QueryBattery],
            [2] = [OppoCommand.QueryUpgradeCapability],
            [3] = [OppoCommand.QueryTouchControls, OppoCommand.SetKeyFunction, 0x0416],
            [4] = [OppoCommand.QueryWearState],
            [5] = [OppoCommand.FindEarbuds],
            [6] = [OppoCommand.FreeMusicRequest],
            [7] = [OppoCommand.SetFeature],
            [8] = [OppoCommand.QueryNoiseControl, OppoCommand.SetNoiseControl],
            [9] = [OppoCommand.FitTest],
            [10] = [OppoCommand.SetEqualizer, OppoCommand.QueryEqualizer],
            [11] = [0x0407],
            [13] = [0x0408],
            [14] = [0x0409],
            [17] = [OppoCommand.QueryCodec],
            [19] = [0x040E, 0x040D, 0x0115, 0x0116],
            [20] = [0x040F],
            [21] = [0x0410, 0x0119],
            [22] = [OppoCommand.SubscribeEvents],
            [25] = [0x0118, 0x0411],
            [26] = [0x011A, 0x0412],
            [27] = [0x011C, 0x0413],
            [29] = [OppoCommand.QueryConnectedDevices, 0x040B],
            [30] = [0x011E, 0x011F, 0x0415],
            [33] = [0x0121, 0x0417],
            [34] = [OppoCommand.QueryEqualizerList, OppoCommand.SetCustomEqualizer],
            [35] = [OppoCommand.SetHostCapabilities],
            [36] = [0x011D, 0x0414],
            [37] = [0x0123, 0x041A],
            [38] = [OppoCommand.QueryBassEngine, OppoCommand.SetBassEngine],
            [39] = [0x0125, 0x041C, 0x0127, 0x041D, 0x041F],
            [40] = [0x0421, 0x0126, 0x0129],
            [43] = [0x041E],
            [44] = [0x0420],
            [47] = [OppoCommand.SetSpatialAudio, OppoCommand.QuerySpatialType],
            [49] = [OppoCommand.SetGameSound, OppoCommand.QueryGameSound],
            [51] = [0x0424],
            [55] = [0x0425, 0x012E, 0x0426],
            [56] = [0x012F],
            [57] = [OppoCommand.SetPromptVolume, OppoCommand.QueryPromptVolume],
            [58] = [0x0131, 0x0428],
            [59] = [OppoCommand.OperateMultiConnect, OppoCommand.QueryPriorityDevice],
            [61] = [0x042D, 0x0133],
            [62] = [0x042E],
            [64] = [OppoCommand.QueryLeBrSwitch, OppoCommand.SetLeBrSwitch],
            [66] = [OppoCommand.SetHeadMotionType, OppoCommand.QueryHeadMotionType],
            [67] = [0x0432, 0x0135, 0x0435],
            [68] = [0x0117]
        };

        // Inverts the directory into command -> bit for lookups in Allows.
        var entries = new Dictionary<ushort, int>();
        // TryAdd keeps the first bit seen for a command and ignores later ones, so a duplicate
        // listing never throws.
        foreach (var (bit, commands) in directory)
            foreach (var command in commands)
                entries.TryAdd(command, bit);
        // Built and frozen once when the type initialises; after that the table is only read, so
        // all instances and threads share it.
        return entries.ToFrozenDictionary();
    }
}

/// <summary>
/// Command codes.
/// </summary>
public static class OppoCommand
{
    /// <summary>
    /// Its response, 0x8100, carries the capability bitmap that OppoCapabilityBitmap.TryParse
    /// reads.
    /// </summary>
    public const ushort Handshake = 0x0100;
    public const ushort QueryMtu = 0x0101;
    public const ushort QueryVid = 0x0102;
    public const ushort QueryProductId = 0x0103;
    public const ushort QueryFirmware = 0x0105;
    public const ushort QueryBattery = 0x0106;
    public const ushort QueryUpgradeCapability = 0x0107;
    public const ushort QueryTouchControls = 0x0108;
    public const ushort QueryWearState = 0x0109;
    public const ushort QueryNoiseControl = 0x010C;
    public const ushort QueryFeatureStatus = 0x010D;
    public const ushort QuerySpatialType = 0x012A;
    public const ushort QueryGameSound = 0x012B;
    public const ushort QueryPromptVolume = 0x0130;
    public const ushort QueryBassEngine = 0x0124;
    public const ushort QueryEqualizer = 0x010F;
    public const ushort QueryColor = 0x010B;
    public const ushort QueryConnectedDevices = 0x0112;
    public const ushort QueryCodec = 0x0114;
    public const ushort QueryEqualizerList = 0x0122;
    public const ushort QueryPriorityDevice = 0x0132;
    public const ushort QueryHeadMotionType = 0x0134;
    public const ushort QueryLeBrSwitch = 0x0136;
    public const ushort QueryEventCodes = 0x0200;
    /// <summary>
    /// Already has the response bit set. Masked, it is 0x0203, so Describe names it
    /// EventCodes(alt).Response.
    /// </summary>
    public const ushort EventCodesAltResponse = 0x8203;

    /// <summary>Device-to-phone device event.</summary>
    public const ushort DeviceEvent = 0x0204;
    /// <summary>Phone-to-device event subscription.</summary>
    public const ushort SubscribeEvents = 0x0205;
    /// <summary>
    /// The 0x04xx set and operate codes are gated through the capability table, mostly sharing a
    /// bit with their matching query.
    /// </summary>
    public const ushort FindEarbuds = 0x0400;
    public const ushort SetKeyFunction = 0x0401;
    public const ushort FreeMusicRequest = 0x0402;
    public const ushort SetFeature = 0x0403;
    public const ushort FitTest = 0x0405;

    /// <summary>The device's response code for a request (0x8000 bit set), e.g. 0x8406 for 0x0406.</summary>
    public static ushort ResponseOf(ushort request) => (ushort)(request | OppoFrame.ResponseFlag);
    /// <summary>
    /// Shares bit 38 with QueryBassEngine, so the bitmap allows or refuses both together.
    /// </summary>
    public const ushort SetBassEngine = 0x041B;
    public const ushort SetHostCapabilities = 0x0419;
    public const ushort SetGameSound = 0x0423;
    public const ushort SetPromptVolume = 0x0427;
    /// <summary>
    /// Multi-connect management.
    /// </summary>
    public const ushort OperateMultiConnect = 0x0429;
    public const ushort SetHeadMotionType = 0x0431;
    public const ushort SetLeBrSwitch = 0x0433;

    /// <summary>
    /// Gated by bit 8 together with QueryNoiseControl.
    /// </summary>
    public const ushort SetNoiseControl = 0x0404;
    public const ushort SetEqualizer = 0x0406;
    public const ushort SetCustomEqualizer = 0x0418;
    public const ushort SetSpatialAudio = 0x0422;

    /// <summary>
    /// The 0x05xx codes appear neither in the capability table nor in the fixed set, so Allows
    /// always passes them.
    /// </summary>
    public const ushort TimeRequest = 0x0500;
    public const ushort FeatureChangedNotification = 0x0503;
    public const ushort EqualizerChangedNotification = 0x0504;
    public const ushort CustomEqualizerChangedNotification = 0x0506;
    public const ushort BassEngineChangedNotification = 0x0508;
    public const ushort GameEqRequest = 0x050C;
    public const ushort AppCapabilitiesRequest = 0x051C;
    public const ushort PhoneSpatialRequest = 0x051D;
    public const ushort SpatialAudioNotification = 0x0510;

    /// <summary>Readable name of a command, with a ".Response" suffix when the response bit is set.</summary>
    public static string Describe(ushort command) => ((ushort)(command & 0x7FFF)) switch
    {
        QueryMtu => "QueryMtu",
        QueryVid => "QueryVid",
        Handshake => "Handshake",
        QueryFirmware => "QueryFirmware",
        QueryBattery => "QueryBattery",
        QueryTouchControls => "QueryTouchControls",
        QueryWearState => "QueryWearState",
        QueryNoiseControl => "QueryNoiseControl",
        QueryFeatureStatus => "QueryFeatureStatus",
        QueryEqualizer => "QueryEqualizer",
        QueryEqualizerList => "QueryEqualizerList",
        QueryColor => "QueryColor",
        QueryEventCodes => "QueryEventCodes",
        DeviceEvent => "DeviceEvent",
        FindEarbuds => "FindEarbuds",
        SetKeyFunction => "SetKeyFunction",
        FreeMusicRequest => "FreeMusicRequest",
        SetNoiseControl => "SetNoiseControl",
        FitTest => "FitTest",
        SetEqualizer => "SetEqualizer",
        SetCustomEqualizer => "SetCustomEqualizer",
        SetBassEngine => "SetBassEngine",
        SetHostCapabilities => "SetHostCapabilities",
        SetSpatialAudio => "SetSpatialAudio",
        SetGameSound => "SetGameSound",
        SetPromptVolume => "SetPromptVolume",
        OperateMultiConnect => "OperateMultiConnect",
        SetHeadMotionType => "SetHeadMotionType",
        SetLeBrSwitch => "SetLeBrSwitch",
        CustomEqualizerChangedNotification => "CustomEqualizerChanged",
        BassEngineChangedNotification => "BassEngineChanged",
        GameEqRequest => "GameEqRequest",
        PhoneSpatialRequest => "PhoneSpatialRequest",
        QueryUpgradeCapability => "QueryUpgradeCapability",
        QuerySpatialType => "QuerySpatialType",
        QueryGameSound => "QueryGameSound",
        QueryPromptVolume => "QueryPromptVolume",
        QueryBassEngine => "QueryBassEngine",
        QueryPriorityDevice => "QueryPriorityDevice",
        QueryHeadMotionType => "QueryHeadMotionType",
        QueryLeBrSwitch => "QueryLeBrSwitch",
        QueryProductId => "QueryProductId",
        QueryCodec => "QueryCodec",

        SubscribeEvents => "SubscribeEvents",
        FeatureChangedNotification => "FeatureChanged",
        EqualizerChangedNotification => "EqualizerChanged",
        TimeRequest => "TimeRequest",
        AppCapabilitiesRequest => "AppCapabilitiesRequest",
        QueryConnectedDevices => "QueryConnectedDevices",
        SetFeature => "SetFeature",
        SpatialAudioNotification => "SpatialAudioNotification",
        0x0203 => "EventCodes(alt)",
        _ => "Unknown"
    } + ((command & OppoFrame.ResponseFlag) != 0 ? ".Response" : string.Empty);
}

/// <summary>
/// Per-message sequence allocation for outbound frames.
/// </summary>
/// <remarks>
/// Allocated sequences run from 1 to 239 and then wrap; 0 and 240 are
/// fixed values used at the call sites.
/// </remarks>
public sealed class OppoSequenceAllocator
{
    /// <summary>
    /// Fixed values outside the allocated range 1 to 239, so Next never returns either of them.
    /// </summary>
    public const byte FixedQuery = 0;
    public const byte FixedSet = 240;

    private const byte First = 1;
    private const byte Last = 239;

    /// <summary>
    /// Holds the value the next call returns; it starts at 1, so the first call yields 1.
    /// </summary>
    private int _next = First;

    /// <summary>
    /// Lock-free. Each successful call claims the current value and advances the shared counter
    /// once, giving the order 1, 2, ..., 239, 1, ...
    /// </summary>
    public byte Next()
    {
        int current, next;
        // If CompareExchange finds that another thread changed _next between the read and the
        // swap, the loop retries with the fresh value, so no step is lost or handed out twice.
        do
        {
            // A volatile read, so the loop starts from the latest value another thread has
            // written.
            current = Volatile.Read(ref _next);
            // Wraps after 239 back to 1; the >= also pulls any value at or above Last back to
            // First. Example: current 239 gives next 1, and this call returns 239.
            next = current >= Last ? First : current + 1;
        } while (Interlocked.CompareExchange(ref _next, next, current) != current);
        // The claimed value always lies in 1 to 239, so the cast to byte never truncates.
        return (byte)current;
    }
}
