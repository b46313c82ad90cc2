/*
 * What the plan-based providers share: the quota address (from an environment variable, else the
 * provider's default), the enable switch, the polling interval and the fetch, whose answer
 * UsageHttp.ParseQuota reads.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace WinIsland.Services.Usage;

public abstract class QuotaUsageProvider : IUsageProvider
{
    /// <summary>The address used when the environment variable is not set.</summary>
    protected abstract string DefaultUsageUrl { get; }

    /// <summary>The environment variable that points the provider elsewhere.</summary>
    protected abstract string UsageUrlVariable { get; }

    private string UsageUrl => Environment.GetEnvironmentVariable(UsageUrlVariable) is { Length: > 0 } url ? url : DefaultUsageUrl;

    public abstract string Id { get; }

    public abstract string Name { get; }

    public abstract string ShortName { get; }

    public abstract string Glyph { get; }

    public abstract string EnvironmentKey { get; }

    public abstract string Description { get; }

    public bool HasBalanceSettings => false;

    public TimeSpan Interval => TimeSpan.FromMinutes(5);

    public bool IsEnabled(AppSettings settings) =>
        settings.UsageEnabled && UsageProviderSettings.IsEnabled(settings, Id);

    public async Task<UsageFetchResult> FetchAsync(string apiKey, string? extra, AppSettings settings, CancellationToken cancellationToken)
    {
        var (statusCode, body) = await UsageHttp.GetAsync(UsageUrl, apiKey, cancellationToken).ConfigureAwait(false);
        return statusCode == HttpStatusCode.OK ? UsageHttp.ParseQuota(body) : UsageHttp.FromHttpStatus(statusCode);
    }
}
