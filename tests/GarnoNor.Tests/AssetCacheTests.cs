/*
 * Drives the static AssetCacheService against the fixture's server. It queues assets and polls
 * item snapshots until a status is reached. It checks that resolution switches from a remote URI
 * to a local file once an item completes, that a missing asset fails with a message, and that a
 * deleted file is fetched again. The Changed handler collects the URLs of CompletedNow events so
 * completions can be counted per asset.
 */
using GarnoNor.Infrastructure.Media;

namespace GarnoNor.Tests;

public class AssetCacheTests(StubFixture stub) : IClassFixture<StubFixture>
{
    /// <summary>
    /// Polls every 50 ms for up to 200 attempts, about ten seconds. Items are matched by URL suffix
    /// because snapshots hold the full URL, and a TimeoutException naming the URL is thrown if the
    /// predicate never holds.
    /// </summary>
    private static async Task<AssetCacheSnapshot> WaitForAsync(string url, Func<AssetCacheSnapshot, bool> done)
    {
        for (var attempt = 0; attempt < 200; attempt++)
        {
            if (AssetCacheService.GetItems().FirstOrDefault(item => item.Url.EndsWith(url)) is { } item && done(item)) return item;
            await Task.Delay(50);
        }

        throw new TimeoutException(url);
    }

    [Fact]
    public async Task AssetsAreCachedResolvedFailedAndReloaded()
    {
        var folder = Path.Combine(stub.Folder, "Cache");
        AssetCacheService.Configure(folder, new Uri(stub.BaseUrl));
        var completions = new List<string>();
        void OnChanged(object? sender, AssetCacheChangedEventArgs e) { if (e.CompletedNow) lock (completions) completions.Add(e.Snapshot.Url); }
        AssetCacheService.Changed += OnChanged;
        try
        {
            const string video = "/media/intro/course-1.mp4";
            AssetCacheService.QueueCache(video, "intro-videos", "v1", "intro", "course", "1");
            // A URL in the same category and version that was never queued resolves to null for
            // playback.
            Assert.Null(AssetCacheService.ResolveForPlayback("/media/intro/other.mp4", "intro-videos", "v1"));
            var done = await WaitForAsync(video, item => item.Status == "completed");
            Assert.True(done.IsIntroVideo);
            Assert.Equal((65_536L, "course"), (done.BytesReceived, done.ActionType));
            var file = AssetCacheService.ResolveForPlayback(video, "intro-videos", "v1")!;
            Assert.True(file.IsFile);
            Assert.Equal(file, AssetCacheService.ResolveForDisplay(video, "intro-videos", "v1"));

            // This image was never queued, yet it completes after this call, so display resolution
            // returns the remote http URI and also starts caching.
            Assert.Equal("http", AssetCacheService.ResolveForDisplay("/media/images/a.png", "course-images")!.Scheme);
            await WaitForAsync("/media/images/a.png", item => item.Status == "completed");
            Assert.True(AssetCacheService.ResolveForDisplay("/media/images/a.png", "course-images")!.IsFile);

            AssetCacheService.QueueCache("/media/missing/x.png", "rich-images", null, "missing");
            var failed = await WaitForAsync("/media/missing/x.png", item => item.Status == "failed");
            Assert.False(string.IsNullOrEmpty(failed.ErrorMessage));

            File.Delete(file.LocalPath);
            // Reconfiguring with the same folder reloads the recorded items, so the status stays
            // completed although the file is gone, until RefreshKnownCache is called.
            AssetCacheService.Configure(folder, new Uri(stub.BaseUrl));
            Assert.Equal("completed", AssetCacheService.GetItems().Single(item => item.Url.EndsWith(video)).Status);
            AssetCacheService.RefreshKnownCache();
            await WaitForAsync(video, item => item.Status == "completed" && File.Exists(file.LocalPath));
            // Two completions for the video are expected: the first download and the one after the
            // refresh.
            lock (completions) Assert.Equal(2, completions.Count(url => url.EndsWith(video)));
        }
        finally
        {
            AssetCacheService.Changed -= OnChanged;
        }
    }
}
