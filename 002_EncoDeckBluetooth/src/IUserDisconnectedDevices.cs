/*
 * The set of devices the user disconnected in EncoDeck. DeviceManager leaves such a device alone
 * (no control channel) until the user connects it again.
 */
namespace EncoDeck.Bluetooth;

public interface IUserDisconnectedDevices
{
    bool Contains(string deviceId);
    void Set(string deviceId, bool disconnected);
}
