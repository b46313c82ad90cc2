/*
 * Polls GetSystemPowerStatus every five seconds, keeps the last reading in fields and turns it
 * into display text and events. Each Poll compares the new percentage, AC, charging and battery
 * values with the stored ones to decide whether Updated fires. It raises AcChanged when the AC
 * state flips and LowBattery once per tier while discharging. The first poll, run synchronously by
 * Start, only seeds state for the edge events.
 */
using System.Windows.Threading;
using WinIsland.Interop;

namespace WinIsland.Services;

public sealed class PowerService : IDisposable
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Suppresses AcChanged and LowBattery on the first reading, so starting the app on battery at
    /// 15% is not reported as an unplug or a fresh drop.
    /// </summary>
    private bool _firstPoll = true;
    private int _percent = 100;
    private bool _hasBattery;
    private bool _onAc;
    private bool _isCharging;
    /// <summary>
    /// One flag per threshold; both clear whenever AC is present or no battery is found.
    /// </summary>
    private bool _low20Notified;
    private bool _low10Notified;
    private int _lastPercent = 100;

    public int Percent => _percent;
    public string StateText { get; private set; } = "已接通电源";
    public string TimeText { get; private set; } = string.Empty;
    public bool IsCharging => _isCharging;
    public bool HasBattery => _hasBattery;

    public event Action? Updated;
    public event Action<bool>? AcChanged; // true: 接入电源, false: 拔出电源

    /// <summary>电量降至 20% 及以下且未接入电源时触发, 参数为当前电量百分比.</summary>
    public event Action<int>? LowBattery;

    public void Start()
    {
        Poll();
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    private void Poll()
    {
        if (!Native.GetSystemPowerStatus(out var status)) return;
        var percent = status.BatteryLifePercent == 255 ? 100 : status.BatteryLifePercent;
        var onAc = status.ACLineStatus == 1;
        // BatteryFlag 128 或电量 255 通常代表笔记本没电池或台式机
        var hasBattery = status.BatteryFlag != 128 && status.BatteryLifePercent != 255;
        // Holds the AC state from the previous poll and is used below to detect plug and unplug
        // edges.
        var wasOnAc = _onAc;
        // 笔记本接入 AC 电源时 BatteryFlag 常会保留瞬间的 discharging 位直到下一轮
        // Windows 更新标志, 这里把 "AC 在线" 视为充电的充分条件之一, 配合未充满
        // 判定避免芯片一瞬间的过期状态把充电动画闪成放电.
        var charging = (status.BatteryFlag & 8) != 0 || (onAc && hasBattery && percent < 100);
        // 只有电量 / 电源 / 充电 / 电池等状态真正变化时
        // 才触发刷新, 避免几乎每轮都强抢展开动画导致灵动岛频繁闪烁.
        var visualChanged = _firstPoll ||
                            percent != _percent ||
                            onAc != _onAc ||
                            charging != _isCharging ||
                            hasBattery != _hasBattery;

        _hasBattery = hasBattery;
        _onAc = onAc;
        _isCharging = charging;
        _percent = percent;

        if (hasBattery)
        {
            StateText = charging ? (percent >= 100 ? "已充满" : "正在充电") :
                onAc ? "已接通电源" : "使用电池";
            // BatteryLifeTime is in seconds, and 0 or -1 gives no time text. Example: 5400 seconds
            // shows 1 hour 30 minutes.
            if (!onAc && status.BatteryLifeTime > 0 && status.BatteryLifeTime != -1)
            {
                var time = TimeSpan.FromSeconds(status.BatteryLifeTime);
                TimeText = $"约 {time.Hours} 小时 {time.Minutes} 分钟";
            }
            else
            {
                TimeText = string.Empty;
            }
        }
        else
        {
            StateText = "台式机电源";
            TimeText = string.Empty;
        }

        if (!_firstPoll && onAc != wasOnAc)
            AcChanged?.Invoke(onAc);

        if (_firstPoll && !onAc && hasBattery)
        {
            _low20Notified = percent <= 20;
            _low10Notified = percent <= 10;
        }

        // 未插电时若电量低于阈值则提示一次 (每段放电周期每档至多一次)
        if (!_firstPoll && !onAc && hasBattery)
        {
            // The 10% tier is checked first, so a reading at or below 10 takes that tier. Example:
            // discharging from 21 to 20 fires LowBattery(20) once, falling to 10 fires
            // LowBattery(10) once, and polls in between fire nothing.
            if (percent <= 10 && !_low10Notified)
            {
                _low10Notified = true;
                LowBattery?.Invoke(percent);
            }
            else if (percent <= 20 && !_low20Notified)
            {
                _low20Notified = true;
                LowBattery?.Invoke(percent);
            }
        }

        // 重新插电时复位, 以便下一轮放电可以再次提示
        if (onAc || !hasBattery)
        {
            _low20Notified = false;
            _low10Notified = false;
        }

        // Updated fires only on a visible change, so a steady state raises nothing between polls.
        if (visualChanged || _firstPoll)
            Updated?.Invoke();

        _lastPercent = percent;
        _firstPoll = false;
    }

    public void Dispose() => _timer.Stop();
}
