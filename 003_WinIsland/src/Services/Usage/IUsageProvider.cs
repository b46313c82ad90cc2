/*
 * Defines the contract each usage source implements and the records it returns. A provider reports
 * its display data and polling Interval, and IsEnabled says whether it takes part. FetchAsync
 * flattens one request into a UsageFetchResult holding a status, optional error text, percentage
 * metrics and an optional money balance. Default members let a provider leave out the extra
 * setting and the key placeholder.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WinIsland.Models;

namespace WinIsland.Services.Usage;

/// <summary>一个用量来源的展示信息。</summary>
public sealed record UsageProviderInfo(
    string Id,
    string Name,
    string Glyph,
    string EnvironmentKey,
    string Description,
    bool HasBalanceSettings,
    string? ExtraLabel,
    string? ExtraHint,
    string KeyPlaceholder);

/// <summary>归一化后的一条用量额度，与各家厂商的字段解耦。</summary>
/// <param name="Key">稳定标识。</param>
/// <param name="Label">已经润色完毕、可直接展示的名字。</param>
/// <param name="UsedPercent">已用百分比，0~100。</param>
/// <param name="ResetAt">额度重置时间，由不同供应商自行解析。</param>
public sealed record UsageMetricData(string Key, string Label, double UsedPercent, DateTimeOffset? ResetAt);

/// <summary>余额型厂商的金额信息，与进度额度并列上报。DeepSeek 用它把赠金和充值分开。</summary>
/// <param name="HasBreakdown">是否分赠金与充值两栏展示。</param>
public sealed record UsageBalanceData(
    decimal Total,
    decimal Granted,
    decimal ToppedUp,
    string Currency,
    bool Available,
    bool HasBreakdown = true);

/// <summary>一次拉取的结果。</summary>
/// <param name="Error">错误说明。</param>
/// <param name="Tier">套餐名，拿不到就留空。</param>
/// <param name="Balance">金额型厂商的余额。</param>
public sealed record UsageFetchResult(
    UsageStatus Status,
    string? Error,
    IReadOnlyList<UsageMetricData> Metrics,
    UsageBalanceData? Balance,
    string? Tier = null)
{
    /// <summary>
    /// Builds a success result with no error and no tier; null metrics become an empty list, so
    /// callers can enumerate Metrics without a null check.
    /// </summary>
    public static UsageFetchResult Ok(IReadOnlyList<UsageMetricData>? metrics = null, UsageBalanceData? balance = null) =>
        new(UsageStatus.Ok, null, metrics ?? [], balance);
}

/// <summary>一个用量来源。厂商负责发请求与摊平结果。</summary>
public interface IUsageProvider
{
    string Id { get; }

    string Name { get; }

    string ShortName { get; }

    /// <summary>展示在面板与设置里的符号。</summary>
    string Glyph { get; }

    /// <summary>API Key 对应的环境变量名。</summary>
    string EnvironmentKey { get; }

    string Description { get; }

    /// <summary>是否需要额外的设置项，例如套餐名或预算。</summary>
    bool HasBalanceSettings { get; }

    /// <summary>本厂商的轮询间隔。</summary>
    TimeSpan Interval { get; }

    /// <summary>该厂商是否参与询问。</summary>
    bool IsEnabled(AppSettings settings);

    /// <summary>
    /// DeepSeekUsageProvider returns failures such as a bad HTTP status or unreadable JSON as an
    /// Error result instead of throwing, and it ignores extra.
    /// </summary>
    Task<UsageFetchResult> FetchAsync(string apiKey, string? extra, AppSettings settings, CancellationToken cancellationToken);

    /// <summary>额外设置项的标题，非 null 时表示需要展示套餐名或预算一类的补充输入框。</summary>
    string? ExtraSettingLabel => null;

    /// <summary>额外设置项下方的说明文字。</summary>
    string? ExtraSettingHint => null;

    /// <summary>API Key 输入框的占位提示。</summary>
    string KeyPlaceholder => "粘贴 API Key";
}
