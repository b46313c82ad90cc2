/*
 * Describes resource files found on the device or in installed packs. Each record pairs a path
 * with the kind of file, where it was found, and the name of the pack it came from when there is
 * one.
 */
namespace EncoDeck.Core.Resources;

/// <summary>One file the headset or an installed pack offers.</summary>
public sealed record DeviceResourceFile(
    string Path,
    DeviceResourceKind Kind,
    DeviceResourceOrigin Origin,
    string? PackName,
    bool RepresentativeArtwork = false);
