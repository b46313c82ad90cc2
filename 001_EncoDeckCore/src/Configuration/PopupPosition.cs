/*
 * Screen placements for the popup. NearTray is value 0, the default.
 */
namespace EncoDeck.Core.Configuration;

public enum PopupPosition
{
    NearTray,
    BottomRight,
    BottomCenter,
    BottomLeft,
    TopLeft,
    TopCenter,
    TopRight
}
