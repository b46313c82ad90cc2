/*
 * Finds the LE identity that serves a GATT endpoint for a Classic device. It tries, in order: the
 * companion remembered from an earlier open, the LE endpoint at the device's own public address,
 * and, for endpoints that allow it (AKG BES, Airoha RACE), the unbonded companions a scan finds
 * advertising under the device's name, those advertising the endpoint's service first. The first
 * identity that opens is remembered and its channel returned; otherwise the last failure is.
 */
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Bluetooth.Gatt;

internal static class LeCompanionResolver
{
    /// <summary>How long a scan for companions listens for advertisements.</summary>
    public static readonly TimeSpan ScanWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Case-insensitive, ignoring surrounding spaces; one name may extend the other ("WF-1000XM5"
    /// matches "WF-1000XM5 LE").
    /// </summary>
    public static bool NameMatches(string expected, string actual)
    {
        var a = expected.Trim();
        var b = actual.Trim();
        if (a.Length == 0 || b.Length == 0) return false;
        return b.StartsWith(a, StringComparison.OrdinalIgnoreCase) || a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<ChannelOpenResult> OpenAsync(
        ulong address,
        string? name,
        GattStreamEndpoint endpoint,
        LeCompanionCache cache,
        Func<LeTarget?, string?, CancellationToken, Task<ChannelOpenResult>> openAt,
        Func<CancellationToken, Task<IReadOnlyList<LeAdvertisement>>> scan,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        if (cache.Find(address, endpoint.Service) is { } remembered)
        {
            var again = await openAt(remembered, name, cancellationToken).ConfigureAwait(false);
            if (again.Status == ChannelOpenStatus.Success) return again;
            logger.LogInformation("{Endpoint}: remembered LE companion failed: {Detail}", endpoint.Name, again.Detail);
            cache.Forget(address, endpoint.Service);
        }

        var direct = await openAt(null, null, cancellationToken).ConfigureAwait(false);
        if (direct.Status == ChannelOpenStatus.Success || !endpoint.NameMatchedLeFallback || string.IsNullOrWhiteSpace(name))
            return direct;

        var last = direct;
        var seen = await scan(cancellationToken).ConfigureAwait(false);
        var candidates = seen
            .Where(a => a.Target.Address != address && a.Name is not null && NameMatches(name, a.Name))
            .OrderByDescending(a => a.ServiceUuids.Contains(endpoint.Service))
            .ToList();
        logger.LogInformation("{Endpoint}: {Count} LE companions advertise as {Name}", endpoint.Name, candidates.Count, name);
        foreach (var candidate in candidates)
        {
            var result = await openAt(candidate.Target, name, cancellationToken).ConfigureAwait(false);
            if (result.Status == ChannelOpenStatus.Success)
            {
                cache.Remember(address, endpoint.Service, candidate.Target);
                return result;
            }
            last = result;
        }
        return last;
    }
}
