/*
 * Spatial audio modes taken by SetSpatialAudioAsync. Off is value 0, the default.
 */
namespace EncoDeck.Core.State;

public enum SpatialAudioMode
{
    Off,
    Fixed,
    HeadTracking
}
