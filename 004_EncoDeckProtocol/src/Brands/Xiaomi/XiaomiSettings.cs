/*
 * Value codecs for two configs with structured values. Config 2 (gestures) is a list of
 * three-byte entries: the gesture kind, the left bud's function and the right bud's function; a
 * write sends one entry with 0xFF for the side that stays as it is. Config 55 (custom EQ) is read
 * as the lowest and highest gain (signed bytes), a band count, per band a big-endian 16-bit
 * frequency and a signed gain, then the curve's name in UTF-8; it is written as the band count
 * followed by the bands in the same layout. Kind and function codes are listed in the README.
 */
using System.Buffers.Binary;
using System.Text;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Xiaomi;

public enum XiaomiGestureKind : byte
{
    DoubleTap = 1,
    TripleTap = 2,
    LongPress = 3,
}

public static class XiaomiGestures
{
    public const byte KeepSide = 0xFF;

    public const int VoiceAssistant = 0;
    public const int PlayPause = 1;
    public const int PreviousTrack = 2;
    public const int NextTrack = 3;
    public const int VolumeUp = 4;
    public const int VolumeDown = 5;
    public const int NoiseControl = 6;
    public const int None = 8;

    private static readonly int[] TapFunctions = [VoiceAssistant, PlayPause, PreviousTrack, NextTrack, VolumeUp, VolumeDown, None];
    private static readonly int[] HoldFunctions = [VoiceAssistant, NoiseControl, None];

    public static XiaomiGestureKind? KindOf(GestureAction action) => action switch
    {
        GestureAction.DoubleSqueeze => XiaomiGestureKind.DoubleTap,
        GestureAction.TripleSqueeze => XiaomiGestureKind.TripleTap,
        GestureAction.SqueezeAndHold => XiaomiGestureKind.LongPress,
        _ => null,
    };

    private static GestureAction ActionOf(XiaomiGestureKind kind) => kind switch
    {
        XiaomiGestureKind.DoubleTap => GestureAction.DoubleSqueeze,
        XiaomiGestureKind.TripleTap => GestureAction.TripleSqueeze,
        _ => GestureAction.SqueezeAndHold,
    };

    /// <summary>Noise control on a long press is offered only when the model has noise control.</summary>
    public static IReadOnlyList<int> Functions(GestureAction action, bool anc) => KindOf(action) switch
    {
        XiaomiGestureKind.DoubleTap or XiaomiGestureKind.TripleTap => TapFunctions,
        XiaomiGestureKind.LongPress => anc ? HoldFunctions : [.. HoldFunctions.Where(f => f != NoiseControl)],
        _ => [],
    };

    public static IReadOnlyList<BrandGestureSlot> Slots { get; } =
    [
        .. new[] { EarSide.Left, EarSide.Right }.SelectMany(side =>
            Enum.GetValues<XiaomiGestureKind>().Select(kind => new BrandGestureSlot(
                side, 0, ActionOf(kind), kind == XiaomiGestureKind.LongPress ? "Gesture_Hold" : kind == XiaomiGestureKind.DoubleTap ? "Gesture_Double" : "Gesture_Triple",
                [.. Functions(ActionOf(kind), anc: true).Select(f => new BrandGestureChoice(
                    f, [$"Xiaomi_Function_{f}"], f == NoiseControl ? DeviceCapability.NoiseCancellation : null))]))),
    ];

    /// <summary>
    /// Fails on an empty value, a length that is not a multiple of three or an unknown kind.
    /// </summary>
    public static bool TryParse(byte[] value, out IReadOnlyDictionary<XiaomiGestureKind, (int Left, int Right)> assignments)
    {
        var parsed = new Dictionary<XiaomiGestureKind, (int Left, int Right)>();
        assignments = parsed;
        if (value.Length == 0 || value.Length % 3 != 0)
            return false;
        for (var i = 0; i < value.Length; i += 3)
        {
            if (!Enum.IsDefined((XiaomiGestureKind)value[i]))
                return false;
            parsed[(XiaomiGestureKind)value[i]] = (value[i + 1], value[i + 2]);
        }
        return true;
    }

    public static IReadOnlyList<KeyFunction> ToKeyFunctions(IReadOnlyDictionary<XiaomiGestureKind, (int Left, int Right)> assignments) =>
    [
        .. assignments.OrderBy(a => a.Key).SelectMany(a => new[]
        {
            new KeyFunction(EarSide.Left, 0, ActionOf(a.Key), a.Value.Left),
            new KeyFunction(EarSide.Right, 0, ActionOf(a.Key), a.Value.Right),
        }),
    ];

    public static byte[] WriteValue(XiaomiGestureKind kind, EarSide side, int function) =>
    [
        (byte)kind,
        side == EarSide.Left ? (byte)function : KeepSide,
        side == EarSide.Right ? (byte)function : KeepSide,
    ];
}

/// <summary>The custom curve as the earbuds report it.</summary>
public sealed record XiaomiCurve(string Name, int MinGain, int MaxGain, IReadOnlyList<EqualizerBand> Bands)
{
    public bool SameBands(IReadOnlyList<EqualizerBand> bands) => Bands.SequenceEqual(bands);
}

public static class XiaomiCustomCurve
{
    /// <summary>
    /// Fails when the value is shorter than its band count says, has no bands, or has a lowest
    /// gain above the highest.
    /// </summary>
    public static bool TryParse(byte[] value, out XiaomiCurve curve)
    {
        curve = new XiaomiCurve("", 0, 0, []);
        if (value.Length < 3)
            return false;
        int min = (sbyte)value[0], max = (sbyte)value[1], count = value[2];
        var end = 3 + count * 3;
        if (count == 0 || min > max || value.Length < end)
            return false;
        var bands = new EqualizerBand[count];
        for (var i = 0; i < count; i++)
            bands[i] = new EqualizerBand(BinaryPrimitives.ReadUInt16BigEndian(value.AsSpan(3 + i * 3)), (sbyte)value[5 + i * 3]);
        curve = new XiaomiCurve(Encoding.UTF8.GetString(value, end, value.Length - end), min, max, bands);
        return true;
    }

    public static byte[] SaveValue(IReadOnlyList<EqualizerBand> bands)
    {
        var value = new byte[1 + bands.Count * 3];
        value[0] = (byte)bands.Count;
        for (var i = 0; i < bands.Count; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(value.AsSpan(1 + i * 3), (ushort)bands[i].FrequencyHz);
            value[3 + i * 3] = (byte)(sbyte)bands[i].Gain;
        }
        return value;
    }
}
