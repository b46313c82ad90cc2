/*
 * Flags enum of modifier keys that combine with OR. For example, Control | Shift is 6.
 */
namespace EncoDeck.Core.Configuration;

[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8
}
