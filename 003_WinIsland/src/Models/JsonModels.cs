/*
 * Defines the data models behind the overlay, starting with IslandCommand, which turns one
 * incoming line into a command. It tries a JSON object first and falls back to "title|message"
 * text, filling any absent or wrongly typed field with a default. The other classes hold
 * view-bound state: calendar cells, a live activity snapshot, and observable rows and cards for
 * provider usage and provider settings. The observable types raise change notifications through
 * ObservableObject, also for computed properties that depend on the changed value. Settings rows
 * pass each accepted edit to callbacks the owner supplies at creation.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using WinIsland.Infrastructure;
using ColorConverter = System.Windows.Media.ColorConverter;
using Brushes = System.Windows.Media.Brushes;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MessageBox = System.Windows.MessageBox;

namespace WinIsland.Models;

/// <summary>
/// Parsed payload for the JSON IPC protocol. Unknown fields are ignored so the
/// protocol can grow without breaking existing clients.
/// </summary>
public sealed class IslandCommand
{
    public string Title { get; init; } = "通知";
    public string Message { get; init; } = string.Empty;
    public string App { get; init; } = "外部应用";
    public string Kind { get; init; } = "info";
    public double Minutes { get; init; } = 5;
    public double Seconds { get; init; } = 5;
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
    public string Provider { get; init; } = string.Empty;
    public string ProviderName { get; init; } = string.Empty;
    public string Label { get; init; } = "用量";
    public double Used { get; init; }
    public double Limit { get; init; }
    /// <summary>
    /// Stays null when the JSON gives neither a positive limit nor a percent, and the text form
    /// never sets it.
    /// </summary>
    public double? UsedPercent { get; init; }
    public string Currency { get; init; } = string.Empty;
    public DateTimeOffset? ResetAt { get; init; }
    public double Balance { get; init; }
    public double Progress { get; init; }
    public IslandCommandAction Action { get; init; }
    public int? Pane { get; init; }

    /// <summary>
    /// Returns null only for null, empty or whitespace input; every other line yields a command,
    /// because bad JSON drops to the text form.
    /// </summary>
    public static IslandCommand? Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        line = line.Trim();
        // Only a line whose first non-space character is a brace is tried as JSON.
        if (line.StartsWith('{'))
        {
            try
            {
                // The document is disposed when the try block ends, so every value is copied out
                // before the new command is returned.
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;

                // A missing action, or one that is not a string, becomes "notify". Matching
                // ignores case, so "TIMER" maps to Timer, and any unknown word also falls back to
                // Notify.
                IslandCommandAction action = (ReadString(root, "action") ?? "notify").ToLowerInvariant() switch
                {
                    "show" => IslandCommandAction.Show,
                    "collapse" => IslandCommandAction.Collapse,
                    "timer" => IslandCommandAction.Timer,
                    "shelf" => IslandCommandAction.Shelf,
                    "progress" => IslandCommandAction.Progress,
                    "usage" => IslandCommandAction.Usage,
                    _ => IslandCommandAction.Notify
                };

                var progress = ReadNumber(root, "progress") ?? 0;
                // A progress value above 1 is treated as a percentage, so 45 becomes 0.45, while
                // 0.45 and 1 stay as given. The clamp below then keeps the result within 0..1, so
                // 250 ends up as 1.
                if (progress > 1) progress /= 100;
                var used = ReadNumber(root, "used") ?? 0;
                var limit = ReadNumber(root, "limit") ?? 0;
                double? usedPercent = null;
                // A positive limit takes precedence over an explicit percent. For example, used 30
                // and limit 120 give 25, and used 150 gives 125, which the clamp reduces to 100.
                if (limit > 0)
                {
                    usedPercent = Math.Clamp(used / limit * 100, 0, 100);
                }
                else if (ReadNumber(root, "percent") is { } percent)
                {
                    // A percent of 1 or less is read as a fraction, so 0.3 becomes 30 and exactly
                    // 1 becomes 100, while 50 stays 50.
                    usedPercent = Math.Clamp(percent <= 1 ? percent * 100 : percent, 0, 100);
                }
                // A pane of 2.7 is cast to 2. The provider name falls back from "providerName" to
                // "name" to empty. Kind is lowercased here, just like action.
                return new IslandCommand
                {
                    Action = action,
                    Title = ReadString(root, "title") ?? "通知",
                    Message = ReadString(root, "message") ?? string.Empty,
                    App = ReadString(root, "app") ?? "外部应用",
                    Kind = (ReadString(root, "kind") ?? "info").ToLowerInvariant(),
                    Minutes = ReadNumber(root, "minutes") ?? 5,
                    Seconds = ReadNumber(root, "seconds") ?? 5,
                    Progress = Math.Clamp(progress, 0, 1),
                    Files = ReadStringArray(root, "files"),
                    Pane = ReadNumber(root, "pane") is { } pane ? (int)pane : null,
                    Provider = ReadString(root, "provider") ?? string.Empty,
                    ProviderName = ReadString(root, "providerName") ?? ReadString(root, "name") ?? string.Empty,
                    Label = ReadString(root, "label") ?? "用量",
                    Used = used,
                    Limit = limit,
                    UsedPercent = usedPercent,
                    ResetAt = ReadTimestamp(ReadString(root, "resetAt")),
                    Balance = ReadNumber(root, "balance") ?? 0,
                    Currency = ReadString(root, "currency") ?? string.Empty
                };
            }
            catch
            {
                // Fall through to text form if the JSON body is invalid.
            }
        }

        // The split keeps at most two parts, so "Build|done|ok" gives the title "Build" and the
        // message "done|ok". A line without a bar becomes a title with an empty message, and
        // Action keeps its default value.
        var parts = line.Split('|', 2);
        return new IslandCommand
        {
            Title = parts[0].Trim(),
            Message = parts.Length > 1 ? parts[1].Trim() : string.Empty
        };
    }

    /// <summary>
    /// A property with the right name but another JSON kind, such as "title": 5, is skipped, so the
    /// caller falls back to its default.
    /// </summary>
    private static string? ReadString(JsonElement root, string name)
    {
        // Accept the name as given and with a capitalised first letter so
        // clients in different languages can reference the same field.
        foreach (var candidate in Aliases(name))
        {
            if (root.TryGetProperty(candidate, out var value) && value.ValueKind == JsonValueKind.String)
                return value.GetString();
        }
        return null;
    }

    /// <summary>
    /// Quoted numbers such as "5" are not accepted; only JSON number values count.
    /// </summary>
    private static double? ReadNumber(JsonElement root, string name)
    {
        foreach (var candidate in Aliases(name))
        {
            if (root.TryGetProperty(candidate, out var value) && value.ValueKind == JsonValueKind.Number)
                return value.GetDouble();
        }
        return null;
    }

    /// <summary>
    /// A string without an offset is taken as UTC, and any parsed value is shifted to a zero
    /// offset. Text that cannot be parsed gives null rather than an error.
    /// </summary>
    private static DateTimeOffset? ReadTimestamp(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        return DateTimeOffset.TryParse(
            text,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var value)
            ? value
            : null;
    }

    /// <summary>
    /// If the first spelling exists but is not an array, the capitalised spelling is still tried.
    /// The result is empty when neither spelling holds an array.
    /// </summary>
    private static IReadOnlyList<string> ReadStringArray(JsonElement root, string name)
    {
        foreach (var candidate in Aliases(name))
        {
            if (!root.TryGetProperty(candidate, out var value) || value.ValueKind != JsonValueKind.Array)
                continue;

            var result = new List<string>();
            foreach (var item in value.EnumerateArray())
            {
                // Non-string items and blank strings are dropped, so ["a", 3, " "] yields just
                // "a".
                if (item.ValueKind != JsonValueKind.String) continue;
                var text = item.GetString();
                if (!string.IsNullOrWhiteSpace(text)) result.Add(text!);
            }
            return result;
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// The name must be non-empty because its first character is read; every caller passes a fixed
    /// literal.
    /// </summary>
    private static IEnumerable<string> Aliases(string name) => new[]
    {
        name,
        char.ToUpperInvariant(name[0]) + name[1..]
    };
}

public sealed class CalendarDay
{
    public required DateTime Date { get; init; }
    public required int Day { get; init; }
    public required bool IsCurrentMonth { get; init; }
    public required bool IsToday { get; init; }
}

/// <summary>
/// All properties are init-only, so a change to the activity means building a new instance rather
/// than editing this one.
/// </summary>
public sealed class LiveActivity
{
    public ActivityKind Kind { get; init; }
    public string Glyph { get; init; } = "\uE946";
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public ImageSource? Art { get; init; }
    public double Progress { get; init; }
    public bool ShowProgress { get; init; }
    public bool ShowRing { get; init; }
    public bool ShowMediaControls { get; init; }
    public bool IsPlaying { get; init; }
    public bool ShowDismissButton { get; init; }
    public Brush? Accent { get; init; }
}

/// <summary>
/// Stores one usage line for the UI, such as a quota with its percent, its alert level and its
/// reset time.
/// </summary>
public sealed class UsageMetricRow : ObservableObject
{
    private double _usedPercent;
    private int _level;

    public required string Key { get; init; }
    public required string Label { get; init; }

    public double UsedPercent
    {
        get => _usedPercent;
        set
        {
            // The clamp runs before the comparison, so setting 130 when the value is already 100
            // raises no notification. PercentText is refreshed only when the stored value really
            // changes.
            if (Set(ref _usedPercent, Math.Clamp(value, 0, 100)))
                OnPropertyChanged(nameof(PercentText));
        }
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 12.5 shows as "12%" and 13.5 shows as
    /// "14%".
    /// </summary>
    public string PercentText => $"{Math.Round(UsedPercent):0}%";

    public int Level
    {
        get => _level;
        set => Set(ref _level, value);
    }

    public string ResetText
    {
        get => _resetText;
        set
        {
            // HasResetText is derived from ResetText, so it is notified here together with it.
            if (Set(ref _resetText, value))
                OnPropertyChanged(nameof(HasResetText));
        }
    }

    public bool HasResetText => !string.IsNullOrEmpty(ResetText);
    public DateTimeOffset? ResetAt { get; init; }

    private string _resetText = string.Empty;
}

public sealed partial class UsageProviderCard : ObservableObject
{
    public required string ProviderId { get; init; }
    public required string Name { get; init; }
    public required string ShortName { get; init; }
    public required string Glyph { get; init; }

    /// <summary>
    /// The collection is mutated in place and HasMetrics does not watch it, so code that adds or
    /// removes rows must call OnMetricsChanged afterwards.
    /// </summary>
    public ObservableCollection<UsageMetricRow> Metrics { get; } = new();
    public bool HasMetrics => Metrics.Count > 0;

    public void OnMetricsChanged() => OnPropertyChanged(nameof(HasMetrics));

    private UsageStatus _status = UsageStatus.NeedsKey;
    public UsageStatus Status
    {
        get => _status;
        set
        {
            // IsConfigured and HasError are both derived from Status, so a status change has to
            // announce both.
            if (Set(ref _status, value))
            {
                OnPropertyChanged(nameof(IsConfigured));
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool IsConfigured => Status != UsageStatus.NeedsKey;

    private string _statusText = "未配置";
    public string StatusText
    {
        get => _statusText;
        set => Set(ref _statusText, value);
    }

    private int _statusLevel;
    public int StatusLevel
    {
        get => _statusLevel;
        set => Set(ref _statusLevel, value);
    }

    private string _errorText = string.Empty;
    public string ErrorText
    {
        get => _errorText;
        set
        {
            if (Set(ref _errorText, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    /// <summary>
    /// NeedsKey and any status not listed here count as no error, regardless of ErrorText.
    /// </summary>
    public bool HasError => Status is UsageStatus.Unauthorized or UsageStatus.Error or UsageStatus.Offline or UsageStatus.RateLimited;

    private bool _hasBalance;
    public bool HasBalance
    {
        get => _hasBalance;
        set => Set(ref _hasBalance, value);
    }

    private string _balanceText = string.Empty;
    public string BalanceText
    {
        get => _balanceText;
        set => Set(ref _balanceText, value);
    }

    /// <summary>ISO 4217 code the BalanceText is denominated in.</summary>
    public string BalanceCurrency { get; set; } = "CNY";

    /// <summary>Raw number behind <see cref="BalanceText"/>.</summary>
    public decimal BalanceAmount { get; set; }

    private string _balanceDetailText = string.Empty;
    public string BalanceDetailText
    {
        get => _balanceDetailText;
        set => Set(ref _balanceDetailText, value);
    }

    private string _spendTodayText = string.Empty;
    public string SpendTodayText
    {
        get => _spendTodayText;
        set
        {
            if (Set(ref _spendTodayText, value))
                OnPropertyChanged(nameof(HasSpendToday));
        }
    }

    public bool HasSpendToday => !string.IsNullOrEmpty(SpendTodayText);

    private double? _budgetPercent;
    public double? BudgetPercent
    {
        get => _budgetPercent;
        set
        {
            if (Set(ref _budgetPercent, value))
                OnPropertyChanged(nameof(HasBudget));
        }
    }

    public bool HasBudget => BudgetPercent.HasValue;

    private string _updatedText = string.Empty;
    public string UpdatedText
    {
        get => _updatedText;
        set => Set(ref _updatedText, value);
    }

    /// <summary>
    /// Combines the balance flag and the metric rows; no setter announces this property.
    /// </summary>
    public bool HasAnyValue => HasBalance || HasMetrics;
}

/// <summary>
/// Immutable alert description; Kind and Seconds mirror the fields of the same names on
/// IslandCommand.
/// </summary>
public sealed record UsageAlert(string Key, string Title, string Message, string Kind, double Seconds);

public sealed class UsageProviderSettingRow : ObservableObject
{
    /// <summary>
    /// The initial state is written straight to the field, so building a row never invokes
    /// EnabledChanged. The callback is also still unset at this point, since init properties are
    /// assigned only after the constructor runs.
    /// </summary>
    public UsageProviderSettingRow(bool enabled)
    {
        _isEnabled = enabled;
    }

    public required string ProviderId { get; init; }
    public required string Name { get; init; }
    public required string Glyph { get; init; }
    public string Description { get; init; } = string.Empty;
    public string? EnvironmentKey { get; init; }
    public bool HasEnvironmentKey => !string.IsNullOrEmpty(EnvironmentKey);
    public string EnvironmentHint => HasEnvironmentKey ? $"环境变量：{EnvironmentKey}" : string.Empty;
    public bool HasBalanceSettings { get; init; }
    public string KeyPlaceholder { get; init; } = "粘贴 API Key";
    /// <summary>
    /// These callbacks fire only when Set reports a change, so the owner sees each accepted edit
    /// once.
    /// </summary>
    public Action<bool>? EnabledChanged { get; set; }
    public Action<decimal>? BudgetChanged { get; set; }
    public Action<decimal>? LowBalanceChanged { get; set; }

    private bool _isEnabled;
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (Set(ref _isEnabled, value))
                EnabledChanged?.Invoke(value);
        }
    }

    private decimal _budget;
    public decimal Budget
    {
        get => _budget;
        set
        {
            // Negative input is stored as 0 and the callback receives the clamped value. Setting
            // -5 when the budget is already 0 therefore fires nothing.
            if (Set(ref _budget, Math.Max(0, value)))
                BudgetChanged?.Invoke(_budget);
        }
    }

    private decimal _lowBalance;
    public decimal LowBalance
    {
        get => _lowBalance;
        set
        {
            // Follows the same rule as Budget: the threshold never goes below 0, and the callback
            // gets the stored value.
            if (Set(ref _lowBalance, Math.Max(0, value)))
                LowBalanceChanged?.Invoke(_lowBalance);
        }
    }

    private string _keyInput = string.Empty;
    public string KeyInput
    {
        get => _keyInput;
        set => Set(ref _keyInput, value);
    }

    private string _keyStatus = "未设置";
    public string KeyStatus
    {
        get => _keyStatus;
        set => Set(ref _keyStatus, value);
    }

    public string ExtraLabel { get; init; } = string.Empty;
    public string ExtraHint { get; init; } = string.Empty;
    public bool HasExtraSetting { get; init; }

    private string _extraInput = string.Empty;
    public string ExtraInput
    {
        get => _extraInput;
        set => Set(ref _extraInput, value);
    }
}
