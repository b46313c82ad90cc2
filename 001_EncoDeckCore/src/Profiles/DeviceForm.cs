/*
 * Physical form of a device profile. Earbuds is value 0, the default.
 */
namespace EncoDeck.Core.Profiles;

public enum DeviceForm
{
    Earbuds,
    Headphones,
    Dongle = 2,
    Neckband = 3
}
