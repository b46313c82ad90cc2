/*
 * Stand-in for the plan quota APIs of OpenCode Go and OpenDesign (GET /usage), in the answer form
 * UsageHttp.ParseQuota reads: {"plan", "limits": [{"id", "name", "used_percent", "resets_at"}]}.
 * Each account holds its plan (null: no active plan) and, per limit, the amount used, the allowance
 * and the reset time; used_percent is worked out from those.
 */
using System.Globalization;

namespace WinIsland.Stubs;

public sealed record QuotaLimit(string Id, string Name, double Used, double Allowance, DateTimeOffset ResetsAt);

public sealed class QuotaAccount : StubAccount
{
    public string? Plan { get; init; }

    public List<QuotaLimit> Limits { get; init; } = [];
}

public sealed class QuotaApiStub() : KeyedApiStub<QuotaAccount>("/usage")
{
    protected override object Answer(QuotaAccount account) => new
    {
        plan = account.Plan,
        limits = account.Plan is null ? [] : account.Limits.Select(l => new
        {
            id = l.Id,
            name = l.Name,
            used_percent = l.Allowance > 0 ? Math.Round(l.Used / l.Allowance * 100, 2) : 100,
            resets_at = l.ResetsAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        }).ToArray(),
    };
}
