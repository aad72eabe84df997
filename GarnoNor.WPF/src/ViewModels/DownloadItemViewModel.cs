/*
 * Holds one lesson download's display state. Apply loads a stored DownloadedLesson, and
 * ApplyProgress updates bytes, speed and remaining time from a DownloadProgress report. The Status
 * string drives the flags and Persian label that a view binds to. Changes to Status, BytesReceived
 * or TotalBytes raise notifications for the properties computed from them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarnoNor.Core.Models;

namespace GarnoNor.WPF.ViewModels;

public partial class DownloadItemViewModel : ObservableObject
{
    public long LessonId { get; private set; }
    public long CourseId { get; private set; }
    public string Title { get; private set; } = string.Empty;
    public string CourseTitle { get; private set; } = string.Empty;
    public string FileType { get; private set; } = "video";
    public string Quality { get; private set; } = string.Empty;
    public string? ThumbnailPath { get; private set; }

    [ObservableProperty]
    private string status = "pending";
    [ObservableProperty]
    private long bytesReceived;
    [ObservableProperty]
    private long totalBytes;
    [ObservableProperty]
    private double speedBytesPerSecond;
    [ObservableProperty]
    private TimeSpan? estimatedRemaining;
    [ObservableProperty]
    private string? errorMessage;

    /// <summary>
    /// Unlike the cache item, an unknown total shows 0 even for a completed download; 300 of 1200
    /// bytes gives 25.
    /// </summary>
    public int ProgressPercent =>
        TotalBytes <= 0
            ? 0
            : (int)Math.Clamp(BytesReceived * 100 / TotalBytes, 0, 100);

    public bool IsDownloading => Status == "downloading";
    /// <summary>
    /// Pending counts as resumable alongside paused and failed.
    /// </summary>
    public bool CanResume => Status is "paused" or "failed" or "pending";
    public bool IsComplete => Status == "completed";
    /// <summary>
    /// The comparison ignores case, so "Audio" also selects the audio labels; every other file type
    /// gets the video labels.
    /// </summary>
    public bool IsAudio => string.Equals(FileType, "audio", StringComparison.OrdinalIgnoreCase);
    public string TypeTitle => IsAudio ? "صوتی" : "ویدیویی";
    public string QualityTitle => IsAudio ? "صوتی" : Quality;
    public string StatusTitle => Status switch
    {
        "downloading" => "در حال دانلود",
        "paused" => "متوقف‌شده",
        "completed" => "آماده پخش آفلاین",
        "failed" => "خطا در دانلود",
        _ => "در صف دانلود"
    };

    /// <summary>
    /// The plain properties are copied first, then the observable ones, whose setters fire their
    /// own change events; the remaining display properties are announced by hand at the end.
    /// </summary>
    public void Apply(DownloadedLesson item)
    {
        LessonId = item.LessonId;
        CourseId = item.CourseId;
        Title = item.Title;
        CourseTitle = item.CourseTitle;
        FileType = item.FileType;
        Quality = item.Quality;
        ThumbnailPath = item.ThumbnailPath;
        BytesReceived = item.BytesReceived;
        TotalBytes = item.TotalBytes;
        Status = item.Status;
        ErrorMessage = item.ErrorMessage;
        NotifyState();
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(CourseTitle));
        OnPropertyChanged(nameof(FileType));
        OnPropertyChanged(nameof(IsAudio));
        OnPropertyChanged(nameof(TypeTitle));
        OnPropertyChanged(nameof(QualityTitle));
        OnPropertyChanged(nameof(Quality));
        OnPropertyChanged(nameof(ThumbnailPath));
    }

    public void ApplyProgress(DownloadProgress progress)
    {
        BytesReceived = progress.BytesReceived;
        TotalBytes = progress.TotalBytes;
        SpeedBytesPerSecond = progress.SpeedBytesPerSecond;
        EstimatedRemaining = progress.EstimatedRemaining;
        // Completion is inferred only from a zero remaining time; a null estimate counts as still
        // downloading. Any progress report replaces a paused or failed status with downloading.
        Status = progress.EstimatedRemaining == TimeSpan.Zero ? "completed" : "downloading";
        // Called again here because the Status setter stays silent when the value is unchanged.
        NotifyState();
    }

    private void NotifyState()
    {
        OnPropertyChanged(nameof(IsDownloading));
        OnPropertyChanged(nameof(CanResume));
        OnPropertyChanged(nameof(IsComplete));
        OnPropertyChanged(nameof(StatusTitle));
    }

    partial void OnBytesReceivedChanged(long value) => OnPropertyChanged(nameof(ProgressPercent));

    partial void OnTotalBytesChanged(long value) => OnPropertyChanged(nameof(ProgressPercent));

    partial void OnStatusChanged(string value) => NotifyState();
}
