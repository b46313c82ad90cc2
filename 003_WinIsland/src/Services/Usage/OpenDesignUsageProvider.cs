/*
 * Fetches the plan quota of OpenDesign with the user's key (see UsageHttp.ParseQuota for the answer's
 * form). The address can be pointed elsewhere with the WINISLAND_OPENDESIGN_URL environment variable.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace WinIsland.Services.Usage;

/// <summary>
/// 查询 OpenDesign 账户套餐的用量额度，凭据以 Bearer 方式发送。
/// </summary>
public sealed class OpenDesignUsageProvider : IUsageProvider
{
    private const string DefaultUsageUrl = "https://api.opendesign.ai/v1/usage";

    private static string UsageUrl => Environment.GetEnvironmentVariable("WINISLAND_OPENDESIGN_URL") is { Length: > 0 } url ? url : DefaultUsageUrl;

    public string Id => "opendesign";

    public string Name => "OpenDesign";

    public string ShortName => "OD";

    public string Glyph => "◇";

    public string EnvironmentKey => "OPENDESIGN_API_KEY";

    public string Description => "套餐用量";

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
