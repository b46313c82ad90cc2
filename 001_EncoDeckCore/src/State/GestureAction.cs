/*
 * Gestures are numbered from 1, so the value 0 names no gesture.
 */
namespace EncoDeck.Core.State;

public enum GestureAction
{
    SingleSqueeze = 1,
    DoubleSqueeze = 2,
    TripleSqueeze = 3,
    SqueezeAndHold = 4,
    Slide = 5,
    LongHold = 6,
    QuadrupleSqueeze = 7
}
