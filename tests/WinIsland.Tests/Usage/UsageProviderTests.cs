/*
 * Each usage provider fetches and parses its account against its local stand-in, reached through
 * the provider's WINISLAND_..._URL environment variable: a good answer, an unknown key, and a key
 * over its request budget. The tests share one class, so the variables are never set in parallel.
 */
using WinIsland.Models;
using WinIsland.Services;
using WinIsland.Services.Usage;
using WinIsland.Stubs;

namespace WinIsland.Tests.Usage;

public class UsageProviderTests
{
    /// <summary>
    /// A fixed reset instant, so the expected metrics can compare reset times exactly.
    /// </summary>
    private static readonly DateTimeOffset Reset = new(2030, 1, 1, 5, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task DeepSeek_ShowsTheCnyWalletAndBudgetShare()
    {
        using var api = new DeepSeekBalanceStub();
        api.Accounts["sk-good"] = new DeepSeekAccount
        {
            Wallets = [new("USD", 0m, 9m), new("CNY", 2.5m, 40m)],
        };

        // Only the CNY wallet is used: the balance 42.5 is its 2.5 plus 40, and the USD wallet is
        // ignored. The budget share is (100 - 42.5) / 100 = 57.5 percent used.
        var result = await Provider("deepseek", api.Url).FetchAsync("sk-good", null, new AppSettings { DeepSeekBudget = 100m }, CancellationToken.None);

        Assert.Equal(UsageStatus.Ok, result.Status);
        Assert.Equal(new UsageBalanceData(42.5m, 2.5m, 40m, "CNY", true), result.Balance);
        var budget = Assert.Single(result.Metrics);
        Assert.Equal("budget", budget.Key);
        Assert.Equal(57.5, budget.UsedPercent, 6);
    }

    [Theory]
    [InlineData("opencode-go")]
    [InlineData("opendesign")]
    public async Task QuotaProvider_ShowsPlanAndLimitShares(string providerId)
    {
        using var api = new QuotaApiStub();
        api.Accounts["key-1"] = new QuotaAccount
        {
            Plan = "Go",
            Limits = [new("5h", "5 小时", 45, 60, Reset), new("week", "每周", 100, 400, Reset.AddDays(3))],
        };
        var provider = Provider(providerId, api.Url);

        // Each limit's share is used over total: 45 / 60 = 75 and 100 / 400 = 25. Key, label and
        // reset time pass through unchanged.
        var result = await provider.FetchAsync("key-1", null, new AppSettings(), CancellationToken.None);

        Assert.Equal((UsageStatus.Ok, "Go"), (result.Status, result.Tier));
        Assert.Equal(
            [new UsageMetricData("5h", "5 小时", 75, Reset), new UsageMetricData("week", "每周", 25, Reset.AddDays(3))],
            result.Metrics);
    }

    [Theory]
    [InlineData("deepseek", "unknown-key", UsageStatus.Unauthorized)]
    [InlineData("deepseek", "spent-key", UsageStatus.RateLimited)]
    [InlineData("opencode-go", "unknown-key", UsageStatus.Unauthorized)]
    [InlineData("opencode-go", "spent-key", UsageStatus.RateLimited)]
    [InlineData("opendesign", "unknown-key", UsageStatus.Unauthorized)]
    [InlineData("opendesign", "spent-key", UsageStatus.RateLimited)]
    public async Task Provider_MapsRefusalsToStatus(string providerId, string key, UsageStatus expected)
    {
        using var deepSeek = new DeepSeekBalanceStub();
        using var quota = new QuotaApiStub();
        // With a request budget of 1, the first fetch succeeds and the second is refused as rate
        // limited. The unknown key is refused on both fetches and maps to Unauthorized. Both stubs
        // are started in every case so either URL is available.
        deepSeek.Accounts["spent-key"] = new DeepSeekAccount { RequestBudget = 1, Wallets = [new("CNY", 0m, 1m)] };
        quota.Accounts["spent-key"] = new QuotaAccount { RequestBudget = 1, Plan = "Go" };
        var provider = Provider(providerId, providerId == "deepseek" ? deepSeek.Url : quota.Url);

        var first = await provider.FetchAsync(key, null, new AppSettings(), CancellationToken.None);
        var second = await provider.FetchAsync(key, null, new AppSettings(), CancellationToken.None);

        Assert.Equal(key == "spent-key" ? UsageStatus.Ok : expected, first.Status);
        Assert.Equal(expected, second.Status);
    }

    /// <summary>
    /// Sets the provider's URL variable before constructing it, so the provider reaches the local
    /// stub. Any id other than the two named ones falls to the OpenDesign branch.
    /// </summary>
    private static IUsageProvider Provider(string id, string url)
    {
        switch (id)
        {
            case "deepseek":
                Environment.SetEnvironmentVariable("WINISLAND_DEEPSEEK_URL", url);
                return new DeepSeekUsageProvider();
            case "opencode-go":
                Environment.SetEnvironmentVariable("WINISLAND_OPENCODE_GO_URL", url);
                return new OpenCodeGoUsageProvider();
            default:
                Environment.SetEnvironmentVariable("WINISLAND_OPENDESIGN_URL", url);
                return new OpenDesignUsageProvider();
        }
    }
}
