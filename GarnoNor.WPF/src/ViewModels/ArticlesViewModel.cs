/*
 * Shows a paged list of article summaries, twelve per page, with the same cache-first pattern: a
 * cached page is shown at once and refreshed in the background, while a cache miss waits for the
 * API. Apply sets CurrentPage and LastPage from each loaded page. The next and previous commands
 * use these to stay within 1..LastPage. Opening an article navigates to the detail page with its
 * id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.WPF.Services;

namespace GarnoNor.WPF.ViewModels;

public partial class ArticlesViewModel : PageViewModel
{
    private readonly IContentCacheService _contentCache;
    private readonly NavigationService _navigation;
    [ObservableProperty] private int currentPage;
    [ObservableProperty] private int lastPage;

    public ArticlesViewModel(IContentCacheService contentCache, NavigationService navigation)
    {
        _contentCache = contentCache;
        _navigation = navigation;
        Articles = [];
        currentPage = 1;
        lastPage = 1;
    }

    public override string Title => "مقالات";
    public override string Description => "دانش فنی و تجربه‌های کاربردی صنعت";
    public ObservableCollection<ArticleSummary> Articles { get; }
    public override Task LoadAsync(object? parameter = null) => LoadPageAsync(1);

    [RelayCommand]
    private Task LoadPageAsync(int page) => RunAsync(async () =>
    {
        // The page size 12 appears both in this key and in the query string. The two must change
        // together so that a cached page matches its request.
        var key = $"public:articles:12:page:{page}";
        var cached = await _contentCache.ReadAsync<ArticlePage>(key);
        if (cached is not null)
        {
            Apply(cached.Value);
        }

        if (cached is null)
        {
            var refreshed = await _contentCache.RefreshAsync<ArticlePage>(key, $"articles?per_page=12&page={page}");
            Apply(refreshed.Value);
        }
        else
        {
            // This call is not awaited, so the page load ends once cached data is shown.
            _ = RefreshInBackgroundAsync(key, page);
        }
    });

    private async Task RefreshInBackgroundAsync(string key, int page)
    {
        try
        {
            var refreshed = await _contentCache.RefreshAsync<ArticlePage>(key, $"articles?per_page=12&page={page}");
            // Applied only while this page is still shown, so a late refresh leaves a newer page.
            if (refreshed.IsModified && CurrentPage == page)
            {
                Apply(refreshed.Value);
            }
        }
        catch
        {
            // Cached content remains usable; online refresh is best-effort.
        }
    }

    private void Apply(ArticlePage result)
    {
        Articles.Clear();
        foreach (var article in result.Data) Articles.Add(article);
        // CurrentPage comes from the response, not from the requested page, so paging follows what
        // the server reports.
        CurrentPage = result.CurrentPage;
        LastPage = result.LastPage;
    }

    [RelayCommand]
    private Task OpenArticleAsync(ArticleSummary article) => _navigation.NavigateAsync(PageKey.ArticleDetail, article.Id);
    [RelayCommand]
    private Task NextPageAsync() => CurrentPage >= LastPage ? Task.CompletedTask : LoadPageAsync(CurrentPage + 1);
    [RelayCommand]
    private Task PreviousPageAsync() => CurrentPage <= 1 ? Task.CompletedTask : LoadPageAsync(CurrentPage - 1);
}
