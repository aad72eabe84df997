/*
 * Wraps a CourseFile as a list row for the WPF views, adding bookmark, download and live-thumbnail
 * state as observable fields. Read-only properties such as CanStartDownload, DownloadTitle and
 * ShowLiveThumbnailReady are computed from those fields. The partial change hooks raise
 * PropertyChanged for them so bindings refresh. File-type checks ignore case and choose the icon,
 * the open label and whether a quality selector shows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarnoNor.Core.Models;

namespace GarnoNor.WPF.ViewModels;

public partial class CourseFileItem : ObservableObject
{
    public CourseFileItem(CourseFile file, bool isBookmarked)
    {
        File = file;
        this.isBookmarked = isBookmarked;
        // Setting the backing field rather than the generated property starts at 1080p without
        // raising a change notification during construction.
        selectedQuality = "1080p";
        Qualities = ["480p", "720p", "1080p"];
    }

    public CourseFile File { get; }
    public bool IsSearchMatch { get; init; }
    public IReadOnlyList<string> Qualities { get; }
    public bool CanDownload { get; init; }
    /// <summary>
    /// A download can start only when allowed and the file is neither downloaded nor in progress.
    /// </summary>
    public bool CanStartDownload => CanDownload && !IsDownloaded && !IsDownloading;
    public bool CanDeleteDownload => IsDownloaded && !IsDownloading;
    /// <summary>
    /// Downloaded takes priority over downloading. With DownloadProgressPercent at 42 during a
    /// download, the title reads "42%".
    /// </summary>
    public string DownloadTitle => IsDownloaded ? "دانلود شده" : IsDownloading ? $"{DownloadProgressPercent}%" : "دانلود";
    public bool IsText => string.Equals(File.FileType, "text", StringComparison.OrdinalIgnoreCase);
    public bool IsAudio => string.Equals(File.FileType, "audio", StringComparison.OrdinalIgnoreCase);
    public bool IsVideo => string.Equals(File.FileType, "video", StringComparison.OrdinalIgnoreCase);
    public bool ShowQualitySelector => CanDownload && IsVideo;
    /// <summary>
    /// Text and audio have their own glyphs, and every other file type, including unknown ones,
    /// gets the third.
    /// </summary>
    public string FileIcon => IsText ? "\uE8A5" : IsAudio ? "\uE767" : "\uE768";
    public string OpenTitle => IsText ? "باز کردن" : "پخش";
    public bool ShowLiveThumbnailReady => HasLiveThumbnail && !IsLiveThumbnailGenerating;
    public string LiveThumbnailTooltip => IsLiveThumbnailGenerating
        ? "در حال ساخت تامیل زنده"
        : "تامیل زنده ساخته شده است؛ برای ساخت مجدد کلیک کنید";

    [ObservableProperty]
    private bool isBookmarked;
    [ObservableProperty]
    private bool isDownloaded;
    [ObservableProperty]
    private bool isDownloading;
    [ObservableProperty]
    private bool hasLiveThumbnail;
    [ObservableProperty]
    private bool isLiveThumbnailGenerating;
    [ObservableProperty]
    private int liveThumbnailProgressPercent;
    [ObservableProperty]
    private int downloadProgressPercent;
    [ObservableProperty]
    private string selectedQuality;

    /// <summary>
    /// Computed properties get no generated notifications, so each hook re-raises those that read
    /// the changed field. A new computed property must be added here too.
    /// </summary>
    partial void OnIsDownloadedChanged(bool value)
    {
        OnPropertyChanged(nameof(DownloadTitle));
        OnPropertyChanged(nameof(CanStartDownload));
        OnPropertyChanged(nameof(CanDeleteDownload));
    }

    partial void OnIsDownloadingChanged(bool value)
    {
        OnPropertyChanged(nameof(DownloadTitle));
        OnPropertyChanged(nameof(CanStartDownload));
        OnPropertyChanged(nameof(CanDeleteDownload));
    }

    partial void OnHasLiveThumbnailChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLiveThumbnailReady));
        OnPropertyChanged(nameof(LiveThumbnailTooltip));
    }

    partial void OnIsLiveThumbnailGeneratingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLiveThumbnailReady));
        OnPropertyChanged(nameof(LiveThumbnailTooltip));
    }

    /// <summary>
    /// Only DownloadTitle reads the percent, so only it is re-raised.
    /// </summary>
    partial void OnDownloadProgressPercentChanged(int value)
    {
        OnPropertyChanged(nameof(DownloadTitle));
    }
}
