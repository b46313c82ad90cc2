/*
 * The plain models the services hand to the window and the panes: alerts, reminders, shelf and
 * clipboard items, media and notification snapshots, app switches, output devices, the command and
 * activity kinds, and the headset rows of the system pane.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Windows.Media;
using WinIsland.Infrastructure;

namespace WinIsland.Models;

/// <summary>What a pipe command asks for. Notify is 0, because the text form keeps the default.</summary>
public enum IslandCommandAction
{
    Notify = 0,
    Show,
    Collapse,
    Timer,
    Shelf,
    Progress,
    Usage,
}

/// <summary>What a live activity on the island shows.</summary>
public enum ActivityKind
{
    Info,
    Media,
    Timer,
    Volume,
    Brightness,
    Battery,
    Clipboard,
    Alert,
    App,
    Update,
}

/// <summary>One entry of the alert feed.</summary>
public sealed class IslandAlert : ObservableObject
{
    private bool _isRead;

    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string App { get; init; } = string.Empty;
    /// <summary>info, success, warning, error, timer, reminder or system.</summary>
    public string Kind { get; init; } = "info";
    public ImageSource? Icon { get; init; }

    public string Glyph => Kind switch
    {
        "success" => "\uE73E",
        "warning" => "\uE7BA",
        "error" => "\uEA39",
        "timer" => "\uE916",
        "reminder" => "\uE787",
        "system" => "\uE770",
        _ => "\uE946",
    };

    public bool IsRead
    {
        get => _isRead;
        set => Set(ref _isRead, value);
    }
}

public enum ReminderRepeat
{
    None,
    Daily,
    Weekdays,
    Weekly,
}

/// <summary>A reminder as saved in reminders.json.</summary>
public sealed class ReminderItem : ObservableObject
{
    private DateTime _targetTime;
    private bool _isFired;

    public Guid Id { get; init; } = Guid.NewGuid();
    public string Title { get; init; } = string.Empty;
    public ReminderRepeat Repeat { get; init; }

    public DateTime TargetTime
    {
        get => _targetTime;
        set { if (Set(ref _targetTime, value)) OnPropertyChanged(nameof(ScheduleText)); }
    }

    public bool IsFired
    {
        get => _isFired;
        set => Set(ref _isFired, value);
    }

    [JsonIgnore]
    public string ScheduleText
    {
        get
        {
            var when = TargetTime.Date == DateTime.Today ? TargetTime.ToString("HH:mm") : TargetTime.ToString("M/d HH:mm");
            return Repeat switch
            {
                ReminderRepeat.Daily => when + " · 每天",
                ReminderRepeat.Weekdays => when + " · 工作日",
                ReminderRepeat.Weekly => when + " · 每周",
                _ => when,
            };
        }
    }
}

/// <summary>A file or folder held on the shelf.</summary>
public sealed class ShelfItem
{
    public string Path { get; init; } = string.Empty;
    public string Name => System.IO.Path.GetFileName(Path.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : Path;
    public bool IsFolder => System.IO.Directory.Exists(Path);
    public string Glyph => IsFolder ? "\uE8B7" : "\uE8A5";

    public static ShelfItem FromPath(string path) => new() { Path = path };
}

/// <summary>One clipboard history entry: text, or a list of files.</summary>
public sealed class ClipboardItem
{
    public string? Text { get; init; }
    public IReadOnlyList<string>? Files { get; init; }

    public string Preview
    {
        get
        {
            if (Files is { Count: > 0 } files)
                return files.Count == 1 ? System.IO.Path.GetFileName(files[0]) : $"{files.Count} 个文件";
            var text = (Text ?? string.Empty).ReplaceLineEndings(" ").Trim();
            return text.Length > 120 ? text[..120] + "…" : text;
        }
    }

    public string KindGlyph => Files is { Count: > 0 } ? "\uE8A5" : "\uE8C8";
}

/// <summary>A Windows notification mirrored onto the island.</summary>
public sealed class SystemNotificationInfo
{
    public string AppName { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public ImageSource? Icon { get; init; }
    public DateTimeOffset Time { get; init; }
}

/// <summary>The system media session as last read.</summary>
public sealed record MediaSnapshot
{
    public static MediaSnapshot Empty { get; } = new();

    public bool HasSession { get; init; }
    public bool IsPlaying { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Album { get; init; } = string.Empty;
    public string App { get; init; } = string.Empty;
    public ImageSource? Art { get; init; }
    public TimeSpan Duration { get; init; }
    public TimeSpan CurrentPosition { get; init; }
}

/// <summary>An app that was opened or switched to.</summary>
public sealed class AppSwitchInfo
{
    public bool IsNewlyOpened { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string WindowTitle { get; init; } = string.Empty;
    public string ProcessName { get; init; } = string.Empty;
    public ImageSource? Icon { get; init; }
}

/// <summary>An audio output the user can pick.</summary>
public sealed class AudioOutputDevice
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool IsDefault { get; init; }
    public string Glyph { get; init; } = "\uE7F5";
}

/// <summary>A headset in the system pane's device menu.</summary>
public sealed class BudsDeviceOption
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool IsConnected { get; init; }
    public bool IsActive { get; init; }
    public bool IsPreferred { get; init; }
}

/// <summary>A headset option: a range, or a set of choices.</summary>
public sealed class BudsOptionRow : ObservableObject
{
    private int _value;

    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool IsRange { get; init; }
    public int Minimum { get; init; }
    public int Maximum { get; init; }
    public ObservableCollection<BudsOptionChoice> Choices { get; init; } = new();

    public int Value
    {
        get => _value;
        set => Set(ref _value, value);
    }
}

public sealed class BudsOptionChoice : ObservableObject
{
    private bool _isSelected;

    public string RowId { get; init; } = string.Empty;
    public int Value { get; init; }
    public string Name { get; init; } = string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}

public sealed class BudsEqualizerOption : ObservableObject
{
    private bool _isSelected;

    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}

/// <summary>How the usage chip shows on the island.</summary>
public enum UsageIslandMode
{
    AlertsOnly,
    Always,
    Off,
}

/// <summary>How a usage provider's last fetch ended.</summary>
public enum UsageStatus
{
    Ok,
    NeedsKey,
    NoPlan,
    Unauthorized,
    RateLimited,
    Offline,
    Error,
}
