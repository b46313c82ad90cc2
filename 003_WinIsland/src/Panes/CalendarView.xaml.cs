/*
 * Builds a 42-cell, Monday-first grid for the month in _month; the previous, next and today
 * buttons move that month and rebuild the whole list.
 */
using System.Windows;
using System.Windows.Controls;
using WinIsland.Models;

namespace WinIsland.Panes;

/// <summary>
/// 日历面板：按周一到周日排列的月视图，可翻月。
/// </summary>
public partial class CalendarView : UserControl
{
    /// <summary>
    /// Always the first day of a month, which the leading-day arithmetic relies on.
    /// </summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    public CalendarView()
    {
        InitializeComponent();
        Loaded += (_, _) => Build();
    }

    private void Build()
    {
        MonthText.Text = $"{_month:yyyy年M月}";
        TodayBadge.Visibility = _month.Year == DateTime.Today.Year && _month.Month == DateTime.Today.Month
            ? Visibility.Visible
            : Visibility.Collapsed;

        var days = new List<CalendarDay>(42);
        // 周一为起点；网格固定 6 行，保证每月面板高度一致，避免切月时窗口抖动。
        int leading = ((int)_month.DayOfWeek + 6) % 7;
        var start = _month.AddDays(-leading);
        for (int i = 0; i < 42; i++)
        {
            var date = start.AddDays(i);
            // Year is compared along with month, so cells spilling into a neighbouring year aren't
            // flagged as current.
            days.Add(new CalendarDay
            {
                Date = date,
                Day = date.Day,
                IsCurrentMonth = date.Month == _month.Month && date.Year == _month.Year,
                IsToday = date.Date == DateTime.Today,
            });
        }
        Days.ItemsSource = days;
    }

    private void Previous_Click(object sender, RoutedEventArgs e) { _month = _month.AddMonths(-1); Build(); }
    private void Next_Click(object sender, RoutedEventArgs e) { _month = _month.AddMonths(1); Build(); }
    private void Today_Click(object sender, RoutedEventArgs e)
    {
        _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Build();
    }
}
