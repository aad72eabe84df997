/*
 * Loads one article by id through a content cache, showing a cached copy at once and refreshing it
 * from the API in the background. On a cache miss it waits for the refresh instead. Apply copies
 * the article into the bound Article and Attachments and raises change notices for Title and
 * Description, which are computed from Article. Attachment links open in the system shell only
 * when they are absolute http or https URLs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;

namespace GarnoNor.WPF.ViewModels;

public partial class ArticleDetailViewModel : PageViewModel
{
    private readonly IContentCacheService _contentCache;
    [ObservableProperty] private ArticleDetail? article;

    public ArticleDetailViewModel(IContentCacheService contentCache)
    {
        _contentCache = contentCache;
        Attachments = [];
    }

    public override string Title => Article?.Title ?? "مقاله";
    public override string Description => Article?.PublishedAtJalali ?? string.Empty;
    public ObservableCollection<ArticleAttachment> Attachments { get; }

    public override Task LoadAsync(object? parameter = null) => RunAsync(async () =>
    {
        // The parameter may be a boxed long or anything Convert.ToInt64 accepts; for example, the
        // string "42" gives 42.
        var id = parameter is long value ? value : Convert.ToInt64(parameter);
        // The same key goes to ReadAsync and to both RefreshAsync calls, pairing this cache entry
        // with the articles/{id} endpoint.
        var key = $"public:article:{id}";
        var cached = await _contentCache.ReadAsync<ArticleDetail>(key);
        if (cached is not null)
        {
            Apply(cached.Value);
        }

        if (cached is null)
        {
            var refreshed = await _contentCache.RefreshAsync<ArticleDetail>(key, $"articles/{id}");
            Apply(refreshed.Value);
        }
        else
        {
            // This call is not awaited, so the load finishes as soon as the cached copy is shown.
            // The helper swallows any failure.
            _ = RefreshInBackgroundAsync(key, id);
        }
    });

    private async Task RefreshInBackgroundAsync(string key, long id)
    {
        try
        {
            var refreshed = await _contentCache.RefreshAsync<ArticleDetail>(key, $"articles/{id}");
            // Only a modified result is applied, so an unchanged refresh leaves Article and
            // Attachments alone.
            if (refreshed.IsModified)
            {
                Apply(refreshed.Value);
            }
        }
        catch
        {
            // Cached article remains usable when offline or the API temporarily fails.
        }
    }

    private void Apply(ArticleDetail detail)
    {
        Article = detail;
        Attachments.Clear();
        foreach (var attachment in Article.Attachments) Attachments.Add(attachment);
        // Title and Description read from Article, so their change notices must be raised by hand
        // after Article is replaced.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
    }

    [RelayCommand]
    private void OpenAttachment(ArticleAttachment attachment)
    {
        if (string.IsNullOrWhiteSpace(attachment.DownloadUrl)) return;
        if (!IsWebUrl(attachment.DownloadUrl)) return;
        Process.Start(new ProcessStartInfo(attachment.DownloadUrl) { UseShellExecute = true });
    }

    private static bool IsWebUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
