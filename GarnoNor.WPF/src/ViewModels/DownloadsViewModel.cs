/*
 * Backs a downloads page that lists downloaded lessons twenty at a time, cached image and
 * intro-video assets, and up to 50 scheduled download plans. LoadAsync subscribes to change events
 * from the download service, the asset cache and the scheduled-download service, then loads all
 * three lists; Dispose removes the same handlers. Each download refresh rebuilds Items, recomputes
 * on-disk size and recomputes paging, which copies the current page slice into PagedItems. Event
 * handlers marshal their updates onto the WPF dispatcher so the bound collections change on the UI
 * thread. Pause, resume and delete commands call the download service and then reload the list.
 */
using System.IO;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.Infrastructure.Media;
using GarnoNor.WPF.Services;

namespace GarnoNor.WPF.ViewModels;

public partial class DownloadsViewModel : PageViewModel
{
    private readonly IDownloadService _downloads;
    private readonly ScheduledDownloadService _scheduledDownloads;
    private readonly NavigationService _navigation;
    /// <summary>
    /// Rows per page; RefreshPaging uses it to count pages and RebuildPagedItems uses it to slice
    /// them.
    /// </summary>
    private const int PageSize = 20;

    [ObservableProperty] private long totalStorageBytes;
    [ObservableProperty] private bool hasCacheItems;
    [ObservableProperty] private bool hasScheduledItems;
    [ObservableProperty] private int currentPage = 1;
    [ObservableProperty] private int totalPages = 1;

    public DownloadsViewModel(
        IDownloadService downloads,
        ScheduledDownloadService scheduledDownloads,
        NavigationService navigation)
    {
        _downloads = downloads;
        _scheduledDownloads = scheduledDownloads;
        _navigation = navigation;
        Items = new ObservableCollection<DownloadItemViewModel>();
        PagedItems = new ObservableCollection<DownloadItemViewModel>();
        ImageCacheItems = new ObservableCollection<CacheAssetItemViewModel>();
        IntroVideoCacheItems = new ObservableCollection<CacheAssetItemViewModel>();
        ScheduledItems = new ObservableCollection<ScheduledDownloadItemViewModel>();
    }

    public override string Title => "دانلودها";
    public override string Description => "فایل\u200Cهای رمزنگاری\u200Cشده، آفلاین و کش محتوای آموزشی";
    public ObservableCollection<DownloadItemViewModel> Items { get; }
    public ObservableCollection<DownloadItemViewModel> PagedItems { get; }
    public ObservableCollection<CacheAssetItemViewModel> ImageCacheItems { get; }
    public ObservableCollection<CacheAssetItemViewModel> IntroVideoCacheItems { get; }
    public ObservableCollection<ScheduledDownloadItemViewModel> ScheduledItems { get; }
    public bool HasMultiplePages => TotalPages > 1;
    /// <summary>
    /// Formatted with N0 so page numbers get culture digit grouping; because it is computed,
    /// NotifyPagingState raises its change notice by hand.
    /// </summary>
    public string PageInfo => $"صفحه {CurrentPage:N0} از {TotalPages:N0}";

    public override async Task LoadAsync(object? parameter = null)
    {
        _downloads.DownloadsChanged += OnDownloadsChanged;
        _downloads.ProgressChanged += OnProgressChanged;
        AssetCacheService.Changed += OnAssetCacheChanged;
        _scheduledDownloads.Changed += OnScheduledDownloadsChanged;
        await RefreshAsync();
        await RefreshScheduledAsync();
        RefreshCacheItems();
    }

    public override void Dispose()
    {
        _downloads.DownloadsChanged -= OnDownloadsChanged;
        _downloads.ProgressChanged -= OnProgressChanged;
        AssetCacheService.Changed -= OnAssetCacheChanged;
        _scheduledDownloads.Changed -= OnScheduledDownloadsChanged;
    }

    /// <summary>
    /// Generated-setter hook: a page change slices the new page out of Items and refreshes the page
    /// text and Previous/Next availability.
    /// </summary>
    partial void OnCurrentPageChanged(int value)
    {
        RebuildPagedItems();
        NotifyPagingState();
    }

