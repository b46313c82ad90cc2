/*
 * ReminderService.NextOccurrence moves a dismissed repeating reminder to its next time strictly
 * after "now", keeping the time of day.
 */
using WinIsland.Models;
using WinIsland.Services;

namespace WinIsland.Tests.Island;

public class ReminderScheduleTests
{
    [Theory]
    // 2030-01-07 is a Monday.
    [InlineData("2030-01-09 09:00", ReminderRepeat.Daily, "2030-01-08 10:00", "2030-01-09 09:00")]
    [InlineData("2030-01-07 09:00", ReminderRepeat.Daily, "2030-01-09 10:00", "2030-01-10 09:00")]
    [InlineData("2030-01-07 09:00", ReminderRepeat.Daily, "2030-01-10 09:00", "2030-01-11 09:00")]
    [InlineData("2030-01-11 09:00", ReminderRepeat.Weekdays, "2030-01-11 10:00", "2030-01-14 09:00")]
    [InlineData("2030-01-07 09:00", ReminderRepeat.Weekly, "2030-01-17 10:00", "2030-01-21 09:00")]
    public void NextOccurrence_FallsAfterNowOnTheRepeatRule(string target, ReminderRepeat repeat, string now, string expected)
    {
        Assert.Equal(DateTime.Parse(expected), ReminderService.NextOccurrence(DateTime.Parse(target), repeat, DateTime.Parse(now)));
    }
}
