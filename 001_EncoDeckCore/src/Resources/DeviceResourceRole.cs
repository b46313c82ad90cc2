/*
 * What a resource depicts. Popup and device animations each have a separate dark-theme role.
 */
namespace EncoDeck.Core.Resources;

public enum DeviceResourceRole
{
    Device,
    Case,
    LeftBud,
    RightBud,
    PopupAnimation,
    PopupAnimationDark,
    DeviceModel,
    DeviceAnimation,
    DeviceAnimationDark
}
