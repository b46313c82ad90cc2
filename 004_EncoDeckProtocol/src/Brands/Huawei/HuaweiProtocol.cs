/*
 * The wire framing a HUAWEI model speaks. HuaweiWire.CreateCodec picks the stream codec from it:
 * Legacy never fragments, Mbb carries a fragment byte of 0 to 3.
 */
namespace EncoDeck.Protocol.Brands.Huawei;

/// <summary>The frame transport of a HUAWEI (or Honor) model; Legacy is the catalogue default.</summary>
public enum HuaweiProtocol
{
    Legacy = 0,
    Mbb,
}
