/*
 * Switches the shell between page view models: NavigateAsync disposes the current one, resolves
 * the new type from the container through the Pages table, records its key and parameter, raises
 * Navigated and then loads it. A stack of earlier key and parameter pairs, filled only when a
 * caller asks, lets GoBackAsync reopen a previous page with its original parameter; ReloadAsync
 * reopens the current one the same way.
 */
using GarnoNor.Core.Diagnostics;
using GarnoNor.WPF.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GarnoNor.WPF.Services;

/// <summary>
/// Creates each page's view model, disposes the one it leaves and keeps the pages that asked to be
/// returned to.
/// </summary>
public sealed class NavigationService(IServiceProvider services)
{
    private static readonly Dictionary<PageKey, Type> Pages = new()
    {
        [PageKey.Articles] = typeof(ArticlesViewModel),
        [PageKey.ArticleDetail] = typeof(ArticleDetailViewModel),
        [PageKey.Bookmarks] = typeof(BookmarksViewModel),
        [PageKey.Certificates] = typeof(CertificatesViewModel),
        [PageKey.CourseDetail] = typeof(CourseDetailViewModel),
        [PageKey.Downloads] = typeof(DownloadsViewModel),
        [PageKey.Installments] = typeof(InstallmentsViewModel),
        [PageKey.Messages] = typeof(MessagesViewModel),
        [PageKey.MyCourses] = typeof(MyCoursesViewModel),
        [PageKey.Orders] = typeof(OrdersViewModel),
        [PageKey.OrderDetail] = typeof(OrderDetailViewModel),
        [PageKey.Profile] = typeof(ProfileViewModel),
        [PageKey.VideoPlayer] = typeof(VideoPlayerViewModel),
    };

    private readonly Stack<(PageKey Key, object? Parameter)> history = new();
    private (PageKey Key, object? Parameter)? current;

    public event EventHandler? Navigated;

    public PageViewModel? CurrentPage { get; private set; }

    public bool CanGoBack => history.Count > 0;

    public static IEnumerable<Type> PageTypes => Pages.Values;

    public async Task NavigateAsync(PageKey key, object? parameter = null, bool addToHistory = false)
    {
        // The page being left is pushed before current is replaced; on the first navigation
        // current is null and nothing is pushed.
        if (addToHistory && current is { } previous) history.Push(previous);
        CurrentPage?.Dispose();
        var page = (PageViewModel)services.GetRequiredService(Pages[key]);
        DiagnosticContext.SetCurrentPage(key.ToString());
        CurrentPage = page;
        current = (key, parameter);
        // Navigated fires before LoadAsync, so listeners see the new page while it is still
        // loading.
        Navigated?.Invoke(this, EventArgs.Empty);
        await page.LoadAsync(parameter);
    }

    /// <summary>
    /// Opens the current page afresh with the parameter it was opened with, e.g. after sign-in.
    /// </summary>
    public Task ReloadAsync() => current is { } page ? NavigateAsync(page.Key, page.Parameter) : Task.CompletedTask;

    /// <summary>
    /// Going back passes no addToHistory, so the page being left is not pushed and each step pops
    /// one entry.
    /// </summary>
    public Task GoBackAsync() => history.TryPop(out var entry) ? NavigateAsync(entry.Key, entry.Parameter) : Task.CompletedTask;
}
