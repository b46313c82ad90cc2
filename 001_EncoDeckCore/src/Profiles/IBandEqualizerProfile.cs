/*
 * Kept as a separate interface, so a profile carries a BandEqualizerSpec only if its class
 * implements this.
 */
namespace EncoDeck.Core.Profiles;

    /// <summary>
    /// Declares a device profile controls a user-tunable band equalizer.
    /// </summary>
    public interface IBandEqualizerProfile
    {
        BandEqualizerSpec BandEqualizer { get; }
    }
