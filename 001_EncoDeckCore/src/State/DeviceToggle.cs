/*
 * On/off settings passed to SetToggleAsync together with a bool. Values are implicit and
 * sequential, so inserting a member shifts the numbers of all members after it.
 */
namespace EncoDeck.Core.State;

public enum DeviceToggle
{
    GamingMode,
    InEarDetection,
    SpatialAudio,
    HeadTracking,
    DualDeviceConnection,
    LowLatency,
    SleepDetection,
    SwiftPair,
    VoiceCommands,
    HeadGestures,
    BassEngine,
    HiRes,
    IndicatorLight,
    PromptTone,
    Ldac,
    Lc3,
    ChannelSwap,
    AutoVolume,
    AutoAnswerCalls,
    SpeakToChat,
    Upscaling,
    TouchControls,
    DoNotDisturb,
    AptXAdaptive,
    AptXLossless,
    AptX,
    Lhdc,
    AutoNoiseControl,
    AutomaticEarbudSwitching,
    NoiseReductionForCalls
}
