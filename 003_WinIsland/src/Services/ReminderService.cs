/*
 * Keeps a time-sorted observable list of reminders in reminders.json under the data directory. It
 * checks once a second which reminders are due and marks each one fired and saved before raising
 * Due. Every change is saved at once, so the file mirrors the list. A fired reminder stays listed
 * until Dismiss removes it or, for a repeating one, moves it to the next occurrence from
 * NextOccurrence and clears the fired flag. Dismissed is raised only for items that had fired.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using WinIsland.Infrastructure;
using WinIsland.Models;

namespace WinIsland.Services;

public sealed class ReminderService : ObservableObject, IDisposable
{
    private readonly string _path;
    private bool _started;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private sealed class ReminderFile
    {
        public List<ReminderItem> Reminders { get; set; } = new();
    }

    public ObservableCollection<ReminderItem> Reminders { get; } = new();
    public bool HasReminders => Reminders.Count > 0;
    /// <summary>
    /// A fresh array on each read, oldest first, so callers can iterate while reminders are being
    /// dismissed.
    /// </summary>
    public IReadOnlyList<ReminderItem> FiredPending => Reminders.Where(r => r.IsFired)
        .OrderBy(r => r.TargetTime).ToArray();
    public event Action<ReminderItem>? Due;
    public event Action<Guid>? Dismissed;

    public ReminderService(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "reminders.json");
        // Any add, remove, move or clear refreshes HasReminders for bindings.
        Reminders.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasReminders));
    }

    public void Start()
    {
        // Stops a second Start from attaching another Tick handler and reloading over the list; a
        // disposed service never starts.
        if (_started || _disposed) return;
        _started = true;
        Load();
        _timer.Tick += (_, _) => CheckDue();
        _timer.Start();
        // The immediate check fires reminders that became overdue while the app was not running,
        // without waiting for the first tick.
        CheckDue();
    }

    public ReminderItem Add(DateTime target, string title, ReminderRepeat repeat = ReminderRepeat.None)
    {
        var item = new ReminderItem { Title = string.IsNullOrWhiteSpace(title) ? "提醒" : title.Trim(),
            TargetTime = target, Repeat = repeat };
        // Sort runs before Save so the file keeps time order, and CheckDue fires an item whose
        // target has already passed, such as AddAfter with a zero delay.
        Reminders.Add(item); Sort(); Save(); CheckDue();
        return item;
    }

    public ReminderItem AddAfter(TimeSpan delay, string title, ReminderRepeat repeat = ReminderRepeat.None)
    {
        return Add(DateTime.Now + delay, title, repeat);
    }

    public void Dismiss(Guid id)
    {
        var target = Reminders.FirstOrDefault(r => r.Id == id);
        if (target is null) return;
        if (target.IsFired && target.Repeat != ReminderRepeat.None)
        {
            // 循环提醒: 关闭后跳到当前时间之后的下一次
            target.TargetTime = NextOccurrence(target.TargetTime, target.Repeat, DateTime.Now);
            target.IsFired = false;
            Sort();
            Save();
            Dismissed?.Invoke(id);
            return;
        }
        var wasFired = target.IsFired;
        Reminders.Remove(target);
        Save();
        if (wasFired) Dismissed?.Invoke(id);
    }

    /// <summary>计算循环提醒下一个出现时间, 始终落在 after 之后.</summary>
    internal static DateTime NextOccurrence(DateTime target, ReminderRepeat repeat, DateTime after)
    {
        // A target later than after is returned unchanged. Otherwise the loop steps whole days
        // from the original date and reattaches the time of day. Example: Weekdays with Friday
        // 09:00 and after at Friday 10:00 skips the weekend and returns Monday 09:00.
        if (target > after) return target;
        var timeOfDay = target.TimeOfDay;
        var date = target.Date;
        var next = target;
        do
        {
            date = repeat switch
            {
                ReminderRepeat.Weekdays => NextWeekday(date),
                ReminderRepeat.Weekly => date.AddDays(7),
                _ => date.AddDays(1)
            };
            next = date + timeOfDay;
        } while (next <= after);
        return next;
    }

    private static DateTime NextWeekday(DateTime date)
    {
        do { date = date.AddDays(1); }
        while (date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday);
        return date;
    }

    private void CheckDue()
    {
        if (_disposed) return;
        var now = DateTime.Now;
        // ToArray snapshots the due items, so a Due handler that adds or dismisses reminders does
        // not alter the collection being enumerated; the oldest fire first.
        foreach (var item in Reminders.Where(r => !r.IsFired && r.TargetTime <= now).OrderBy(r => r.TargetTime).ToArray())
        {
            // IsFired is set and saved before the event, so the item cannot fire twice, and a
            // handler that dismisses it sees it as fired.
            item.IsFired = true; Save(); Due?.Invoke(item);
        }
    }

    private void Sort()
    {
        // Items are moved one at a time instead of cleared and refilled, so each instance stays
        // and views get move notifications. Each pass puts sorted[i] at position i, and earlier
        // positions are already final.
        var sorted = Reminders.OrderBy(r => r.TargetTime).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            var index = Reminders.IndexOf(sorted[i]);
            if (index != i) Reminders.Move(index, i);
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var data = JsonSerializer.Deserialize<ReminderFile>(File.ReadAllText(_path));
            if (data is null) return; Reminders.Clear();
            // 机器重启：未完成提醒继续保留（过期的会在首次 CheckDue 时触发）
            foreach (var item in data.Reminders.Where(r => r.Id != Guid.Empty && r.TargetTime > DateTime.MinValue).OrderBy(r => r.TargetTime))
                Reminders.Add(item);
        }
        catch
        {
            // An unreadable file is copied aside so the next Save does not replace its only copy.
            try { if (File.Exists(_path)) File.Copy(_path, _path + ".bak", true); } catch { }
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var data = new ReminderFile { Reminders = Reminders.ToList() };
            File.WriteAllText(_path, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private bool _disposed;
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        // This last write happens after the timer stops, so no tick can fire and save afterwards.
        Save();
    }
}
