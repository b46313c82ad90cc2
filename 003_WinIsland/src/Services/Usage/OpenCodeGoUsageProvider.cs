/*
 * Fetches the plan quota of OpenCode Go with the user's key (see UsageHttp.ParseQuota for the answer's
 * form). The address can be pointed elsewhere with the WINISLAND_OPENCODE_GO_URL environment variable.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace WinIsland.Services.Usage;

/// <summary>
/// 查询 OpenCode Go 套餐的用量额度；没有保存的 Key 时复用本机 opencode 登录。
/// </summary>
public sealed class OpenCodeGoUsageProvider : IUsageProvider
{
    private const string DefaultUsageUrl = "https://opencode.ai/zen/go/usage";

    private static string UsageUrl => Environment.GetEnvironmentVariable("WINISLAND_OPENCODE_GO_URL") is { Length: > 0 } url ? url : DefaultUsageUrl;

    public string Id => "opencode-go";

    public string Name => "OpenCode Go";

    public string ShortName => "OC";

    public string Glyph => "◎";

    public string EnvironmentKey => "OPENCODE_API_KEY";

    public string Description => "套餐用量 · 5 小时 / 每周 / 每月";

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
