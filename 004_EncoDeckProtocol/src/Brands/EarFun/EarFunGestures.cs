/*
 * Lists long-press gesture slots for a model and decodes key-mapping replies against them. Slots
 * picks the action codes for the model's protocol family, drops codes whose required feature is
 * missing and lays out slots in a family-specific order. Decode relies on that exact order when it
 * reads payload bytes per slot.
 */
namespace EncoDeck.Protocol.Brands.EarFun;

using EncoDeck.Core.Capabilities;
using EncoDeck.Core.State;

/// <summary>Long-press mapping slots. The wire command pair is framing-dependent: GAIA uses
/// read 779/write 778, the native set read 8304/write 8309.</summary>
public static class EarFunGestures
{
    public static ushort Read(EarFunModel model) => model.Gaia
        ? (ushort)779
        : (ushort)8304;
    public static ushort Write(EarFunModel model) => model.Gaia
        ? (ushort)778
        : (ushort)8309;

    public static System.Collections.Generic.IReadOnlyList<BrandGestureSlot> Slots(EarFunModel model)
    {
        // Only HP1000 lacks "keys", so it gets no slots, and Decode returns null for it.
        if (!model.Has("keys"))
        {
            return [];
        }

        // Action codes per protocol family.
        int[] actions = model.Gaia
            ? [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 16]
            : model.Variant == "tw230" ? [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 14, 15]
            : model.Variant is "cw100" or "cw200" ? [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13]
            : [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12];
        // Tags action codes that need a feature, and a code's requirement depends on the family.
        // For example, 12 needs dual connection only on the plain native variants, while on tw230,
        // cw100 and cw200 it has no requirement.
        DeviceCapability? Requirement(int v) => v switch
        {
            7 => DeviceCapability.GamingMode,
            8 or 9 => DeviceCapability.NoiseCancellation,
            10 or 11 when model.Gaia => DeviceCapability.NoiseCancellation,
            14 or 15 when model.Variant == "tw230" => DeviceCapability.NoiseCancellation,
            12 when !model.Gaia && model.Variant is not ("tw230" or "cw100" or "cw200") => DeviceCapability.DualDeviceConnection,
            _ => null,
        };
        // Codes that need noise control or dual connection are dropped when the model lacks them,
        // while game-mode codes are kept and only carry the requirement. Labels join "EarFun_", a
        // family letter (Q, T, C or E), "Action" and the code, for example "EarFun_QAction13" on
        // GAIA.
        BrandGestureChoice[] choices = [.. actions.Where(v => Requirement(v) switch
        {
            DeviceCapability.NoiseCancellation => model.Has("noise"),
            DeviceCapability.DualDeviceConnection => model.Has("dual"),
            _ => true,
        }).Select(v => new BrandGestureChoice(
            v,
            ["EarFun_" + (model.Gaia ? "Q" : model.Variant == "tw230" ? "T" : model.Variant is "cw100" or "cw200" ? "C" : "E") + "Action" + v.ToString(System.Globalization.CultureInfo.InvariantCulture)],
            Requirement(v)))];

        var slots = new System.Collections.Generic.List<BrandGestureSlot>();

        void Add(EarSide side, int button, GestureAction action, string label) =>
            slots.Add(new BrandGestureSlot(side, button, action, label, choices, null));
        if (model.Headphones)
        {
            foreach (var i in new[] { 0, 1, 2 })
            {
                Add(EarSide.Both, i, GestureAction.SingleSqueeze, "EarFun_Button" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "Tap");
                Add(EarSide.Both, i, GestureAction.SqueezeAndHold, "EarFun_Button" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "Hold");
            }
        }
        else if (model.Gaia)
        {
            // GAIA slots run tap-major (tap 1 left, tap 1 right, tap 2 left, ...), while native
            // slots further down run side-major. The tap count is cast straight to GestureAction,
            // and 4 is labelled as tap-and-hold.
            for (int tap = 1; tap <= 4; tap++)
            {
                foreach (EarSide side in new[] { EarSide.Left, EarSide.Right })
                {
                    Add(side, 0, (GestureAction)tap, tap == 4 ? "Gesture_TapHold" : "Gesture_Tap" + tap.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }
        else
        {
            foreach (EarSide side in new[] { EarSide.Left, EarSide.Right })
            {
                for (int tap = 1; tap <= 4; tap++)
                {
                    Add(side, 0, (GestureAction)tap, tap == 4 ? "Gesture_TapHold" : "Gesture_Tap" + tap.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            // Only cw200 adds four call slots on button 6 after its eight tap slots, for twelve in
            // total.
            if (model.Variant == "cw200")
            {
                foreach (EarSide side in new[] { EarSide.Left, EarSide.Right })
                {
                    Add(side, 6, GestureAction.TripleSqueeze, "EarFun_CallTriple");
                    Add(side, 6, GestureAction.SqueezeAndHold, "EarFun_CallHold");
                }
            }
        }

        return slots;
    }

    public static System.Collections.Generic.IReadOnlyList<KeyFunction>? Decode(EarFunModel model, byte[] payload)
    {
        var slots = Slots(model);
        // A GAIA earbud has 8 slots, so it needs at least 16 bytes, and any shorter reply yields
        // null. Trailing bytes beyond that are ignored.
        if (slots.Count == 0 || payload.Length < slots.Count * (model.Gaia ? 2 : 1))
        {
            return null;
        }

        // GAIA payloads carry two bytes per slot, of which the second is decoded; native payloads
        // carry one byte per slot.
        var values = new System.Collections.Generic.List<KeyFunction>();
        // Slot i reads byte i on native models and byte 2i+1 on GAIA models.
        values.AddRange(slots.Select((s, i) => new KeyFunction(s.Side, s.Button, s.Action, payload[model.Gaia ? (2 * i) + 1 : i])));
        return values;
    }
}
