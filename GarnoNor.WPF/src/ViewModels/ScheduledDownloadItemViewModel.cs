/*
 * Presents one scheduled section download. Apply copies a ScheduledDownloadPlan into read-only
 * properties and then raises a change notification for each displayed value, including the derived
 * ones. Counts and the start and end times are rendered with Persian digits, and the times use the
 * Persian calendar and the local time zone.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarnoNor.WPF.Services;
using System.Globalization;

namespace GarnoNor.WPF.ViewModels;

/// <summary>
/// Derives from ObservableObject without generated properties, so nothing notifies until Apply
/// runs.
/// </summary>
public class ScheduledDownloadItemViewModel : ObservableObject
{
    public string Id { get; private set; } = string.Empty;
    public string SectionTitle { get; private set; } = string.Empty;
    public string CourseTitle { get; private set; } = string.Empty;
    public string Status { get; private set; } = "pending";
    public string Message { get; private set; } = string.Empty;
    public string? CurrentFileTitle { get; private set; }
    public int TotalFiles { get; private set; }
    public int CompletedFiles { get; private set; }
    public int FailedFiles { get; private set; }
    public string StartTitle { get; private set; } = string.Empty;
    public string EndTitle { get; private set; } = string.Empty;
    /// <summary>
    /// Integer division rounds down, e.g. 2 of 3 files gives 66; a zero or negative total gives 0.
    /// </summary>
    public int ProgressPercent => TotalFiles <= 0 ? 0 : Math.Clamp(CompletedFiles * 100 / TotalFiles, 0, 100);
    public string StatusTitle => Status switch { "running" => "در حال اجرا", "completed" => "کامل شد", "expired" => "بازه پایان یافت", "failed" => "پایان با خطا", "canceled" => "غیرفعال شد", _ => "در انتظار شروع" };
    public string CountTitle => $"{ToPersian(CompletedFiles)} از {ToPersian(TotalFiles)} فایل";
    /// <summary>
    /// A non-positive failure count shows a fixed Persian label instead of a number.
    /// </summary>
    public string FailedTitle => FailedFiles <= 0 ? "بدون خطا" : $"{ToPersian(FailedFiles)} خطا";
    private static readonly PersianCalendar Calendar = new();

    public void Apply(ScheduledDownloadPlan plan)
    {
        Id = plan.Id;
        SectionTitle = plan.SectionTitle;
        CourseTitle = plan.CourseTitle;
        Status = plan.Status;
        Message = plan.Message;
        CurrentFileTitle = plan.CurrentFileTitle;
        TotalFiles = plan.TotalFiles;
        CompletedFiles = plan.CompletedFiles;
        FailedFiles = plan.FailedFiles;
        // Start and end are turned into text once per Apply, so the view shows whatever local time
        // was in effect at that call.
        StartTitle = FormatDateTime(plan.StartAt);
        EndTitle = FormatDateTime(plan.EndAt);
        OnPropertyChanged(nameof(Id));
        OnPropertyChanged(nameof(SectionTitle));
        OnPropertyChanged(nameof(CourseTitle));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusTitle));
        OnPropertyChanged(nameof(Message));
        OnPropertyChanged(nameof(CurrentFileTitle));
        OnPropertyChanged(nameof(TotalFiles));
        OnPropertyChanged(nameof(CompletedFiles));
        OnPropertyChanged(nameof(FailedFiles));
        OnPropertyChanged(nameof(ProgressPercent));
        OnPropertyChanged(nameof(CountTitle));
        OnPropertyChanged(nameof(FailedTitle));
        OnPropertyChanged(nameof(StartTitle));
        OnPropertyChanged(nameof(EndTitle));
    }

    private static string FormatDateTime(DateTimeOffset value)
    {
        // Converts to the machine's local zone before taking calendar parts. The year is padded to
        // four digits and the month and day to two, giving a yyyy/MM/dd HH:mm shape before the
        // digits are replaced.
        var local = value.LocalDateTime;
        return ToPersian($"{Calendar.GetYear(local):0000}/{Calendar.GetMonth(local):00}/{Calendar.GetDayOfMonth(local):00} {local:HH:mm}");
    }

    /// <summary>
    /// The invariant culture guarantees ASCII digits for the replacement below; a minus sign passes
    /// through unchanged.
    /// </summary>
    private static string ToPersian(int value) => ToPersian(value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Each ASCII digit maps to its Persian counterpart; separators such as '/' and ':' are left as
    /// they are.
    /// </summary>
    private static string ToPersian(string value) => value
        .Replace('0', '۰').Replace('1', '۱').Replace('2', '۲').Replace('3', '۳').Replace('4', '۴')
        .Replace('5', '۵').Replace('6', '۶').Replace('7', '۷').Replace('8', '۸').Replace('9', '۹');
}
