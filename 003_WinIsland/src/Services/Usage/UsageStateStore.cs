/*
 * Keeps alert keys, the day's spend, the last balance and the currency in memory, and persists all
 * of them together as one indented JSON file, usage-state.json, in the given directory. Load
 * replaces the in-memory values from that file. MarkAlerted and Save write the whole snapshot
 * back, so a caller that changes the spend or balance properties must call Save itself. Read and
 * write errors are swallowed, and the in-memory values stay as they were.
 */
using System.IO;
using System.Text.Json;

namespace WinIsland.Services.Usage;

/// <summary>
/// 用量监控在磁盘上仅保存四类状态：已提示过的事件键、当天累计花费、上一次余额和
/// 当前币种。它们跨天、跨进程重启都要延续，统一写进同一个 JSON 文件。
/// 文件不存在或损坏时从空状态启动。
/// </summary>
public sealed class UsageStateStore
{
    private readonly string _path;
    /// <summary>
    /// Ordinal comparison, so keys that differ only by case count as separate alerts.
    /// </summary>
    private readonly HashSet<string> _alerted = new(StringComparer.Ordinal);

    public string SpendDate { get; set; } = string.Empty;
    public decimal SpendAmount { get; set; }
    public decimal LastBalance { get; set; }
    public string LastCurrency { get; set; } = string.Empty;

    public UsageStateStore(string directory)
    {
        _path = Path.Combine(directory, "usage-state.json");
    }

    public void Load()
    {
        try
        {
            // A missing file or a null document leaves the current values untouched, so a new
            // store starts from the empty defaults.
            if (!File.Exists(_path)) return;
            var raw = JsonSerializer.Deserialize<StateFile>(File.ReadAllText(_path));
            if (raw == null) return;

            // The set is cleared first, so a second Load replaces the key set instead of merging
            // into it.
            _alerted.Clear();
            foreach (var key in raw.Alerted) _alerted.Add(key);
            SpendDate = raw.SpendDate;
            SpendAmount = raw.SpendAmount;
            LastBalance = raw.LastBalance;
            LastCurrency = raw.LastCurrency;
        }
        catch
        {
            // 状态丢失只会导致一次重复提示，不影响主流程。
        }
    }

    public bool MarkAlerted(string key)
    {
        // For a key already present this returns false and skips the write, so the result tells
        // the caller whether this alert is new.
        if (!_alerted.Add(key)) return false;

        // 集合只随告警数增长，没有别的清理时机；超过上限时只保留当前键。
        if (_alerted.Count > 256)
        {
            _alerted.Clear();
            _alerted.Add(key);
        }
        Save();
        return true;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var raw = new StateFile
            {
                Alerted = _alerted.ToList(),
                SpendDate = SpendDate,
                SpendAmount = SpendAmount,
                LastBalance = LastBalance,
                LastCurrency = LastCurrency,
            };
            File.WriteAllText(_path, JsonSerializer.Serialize(raw, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // 落盘失败不影响当次仪表更新；下一轮成功后会一并写入。
        }
    }

    private sealed class StateFile
    {
        public List<string> Alerted { get; set; } = [];
        public string SpendDate { get; set; } = string.Empty;
        public decimal SpendAmount { get; set; }
        public decimal LastBalance { get; set; }
        public string LastCurrency { get; set; } = string.Empty;
    }
}
