/*
 * Lists supported model names and describes one on/off setting, whose Matches check picks the
 * replies that Parse should read.
 */
using System;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Sony;

internal static class SonyModelNames
{
    /// <summary>
    /// Names are plain display strings held in one shared array, so callers could still change its
    /// entries.
    /// </summary>
    internal static readonly string[] All =
    [
        "INZONE H9 II", "LinkBuds", "LinkBuds Clip", "LinkBuds Fit",
        "LinkBuds Open", "LinkBuds S", "MDR-XB950B1", "MDR-XB950N1",
        "ULT WEAR",
        "WF-1000X", "WF-1000XM3", "WF-1000XM4", "WF-1000XM5", "WF-1000XM6",
        "WF-C500", "WF-C510", "WF-C700N", "WF-C710N", "WF-H800", "WF-SP700N", "WF-SP800N", "WF-SP900",
        "WH-1000XM2", "WH-1000XM3", "WH-1000XM4", "WH-1000XM4C",
        "WH-1000XM5", "WH-1000XM6",
        "WH-CH520", "WH-CH530 series", "WH-CH700N", "WH-CH720N", "WH-CH730N series", "WH-H800", "WH-H810", "WH-H900N",
        "WH-H910N", "WH-XB700", "WH-XB900N", "WH-XB910N",
        "WI-1000X", "WI-1000XM2", "WI-C100", "WI-C600N", "WI-H700", "WI-SP600N",
    ];
}

internal sealed record SonyBoolSetting(
    DeviceToggle Toggle,
    byte Get, byte Type, byte Set,
    Func<byte[], bool?> Parse,
    Func<bool, byte[]> Payload)
{
    /// <summary>
    /// Needs at least two bytes; the first must be Get plus 1 or 3 and the second must equal Type.
    /// For example, Get 0x10 accepts 0x11 or 0x13.
    /// </summary>
    public bool Matches(ReadOnlySpan<byte> p) =>
        p.Length >= 2 && (p[0] == Get + 1 || p[0] == Get + 3) && p[1] == Type;
}
