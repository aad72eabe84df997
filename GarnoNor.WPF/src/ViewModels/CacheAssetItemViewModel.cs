/*
 * Mirrors one cache entry snapshot for display. Apply copies every field from an
 * AssetCacheSnapshot. The derived ProgressPercent and StatusTitle are re-announced whenever status
 * or byte counts change, whether the change comes through Apply or through the generated property
 * setters.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarnoNor.Infrastructure.Media;

namespace GarnoNor.WPF.ViewModels;

public partial class CacheAssetItemViewModel : ObservableObject
{
    public string Key { get; private set; } = string.Empty;
    public string Title { get; private set; } = string.Empty;
    public string Bucket { get; private set; } = string.Empty;
    public string Url { get; private set; } = string.Empty;

    [ObservableProperty]
    private string status = "pending";
    [ObservableProperty]
    private long bytesReceived;
    [ObservableProperty]
    private long totalBytes;
    [ObservableProperty]
    private string? errorMessage;

    /// <summary>
    /// With no known total, only a completed entry shows 100 and any other status shows 0;
    /// otherwise the ratio is clamped, e.g. 750 of 1000 bytes gives 75.
    /// </summary>
    public int ProgressPercent =>
        TotalBytes <= 0
            ? Status == "completed" ? 100 : 0
            : (int)Math.Clamp(BytesReceived * 100 / TotalBytes, 0, 100);

    public string StatusTitle => Status switch
    {
        "downloading" => "در حال آماده‌سازی",
        "completed" => "آماده مشاهده",
        "failed" => "خطا در کش",
        _ => "در صف کش"
    };

    public void Apply(AssetCacheSnapshot item)
    {
        // Key, Title, Bucket and Url are plain properties, so their notifications are raised by
        // hand below.
        Key = item.Key;
        Title = item.Title;
        Bucket = item.Bucket;
        Url = item.Url;
        BytesReceived = item.BytesReceived;
        TotalBytes = item.TotalBytes;
        Status = item.Status;
        ErrorMessage = item.ErrorMessage;
        OnPropertyChanged(nameof(Key));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Bucket));
        OnPropertyChanged(nameof(Url));
        // Generated setters notify only when a value actually changes, so the derived values are
        // re-announced here unconditionally.
        NotifyState();
    }

    private void NotifyState()
    {
        OnPropertyChanged(nameof(StatusTitle));
        OnPropertyChanged(nameof(ProgressPercent));
    }

    partial void OnBytesReceivedChanged(long value) => OnPropertyChanged(nameof(ProgressPercent));

    partial void OnTotalBytesChanged(long value) => OnPropertyChanged(nameof(ProgressPercent));

    partial void OnStatusChanged(string value) => NotifyState();
}
