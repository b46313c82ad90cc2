/*
 * Fetches the account balance from DeepSeek with the user's key and turns it into a
 * UsageFetchResult. A non-OK status is handed to UsageHttp.FromHttpStatus. Otherwise the JSON body
 * is parsed and one balance_infos entry is picked, the CNY one or else the first. ReadString and
 * ReadDecimal turn that entry into a UsageBalanceData, and a positive budget adds one
 * spent-percentage metric. The address can be pointed elsewhere with the WINISLAND_DEEPSEEK_URL
 * environment variable.
 */
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WinIsland.Models;

namespace WinIsland.Services.Usage;

/// <summary>
/// 查询 DeepSeek 官方余额 <c>GET https://api.deepseek.com/user/balance</c>：展示总余额，
/// 赠金余额与充值余额分开上报。
/// </summary>
public sealed class DeepSeekUsageProvider : IUsageProvider
{
    private const string DefaultBalanceUrl = "https://api.deepseek.com/user/balance";

    private static string BalanceUrl => Environment.GetEnvironmentVariable("WINISLAND_DEEPSEEK_URL") is { Length: > 0 } url ? url : DefaultBalanceUrl;

    public string Id => "deepseek";

    public string Name => "DeepSeek";

    public string ShortName => "DS";

    /// <summary>余额符号。</summary>
    public string Glyph => "¥";

    public string EnvironmentKey => "DEEPSEEK_API_KEY";

    public string Description => "余额 · 今日消耗";

    public bool HasBalanceSettings => true;

    /// <summary>5 分钟一询。</summary>
    public TimeSpan Interval => TimeSpan.FromMinutes(5);

    /// <summary>
    /// Both the global usage switch and this provider's own switch, looked up by Id, must be on.
    /// </summary>
    public bool IsEnabled(AppSettings settings) =>
        settings.UsageEnabled && UsageProviderSettings.IsEnabled(settings, Id);

    public async Task<UsageFetchResult> FetchAsync(string apiKey, string? extra, AppSettings settings, CancellationToken cancellationToken)
    {
        var (statusCode, body) =
            await UsageHttp.GetAsync(BalanceUrl, apiKey, cancellationToken).ConfigureAwait(false);

        if (statusCode != HttpStatusCode.OK)
        {
            return UsageHttp.FromHttpStatus(statusCode);
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;

            // Only an explicit false marks the account unavailable; a missing flag or any other
            // value counts as available.
            var available = !root.TryGetProperty("is_available", out var availableProperty) ||
                            availableProperty.ValueKind != JsonValueKind.False;

            if (!root.TryGetProperty("balance_infos", out var infos) ||
                infos.ValueKind != JsonValueKind.Array)
            {
                return new UsageFetchResult(UsageStatus.Error, "响应格式无法识别", [], null);
            }

            // The first entry is kept as a fallback and replaced by the first CNY entry: [USD,
            // CNY] picks CNY, [USD] picks USD, and an empty array leaves null.
            JsonElement? chosen = null;
            foreach (var item in infos.EnumerateArray())
            {
                chosen ??= item;
                if (string.Equals(ReadString(item, "currency"), "CNY", StringComparison.OrdinalIgnoreCase))
                {
                    chosen = item;
                    break;
                }
            }

            if (chosen is not { } info)
            {
                return new UsageFetchResult(UsageStatus.Error, "账户没有余额信息", [], null);
            }

            // CNY is assumed when the chosen entry has no string currency.
            var currency = ReadString(info, "currency") ?? "CNY";
            var total = ReadDecimal(info, "total_balance");
            var granted = ReadDecimal(info, "granted_balance");
            var toppedUp = ReadDecimal(info, "topped_up_balance");

            var balance = new UsageBalanceData(total, granted, toppedUp, currency, available);

            var metrics = new List<UsageMetricData>();
            // The positive-budget check rules out division by zero, and a negative total skips the
            // metric.
            if (settings.DeepSeekBudget > 0 && total >= 0)
            {
                // Spent share is one minus remaining over budget: budget 100 with total 25 gives
                // 75, while total 150 gives -50, which the clamp raises to 0.
                var used = (1 - (double)(total / settings.DeepSeekBudget)) * 100;
                metrics.Add(new UsageMetricData("budget", "本月预算", Math.Clamp(used, 0, 100), null));
            }

            return UsageFetchResult.Ok(metrics, balance);
        }
        catch (JsonException)
        {
            // Malformed JSON thrown by JsonDocument.Parse ends here with the same message as a
            // missing array.
            return new UsageFetchResult(UsageStatus.Error, "响应格式无法识别", [], null);
        }
    }

    private static string? ReadString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>余额字段是数字字符串，也可能是 JSON 数字。</summary>
    private static decimal ReadDecimal(JsonElement element, string name)
    {
        // A missing field reads as 0, the same as a zero amount.
        if (!element.TryGetProperty(name, out var value))
        {
            return 0;
        }

        // A number's raw text goes through the same parse as a string, so "12.50" and 12.50 both
        // give 12.50; any other kind becomes null, which TryParse rejects, giving 0.
        string? text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };

        // Invariant culture keeps "." as the decimal point under any user locale.
        return decimal.TryParse(text, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;
    }
}
