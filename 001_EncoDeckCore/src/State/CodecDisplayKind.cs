/*
 * Kinds of codec information to display. None is value 0, the default.
 */
namespace EncoDeck.Core.State;

public enum CodecDisplayKind
{
    None,
    BridgeStream,
    UnknownBridgeStream,
    LeLink,
    WindowsStream,
    A2dpLogOff,
    A2dpNotLogged,
    LhdcStream,
    A2dpOtherDriver
}
