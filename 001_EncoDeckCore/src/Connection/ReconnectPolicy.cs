/*
 * How a control channel is reopened: the wait before each retry doubles from InitialDelay up to
 * MaxDelay, and each open (channel plus controller start-up) is given OpenTimeout before it counts
 * as failed. Default is what the program uses when no policy is given.
 */
namespace EncoDeck.Core.Connection;

public sealed record ReconnectPolicy(TimeSpan InitialDelay, TimeSpan MaxDelay, TimeSpan OpenTimeout)
{
    public static ReconnectPolicy Default { get; } =
        new(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(45));

    /// <summary>
    /// The wait before retry number <paramref name="attempt"/> (1 for the first retry): 1 s, 2 s,
    /// 4 s ... with the default policy, never more than MaxDelay.
    /// </summary>
    public TimeSpan Delay(int attempt)
    {
        var factor = Math.Pow(2, Math.Clamp(attempt - 1, 0, 30));
        var delay = TimeSpan.FromTicks((long)Math.Min(InitialDelay.Ticks * factor, MaxDelay.Ticks));
        return delay < InitialDelay ? InitialDelay : delay;
    }
}
