/*
 * Collects a start and end moment for a scheduled download through Persian-calendar combo boxes.
 * The constructor fills the year, month, hour and minute boxes, then preselects a window that
 * starts ten minutes from now and lasts two hours. Changing a year or month rebuilds that side's
 * day list through RefreshDays. On confirm, each side is parsed into a local DateTimeOffset and
 * checked for order and for lying in the future. StartAt and EndAt are assigned only when every
 * check passes, just before DialogResult is set to true.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace GarnoNor.WPF.Views;

public partial class ScheduleDownloadWindow : Window
{
    /// <summary>
    /// Shared by every conversion, so the box values are Persian year, month and day numbers, not
    /// Gregorian ones.
    /// </summary>
    private readonly PersianCalendar calendar = new();

    public ScheduleDownloadWindow(string sectionTitle, int fileCount)
    {
        InitializeComponent();
        SummaryText.Text = $"برای بخش «{sectionTitle}»، {ToPersian(fileCount)} فایل قابل دانلود در بازه مشخص‌شده دریافت می‌شود.";
        // Must run before ApplyDateTime, because setting SelectedItem can only pick a value
        // already present in a box's ItemsSource.
        InitializeDateBoxes();
        var start = DateTime.Now.AddMinutes(10);
        var end = start.AddHours(2);
        ApplyDateTime(StartYearBox, StartMonthBox, StartDayBox, StartHourBox, StartMinuteBox, start);
        ApplyDateTime(EndYearBox, EndMonthBox, EndDayBox, EndHourBox, EndMinuteBox, end);
    }

    public DateTimeOffset StartAt { get; private set; }
    public DateTimeOffset EndAt { get; private set; }

    private void ConfirmClick(object sender, RoutedEventArgs e)
    {
        if (!TryParse(StartYearBox, StartMonthBox, StartDayBox, StartHourBox, StartMinuteBox, out var start))
        {
            ErrorText.Text = "تاریخ یا زمان شروع معتبر نیست.";
            return;
        }

        if (!TryParse(EndYearBox, EndMonthBox, EndDayBox, EndHourBox, EndMinuteBox, out var end))
        {
            ErrorText.Text = "تاریخ یا زمان پایان معتبر نیست.";
            return;
        }

        // Equal times are rejected too, so an accepted window always has a positive length.
        if (end <= start)
        {
            ErrorText.Text = "زمان پایان باید بعد از زمان شروع باشد.";
            return;
        }

        // Only the end is compared with now, so a start that is already past is accepted while the
        // end is still ahead.
        if (end <= DateTimeOffset.Now)
        {
            ErrorText.Text = "بازه دانلود نباید در گذشته باشد.";
            return;
        }

        StartAt = start;
        EndAt = end;
        DialogResult = true;
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void InitializeDateBoxes()
    {
        var currentYear = calendar.GetYear(DateTime.Now);
        // Offers the current Persian year and the next three, for example 1403 through 1406.
        var years = Enumerable.Range(currentYear, 4).ToList();

        StartYearBox.ItemsSource = years;
        EndYearBox.ItemsSource = years;
        StartMonthBox.ItemsSource = Enumerable.Range(1, 12).ToList();
        EndMonthBox.ItemsSource = Enumerable.Range(1, 12).ToList();
        StartHourBox.ItemsSource = Enumerable.Range(0, 24).ToList();
        EndHourBox.ItemsSource = Enumerable.Range(0, 24).ToList();
        StartMinuteBox.ItemsSource = Enumerable.Range(0, 60).ToList();
        EndMinuteBox.ItemsSource = Enumerable.Range(0, 60).ToList();

        StartYearBox.SelectionChanged += (_, _) => RefreshDays(StartYearBox, StartMonthBox, StartDayBox);
        StartMonthBox.SelectionChanged += (_, _) => RefreshDays(StartYearBox, StartMonthBox, StartDayBox);
        EndYearBox.SelectionChanged += (_, _) => RefreshDays(EndYearBox, EndMonthBox, EndDayBox);
        EndMonthBox.SelectionChanged += (_, _) => RefreshDays(EndYearBox, EndMonthBox, EndDayBox);
    }

    private void ApplyDateTime(
        System.Windows.Controls.ComboBox yearBox,
        System.Windows.Controls.ComboBox monthBox,
        System.Windows.Controls.ComboBox dayBox,
        System.Windows.Controls.ComboBox hourBox,
        System.Windows.Controls.ComboBox minuteBox,
        DateTime value)
    {
        yearBox.SelectedItem = calendar.GetYear(value);
        monthBox.SelectedItem = calendar.GetMonth(value);
        // Called directly so the day list matches the chosen month even when setting the year and
        // month raised no SelectionChanged event.
        RefreshDays(yearBox, monthBox, dayBox);
        dayBox.SelectedItem = calendar.GetDayOfMonth(value);
        hourBox.SelectedItem = value.Hour;
        minuteBox.SelectedItem = value.Minute;
    }

    private bool TryParse(
        System.Windows.Controls.ComboBox yearBox,
        System.Windows.Controls.ComboBox monthBox,
        System.Windows.Controls.ComboBox dayBox,
        System.Windows.Controls.ComboBox hourBox,
        System.Windows.Controls.ComboBox minuteBox,
        out DateTimeOffset value)
    {
        value = default;
        // Any side left without a selection fails here, which yields the matching start or end
        // error.
        if (yearBox.SelectedItem is not int year ||
            monthBox.SelectedItem is not int month ||
            dayBox.SelectedItem is not int day ||
            hourBox.SelectedItem is not int hour ||
            minuteBox.SelectedItem is not int minute)
        {
            return false;
        }

        try
        {
            if (hour is < 0 or > 23 || minute is < 0 or > 59)
            {
                return false;
            }

            // ToDateTime throws on an impossible date, such as day 30 of month 12 in a non-leap
            // year, and the catch turns that into false; the result has Unspecified kind, so
            // DateTimeOffset applies the local offset.
            var local = calendar.ToDateTime(year, month, day, hour, minute, 0, 0);
            value = new DateTimeOffset(local);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void RefreshDays(
        System.Windows.Controls.ComboBox yearBox,
        System.Windows.Controls.ComboBox monthBox,
        System.Windows.Controls.ComboBox dayBox)
    {
        // The fallbacks cover the moment during setup when the year or month box has no selection
        // yet.
        var year = yearBox.SelectedItem is int selectedYear ? selectedYear : calendar.GetYear(DateTime.Now);
        var month = monthBox.SelectedItem is int selectedMonth ? selectedMonth : 1;
        // Persian month lengths: months 1–6 have 31 days, 7–11 have 30, and month 12 has 29, or 30
        // in a leap year.
        var daysInMonth = month switch
        {
            >= 1 and <= 6 => 31,
            >= 7 and <= 11 => 30,
            12 => IsLeapYear(year) ? 30 : 29,
            _ => 31
        };
        var selectedDay = dayBox.SelectedItem is int day ? day : (int?)null;
        dayBox.ItemsSource = Enumerable.Range(1, daysInMonth).ToList();
        // A previously chosen day is kept only if it still fits; day 31 carried into month 7
        // resets to 1, not 30.
        dayBox.SelectedItem = selectedDay is > 0 && selectedDay <= daysInMonth ? selectedDay.Value : 1;
    }

    /// <summary>
    /// Years outside the calendar's supported range make IsLeapYear throw, and they are treated as
    /// non-leap.
    /// </summary>
    private bool IsLeapYear(int year)
    {
        try
        {
            return calendar.IsLeapYear(year);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps Persian digits to ASCII digits; null becomes an empty string.
    /// </summary>
    private static string NormalizeDigits(string value)
    {
        return (value ?? string.Empty)
            .Replace('۰', '0')
            .Replace('۱', '1')
            .Replace('۲', '2')
            .Replace('۳', '3')
            .Replace('۴', '4')
            .Replace('۵', '5')
            .Replace('۶', '6')
            .Replace('۷', '7')
            .Replace('۸', '8')
            .Replace('۹', '9');
    }

    /// <summary>
    /// Replaces each ASCII digit with its Persian digit for display.
    /// </summary>
    private static string ToPersian(string value)
    {
        return value
            .Replace('0', '۰')
            .Replace('1', '۱')
            .Replace('2', '۲')
            .Replace('3', '۳')
            .Replace('4', '۴')
            .Replace('5', '۵')
            .Replace('6', '۶')
            .Replace('7', '۷')
            .Replace('8', '۸')
            .Replace('9', '۹');
    }

    private static string ToPersian(int value)
    {
        // The invariant culture guarantees ASCII digits, which the string overload then replaces.
        return ToPersian(value.ToString(CultureInfo.InvariantCulture));
    }
}