    /// <summary>
    /// A page-count change only affects labels and command availability; the slice itself is
    /// rebuilt by RefreshPaging or by a CurrentPage change.
    /// </summary>
    partial void OnTotalPagesChanged(int value)
    {
        NotifyPagingState();
    }

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async () =>
    {
        var downloads = await _downloads.GetDownloadsAsync();
        Items.Clear();
        foreach (var item in downloads)
        {
            var viewModel = new DownloadItemViewModel();
            viewModel.Apply(item);
            Items.Add(viewModel);
        }

        // Adds the size of each download's file and its key file; a path that no longer exists
        // counts as zero bytes.
        TotalStorageBytes = downloads.Sum(item =>
            (File.Exists(item.FilePath) ? new FileInfo(item.FilePath).Length : 0L) +
            (File.Exists(item.KeyFilePath) ? new FileInfo(item.KeyFilePath).Length : 0L));
        RefreshPaging();
    });

    [RelayCommand]
    private async Task RefreshScheduledAsync()
    {
        var plans = await _scheduledDownloads.GetPlansAsync();
        ScheduledItems.Clear();
        // Only the first 50 plans, in the order the service returns them, are shown.
        foreach (var plan in plans.Take(50))
        {
            var viewModel = new ScheduledDownloadItemViewModel();
            viewModel.Apply(plan);
            ScheduledItems.Add(viewModel);
        }

        HasScheduledItems = ScheduledItems.Count > 0;
    }

    [RelayCommand(CanExecute = nameof(CanGoPreviousPage))]
    private void PreviousPage()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoNextPage))]
    private void NextPage()
    {
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
        }
    }

    [RelayCommand]
    private Task RefreshCacheAsync() => RunAsync(() =>
    {
        AssetCacheService.RefreshKnownCache();
        RefreshCacheItems();
        return Task.CompletedTask;
    });

    private void RefreshCacheItems()
    {
        ImageCacheItems.Clear();
        IntroVideoCacheItems.Clear();
        // Keeps only the seven recognized buckets and caps the combined total at 60 before
        // splitting entries between the intro-video list and the image list.
        foreach (var item in AssetCacheService.GetItems().Where(item => IsSoftwareImage(item) || IsIntroVideo(item)).Take(60))
        {
            var viewModel = new CacheAssetItemViewModel();
            viewModel.Apply(item);
            (IsIntroVideo(item) ? IntroVideoCacheItems : ImageCacheItems).Add(viewModel);
        }
        HasCacheItems = ImageCacheItems.Count + IntroVideoCacheItems.Count > 0;
    }

    [RelayCommand]
    private async Task PauseAsync(DownloadItemViewModel item)
    {
        await _downloads.PauseDownloadAsync(item.LessonId);
        await Task.Delay(150);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task ResumeAsync(DownloadItemViewModel item)
    {
        try
        {
            // The Progress object has no handler, so this row's on-screen progress moves only
            // through OnProgressChanged; a failure is shown through ErrorMessage and the list is
            // reloaded either way.
            await DownloadRecoveryCoordinator.StartAsync(
                _downloads,
                new DownloadRequest(item.LessonId, item.CourseId, item.Quality, item.Title, item.CourseTitle, null, item.FileType),
                new Progress<DownloadProgress>(),
                CancellationToken.None);
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task DeleteAsync(DownloadItemViewModel item)
    {
        await _downloads.DeleteDownloadAsync(item.LessonId);
        await RefreshAsync();
    }

    /// <summary>
    /// Opens the video player for the downloaded lesson with a CourseFile built from the row's id,
    /// title and file type, plus its course id, course title and thumbnail path.
    /// </summary>
    [RelayCommand]
    private Task PlayAsync(DownloadItemViewModel item) => _navigation.NavigateAsync(
        PageKey.VideoPlayer,
        new VideoPlayerContext(new CourseFile
        {
            Id = item.LessonId,
            Title = item.Title,
            FileType = item.FileType
        }, item.CourseId, item.CourseTitle, string.Empty, Array.Empty<CourseFile>(), true, item.ThumbnailPath, null, false),
        true);

    /// <summary>
    /// async void because it is an event handler; the refresh runs on the UI dispatcher and is
    /// skipped when there is no running WPF application.
    /// </summary>
    private async void OnDownloadsChanged(object? sender, long lessonId)
    {
        if (System.Windows.Application.Current == null) return;
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () => await RefreshAsync());
    }

    private void OnProgressChanged(object? sender, DownloadProgressChangedEventArgs e)
    {
        if (System.Windows.Application.Current == null) return;
        // Updates only the matching row in place instead of reloading; progress for a lesson not
        // in Items is ignored.
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() => Items.FirstOrDefault(item => item.LessonId == e.LessonId)?.ApplyProgress(e.Progress));
    }

    private void OnAssetCacheChanged(object? sender, AssetCacheChangedEventArgs e)
    {
        // Snapshots from other buckets are dropped before anything is dispatched.
        if (!IsSoftwareImage(e.Snapshot) && !IsIntroVideo(e.Snapshot)) return;
        if (System.Windows.Application.Current == null) return;
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var collection = IsIntroVideo(e.Snapshot) ? IntroVideoCacheItems : ImageCacheItems;
            var otherCollection = IsIntroVideo(e.Snapshot) ? ImageCacheItems : IntroVideoCacheItems;
            // If a key moved between an image bucket and the intro-video bucket, its old row is
            // removed from the other list so it never appears twice.
            var oldItem = otherCollection.FirstOrDefault(item => item.Key == e.Snapshot.Key);
            if (oldItem != null) otherCollection.Remove(oldItem);
            var item = collection.FirstOrDefault(value => value.Key == e.Snapshot.Key);
            if (item == null)
            {
                item = new CacheAssetItemViewModel();
                // New entries go to the top; unlike RefreshCacheItems, this path has no 60-item
                // cap.
                collection.Insert(0, item);
            }

            item.Apply(e.Snapshot);
            HasCacheItems = ImageCacheItems.Count + IntroVideoCacheItems.Count > 0;
        });
    }

    private void OnScheduledDownloadsChanged(object? sender, EventArgs e)
    {
        if (System.Windows.Application.Current == null) return;
        System.Windows.Application.Current.Dispatcher.InvokeAsync(async () => await RefreshScheduledAsync());
    }

    private bool CanGoPreviousPage() => CurrentPage > 1;
    private bool CanGoNextPage() => CurrentPage < TotalPages;

    private void RefreshPaging()
    {
        // Example: 45 items give ceil(45 / 20.0) = 3 pages; zero items still give one page.
        var pageCount = Math.Max(1, (int)Math.Ceiling(Items.Count / (double)PageSize));
        TotalPages = pageCount;
        if (CurrentPage > pageCount)
        {
            // Assigning CurrentPage runs OnCurrentPageChanged, which rebuilds the slice and
            // notifies, so returning here avoids doing it twice. Example: on page 4 with 45 items,
            // the page drops to 3.
            CurrentPage = pageCount;
            return;
        }

        if (CurrentPage < 1)
        {
            CurrentPage = 1;
            return;
        }

        // Reached when the page number is unchanged, so the generated change hook does not fire
        // and the slice must be rebuilt here.
        RebuildPagedItems();
        NotifyPagingState();
    }

    private void RebuildPagedItems()
    {
        PagedItems.Clear();
        // Example: page 3 with 45 items skips 40 and takes the remaining 5.
        foreach (var item in Items.Skip((CurrentPage - 1) * PageSize).Take(PageSize))
        {
            PagedItems.Add(item);
        }
    }

    private void NotifyPagingState()
    {
        OnPropertyChanged(nameof(PageInfo));
        OnPropertyChanged(nameof(HasMultiplePages));
        // Re-evaluates CanGoPreviousPage and CanGoNextPage so bound buttons enable or disable.
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Bucket names decide which list a cache entry belongs to; intro-videos is the only video
    /// bucket shown.
    /// </summary>
    private static bool IsIntroVideo(AssetCacheSnapshot item) => item.Bucket == "intro-videos";

    private static bool IsSoftwareImage(AssetCacheSnapshot item) => item.Bucket is
        "course-images" or
        "article-images" or
        "rich-images" or
        "intro-posters" or
        "section-images" or
        "hero-images";
}
