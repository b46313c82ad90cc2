/*
 * Global hotkeys: each action bound to a key with its modifiers. Normalize drops bindings that a
 * hand-edited or future file left without a defined action or without a key.
 */
namespace EncoDeck.Core.Configuration;

public sealed record HotkeyBinding(HotkeyModifiers Modifiers, int VirtualKey);

public sealed record HotkeyBindings(IReadOnlyDictionary<HotkeyAction, HotkeyBinding> Bindings)
{
    public HotkeyBindings Normalize() => this with
    {
        Bindings = Bindings
            .Where(b => Enum.IsDefined(b.Key) && b.Value is { VirtualKey: > 0 })
            .ToDictionary(b => b.Key, b => b.Value),
    };
}
