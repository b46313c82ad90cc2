/*
 * Events that can lead to a popup: a connection or the case lid opening.
 */
namespace EncoDeck.Core.Notifications;

public enum PopupTrigger
{
    Connected,
    CaseLidOpened
}
