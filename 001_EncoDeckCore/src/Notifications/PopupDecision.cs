/*
 * Result of a popup check: shown, or the reason it was held back.
 */
namespace EncoDeck.Core.Notifications;

public enum PopupDecision
{
    Show,
    ShowPassThrough,
    Disabled,
    Cooldown,
    SuppressedFullscreen,
    SuppressedAway
}
