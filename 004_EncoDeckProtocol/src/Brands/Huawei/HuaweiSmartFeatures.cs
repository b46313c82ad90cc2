/*
 * The smart features a HUAWEI model row advertises. Each flag gates one entry of the controller's
 * smart-feature table (command 0x2BB4): the entry is probed, applied and offered as a toggle only
 * when the model's row carries its flag.
 */
namespace EncoDeck.Protocol.Brands.Huawei;

/// <summary>Smart features a model's catalogue row advertises; a row that sets none has None.</summary>
[Flags]
public enum HuaweiSmartFeatures
{
    None = 0,
    /// <summary>Feature id 0x02: volume that follows the surrounding noise.</summary>
    AdaptiveVolume = 1 << 0,
    /// <summary>Feature id 0x0B: nod or shake the head to answer or decline a call.</summary>
    HeadGestures = 1 << 1,
}
