/*
 * Parts whose battery is reported separately: each earbud and the case.
 */
namespace EncoDeck.Core.State;

public enum BatteryComponent
{
    Left,
    Right,
    Case
}
