/*
 * Decides whether a capability may be used. Supported always passes, Experimental passes only when
 * allowExperimental is true, and Unknown or Unsupported never pass.
 */
namespace EncoDeck.Core.Capabilities;

public static class DeviceCapabilitiesExtensions
{
    public static bool IsAvailable(
        this IDeviceCapabilities capabilities,
        DeviceCapability capability,
        bool allowExperimental = false)
    {
        var support = capabilities.Get(capability).Support;
        return support == CapabilitySupport.Supported
            || (allowExperimental && support == CapabilitySupport.Experimental);
    }
}
