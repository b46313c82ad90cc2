/*
 * Polls each enabled usage provider on a timer and turns each fetch result into a card holding
 * metrics, balance and status text. From the cards it derives alerts, a summary line and a single
 * chip. Start loads stored secrets and state, builds one card per built-in provider and launches a
 * loop: one forced round runs at once, then every five seconds only providers whose scheduled time
 * has passed are refetched. Fetches run off the UI thread and send their card and event changes
 * through Publish onto the dispatcher captured at construction. Scheduling state lives in
 * concurrent dictionaries shared by the fetch tasks. ApplyPush adds externally pushed cards next
 * to the built-in ones.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Windows.Threading;
using WinIsland.Models;

namespace WinIsland.Services.Usage;

public sealed class UsageService : INotifyPropertyChanged, IDisposable
{
    private readonly SettingsService _settings;
    private readonly UsageSecretStore _secrets;
    private readonly UsageStateStore _state;
    private readonly Dispatcher _dispatcher;
    private readonly List<IUsageProvider> _providers;
    /// <summary>
    /// Keyed by exact provider id and holding both built-in and pushed cards; the same card objects
    /// are also added to Providers.
    /// </summary>
    private readonly Dictionary<string, UsageProviderCard> _cards = new(StringComparer.Ordinal);
    /// <summary>
    /// UTC time before which a non-forced round skips a provider. A missing entry means the
    /// provider is due at the next five-second tick.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _nextFetch = new(StringComparer.Ordinal);
    /// <summary>
    /// Count of consecutive failures per provider, read by Schedule to grow the backoff. A
    /// successful fetch resets it to zero.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _failures = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a concurrent set. FetchProviderAsync claims an id here so that two fetches of one
    /// provider never overlap, for example a forced RefreshNowAsync arriving during a loop round.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _inFlight = new(StringComparer.Ordinal);

    private CancellationTokenSource? _cancellation;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// The chip fields are only written by UpdateChip and are exposed read-only through the Chip
    /// properties below.
    /// </summary>
    private bool _hasChip;
    private string _chipText = string.Empty;
    private string _chipGlyph = string.Empty;
    private int _chipLevel;
    private string _chipTooltip = string.Empty;

    public UsageService(SettingsService settings)
    {
        _settings = settings;
        // Publish marshals work to this dispatcher, so the service has to be created on the thread
        // that owns the UI bound to its collections.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _secrets = new UsageSecretStore(settings.DataDirectory);
        _state = new UsageStateStore(settings.DataDirectory);
        // This list order is the fallback order for providers that are not named in the user's
        // order list.
        _providers = [
            new DeepSeekUsageProvider(),
            new OpenCodeGoUsageProvider(),
            new OpenDesignUsageProvider(),
        ];
        // Both collections stay empty until Start calls BuildCards.
        Providers = [];
        VisibleProviders = [];
    }

    /// <summary>全量平台卡片，仅用于状态聚合与推送查找。</summary>
    public System.Collections.ObjectModel.ObservableCollection<UsageProviderCard> Providers { get; }

    /// <summary>设置面板用量页绑定这个按排序重建过的可见列表。</summary>
    public System.Collections.ObjectModel.ObservableCollection<UsageProviderCard> VisibleProviders { get; }

    public bool HasVisibleProviders => VisibleProviders.Count > 0;
    /// <summary>
    /// The setting is clamped to 1–60 minutes. For example, 0 becomes 1 and 120 becomes 60.
    /// </summary>
    public int RefreshMinutes => Math.Clamp(_settings.Current.UsageRefreshMinutes, 1, 60);

    /// <summary>
    /// 平台入口信息：先按顺序表排列，顺序表未收录的平台追加在后。
    /// </summary>
    public IReadOnlyList<UsageProviderInfo> ProviderInfos
    {
        // Ids are matched case-insensitively, and seen drops duplicate entries in the order list.
        // In the second loop, seen.Add acts as the filter, so providers not yet listed are
        // appended in built-in order. For example, an order of opendesign, DeepSeek, opendesign
        // yields opendesign, then deepseek, then the remaining opencode-go provider.
        get
        {
            var result = new List<UsageProviderInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string id in _settings.Current.UsageProviderOrder)
            {
                IUsageProvider? provider = _providers.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
                if (provider != null && seen.Add(provider.Id))
                {
                    result.Add(Describe(provider));
                }
            }
            foreach (IUsageProvider provider in _providers.Where(p => seen.Add(p.Id)))
            {
                result.Add(Describe(provider));
            }
            return result;
        }
    }

    private static UsageProviderInfo Describe(IUsageProvider provider) => new(
        provider.Id,
        provider.Name,
        provider.Glyph,
        provider.EnvironmentKey,
        provider.Description,
        provider.HasBalanceSettings,
        provider.ExtraSettingLabel,
        provider.ExtraSettingHint,
        provider.KeyPlaceholder);

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? Updated;
    public event Action<UsageAlert>? AlertRequested;

    public bool HasProviders => Providers.Count > 0;

    public string SummaryText
    {
        get
        {
            // Only counts visible cards, so excluded providers contribute nothing to the summary
            // or to the pending-key count.
            int visible = VisibleProviders.Count;
            if (visible == 0)
            {
                return "没有启用的平台，可在设置里开启";
            }
            int needsKey = VisibleProviders.Count(p => p.Status == UsageStatus.NeedsKey);
            if (needsKey > 0)
            {
                return $"{visible} 个平台 · 每 {RefreshMinutes} 分钟刷新 · {needsKey} 个待配置";
            }
            return $"{visible} 个平台 · 每 {RefreshMinutes} 分钟刷新";
        }
    }

    public bool HasChip => _hasChip;
    public string ChipText => _chipText;
    public string ChipGlyph => _chipGlyph;
    public int ChipLevel => _chipLevel;
    public string ChipTooltip => _chipTooltip;

    public void Start()
    {
        // Repeated calls are ignored, and nothing starts after Dispose. Secrets must be loaded
        // before BuildCards because ResolveKey reads them to set each card's initial status. The
        // loop task is deliberately not awaited.
        if (_started || _disposed)
        {
            return;
        }
        _started = true;
        _secrets.Load();
        _state.Load();
        BuildCards();
        _cancellation = new CancellationTokenSource();
        _ = LoopAsync(_cancellation.Token);
    }

    private void BuildCards()
    {
        foreach (IUsageProvider provider in _providers)
        {
            var card = new UsageProviderCard
            {
                ProviderId = provider.Id,
                Name = provider.Name,
                ShortName = provider.ShortName,
                Glyph = provider.Glyph,
            };
            // Initial status depends only on whether a key can be resolved. No network call
            // happens here; the first loop round fills in real data.
            string? key = ResolveKey(provider);
            card.Status = key == null ? UsageStatus.NeedsKey : UsageStatus.Ok;
            card.StatusText = key == null ? "未配置 API Key" : "等待更新";
            _cards[provider.Id] = card;
            Providers.Add(card);
        }
        RebuildVisible();
        UpdateChip();
    }

    /// <summary>
    /// Builds the desired visible sequence from enabled providers whose card reports IsConfigured.
    /// They are ordered first by the user's order list, then by any providers it omits, and cards
    /// whose id starts with "push:" come last. The collection is only cleared and refilled, with
    /// change events raised, when that sequence actually differs.
    /// </summary>
    private void RebuildVisible()
    {
        // 排除平台的卡片从可见列表里拿掉，但保留在 Providers 里，
        // 让聚合状态和推送查找仍然看得到。
        List<string> available = _providers
            .Where(p => p.IsEnabled(_settings.Current))
            .Where(p => _cards.TryGetValue(p.Id, out UsageProviderCard? c) && c.IsConfigured)
            .Select(p => p.Id)
            .ToList();

        List<string> order = _settings.Current.UsageProviderOrder;
        // Matching is case-insensitive, and Distinct removes repeated ids. For example, an order
        // of opendesign with deepseek and opendesign available gives opendesign, then deepseek.
        List<string> orderedIds = order
            .Where(id => available.Contains(id, StringComparer.OrdinalIgnoreCase))
            .Concat(available.Where(id => !order.Contains(id, StringComparer.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var desired = new List<UsageProviderCard>();
        foreach (string id in orderedIds)
        {
            IUsageProvider? provider = _providers.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
            // The provider is looked up case-insensitively, but the card is fetched by the
            // provider's exact Id, because _cards uses ordinal keys.
            if (provider != null && _cards.TryGetValue(provider.Id, out UsageProviderCard? card))
            {
                desired.Add(card);
            }
        }
        // 外部推送平台排在内置平台之后，顺序表没收录它们时按推送先后追加
        foreach (UsageProviderCard card in _cards.Values.Where(c => c.ProviderId.StartsWith("push:", StringComparison.Ordinal)))
        {
            // Pushed cards are appended in dictionary enumeration order. They skip the enabled and
            // IsConfigured filters applied to built-in providers.
            if (!desired.Contains(card))
            {
                desired.Add(card);
            }
        }

        // Compares element by element with default equality. When the order and membership are
        // unchanged, the UI keeps its list untouched and no events fire.
        if (VisibleProviders.SequenceEqual(desired))
        {
            return;
        }
        VisibleProviders.Clear();
        foreach (UsageProviderCard card in desired)
        {
            VisibleProviders.Add(card);
        }
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasVisibleProviders)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SummaryText)));
        Updated?.Invoke();
    }

    /// <summary>设置面板调用的快速通道：只重排可见列表，不触发网络</summary>
    public void ApplyProviderOrder()
    {
        // On the dispatcher thread both actions run inline. From other threads they are queued in
        // order at the same priority.
        Publish(RebuildVisible);
        Publish(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SummaryText))));
    }

    private async Task LoopAsync(CancellationToken cancellationToken)
    {
        // 启动后直接刷一轮，之后每 5 秒检查"现在该刷谁"
        await RefreshCoreAsync(true, cancellationToken).ConfigureAwait(false);
        // The first round is forced. After that, each tick only refetches providers that are due,
        // so the five-second delay is the scheduling granularity rather than the refresh interval.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancelling the token during the delay is the only way out of the loop. Dispose
                // triggers it.
                break;
            }
            await RefreshCoreAsync(false, cancellationToken).ConfigureAwait(false);
        }
    }

    public Task RefreshNowAsync()
    {
        // Forces every enabled provider regardless of schedule. Before Start there is no token
        // source, so the fetches cannot be cancelled.
        return RefreshCoreAsync(true, _cancellation?.Token ?? CancellationToken.None);
    }

    private async Task RefreshCoreAsync(bool force, CancellationToken cancellationToken)
    {
        // With usage turned off, UpdateChip still runs, so the chip is hidden. No fetches or card
        // resets happen.
        if (_disposed || !_settings.Current.UsageEnabled)
        {
            Publish(UpdateChip);
            return;
        }

        DateTime now = DateTime.UtcNow;
        // ToArray starts every due fetch immediately so they run concurrently. A provider is due
        // when forced, when it has no schedule entry, or when its due time has passed.
        Task[] running = _providers
            .Where(p => p.IsEnabled(_settings.Current))
            .Where(p => force || !_nextFetch.TryGetValue(p.Id, out DateTime due) || now >= due)
            .Select(p => FetchProviderAsync(p, cancellationToken))
            .ToArray();

        // 关掉的平台也要把卡片清回"已关闭"，而不是留着过期数字
        foreach (IUsageProvider provider in _providers.Where(p => !p.IsEnabled(_settings.Current)))
        {
            // Disabled providers are reset to a closed state on every round. Their metrics and
            // balance are cleared so no stale numbers remain visible.
            if (_cards.TryGetValue(provider.Id, out UsageProviderCard? card))
            {
                Publish(() =>
                {
                    card.Status = UsageStatus.NeedsKey;
                    card.StatusText = "已关闭";
                    card.StatusLevel = 0;
                    card.Metrics.Clear();
                    card.OnMetricsChanged();
                    card.HasBalance = false;
                    card.SpendTodayText = string.Empty;
                });
            }
        }

        // This is queued after the resets above, so the visible list is rebuilt from the updated
        // card states.
        Publish(RebuildVisible);

        if (running.Length == 0)
        {
            Publish(() =>
            {
                UpdateChip();
                Updated?.Invoke();
            });
            return;
        }

        // FetchProviderAsync converts provider exceptions into result objects, so one failing
        // provider does not stop the chip update for the others.
        await Task.WhenAll(running).ConfigureAwait(false);
        Publish(() =>
        {
            UpdateChip();
            Updated?.Invoke();
        });
    }

    private async Task FetchProviderAsync(IUsageProvider provider, CancellationToken cancellationToken)
    {
        // If a fetch for this provider is already running, the call returns without touching the
        // card or the schedule.
        if (!_inFlight.TryAdd(provider.Id, 0))
        {
            return;
        }
        try
        {
            string? key = ResolveKey(provider);
            if (key == null)
            {
                Publish(() =>
                {
                    if (_cards.TryGetValue(provider.Id, out UsageProviderCard? card))
                    {
                        card.Status = UsageStatus.NeedsKey;
                        card.StatusText = "未配置 API Key";
                        card.UpdatedText = string.Empty;
                    }
                    RebuildVisible();
                });
                // A missing key is not counted as a failure. The provider is simply rechecked in
                // ten minutes.
                Schedule(provider, false, needsKey: true);
                return;
            }

            UsageFetchResult result;
            try
            {
                // The optional second setting is stored next to the key under the provider id plus
                // ":extra".
                string? extra = _secrets.Get(provider.Id + ":extra");
                result = await provider.FetchAsync(key, extra, _settings.Current, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter keeps genuine cancellation out of this clause. A
                // TaskCanceledException without a cancelled token is how an HttpClient timeout
                // surfaces. This clause must stay ahead of the OperationCanceledException clause,
                // because TaskCanceledException derives from it.
                result = new UsageFetchResult(UsageStatus.Offline, "请求超时", [], null, null);
            }
            catch (OperationCanceledException)
            {
                // Real cancellation, from Dispose, returns without publishing a result or
                // rescheduling.
                return;
            }
            catch (HttpRequestException)
            {
                result = new UsageFetchResult(UsageStatus.Offline, "网络不可用", [], null, null);
            }
            catch (Exception ex)
            {
                // Any other exception becomes an Error result whose message is shown as the card's
                // error text.
                result = new UsageFetchResult(UsageStatus.Error, ex.Message, [], null, null);
            }

            // ApplyResult may be queued on the dispatcher while Schedule runs at once on this
            // thread. Only Ok counts as success. NeedsKey gets the fixed ten-minute retry, and
            // every other status, NoPlan included, takes the backoff path.
            Publish(() => ApplyResult(provider, result));
            Schedule(provider, result.Status == UsageStatus.Ok, result.Status == UsageStatus.NeedsKey);
        }
        finally
        {
            // Releasing the claim in finally also covers the early returns, so a later round can
            // fetch again.
            _inFlight.TryRemove(provider.Id, out _);
        }
    }

    /// <summary>
    /// Runs on the dispatcher. StatusLevel 0, 1 and 2 feed the card's colour and the chip level.
    /// Metrics and balance are only replaced on Ok or NoPlan, so other statuses keep the last good
    /// numbers under an error status.
    /// </summary>
    private void ApplyResult(IUsageProvider provider, UsageFetchResult result)
    {
        if (!_cards.TryGetValue(provider.Id, out UsageProviderCard? card))
        {
            return;
        }
        card.Status = result.Status;
        card.ErrorText = result.Error ?? string.Empty;
        switch (result.Status)
        {
            case UsageStatus.Ok:
                // With a tier, the text is the tier plus the plan suffix. Without one, the text
                // depends on balance availability. StatusLevel becomes 2 whenever the balance is
                // unavailable, even when a tier is present.
                card.StatusText = string.IsNullOrEmpty(result.Tier)
                    ? (result.Balance is { Available: false } ? "余额不足" : "正常")
                    : result.Tier + " 套餐";
                card.StatusLevel = result.Balance is { Available: false } ? 2 : 0;
                break;
            case UsageStatus.NoPlan:
                card.StatusText = "无生效套餐";
                card.StatusLevel = 1;
                break;
            case UsageStatus.NeedsKey:
                card.StatusText = "未配置 API Key";
                card.StatusLevel = 1;
                break;
            case UsageStatus.Unauthorized:
                card.StatusText = string.Equals(provider.Id, "opendesign", StringComparison.Ordinal)
                    ? "凭据无效"
                    : "API Key 无效";
                card.StatusLevel = 2;
                break;
            case UsageStatus.RateLimited:
                card.StatusText = "请求受限";
                card.StatusLevel = 1;
                break;
            case UsageStatus.Offline:
                card.StatusText = "网络不可用";
                card.StatusLevel = 2;
                break;
            default:
                card.StatusText = "更新失败";
                card.StatusLevel = 2;
                break;
        }
        if (result.Status is UsageStatus.Ok or UsageStatus.NoPlan)
        {
            // ApplyBalance must run after ApplyMetrics, because it reads the freshly updated
            // budget row to set BudgetPercent.
            ApplyMetrics(card, result.Metrics);
            ApplyBalance(card, result.Balance);
            card.UpdatedText = $"{DateTime.Now:HH:mm} 更新";
            CheckAlerts(card, result);
        }
        RebuildVisible();
        UpdateChip();
        Updated?.Invoke();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SummaryText)));
    }

    private void ApplyMetrics(UsageProviderCard card, IReadOnlyList<UsageMetricData> metrics)
    {
        // When the incoming metrics have the same keys and labels in the same order, the existing
        // row objects are kept so bindings stay attached. Otherwise all rows are rebuilt.
        bool sameShape = card.Metrics.Count == metrics.Count;
        if (sameShape)
        {
            for (int i = 0; i < metrics.Count; i++)
            {
                if (!string.Equals(card.Metrics[i].Key, metrics[i].Key, StringComparison.Ordinal)
                    || !string.Equals(card.Metrics[i].Label, metrics[i].Label, StringComparison.Ordinal))
                {
                    sameShape = false;
                    break;
                }
            }
        }
        if (!sameShape)
        {
            card.Metrics.Clear();
            foreach (UsageMetricData metric in metrics)
            {
                card.Metrics.Add(new UsageMetricRow { Key = metric.Key, Label = metric.Label, ResetAt = metric.ResetAt });
            }
        }
        // Values, level and reset text are refreshed on every call. The level uses the warning
        // threshold as it is now.
        for (int i = 0; i < metrics.Count; i++)
        {
            UsageMetricRow row = card.Metrics[i];
            row.UsedPercent = metrics[i].UsedPercent;
            row.Level = LevelFor(metrics[i].UsedPercent);
            row.ResetText = FormatReset(metrics[i].ResetAt);
        }
        card.OnMetricsChanged();
    }

    private void ApplyBalance(UsageProviderCard card, UsageBalanceData? balance)
    {
        // A null balance clears all balance display fields, including today's spend.
        if (balance == null)
        {
            card.HasBalance = false;
            card.BalanceAmount = 0;
            card.SpendTodayText = string.Empty;
            return;
        }
        string symbol = SymbolFor(balance.Currency);
        card.HasBalance = true;
        card.BalanceAmount = balance.Total;
        card.BalanceCurrency = balance.Currency;
        // The "0.##" format drops trailing zeros. For example, 12.5 shows as ¥12.5 and 3 shows as
        // ¥3.
        card.BalanceText = $"{symbol}{balance.Total:0.##}";
        card.BalanceDetailText = balance.HasBreakdown
            ? $"赠送 {symbol}{balance.Granted:0.##} · 充值 {symbol}{balance.ToppedUp:0.##}"
            : "钱包余额";
        // Daily spend is only tracked for the provider with id deepseek, since _state holds a
        // single spend record.
        if (string.Equals(card.ProviderId, "deepseek", StringComparison.Ordinal))
        {
            card.SpendTodayText = UpdateSpend(balance, symbol);
        }

        UsageMetricRow? budget = card.Metrics.FirstOrDefault(m => string.Equals(m.Key, "budget", StringComparison.Ordinal));
        card.BudgetPercent = budget?.UsedPercent;
    }

    /// <summary>
    /// Estimates today's spend from successive balance readings. The first reading on a new local
    /// day only records a baseline and returns empty. After that, only decreases are added to the
    /// total, while increases such as top-ups just move the baseline. For example, a baseline of
    /// 10.00 followed by 9.40 gives a spend of 0.60, shown as a minus sign plus ¥0.6. Any amount of
    /// 0.004 or less stays hidden.
    /// </summary>
    private string UpdateSpend(UsageBalanceData balance, string symbol)
    {
        string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!string.Equals(_state.SpendDate, today, StringComparison.Ordinal))
        {
            _state.SpendDate = today;
            _state.SpendAmount = 0;
            _state.LastBalance = balance.Total;
            _state.LastCurrency = balance.Currency;
            _state.Save();
            return string.Empty;
        }
        // A baseline of zero never counts as spend, so the first drop after a zero reading is
        // ignored.
        if (_state.LastBalance > 0 && balance.Total < _state.LastBalance)
        {
            _state.SpendAmount += _state.LastBalance - balance.Total;
        }
        _state.LastBalance = balance.Total;
        _state.LastCurrency = balance.Currency;
        _state.Save();
        return _state.SpendAmount > 0.004m ? $"今日约 -{symbol}{_state.SpendAmount:0.##}" : string.Empty;
    }

    private void CheckAlerts(UsageProviderCard card, UsageFetchResult result)
    {
        // The warning threshold is clamped to 50–99, and critical is 15 points higher but capped
        // at 100. For example, warn 80 gives critical 95, and warn 90 gives 100.
        int warnPercent = Math.Clamp(_settings.Current.UsageWarnPercent, 50, 99);
        int criticalPercent = Math.Min(100, warnPercent + 15);

        foreach (UsageMetricRow metric in card.Metrics)
        {
            // The reset time is part of the alert state key, so each new quota window produces a
            // new key. Metrics without a reset time all share "none".
            string resetTag = metric.ResetAt?.UtcDateTime.ToString("O", CultureInfo.InvariantCulture) ?? "none";
            string resetText = metric.ResetText.Length > 0 ? " · " + metric.ResetText : string.Empty;
            if (metric.UsedPercent >= criticalPercent)
            {
                // Critical and warning are exclusive per check and use different suffixes. A
                // metric that crosses into critical therefore gets its own key after an earlier
                // warning.
                MaybeAlert($"{card.ProviderId}:{metric.Key}:{resetTag}:c",
                    new UsageAlert(card.ProviderId + ":" + metric.Key + ":c", card.Name + " 额度即将用尽",
                        $"{metric.Label}已用 {metric.UsedPercent:0}%{resetText}", "error", 7));
            }
            else if (metric.UsedPercent >= warnPercent)
            {
                MaybeAlert($"{card.ProviderId}:{metric.Key}:{resetTag}:w",
                    new UsageAlert(card.ProviderId + ":" + metric.Key + ":w", card.Name + " 额度提醒",
                        $"{metric.Label}已用 {metric.UsedPercent:0}%{resetText}", "warning", 6));
            }
        }

        UsageBalanceData? balance = result.Balance;
        if (balance == null)
        {
            return;
        }
        // Balance alert keys include the local date, so each day produces a new key.
        string day = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        string symbol = SymbolFor(balance.Currency);
        if (!balance.Available)
        {
            // An unavailable balance returns early, so no low-balance warning is added on top of
            // it.
            MaybeAlert(card.ProviderId + ":unavailable:" + day,
                new UsageAlert(card.ProviderId + ":unavailable", card.Name + " 余额不足", "账户余额不足，API 请求会被拒绝。", "error", 8));
            return;
        }
        // The low-balance warning needs a positive threshold and applies only to deepseek. For
        // example, a threshold of 5 and a balance of 4.2 raise it.
        if (_settings.Current.DeepSeekLowBalance > 0 && string.Equals(card.ProviderId, "deepseek", StringComparison.Ordinal)
            && balance.Total <= _settings.Current.DeepSeekLowBalance)
        {
            MaybeAlert(card.ProviderId + ":low:" + day,
                new UsageAlert(card.ProviderId + ":low", card.Name + " 余额偏低",
                    $"当前余额 {symbol}{balance.Total:0.##}，建议及时充值。", "warning", 7));
        }
    }

    private void MaybeAlert(string stateKey, UsageAlert alert)
    {
        // The alert is only raised when the state store's MarkAlerted accepts the key. The event
        // itself is raised through Publish, so subscribers receive it on the dispatcher.
        if (!_state.MarkAlerted(stateKey))
        {
            return;
        }
        Publish(() => AlertRequested?.Invoke(alert));
    }

    private int LevelFor(double used)
    {
        // Uses the same thresholds as CheckAlerts. With warn at 80: 79.9 gives 0, 80 gives 1, and
        // 95 gives 2.
        int warnPercent = Math.Clamp(_settings.Current.UsageWarnPercent, 50, 99);
        int criticalPercent = Math.Min(100, warnPercent + 15);
        if (used >= criticalPercent)
        {
            return 2;
        }
        return used >= warnPercent ? 1 : 0;
    }

    private void Schedule(IUsageProvider provider, bool success, bool needsKey)
    {
        // 成功后按固定间隔刷新；失败时按次数指数退避，最长 30 分钟。
        TimeSpan interval = TimeSpan.FromMinutes(RefreshMinutes);
        // Backoff is the refresh interval times two to the power of the failure count, capped at
        // 30 minutes. With a 5-minute interval, failures 1, 2 and 3 wait 10, 20, then 30 minutes
        // (40 capped). With 1 minute, the waits are 2, 4, 8, 16, then 30.
        if (success)
        {
            _failures[provider.Id] = 0;
            _nextFetch[provider.Id] = DateTime.UtcNow + interval;
            return;
        }
        // The missing-key path leaves the failure count untouched.
        if (needsKey)
        {
            _nextFetch[provider.Id] = DateTime.UtcNow + TimeSpan.FromMinutes(10);
            return;
        }
        int failures = _failures.TryGetValue(provider.Id, out int current) ? current + 1 : 1;
        _failures[provider.Id] = failures;
        TimeSpan backoff = TimeSpan.FromSeconds(Math.Min(interval.TotalSeconds * Math.Pow(2, failures), TimeSpan.FromMinutes(30).TotalSeconds));
        _nextFetch[provider.Id] = DateTime.UtcNow + backoff;
    }

    /// <summary>
    /// Pushed cards always count as enabled, and so does any id that matches no built-in provider.
    /// Matching here is ordinal, unlike the case-insensitive lookups elsewhere.
    /// </summary>
    private bool IsCardEnabled(string providerId)
    {
        if (providerId.StartsWith("push:", StringComparison.Ordinal))
        {
            return true;
        }
        IUsageProvider? provider = _providers.FirstOrDefault(p => string.Equals(p.Id, providerId, StringComparison.Ordinal));
        return provider == null || provider.IsEnabled(_settings.Current);
    }

    private void UpdateChip()
    {
        // The best card is computed even when the chip is unwanted, and the tooltip is rebuilt
        // either way.
        bool wantChip = _settings.Current.UsageEnabled
            && _settings.Current.UsageIslandMode != UsageIslandMode.Off;
        UsageIslandMode mode = _settings.Current.UsageIslandMode;
        int warnPercent = Math.Clamp(_settings.Current.UsageWarnPercent, 50, 99);
        decimal lowBalance = _settings.Current.DeepSeekLowBalance;

        UsageProviderCard? bestCard = null;
        UsageMetricRow? bestMetric = null;
        int bestLevel = 0;
        double bestUsed = -1;

        // 首页只表达额度风险：只有用量/余额达到阈值才显示。DeepSeek 是钱包余额，
        // 不伪造百分比；Always 模式选第一个有指标或真实余额的可见平台。
        if (mode == UsageIslandMode.Always)
        {
            // In Always mode, the first eligible visible card in display order wins. Its
            // highest-used metric is shown. A balance-only card shows its balance, at level 2 when
            // it is at or under the low-balance threshold.
            foreach (UsageProviderCard card in VisibleProviders)
            {
                if (!IsCardEnabled(card.ProviderId) || !card.IsConfigured)
                {
                    continue;
                }
                UsageMetricRow? worst = card.Metrics.OrderByDescending(m => m.UsedPercent).FirstOrDefault();
                if (worst == null)
                {
                    if (!card.HasBalance)
                    {
                        continue;
                    }
                    bestCard = card;
                    bestLevel = lowBalance > 0 && card.BalanceAmount <= lowBalance ? 2 : 0;
                    break;
                }
                bestCard = card;
                bestMetric = worst;
                bestLevel = worst.Level;
                break;
            }
        }
        else
        {
            // Any other mode scans every card, including ones hidden from the visible list, and
            // considers only metrics at or above the warning threshold.
            foreach (UsageProviderCard card in _cards.Values)
            {
                if (!IsCardEnabled(card.ProviderId))
                {
                    continue;
                }
                foreach (UsageMetricRow metric in card.Metrics)
                {
                    if (metric.UsedPercent < warnPercent)
                    {
                        continue;
                    }
                    Consider(card, metric, metric.Level, metric.UsedPercent);
                }
                // A balance-only card is considered only when its balance is low. Consider rejects
                // level 0, so a normal balance never produces a chip in this mode. A low balance
                // competes as level 2 with 100 percent used.
                if (card.HasBalance && card.Metrics.Count == 0 && card.IsConfigured)
                {
                    bool low = lowBalance > 0 && card.BalanceAmount <= lowBalance;
                    Consider(card, null, low ? 2 : 0, low ? 100 : 0);
                }
            }
        }

        if (!wantChip || bestCard == null)
        {
            _hasChip = false;
        }
        else if (bestMetric != null)
        {
            _hasChip = true;
            // The percent is rounded with Math.Round's default to-even rule. For example, 87.6
            // shows as 88% and 86.5 shows as 86%.
            _chipText = $"{bestCard.ShortName} {Math.Round(bestMetric.UsedPercent):0}%";
            _chipGlyph = bestCard.Glyph;
            _chipLevel = bestMetric.Level;
        }
        else
        {
            _hasChip = true;
            _chipText = bestCard.ShortName + " " + bestCard.BalanceText;
            // The glyph is dropped when the balance text already begins with it, so the same
            // symbol is not shown twice.
            _chipGlyph = bestCard.BalanceText.StartsWith(bestCard.Glyph, StringComparison.Ordinal) ? string.Empty : bestCard.Glyph;
            _chipLevel = bestLevel;
        }
        _chipTooltip = BuildTooltip();
        // Notifications fire on every call, whether or not anything changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasChip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChipText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChipGlyph)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChipLevel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChipTooltip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SummaryText)));

        // Ranks candidates by higher level first, then by higher used percent. Because the
        // comparison is strict, the earlier candidate wins a tie.
        void Consider(UsageProviderCard candidate, UsageMetricRow? metric, int level, double used)
        {
            if (level < 1)
            {
                return;
            }
            if (level > bestLevel || (level == bestLevel && used > bestUsed))
            {
                bestCard = candidate;
                bestMetric = metric;
                bestLevel = level;
                bestUsed = used;
            }
        }
    }

    private string BuildTooltip()
    {
        var lines = new List<string>();
        // Produces one line per balance and one line per metric, for enabled cards that have a
        // value or are configured, in dictionary order.
        foreach (UsageProviderCard card in _cards.Values.Where(c => (c.HasAnyValue || c.IsConfigured) && IsCardEnabled(c.ProviderId)))
        {
            if (card.HasBalance)
            {
                string spend = card.SpendTodayText.Length > 0 ? " · " + card.SpendTodayText : string.Empty;
                lines.Add(card.Name + " · 余额 " + card.BalanceText + spend);
            }
            foreach (UsageMetricRow metric in card.Metrics)
            {
                string reset = metric.ResetText.Length > 0 ? " · " + metric.ResetText : string.Empty;
                lines.Add($"{card.Name} · {metric.Label}已用 {metric.PercentText}{reset}");
            }
        }
        return string.Join(Environment.NewLine, lines);
    }

    public void OnSettingsChanged()
    {
        // Clearing the schedule makes every provider due, although the forced RefreshNowAsync
        // below refetches them all anyway.
        _nextFetch.Clear();
        Publish(RebuildVisible);
        Publish(() =>
        {
            UpdateChip();
            Updated?.Invoke();
        });
        _ = RefreshNowAsync();
    }

    public string GetKeyStatus(string providerId)
    {
        // Follows the same precedence as ResolveKey: a stored secret, then the environment
        // variable, then the local opencode login for opencode-go.
        IUsageProvider? provider = _providers.FirstOrDefault(p => string.Equals(p.Id, providerId, StringComparison.Ordinal));
        if (provider == null)
        {
            return "未知服务";
        }
        if (_secrets.Has(providerId))
        {
            return "已保存 · Windows 加密";
        }
        string? env = provider.EnvironmentKey;
        if (env != null && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(env)))
        {
            return "来自环境变量 " + env;
        }
        if (providerId == "opencode-go" && OpenCodeAuthFile.TryRead() != null)
        {
            return "来自 opencode 登录状态";
        }
        return "未设置";
    }

    public void SetKey(string providerId, string? key)
    {
        _secrets.Set(providerId, key);
        // Dropping the failure count and due time means the next round treats the provider as
        // fresh, with no backoff.
        _failures.TryRemove(providerId, out _);
        _nextFetch.TryRemove(providerId, out _);
        // When a key is removed, the card is only marked as missing a key if no fallback source
        // resolves one.
        if (_cards.TryGetValue(providerId, out UsageProviderCard? card) && key == null)
        {
            // 删掉 Key 后若环境变量或登录文件仍可用，刷新时会立刻恢复
            if (ResolveKey(_providers.First(p => p.Id == providerId)) == null)
            {
                card.Status = UsageStatus.NeedsKey;
                card.StatusText = "未配置 API Key";
            }
        }
        RebuildVisible();
        UpdateChip();
        _ = RefreshNowAsync();
    }

    public string? GetExtraSetting(string providerId)
    {
        return _secrets.Get(providerId + ":extra");
    }

    public void SetExtraSetting(string providerId, string? value)
    {
        // Blank values are stored as null, and other values are trimmed first.
        _secrets.Set(providerId + ":extra", string.IsNullOrWhiteSpace(value) ? null : value.Trim());
        _failures.TryRemove(providerId, out _);
        _nextFetch.TryRemove(providerId, out _);
        _ = RefreshNowAsync();
    }

    private string? ResolveKey(IUsageProvider provider)
    {
        // A stored value that is whitespace only falls through to the environment variable.
        string? stored = _secrets.Get(provider.Id);
        if (!string.IsNullOrWhiteSpace(stored))
        {
            return stored;
        }
        string? env = provider.EnvironmentKey;
        if (env != null)
        {
            string? fromEnv = Environment.GetEnvironmentVariable(env);
            if (!string.IsNullOrWhiteSpace(fromEnv))
            {
                return fromEnv;
            }
        }
        // For opencode-go, the last fallback reuses the credentials from the local opencode login.
        if (provider.Id == "opencode-go")
        {
            // 本机 opencode 已登录时直接复用其凭据，不重复要求配置
            return OpenCodeAuthFile.TryRead();
        }
        return null;
    }

    /// <summary>
    /// 应用外部推送的用量：按平台名归入"push:"前缀的外部卡片，
    /// 在可见列表中排在内置平台之后。
    /// </summary>
    public void ApplyPush(IslandCommand command)
    {
        // The card key is "push:" plus the trimmed, lower-cased provider name. For example, "
        // MyTool " maps to push:mytool with the short name MyTool. A blank provider maps to the
        // plain key push.
        string key = string.IsNullOrWhiteSpace(command.Provider) ? "push" : "push:" + command.Provider.Trim().ToLowerInvariant();
        if (!_cards.TryGetValue(key, out UsageProviderCard? card))
        {
            card = new UsageProviderCard
            {
                ProviderId = key,
                Name = string.IsNullOrWhiteSpace(command.ProviderName) ? "外部用量" : command.ProviderName,
                ShortName = string.IsNullOrWhiteSpace(command.Provider) ? "AI" : command.Provider.Trim(),
                Glyph = "•",
            };
            _cards[key] = card;
            Providers.Add(card);
        }
        // Every push marks the card as healthy, whatever its previous status.
        card.Status = UsageStatus.Ok;
        card.StatusText = "正常";
        card.StatusLevel = 0;
        card.UpdatedText = $"{DateTime.Now:HH:mm} 更新";
        string label = string.IsNullOrWhiteSpace(command.Label) ? "用量" : command.Label;
        // An explicit percentage wins. Otherwise the percentage is Used divided by Limit times
        // 100, so 30 of 120 gives 25. With no positive limit the result is null, and no metric row
        // is touched.
        double? percent = command.UsedPercent ?? (command.Limit > 0 ? command.Used / command.Limit * 100 : (double?)null);
        if (percent.HasValue)
        {
            // Rows are matched by label, so a new label adds a row. The label also serves as the
            // row key.
            UsageMetricRow? row = card.Metrics.FirstOrDefault(m => string.Equals(m.Label, label, StringComparison.Ordinal));
            if (row == null)
            {
                row = new UsageMetricRow { Key = label, Label = label };
                card.Metrics.Add(row);
            }
            // Clamped so that, for example, 130 is stored as 100 and a negative value as 0.
            row.UsedPercent = Math.Clamp(percent.Value, 0, 100);
            row.Level = LevelFor(row.UsedPercent);
            row.ResetText = FormatReset(command.ResetAt);
            if (row.UsedPercent >= Math.Clamp(_settings.Current.UsageWarnPercent, 50, 99))
            {
                // The state key includes the reset time in round-trip format. When no reset time
                // is given, that part formats as empty, so one key covers every push for this
                // label.
                string alertKey = $"{key}:{label}:{command.ResetAt:O}";
                string alertId = key + ":" + label;
                string alertName = card.Name + " 额度提醒";
                MaybeAlert(alertKey,
                    new UsageAlert(alertId, alertName,
                        $"{label}已用 {row.UsedPercent:0}%{(row.ResetText.Length > 0 ? " · " + row.ResetText : "")}",
                        row.Level >= 2 ? "error" : "warning", 6));
            }
            card.OnMetricsChanged();
        }
        // A balance is only applied when it is positive, so a zero balance in a push leaves
        // earlier balance text in place. A missing currency defaults to CNY and shows the yen
        // sign.
        if (command.Balance > 0)
        {
            string currency = string.IsNullOrWhiteSpace(command.Currency) ? "CNY" : command.Currency;
            card.HasBalance = true;
            card.BalanceAmount = (decimal)command.Balance;
            card.BalanceText = $"{SymbolFor(currency)}{command.Balance:0.##}";
            card.BalanceDetailText = string.Empty;
        }
        RebuildVisible();
        UpdateChip();
        Updated?.Invoke();
    }

    private static string SymbolFor(string currency)
    {
        // Only USD maps to a dollar sign. Any other currency, including null, gets the yen sign.
        return string.Equals(currency, "USD", StringComparison.OrdinalIgnoreCase) ? "$" : "¥";
    }

    private static string FormatReset(DateTimeOffset? resetAt)
    {
        if (resetAt == null)
        {
            return string.Empty;
        }
        // Computed once when a result is applied, so the text is not refreshed until the next
        // apply.
        TimeSpan delta = resetAt.Value - DateTimeOffset.UtcNow;
        if (delta <= TimeSpan.Zero)
        {
            return "即将重置";
        }
        if (delta.TotalMinutes < 60)
        {
            // Under an hour the value is floored to at least one minute, so 30 seconds shows as 1.
            // From one hour up to 24 hours it shows hours and minutes, so 3h20m shows as 3 and 20.
            // Beyond that it shows whole days, so 50 hours shows as 2.
            return $"{Math.Max(1, (int)delta.TotalMinutes)} 分钟后重置";
        }
        if (delta.TotalHours < 24)
        {
            return $"{(int)delta.TotalHours} 小时 {delta.Minutes} 分后重置";
        }
        return $"{delta.Days} 天后重置";
    }

    private void Publish(Action action)
    {
        // Actions are dropped after Dispose, so late fetch results never touch the UI.
        if (_disposed)
        {
            return;
        }
        if (_dispatcher.CheckAccess())
        {
            action();
            return;
        }
        // Off-thread callers only queue the action at Background priority. Its effects have not
        // happened yet when Publish returns.
        _dispatcher.BeginInvoke(action, DispatcherPriority.Background);
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Cancelling stops the loop and any in-flight fetches without
        // waiting for them. State is saved one last time.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _cancellation = null;
        _state.Save();
    }
}
