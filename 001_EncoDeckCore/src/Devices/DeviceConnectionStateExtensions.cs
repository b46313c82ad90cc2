/*
 * Link up covers AudioConnected through AudioConnected plus 4, as well as UsbHeadsetConnected; sending commands
 * requires exactly ControlReady.
 */
namespace EncoDeck.Core.Devices;

/// <summary>Whether a headset transport is asserted, regardless of command readiness.</summary>
public static class DeviceConnectionStateExtensions
{
    public static bool IsLinkUp(this DeviceConnectionState state)
    {
        // The unsigned cast wraps states below AudioConnected to large values, so one comparison checks the
        // whole range.
        if ((uint)(state - DeviceConnectionState.AudioConnected) <= 4)
        {
            return true;
        }

        return state == DeviceConnectionState.UsbHeadsetConnected;
    }

    public static bool CanSendCommands(this DeviceConnectionState state)
    {
        return state == DeviceConnectionState.ControlReady;
    }
}
