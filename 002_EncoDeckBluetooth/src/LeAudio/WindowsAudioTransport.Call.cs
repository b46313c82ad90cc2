/*
 * The reading half of WindowsAudioTransport: one call on a freshly activated audio service object,
 * with a failure to reach the service read as "no preference known".
 */
using System.Runtime.InteropServices;

namespace EncoDeck.Bluetooth.LeAudio;

public static partial class WindowsAudioTransport
{
    /// <summary>
    /// Activates the service, runs the read and releases the object. A COM failure (service
    /// missing on this Windows, access denied, interface not offered) gives null.
    /// </summary>
    private static AudioTransportPreference? Call(Func<AudioService, int> read)
    {
        try
        {
            using var service = AudioService.Create();
            return (AudioTransportPreference)read(service);
        }
        catch (Exception e) when (e is COMException or InvalidCastException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
