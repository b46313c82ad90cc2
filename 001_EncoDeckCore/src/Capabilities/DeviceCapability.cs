/*
 * Lists the device features whose support is tracked. DeviceCapabilities.All enumerates these
 * values, so adding a member adds a row to every listing.
 */
namespace EncoDeck.Core.Capabilities;

public enum DeviceCapability
{
    BatteryLevel,
    ChargingStatus,
    NoiseCancellation,
    AdaptiveNoiseCancellation,
    NoiseCancellationLevel,
    Equalizer,
    CustomEqualizer,
    SpatialAudio,
    HeadTracking,
    GamingMode,
    InEarDetection,
    TouchCustomization,
    DualDeviceConnection,
    FindMyEarbuds,
    FitTest,
    PromptVolume,
    BassEngine,
    FirmwareInformation,
    Gain,
    IndicatorLight,
    PromptTone,
    HiResCodec,
    Ldac,
    Lc3,
    ChannelSwap,
    FactoryReset,
    Transparency,
    TransparencyLevel,
    AutoAnswerCalls,
    AutoNoiseControl,
    AutoPowerOff,
    BatteryHealth,
    AutomaticEarbudSwitching
}
