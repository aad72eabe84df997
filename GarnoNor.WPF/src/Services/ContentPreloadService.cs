/*
 * Warms the content cache in the background. It fetches public settings, the course list and the
 * first article page together, and queues their images with the asset cache. It then fetches each
 * course's detail, at most two at a time, and queues its cover, section, gift-course and
 * description media. Description media are versioned by a hash of the HTML. A static handler shows
 * a toast when an intro video finishes caching. Every failure is swallowed so startup continues.
 */
using System.Linq;
using System.Security.Cryptography;
using HtmlAgilityPack;
using Microsoft.Toolkit.Uwp.Notifications;
using GarnoNor.Core.Diagnostics;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.Infrastructure.Media;

namespace GarnoNor.WPF.Services;

public sealed class ContentPreloadService
{
    private readonly IContentCacheService contentCache;
    /// <summary>
    /// Set to one by the first Start call and never reset, so the preload runs once per instance.
    /// </summary>
    private int started;

    public ContentPreloadService(IContentCacheService contentCache)
    {
        this.contentCache = contentCache;
        // The handler is static, so it reacts to every asset cache change, not only those queued
        // here.
        AssetCacheService.Changed += OnAssetCacheChanged;
    }

    public void Start()
    {
        // Exchange writes one and returns the previous value atomically, so concurrent callers
        // still start only one preload.
        if (Interlocked.Exchange(ref started, 1) == 1)
        {
            return;
        }

        Task.Run(PreloadAsync).Observe();
    }

    private async Task PreloadAsync()
    {
        try
        {
            var settingsTask = contentCache.RefreshAsync<PublicSettings>("public:settings", "settings");
            var coursesTask = contentCache.RefreshAsync<List<CourseSummary>>("public:courses", "courses");
            var articlesTask = contentCache.RefreshAsync<ArticlePage>("public:articles:12:page:1", "articles?per_page=12&page=1");
            // The three refreshes run concurrently, and the Result reads below happen after
            // WhenAll, so they do not block.
            await Task.WhenAll(settingsTask, coursesTask, articlesTask);

            AssetCacheService.QueueCache(settingsTask.Result.Value.Hero.ImageUrl, "hero-images", null, "بنر اصلی GARNONOR");
            AssetCacheService.QueueCache(settingsTask.Result.Value.WindowsHero.ImageUrl, "hero-images", null, "بنر نسخه ویندوز GARNONOR");
            foreach (var course in coursesTask.Result.Value)
            {
                AssetCacheService.QueueCache(course.CoverUrl, "course-images", null, "تصویر شاخص: " + course.Title);
            }

            foreach (var article in articlesTask.Result.Value.Data)
            {
                AssetCacheService.QueueCache(article.CoverUrl, "article-images", null, "تصویر مقاله: " + article.Title);
            }

            // Each lambda waits for a slot and releases it in finally, so a failed detail fetch
            // still frees its slot.
            using var limiter = new SemaphoreSlim(2);
            await Task.WhenAll(coursesTask.Result.Value.Select(async course =>
            {
                await limiter.WaitAsync();
                try
                {
                    await PreloadCourseDetailAsync(course.Id);
                }
                catch
                {
                    // Preloading must never interfere with normal app startup.
                }
                finally
                {
                    limiter.Release();
                }
            }));
        }
        catch
        {
            // Cache warming is opportunistic.
        }
    }

    private async Task PreloadCourseDetailAsync(long courseId)
    {
        // Key and endpoint both come from the id: course 42 gives "public:course:42" and
        // "courses/42".
        var result = await contentCache.RefreshAsync<CourseDetail>($"public:course:{courseId}", $"courses/{courseId}");
        var course = result.Value;
        AssetCacheService.QueueCache(course.CoverUrl, "course-images", null, "تصویر شاخص: " + course.Title);
        foreach (var section in course.Sections)
        {
            AssetCacheService.QueueCache(section.CoverUrl, "section-images", null, "تصویر بخش: " + section.Title);
        }

        foreach (var related in course.GiftCourses)
        {
            AssetCacheService.QueueCache(related.CoverUrl, "course-images", null, "تصویر دوره هدیه: " + related.Title);
        }

        // Section descriptions are tagged with the course id too, which intro videos carry as
        // their action value.
        QueueDescriptionAssets(course.Description, course.Title, course.Id);
        foreach (var section in course.Sections)
        {
            QueueDescriptionAssets(section.Description, section.Title, course.Id);
        }
    }

    private static void QueueDescriptionAssets(string? html, string ownerTitle, long courseId)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return;
        }

        // Computed once per description, so all media from one description share a version that
        // changes whenever the HTML changes.
        var version = DescriptionVersion(html);
        var document = new HtmlDocument();
        document.LoadHtml(html);
        // SelectNodes returns null when nothing matches, hence the empty fallback.
        foreach (var node in document.DocumentNode.SelectNodes("//img[@src]") ?? Enumerable.Empty<HtmlNode>())
        {
            AssetCacheService.QueueCache(node.GetAttributeValue("src", string.Empty), "rich-images", version, "تصویر توضیحات: " + ownerTitle);
        }

        foreach (var node in document.DocumentNode.SelectNodes("//video") ?? Enumerable.Empty<HtmlNode>())
        {
            var source = node.GetAttributeValue("src", string.Empty);
            // A video with no src of its own uses its first child source element; with neither, an
            // empty string is queued.
            if (string.IsNullOrWhiteSpace(source))
            {
                source = node.SelectSingleNode("./source")?.GetAttributeValue("src", string.Empty) ?? string.Empty;
            }

            // Only intro videos get an action type and value, which the toast later passes on as
            // arguments.
            AssetCacheService.QueueCache(source, "intro-videos", version, "فیلم معرفی: " + ownerTitle, "course", courseId.ToString());
            AssetCacheService.QueueCache(node.GetAttributeValue("poster", string.Empty), "intro-posters", version, "کاور فیلم معرفی: " + ownerTitle);
        }
    }

    private static void OnAssetCacheChanged(object? sender, AssetCacheChangedEventArgs e)
    {
        // Only the change in which an intro video has just completed produces a toast.
        if (!e.CompletedNow || !e.Snapshot.IsIntroVideo)
        {
            return;
        }

        try
        {
            new ToastContentBuilder()
                .SetToastDuration(ToastDuration.Long)
                .AddArgument("actionType", e.Snapshot.ActionType ?? "none")
                .AddArgument("actionValue", e.Snapshot.ActionValue ?? string.Empty)
                .AddText("فیلم معرفی آماده شد")
                .AddText(e.Snapshot.Title)
                .Show();
        }
        catch
        {
            // Notification delivery is optional and must never disrupt preloading.
        }
    }

    public static string DescriptionVersion(string html)
    {
        // Keeps the first 16 lowercase hex characters, the first 8 bytes of the SHA-256 of the
        // UTF-8 HTML, so identical HTML yields the same version.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(html))).ToLowerInvariant()[..16];
    }
}
