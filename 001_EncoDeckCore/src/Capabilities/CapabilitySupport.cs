/*
 * Unknown is value 0, so an unset default reads as Unknown.
 */
namespace EncoDeck.Core.Capabilities;

public enum CapabilitySupport
{
    Unknown,
    Unsupported,
    Experimental,
    Supported
}
