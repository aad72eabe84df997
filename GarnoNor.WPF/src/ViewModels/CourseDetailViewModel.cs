/*
 * Drives the course page. LoadAsync shows the course from the content cache at once when a copy
 * exists and refreshes it in the background, or waits for a fresh copy when none does; ApplyAsync
 * turns each course into new section and file items with bookmark and download marks and swaps
 * them in. Commands sign the user in when needed, which reloads the course, then act on the
 * matching item from the refreshed list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.Core.Utilities;
using GarnoNor.Infrastructure.Media;
using GarnoNor.WPF.Services;

namespace GarnoNor.WPF.ViewModels;

/// <summary>
/// A section of the course page with its files as the page shows them.
/// </summary>
public sealed record CourseSectionItem(CourseSection Section, IReadOnlyList<CourseFileItem> Files);

/// <summary>
/// The course page: the course from the content cache, its sections and files to play, download,
/// delete, bookmark, and a section's download to schedule.
/// </summary>
public partial class CourseDetailViewModel(
    IContentCacheService contentCache,
    IApiService api,
    IDownloadService downloads,
    ScheduledDownloadService scheduledDownloads,
    NavigationService navigation,
    AuthenticationService authentication,
    AppSessionContext session) : PageViewModel
{
    [ObservableProperty] private CourseDetail? course;
    [ObservableProperty] private string statusMessage = string.Empty;

    public override string Title => Course?.Title ?? "دوره";
    public override string Description => Course?.ShortDescription ?? string.Empty;
    public ObservableCollection<CourseSectionItem> Sections { get; } = [];

    public override Task LoadAsync(object? parameter = null) => RunAsync(async () =>
    {
        // The parameter is a course id; anything but a long goes through Convert.ToInt64, so the
        // int 7 and the string "7" both give 7.
        var id = parameter is long value ? value : Convert.ToInt64(parameter);
        // SignInAsync refreshes under the same key, so both must keep this format.
        var key = $"public:course:{id}";
        var cached = await contentCache.ReadAsync<CourseDetail>(key);
        if (cached is null)
        {
            await ApplyAsync((await contentCache.RefreshAsync<CourseDetail>(key, $"courses/{id}")).Value);
            return;
        }

        // A cached copy shows at once; the refresh then brings this user's access to the files.
        await ApplyAsync(cached.Value);
        _ = RefreshInBackgroundAsync(key, id);
    });

    private async Task RefreshInBackgroundAsync(string key, long id)
    {
        try
        {
            var refreshed = await contentCache.RefreshAsync<CourseDetail>(key, $"courses/{id}");
            // Only a changed course is applied again, so an unchanged refresh does not rebuild the
            // list.
            if (refreshed.IsModified) await ApplyAsync(refreshed.Value);
        }
        catch
        {
            // The cached course stays usable offline or while the API fails.
        }
    }

    private async Task ApplyAsync(CourseDetail detail)
    {
        HashSet<long> bookmarks = [];
        try
        {
            // Bookmarks are asked for only when signed in; a guest gets an empty set.
            if (session.User is not null) bookmarks = (await api.GetAsync<BookmarkPage>("bookmarks")).Ids.ToHashSet();
        }
        catch
        {
            // Without the hub the files stay unmarked and the course still shows.
        }

        var sections = new List<CourseSectionItem>();
        foreach (var section in detail.Sections)
        {
            var files = new List<CourseFileItem>();
            foreach (var file in section.Videos)
            {
                // Same rule as the scheduled download's filter: accessible and not a text file,
                // case ignored.
                var item = new CourseFileItem(file, bookmarks.Contains(file.Id)) { CanDownload = file.Accessible && !string.Equals(file.FileType, "text", StringComparison.OrdinalIgnoreCase) };
                item.IsDownloaded = await downloads.IsDownloadedAsync(file.Id);
                files.Add(item);
            }

            sections.Add(new CourseSectionItem(section, files));
        }

        // The new items are built first and swapped in at the end, so the list is never shown half
        // filled while the per-file download checks run.
        Course = detail;
        Sections.Clear();
        foreach (var section in sections) Sections.Add(section);
        // Title and Description are computed from Course, so their change is raised by hand.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
    }

    /// <summary>
    /// When the action has to sign the user in, the page first takes the signed-in copy of the
    /// course, so the action goes on with this user's access to the files.
    /// </summary>
    private async Task<bool> SignInAsync(string reason)
    {
        // Taken before the sign-in, so only a sign-in done by this call reloads the course.
        var signedIn = session.User is not null;
        if (!await authentication.EnsureAuthenticatedAsync(reason)) return false;
        // The course must already be loaded here.
        if (!signedIn) await ApplyAsync((await contentCache.RefreshAsync<CourseDetail>($"public:course:{Course!.Id}", $"courses/{Course.Id}")).Value);
        return true;
    }

    /// <summary>
    /// After a reload the command's item belongs to the old list; its id finds the shown copy, else
    /// the old item is used.
    /// </summary>
    private CourseFileItem Shown(CourseFileItem item) => Sections.SelectMany(section => section.Files).FirstOrDefault(file => file.File.Id == item.File.Id) ?? item;

    [RelayCommand]
    private Task PlayAsync(CourseFileItem item)
    {
        // The item must be in the current sections, since First throws when none holds it.
        var section = Sections.First(candidate => candidate.Files.Contains(item)).Section;
        // The trailing true pushes the course page onto the history so the player can go back to
        // it.
        return navigation.NavigateAsync(PageKey.VideoPlayer, new VideoPlayerContext(
            item.File,
            Course!.Id,
            Course.Title,
            section.Title,
            section.Videos,
            item.IsDownloaded,
            section.CoverUrl ?? Course.CoverUrl,
            new CourseSectionContext(Course, section)), true);
    }

    /// <summary>
    /// Not run through RunAsync: a long download must not keep the whole page busy.
    /// </summary>
    [RelayCommand]
    private async Task DownloadAsync(CourseFileItem item)
    {
        ErrorMessage = string.Empty;
        try
        {
            if (!await SignInAsync("برای دانلود جلسه وارد حساب خود شوید.")) return;
            // A non-video file passes its file type where the quality goes.
            var quality = item.IsVideo ? item.SelectedQuality : item.File.FileType;
            item = Shown(item);
            item.IsDownloading = true;
            // For example, 50 of 200 bytes gives 25; an unknown or zero total shows 0.
            var progress = new Progress<DownloadProgress>(value => item.DownloadProgressPercent = value.TotalBytes <= 0 ? 0 : (int)(value.BytesReceived * 100 / value.TotalBytes));
            await DownloadRecoveryCoordinator.StartAsync(
                downloads,
                new DownloadRequest(item.File.Id, Course!.Id, quality, item.File.Title, Course.Title, Course.CoverUrl, item.File.FileType),
                progress,
                CancellationToken.None);
            item.IsDownloaded = await downloads.IsDownloadedAsync(item.File.Id);
        }
        catch (Exception exception)
        {
            ErrorMessage = NetworkFailureMessages.ToUserMessage(exception, "دانلود انجام نشد. دوباره تلاش کنید.");
        }
        finally
        {
            // Runs also when sign-in is declined, clearing the flag on whichever item was last
            // assigned.
            item.IsDownloading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteDownloadAsync(CourseFileItem item)
    {
        await downloads.DeleteDownloadAsync(item.File.Id);
        item.IsDownloaded = false;
    }

    [RelayCommand]
    private Task ToggleBookmarkAsync(CourseFileItem item) => RunAsync(async () =>
    {
        if (!await SignInAsync("برای ذخیره پارت منتخب وارد حساب خود شوید.")) return;
        item = Shown(item);
        // The new state comes from the server's reply, not from flipping the local flag.
        item.IsBookmarked = (await api.PostAsync<BookmarkToggleResponse>($"files/{item.File.Id}/bookmark")).Bookmarked;
    });

    [RelayCommand]
    private Task ScheduleSectionAsync(CourseSectionItem section) => RunAsync(async () =>
    {
        if (!await SignInAsync("برای زمان‌بندی دانلود وارد حساب خود شوید.")) return;
        // A section with no video file falls back to 1080p.
        var quality = section.Files.FirstOrDefault(file => file.IsVideo)?.SelectedQuality ?? "1080p";
        section = Sections.FirstOrDefault(shown => shown.Section.Id == section.Section.Id) ?? section;
        // A closed window returns false and leaves the status message unchanged.
        if (await scheduledDownloads.ScheduleSectionAsync(Course!, section.Section, quality))
        {
            StatusMessage = $"دانلود «{section.Section.Title}» زمان‌بندی شد؛ وضعیت آن در صفحه دانلودها دیده می‌شود.";
        }
    });
}
