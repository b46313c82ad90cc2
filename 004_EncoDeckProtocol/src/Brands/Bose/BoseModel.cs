/*
 * Lists the supported models and their limits for mode payloads: the maximum mode count and the
 * exact mode status length.
 */
namespace EncoDeck.Protocol.Brands.Bose;

public enum BoseModel
{
    QuietComfort45,
    QuietComfortUltraHeadphones2,
    NoiseCancellation700
}

public static class BoseModelExtensions
{
    public static int MaximumModeCount(this BoseModel model) => model == BoseModel.QuietComfort45
        ? 4
        : 0x0b;

    public static int ModeStatusLength(this BoseModel model) => model == BoseModel.QuietComfort45
        ? 47
        : 48;
}
