/*
 * Media formats a device resource can take, from still images to Lottie animations.
 */
namespace EncoDeck.Core.Resources;

public enum DeviceResourceKind
{
    Image,
    AnimatedImage,
    Video,
    Lottie
}
