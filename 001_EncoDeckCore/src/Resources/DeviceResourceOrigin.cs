/*
 * Where a device resource came from. Custom is value 0, the default.
 */
namespace EncoDeck.Core.Resources;

public enum DeviceResourceOrigin
{
    Custom,
    Downloaded,
    Official,
    ImportedPack,
    BundledPack
}
