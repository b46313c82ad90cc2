namespace EncoDeck.Core.State;

/// One button function.
public sealed record KeyFunction(
    EarSide Side,
    int Button,
    GestureAction Action,
    int Function)
{
    /// Button number accepted by answer, hangup, and reject commands.
    public const int CallButton = 6;

    /// Whether the entry controls call actions.
    public bool IsCallControl => Button == CallButton;
}
