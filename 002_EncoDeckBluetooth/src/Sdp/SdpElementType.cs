/*
 * SDP data element type descriptors: the top five bits of an element's header byte.
 */
namespace EncoDeck.Bluetooth.Sdp;

public enum SdpElementType : byte
{
    Nil = 0,
    UnsignedInteger = 1,
    SignedInteger = 2,
    Uuid = 3,
    Text = 4,
    Boolean = 5,
    Sequence = 6,
    Alternative = 7,
    Url = 8,
}
