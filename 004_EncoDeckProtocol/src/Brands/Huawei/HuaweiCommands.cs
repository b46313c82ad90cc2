/*
 * Fixed command and value codes for the other brand's protocol, gathered in one place so the
 * encoders and parsers share the same numbers. Sixteen-bit command ids, feature ids, head-gesture
 * actions, ANC mode bytes and a result code are all plain constants. The service id is the
 * standard Bluetooth Serial Port Profile UUID used to open the control channel.
 */
namespace EncoDeck.Protocol.Brands.Huawei;
using System.Buffers.Binary;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

public static class HuaweiCommands {
    public const ushort Battery = 0x0108; public const ushort BatteryAlt = 0x0127;
    public const ushort BigDataCapability = 0x0a0e;
    public const ushort AncChanged = 0x2b03; public const ushort QueryAnc = 0x2b2a; public const ushort SetAnc = 0x2b04;
    public const ushort SetWearDetection = 0x2b10; public const ushort QueryWearDetection = 0x2b11; public const ushort WearState = 0x2b25;
    public const ushort SetEqualizer = 0x2b49; public const ushort QueryEqualizer = 0x2b4a; public const ushort LowLatency = 0x2b6c;
    public const ushort SetDualConnect = 0x2b2e; public const ushort QueryDualConnect = 0x2b2f;
    public const ushort DualConnectDevices = 0x2b31; public const ushort DualConnectChanged = 0x2b36;
    public const ushort FeatureState = 0x2bb4;
    /// <summary>
    /// Feature ids are single bytes, a separate number space from the 16-bit command ids above.
    /// </summary>
    public const byte FeatureAdaptiveVolume = 0x02; public const byte FeatureHeadGestures = 0x0b; public const byte FeatureSpatialAudio = 0x18;
    public const byte HeadActionNone = 0; public const byte HeadActionAnswer = 1; public const byte HeadActionDecline = 2;
    public const byte ErrorTlv = 0x7f;
    public const uint ResultSuccess = 100000;
    /// <summary>
    /// AncSubModeDefault is the sub-mode byte paired with these three modes.
    /// </summary>
    public const byte AncModeOff = 0, AncModeNoiseCancellation = 1, AncModeTransparency = 2, AncSubModeDefault = 0xff;
    public static readonly Guid SppServiceUuid = new("00001101-0000-1000-8000-00805F9B34FB");
}
