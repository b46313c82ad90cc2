/*
 * Countdown, stopwatch and reminders. The buttons call TimerService and ReminderService directly;
 * the view model mirrors their state for the bindings.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using WinIsland.Models;

namespace WinIsland.Panes;

/// <summary>
/// 计时与提醒：倒计时、秒表和提醒列表。
/// </summary>
public partial class TimerView : UserControl
{
    /// <summary>
    /// The buttons act on the shared App.Services.Timers and App.Services.Reminders instances and
    /// return nothing; the view model takes the new state from those services.
    /// </summary>
    public TimerView()
    {
        InitializeComponent();
    }

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their minute count as a string Tag, so a Tag of "10" starts a
        // ten-minute countdown; a missing or non-integer Tag does nothing.
        if (sender is FrameworkElement { Tag: string tag } && int.TryParse(tag, out var minutes))
            App.Services.Timers.StartCountdown(TimeSpan.FromMinutes(minutes));
    }

    private void CountdownToggle_Click(object sender, RoutedEventArgs e)
    {
        var timers = App.Services.Timers;
        // The toggle has three outcomes, checked in this order: with no active countdown it starts
        // a default five minutes, a paused countdown resumes, and a running one pauses.
        if (!timers.CountdownActive) timers.StartCountdown(TimeSpan.FromMinutes(5));
        else if (timers.CountdownPaused) timers.ResumeCountdown();
        else timers.PauseCountdown();
    }

    private void AddMinute_Click(object sender, RoutedEventArgs e) => App.Services.Timers.AddMinute();

    private void Stop_Click(object sender, RoutedEventArgs e) => App.Services.Timers.StopCountdown();

    private void StopwatchToggle_Click(object sender, RoutedEventArgs e)
    {
        var timers = App.Services.Timers;
        if (timers.StopwatchRunning) timers.PauseStopwatch();
        else timers.StartStopwatch();
    }

    private void StopwatchReset_Click(object sender, RoutedEventArgs e) => App.Services.Timers.ResetStopwatch();

    private void AddReminder_Click(object sender, RoutedEventArgs e)
    {
        // Parsing follows the current culture, so the decimal separator is the user's own; "1.5"
        // under a culture with a dot gives a reminder 90 seconds out, and zero is accepted.
        // Unparsable or negative input returns early and leaves both boxes untouched.
        if (!double.TryParse(ReminderMinutesBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var minutes) || minutes < 0) return;
        // The combo's items must follow the enum order None, Daily, Weekdays, Weekly; with no
        // selection SelectedIndex is -1 and is raised to 0, which is None.
        var repeat = (ReminderRepeat)Math.Max(ReminderRepeatBox.SelectedIndex, 0);
        App.Services.Reminders.AddAfter(TimeSpan.FromMinutes(minutes), ReminderTitleBox.Text, repeat);
        // Only the title is cleared, so the same minute count can be reused for the next reminder.
        ReminderTitleBox.Clear();
    }

    private void DismissReminder_Click(object sender, RoutedEventArgs e)
    {
        // The dismiss button sits inside a reminder row, so its DataContext is that ReminderItem;
        // the service is told only the Id.
        if (sender is FrameworkElement { DataContext: ReminderItem item })
            App.Services.Reminders.Dismiss(item.Id);
    }
}
