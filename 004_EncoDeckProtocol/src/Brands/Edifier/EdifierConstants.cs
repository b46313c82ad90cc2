/*
 * Holds the byte values, ids and lookup tables the brand's protocol code relies on: frame heads, a
 * checksum seed, command codes grouped by model family, and the service and characteristic UUIDs.
 * Nothing here keeps state; the only logic is the UUID test.
 */
using System.Collections.ObjectModel;

namespace EncoDeck.Protocol.Brands.Edifier;

/// <summary>Edifier protocol constants.</summary>
public static class EdifierConstants
{
    public const byte RequestHead = 0xAA;
    public const byte ResponseHeadBb = 0xBB;
    public const byte ResponseHeadCc = 0xCC;
    public const ushort ChecksumSeed = 0x2019;

    // Standard queries.
    public const byte QueryBattery = 0xD0;
    public const byte QueryTwsState = 0xF2;
    public const byte QueryNoiseMode = 0xCC;

    // Noise control.
    public const byte SetNoiseMode = 0xC1;
    public const byte NoiseOff = 0x01, NoiseAnc = 0x02, NoiseTransparency = 0x03;
    public const byte AmbientLevelOffset = 0x06;
    public const int AmbientLevelMin = -3, AmbientLevelMax = 3;

    // W830NB family.
    public const byte QueryGameMode = 0x08;
    public const byte SetGameMode = 0x09;
    public const byte StateNotice = 0x16;
    public const byte QueryPowerOffTimer = 0xD3, SetPowerOffTimer = 0xD1, DisablePowerOffTimer = 0xD2;
    /// <summary>
    /// Wrapped in ReadOnlyCollection, so callers cannot change the shared list through the
    /// interface or by casting it back to an array.
    /// </summary>
    public static IReadOnlyList<int> PowerOffTimerMinutes { get; } = new ReadOnlyCollection<int>([5, 15, 30, 60, 180]);
    public const byte QueryKeyControl = 0xF0, SetKeyControl = 0xF1, KeyControlSlot = 10;
    public static IReadOnlyList<int> KeyControlMasks { get; } = new ReadOnlyCollection<int>([7, 6, 5, 3]);
    public const byte SetSoundEffect = 0xC4, QuerySoundEffect = 0xD5;

    // W860NB / EVO family.
    public const byte QueryInEarSwitch = 0xFB, SetInEarSwitch = 0xFC;
    public const byte AppCode = 0xEC;
    public const byte PayloadXor = 0xA5;
    public const byte AncSlotW860 = 0x10, AncSlotEvo = 0x1B;

    // X5 family.
    public const byte AncSlotX5 = 0x17;

    public static readonly Guid SppServiceId = new("EDF00000-EDFE-DFED-FEDF-EDFEDFEDFEDF");
    public static readonly Guid GattReadId = new("48090001-1a48-11e9-ab14-d663bd873d93");
    public static readonly Guid GattWriteId = new("48090002-1a48-11e9-ab14-d663bd873d93");
    /// <summary>
    /// Guid.ToString() yields lowercase hyphenated text, so the lowercase suffix compares
    /// correctly. Any UUID that starts with 4809 and shares this suffix matches, including
    /// GattReadId and GattWriteId.
    /// </summary>
    public static bool IsGattService(Guid uuid) => uuid.ToString().StartsWith("4809", StringComparison.Ordinal)
        && uuid.ToString().EndsWith("-1a48-11e9-ab14-d663bd873d93", StringComparison.Ordinal);
}
