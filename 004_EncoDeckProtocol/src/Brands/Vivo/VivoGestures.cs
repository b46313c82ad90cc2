/*
 * Lists the gesture slots the earbuds offer and the choices each slot takes, and maps a reported
 * double-tap code back to an earbud-relative function. Each choice pairs a wire code with label
 * keys. DoubleTapCodes and CycleCodes follow the same menu order as the choices built in
 * CreateSlots, so the lists must be changed together.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.Vivo;

public static class VivoGestures
{
    /// <summary>
    /// CycleButton is the button index of the two cycle slots. The long-press codes are the values
    /// of the hold choices, where LongPressNone is code 1.
    /// </summary>
    public const int CycleButton = 1;
    public const int LongPressNone = 1;
    public const int LongPressNoiseControl = 2;
    public const int LongPressDeclineCall = 3;

    /// <summary>The double-tap function codes offered, in menu order.</summary>
    public static IReadOnlyList<int> DoubleTapCodes { get; } = [1, 2, 3, 0, 5, 6];

    /// <summary>The noise-control cycle codes offered on the long-press cycle slot, in menu order.</summary>
    public static IReadOnlyList<int> CycleCodes { get; } = [11, 10, 8, 9];

    public static IReadOnlyList<BrandGestureSlot> Slots { get; } = CreateSlots();

    private static IReadOnlyList<BrandGestureSlot> CreateSlots()
    {
        // Order matches DoubleTapCodes. Code 6 shares the Function_0 label key with the hold code
        // LongPressNone.
        var singles = new[]
        {
            new BrandGestureChoice(1, ["Function_1"]),
            new BrandGestureChoice(2, ["Function_5"]),
            new BrandGestureChoice(3, ["Function_6"]),
            new BrandGestureChoice(0, ["Function_3"]),
            new BrandGestureChoice(5, ["Vivo_Function_Translate"]),
            new BrandGestureChoice(6, ["Function_0"]),
        };

        // Each cycle choice lists the noise modes it rotates through. For example, code 10 cycles
        // noise cancelling and transparency and skips Off.
        var cycle = new[]
        {
            new BrandGestureChoice(11,
                ["NoiseMode_Off", "NoiseMode_NoiseCancellation", "NoiseMode_Transparency"]),
            new BrandGestureChoice(10,
                ["NoiseMode_NoiseCancellation", "NoiseMode_Transparency"]),
            new BrandGestureChoice(8,
                ["NoiseMode_Off", "NoiseMode_NoiseCancellation"]),
            new BrandGestureChoice(9,
                ["NoiseMode_Off", "NoiseMode_Transparency"]),
        };

        var holds = new[]
        {
            new BrandGestureChoice(LongPressNoiseControl, ["Function_8"]),
            new BrandGestureChoice(LongPressDeclineCall, ["Vivo_Function_DeclineCall"]),
            new BrandGestureChoice(LongPressNone, ["Function_0"]),
        };

        // Both cycle slots receive this dual-ear noise-control long-press as their KeyFunction
        // argument.
        var noiseControlHold = new KeyFunction(EarSide.Both, 0, GestureAction.SqueezeAndHold,
            LongPressNoiseControl);

        // Both earbuds share one double-tap choice list and one cycle list, while the long-press
        // is a single dual-ear slot at button 0.
        return
        [
            new BrandGestureSlot(EarSide.Left, 0, GestureAction.DoubleSqueeze, "Gesture_Tap2", singles),
            new BrandGestureSlot(EarSide.Right, 0, GestureAction.DoubleSqueeze, "Gesture_Tap2", singles),
            new BrandGestureSlot(EarSide.Both, 0, GestureAction.SqueezeAndHold,
                "Gesture_TapHold", holds),
            new BrandGestureSlot(EarSide.Left, CycleButton, GestureAction.SqueezeAndHold,
                "Vivo_HoldCycle", cycle, noiseControlHold),
            new BrandGestureSlot(EarSide.Right, CycleButton, GestureAction.SqueezeAndHold,
                "Vivo_HoldCycle", cycle, noiseControlHold),
        ];
    }

    // The right earbud's codes sit 16 above the left's. A code outside its earbud's
    // range maps to 256 + code.
    internal static int DoubleTapFunction(EarSide side, byte code)
    {
        // Examples: right earbud code 18 gives 2, right code 3 gives 259, left code 20 gives 276,
        // and left code 5 stays 5.
        int baseCode = side == EarSide.Right ? VivoConstants.RightDoubleTapBase : 0;
        return code < baseCode || code >= baseCode + 16 ? 256 + code : code - baseCode;
    }
}
