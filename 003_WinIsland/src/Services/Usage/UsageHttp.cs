/*
 * The one GET every usage provider makes: the key goes as a bearer token, the answer comes back as
 * its status code and body; a failed connection or a timeout throws, for UsageService to report.
 * FromHttpStatus turns a non-OK status into the result the card shows; ParseQuota reads the quota
 * answer of the plan-based providers: {"plan": name, "limits": [{"id", "name", "used_percent",
 * "resets_at"}]}.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WinIsland.Models;

namespace WinIsland.Services.Usage;

/// <summary>
/// Wraps one shared HttpClient and the two ways an answer becomes a UsageFetchResult. Callers fetch
/// with GetAsync, then pass a 200 body to ParseQuota and any other status to FromHttpStatus. The
/// only state is the client, so calls from several providers may overlap.
/// </summary>
public static class UsageHttp
{
    /// <summary>
    /// One client for the process reuses connections. The 20-second timeout shows up as a
    /// TaskCanceledException from SendAsync, not as a status code.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<(HttpStatusCode StatusCode, string Body)> GetAsync(string url, string apiKey, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // SendAsync does not throw on error statuses, so the body is read and returned for every
        // status; only transport failures and timeouts throw.
        using var response = await Client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return (response.StatusCode, body);
    }

    /// <summary>
    /// Example: 401 and 403 both map to Unauthorized, while a 500 falls to the last arm and shows
    /// as "HTTP 500".
    /// </summary>
    public static UsageFetchResult FromHttpStatus(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new(UsageStatus.Unauthorized, "API Key 无效", [], null),
        HttpStatusCode.TooManyRequests => new(UsageStatus.RateLimited, "请求过于频繁", [], null),
        HttpStatusCode.ServiceUnavailable or HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout
            => new(UsageStatus.Offline, "网络不可用", [], null),
        _ => new(UsageStatus.Error, $"HTTP {(int)statusCode}", [], null),
    };

    public static UsageFetchResult ParseQuota(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // Limits is checked before plan, so a body without a limits array is a format error
            // and never reads as NoPlan.
            if (!root.TryGetProperty("limits", out var limits) || limits.ValueKind != JsonValueKind.Array)
                return new(UsageStatus.Error, "响应格式无法识别", [], null);
            var plan = root.TryGetProperty("plan", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            // A valid shape with a missing, non-string or blank plan yields NoPlan rather than an
            // error, and the limits are then ignored.
            if (string.IsNullOrWhiteSpace(plan)) return new(UsageStatus.NoPlan, null, [], null);
            var metrics = new List<UsageMetricData>();
            foreach (var limit in limits.EnumerateArray())
            {
                // Entries without a numeric used_percent are skipped, so an array holding only
                // such entries yields Ok with no metrics.
                if (!limit.TryGetProperty("used_percent", out var used) || !used.TryGetDouble(out var percent)) continue;
                var id = limit.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString()! : string.Empty;
                // Name falls back to id, and id falls back to an empty string.
                var name = limit.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : id;
                // An unparsable or absent resets_at leaves the reset time null instead of failing
                // the whole answer.
                DateTimeOffset? reset = limit.TryGetProperty("resets_at", out var r) && r.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(r.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at)
                    ? at : null;
                // Clamping keeps the percentage in range: 130 becomes 100 and -5 becomes 0.
                metrics.Add(new UsageMetricData(id, name, Math.Clamp(percent, 0, 100), reset));
            }
            // The plan string rides along as Tier on an otherwise ordinary Ok result.
            return UsageFetchResult.Ok(metrics) with { Tier = plan };
        }
        catch (JsonException)
        {
            return new(UsageStatus.Error, "响应格式无法识别", [], null);
        }
    }
}
