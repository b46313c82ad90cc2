/*
 * Fit test grades. Unknown is value 0, so an unset value reads as Unknown.
 */
namespace EncoDeck.Core.State;

public enum FitQuality
{
    Unknown,
    Good,
    Average,
    Poor,
    Failed
}
