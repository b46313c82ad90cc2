/*
 * Describes gesture-assignment menus. Each slot is one side, button and action with the choices
 * assignable to it, which can be gated by a capability or by host context.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands;

/// <summary>One assignable option for a slot: the payload code plus its display keys.</summary>
public sealed record BrandGestureChoice(int Function, IReadOnlyList<string> LabelKeys,
    DeviceCapability? Requires = null);

/// <summary>
/// A control's full assignable menu. <see cref="ShownWhen"/>, when set, is the host
/// context that must be current for the control to be offered at all.
/// </summary>
public sealed record BrandGestureSlot(
    EarSide Side,
    int Button,
    GestureAction Action,
    string LabelKey,
    IReadOnlyList<BrandGestureChoice> Choices,
    KeyFunction? ShownWhen = null)
{
    /// <summary>
    /// Only side, button and action are compared. The label, the choices and ShownWhen play no part
    /// in a match.
    /// </summary>
    public bool Matches(KeyFunction function) =>
        function.Side == Side && function.Button == Button && function.Action == Action;
}

/// <summary>A profile that offers gesture-assignment menus.</summary>
public interface IBrandGestureProfile
{
    IReadOnlyList<BrandGestureSlot> GestureSlots { get; }
}
