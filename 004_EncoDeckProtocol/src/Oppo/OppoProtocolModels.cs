/*
 * Immutable records that hold earbud protocol data. Properties derived from flags each test one
 * bit of a stored byte, so every combination of bits is accepted. The bands list and address array
 * compare by reference under record equality.
 */
using System.Collections.Generic;

namespace EncoDeck.Protocol.Oppo;

public readonly record struct OppoFeatureValue(byte FeatureId, byte Value);

public readonly record struct OppoWearEntry(byte Component, byte Flags)
{
    public bool IsOutOfCase => (Flags & 0b0000_0001) != 0;

    public bool IsInEar => (Flags & 0b0000_0010) != 0;

    public bool IsLidOpen => (Flags & 0b0000_0100) != 0;
}

public readonly record struct OppoVersionEntry(int Component, int VersionType, string Version);

public sealed record OppoEqualizerEntry(
    bool IsSelected,
    sbyte MinGain,
    sbyte MaxGain,
    byte Id,
    string Name,
    IReadOnlyList<(ushort Frequency, sbyte Gain)> Bands);

public sealed record OppoSourceDevice(
    byte[] AddressLittleEndian,
    byte State,
    byte Flags,
    string Name)
{
    public bool IsConnected => State != 0;

    public bool IsCurrentHost => (Flags & 0x01) != 0;

    public bool IsMainAudioDevice => (Flags & 0x02) != 0;

    public bool IsAudioActive => (Flags & 0x04) != 0;

    /// <summary>
    /// Bits 3–5 give a value from 0 to 7; for example, Flags 0x1D shifted right by 3 is 3, which
    /// stays 3 after masking.
    /// </summary>
    public int DeviceType => (Flags >> 3) & 0x07;
}

public readonly record struct OppoNoiseReport(byte Subtype, byte Type, uint Bitmap);
