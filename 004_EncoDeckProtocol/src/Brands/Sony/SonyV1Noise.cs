/*
 * Parses an 8-byte noise report into mode, voice flag and level, and builds the 7-byte write from
 * such a report, which SetPayload first checks through TryRead.
 */
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Sony;

/// <summary>
/// Encode and decode for the v1 ANC payload.
/// </summary>
public static class SonyV1Noise
{
    public static bool TryRead(ReadOnlySpan<byte> p, out NoiseControlMode mode,
        out bool voice, out int level)
    {
        // Outputs are set first, so a rejected report leaves Off, false and 0.
        mode = NoiseControlMode.Off;
        voice = false;
        level = 0;
        if (p.Length != 8 || (p[0] != 0x67 && p[0] != 0x69) || p[1] != 0x02 ||
            p[6] > 1 || p[7] > 20)
            return false;
        // Index 2 is zero when noise control is off; otherwise a non-zero
        // level means ambient and a zero level means ANC.
        voice = p[6] == 1;
        level = p[7];
        if (p[2] == 0) return true;
        mode = p[7] > 0 ? NoiseControlMode.Transparency : NoiseControlMode.NoiseCancellation;
        return true;
    }

    /// <summary>
    /// The value for the write, built from what the device reported with its
    /// first byte dropped; null when the report cannot be read or the ambient
    /// level is outside 1 to 20. A null voice keeps the reported voice flag.
    /// </summary>
    public static byte[]? SetPayload(ReadOnlySpan<byte> current,
        NoiseControlMode target, bool? voice, int ambientLevel)
    {
        if (!TryRead(current, out _, out bool currentVoice, out _) ||
            ambientLevel is < 1 or > 20) return null;
        // With byte 0 dropped, p[1], p[5] and p[6] line up with the report's mode, voice and level
        // bytes at indices 2, 6 and 7.
        byte[] p = current[1..].ToArray();
        p[1] = target == NoiseControlMode.Off ? (byte)0x00
             : current[2] == 0x00 ? (byte)0x01 : (byte)0x11;
        p[5] = (byte)(voice ?? currentVoice ? 1 : 0);
        // Off leaves the reported bytes 2 to 4 and 6 as they were.
        if (target == NoiseControlMode.Off) return p;
        p[2] = 0x01;
        p[4] = 0x01;
        p[3] = target == NoiseControlMode.NoiseCancellation ? (byte)0x02 : (byte)0x00;
        // For example, an Off report with voice set, target Transparency, null voice and level 5 gives
        // 02 01 01 00 01 01 05.
        p[6] = target == NoiseControlMode.Transparency ? (byte)ambientLevel
                                                  : (byte)0;
        return p;
    }
}
