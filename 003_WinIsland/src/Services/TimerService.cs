/*
 * Drives a countdown and a stopwatch from one 100 ms dispatcher timer, raising Updated after each
 * change or tick and CountdownCompleted once when the countdown reaches zero. The countdown is
 * kept as a wall-clock deadline; pausing turns it into a stored remaining time, and resuming turns
 * that back into a deadline. The stopwatch adds each paused segment to a base value. Start methods
 * start the timer, and the pause, stop and tick paths stop it when neither a running countdown nor
 * the stopwatch needs it.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;

namespace WinIsland.Services;

public sealed class TimerService : IDisposable
{
    private readonly DispatcherTimer _timer = new()
    {
        // 100ms 档位足够驱动秒读数（MM:SS）和环形进度动画。
        Interval = TimeSpan.FromMilliseconds(100)
    };

    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Time from earlier stopwatch runs; running 10 s, pausing, then running 5 s more gives
    /// StopwatchElapsed 15 s.
    /// </summary>
    private TimeSpan _stopwatchBase = TimeSpan.Zero;
    /// <summary>
    /// Meaningful only while the countdown runs; each tick takes remaining time as deadline minus
    /// now, so late ticks do not add drift.
    /// </summary>
    private DateTime _deadline;
    /// <summary>
    /// Remaining time captured at pause, from which ResumeCountdown builds a new deadline.
    /// </summary>
    private TimeSpan _pausedRemaining;
    /// <summary>
    /// Ensures CountdownCompleted fires once per countdown; StartCountdown and StopCountdown clear
    /// it.
    /// </summary>
    private bool _completed;

    public bool CountdownActive { get; private set; }
    public bool CountdownPaused { get; private set; }
    public string CountdownLabel { get; private set; } = "计时";
    public TimeSpan CountdownTotal { get; private set; }
    public TimeSpan CountdownRemaining { get; private set; }
    /// <summary>
    /// With 5 minutes total and 2 minutes left, progress is 0.4; a zero total gives 0 instead of
    /// dividing by zero.
    /// </summary>
    public double CountdownProgress => CountdownTotal.TotalSeconds <= 0
        ? 0
        : Math.Clamp(CountdownRemaining.TotalSeconds / CountdownTotal.TotalSeconds, 0, 1);

    public bool StopwatchRunning => _stopwatch.IsRunning;
    public TimeSpan StopwatchElapsed => _stopwatchBase + (_stopwatch.IsRunning ? _stopwatch.Elapsed : TimeSpan.Zero);

    public event Action? Updated;
    public event Action? CountdownCompleted;

    public TimerService()
    {
        _timer.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        // 计时器仅由秒表与倒计时的启动/暂停/重置按需驱动；
        // Tick 内会在秒表与倒计时都未激活时自动 Stop。
    }

    public void StartCountdown(TimeSpan total, string label = "计时")
    {
        // Zero or negative durations are ignored and leave any current countdown untouched.
        if (total <= TimeSpan.Zero) return;
        CountdownTotal = total;
        CountdownRemaining = total;
        CountdownLabel = string.IsNullOrWhiteSpace(label) ? "计时" : label;
        CountdownActive = true;
        CountdownPaused = false;
        _completed = false;
        _deadline = DateTime.Now + total;
        _timer.Start();
        Updated?.Invoke();
    }

    public void PauseCountdown()
    {
        if (!CountdownActive || CountdownPaused) return;
        _pausedRemaining = CountdownRemaining;
        CountdownPaused = true;
        if (!StopwatchRunning) _timer.Stop();
        Updated?.Invoke();
    }

    public void ResumeCountdown()
    {
        if (!CountdownActive || !CountdownPaused) return;
        // Paused with 90 s left, resuming sets the deadline to now plus 90 s; CountdownRemaining
        // keeps the paused value until the next tick.
        _deadline = DateTime.Now + _pausedRemaining;
        CountdownPaused = false;
        _timer.Start();
        Updated?.Invoke();
    }

    public void StopCountdown()
    {
        CountdownActive = false;
        CountdownPaused = false;
        CountdownRemaining = TimeSpan.Zero;
        CountdownTotal = TimeSpan.Zero;
        _completed = false;
        if (!StopwatchRunning) _timer.Stop();
        Updated?.Invoke();
    }

    /// <summary>
    /// 计时进行中再續 1 分钟：更新总时长与剩余时间，维持原有的百分比进度显示。
    /// </summary>
    public void AddMinute()
    {
        if (!CountdownActive)
        {
            // With no active countdown, this starts a fresh one-minute countdown that keeps the
            // current label.
            StartCountdown(TimeSpan.FromMinutes(1), CountdownLabel);
            return;
        }
        var delta = TimeSpan.FromMinutes(1);
        // With 5 minutes total and 2 left, this gives 6 and 3, so progress moves from 0.4 to 0.5.
        CountdownTotal += delta;
        CountdownRemaining += delta;
        // A paused countdown stores the extra minute in the saved remaining time; a running one
        // moves its deadline.
        if (CountdownPaused) _pausedRemaining += delta;
        else _deadline += delta;
        Updated?.Invoke();
    }

    private void Tick()
    {
        if (CountdownActive && !CountdownPaused)
        {
            var remaining = _deadline - DateTime.Now;
            // Reaching zero ends the countdown, but Updated is still raised below so the display
            // shows zero.
            if (remaining <= TimeSpan.Zero)
            {
                CountdownRemaining = TimeSpan.Zero;
                CountdownActive = false;
                CountdownPaused = false;
                if (!StopwatchRunning) _timer.Stop();
                if (!_completed)
                {
                    _completed = true;
                    CountdownCompleted?.Invoke();
                }
            }
            else
            {
                CountdownRemaining = remaining;
            }
        }

        // 倒计时结束且秒表未运行时主动停掉定时器，避免空闲期间空转。
        if (!CountdownActive && !StopwatchRunning) _timer.Stop();

        Updated?.Invoke();
    }

    public void StartStopwatch()
    {
        if (_stopwatch.IsRunning) return;
        // Restart begins a fresh segment; earlier runs are already held in _stopwatchBase.
        _stopwatch.Restart();
        _timer.Start();
        Updated?.Invoke();
    }

    public void PauseStopwatch()
    {
        if (!_stopwatch.IsRunning) return;
        // The finished segment is added to the base before the stopwatch is reset, so the total
        // survives the pause.
        _stopwatchBase += _stopwatch.Elapsed;
        _stopwatch.Reset();
        if (!CountdownActive) _timer.Stop();
        Updated?.Invoke();
    }

    public void ResetStopwatch()
    {
        // Reset also stops a running stopwatch, so this clears both the running segment and the
        // saved total.
        _stopwatch.Reset();
        _stopwatchBase = TimeSpan.Zero;
        if (!CountdownActive) _timer.Stop();
        Updated?.Invoke();
    }

    public void Dispose() => _timer.Stop();
}
