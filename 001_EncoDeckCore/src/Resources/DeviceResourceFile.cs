/*
 * Describes resource files found on the device or in installed packs. Each record pairs a path
 * with the kind of file, where it was found, and the name of the pack it came from when there is
 * one.
 */
namespace EncoDeck.Core.Resources;

/// <summary>What a resource file is, judged by name and magic bytes.</summary>
public enum DeviceResourceKind
{
    Theme = 0,
    Animation = 1,
    Image = 2,
    Data = 3,
    Unknown = 4
}

/// <summary>Where a resource was found.</summary>
public enum DeviceResourceOrigin
{
    /// <summary>
    /// The first two origins are storage on the device itself; the rest name other sources.
    /// </summary>
    HeadsetStorage = 0,
    EarbudStorage = 1,
    /// <summary>A compatible pack installed by another product.</summary>
    InstalledPack = 2,
    VendorThemeManager = 3,
    VendorClassic = 4,
    VendorNativeUi = 5,
    VendorPrivateFiles = 6,
}

/// <summary>One file the headset or an installed pack offers.</summary>
public sealed record DeviceResourceFile(
    string Path,
    DeviceResourceKind Kind,
    DeviceResourceOrigin Origin,
    string? PackName,
    bool RepresentativeArtwork = false);
