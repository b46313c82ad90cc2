/*
 * Side selector with values 1, 2 and 4. Both is its own value 4, not Left | Right, which would be
 * 3.
 */
namespace EncoDeck.Core.State;

public enum EarSide
{
    Left = 1,
    Right = 2,
    Both = 4
}
