using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarnoNor.Infrastructure.Media;

public sealed record AssetCacheSnapshot(
    string Key,
    string Title,
    string Bucket,
    string Url,
    long BytesReceived,
    long TotalBytes,
    string Status,
    string? ErrorMessage,
    string? ActionType,
    string? ActionValue,
    string? Version = null,
    string? FileName = null)
{
    public bool IsIntroVideo => Bucket == "intro-videos";
}

public sealed class AssetCacheChangedEventArgs(AssetCacheSnapshot snapshot, bool completedNow) : EventArgs
{
    public AssetCacheSnapshot Snapshot { get; } = snapshot;

    /// <summary>
    /// True once, on the change to completed.
    /// </summary>
    public bool CompletedNow { get; } = completedNow;
}

/// <summary>
/// Downloads images and intro videos in the background, a few at a time, into a cache folder and
/// keeps an index there so known items survive a restart. Relative media paths resolve against the
/// API's host. Configure is called once at start.
/// </summary>
public static class AssetCacheService
{
    private const string IndexFileName = "index.json";
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(5) };
    private static readonly SemaphoreSlim Slots = new(3);
    private static readonly object IndexLock = new();
    private static ConcurrentDictionary<string, AssetCacheSnapshot> items = new();
    private static string? folder;
    private static Uri? host;

    public static event EventHandler<AssetCacheChangedEventArgs>? Changed;

    public static void Configure(string cacheFolder, Uri apiBaseUrl)
    {
        folder = cacheFolder;
        host = new Uri(apiBaseUrl.GetLeftPart(UriPartial.Authority) + "/");
        Directory.CreateDirectory(folder);
        items = new ConcurrentDictionary<string, AssetCacheSnapshot>(LoadIndex().ToDictionary(item => item.Key));
    }

    public static IReadOnlyList<AssetCacheSnapshot> GetItems() => items.Values.OrderBy(item => item.Title).ToList();

    public static void QueueCache(string? url, string bucket, string? version, string title, string? actionType = null, string? actionValue = null)
    {
        if (folder is null || ToAbsolute(url) is not { } absolute) return;
        var key = KeyOf(absolute, version);
        var snapshot = new AssetCacheSnapshot(key, title, bucket, absolute.AbsoluteUri, 0, 0, "pending", null, actionType, actionValue, version);
        if (items.TryAdd(key, snapshot))
        {
            Raise(snapshot, false);
            _ = DownloadAsync(snapshot);
        }
    }

    /// <summary>
    /// Reads the index again, and downloads once more what failed or whose file is gone.
    /// </summary>
    public static void RefreshKnownCache()
    {
        if (folder is null) return;
        foreach (var known in LoadIndex())
        {
            items.TryAdd(known.Key, known);
        }

        foreach (var item in items.Values.Where(item => item.Status == "failed" || (item.Status == "completed" && !File.Exists(PathOf(item)))))
        {
            var retry = item with { Status = "pending", BytesReceived = 0, ErrorMessage = null };
            items[item.Key] = retry;
            Raise(retry, false);
            _ = DownloadAsync(retry);
        }
    }

    /// <summary>
    /// The cached file when it is complete, otherwise the remote address (and the file is queued).
    /// </summary>
    public static Uri? ResolveForDisplay(string? url, string purpose, string? version = null)
    {
        if (ToAbsolute(url) is not { } absolute) return null;
        return Cached(absolute, version) ?? Queue(absolute, purpose, version);
    }

    /// <summary>
    /// Only a completed cached file plays; otherwise null, and the file is queued for next time.
    /// </summary>
    public static Uri? ResolveForPlayback(string? url, string purpose, string? version)
    {
        if (ToAbsolute(url) is not { } absolute) return null;
        if (Cached(absolute, version) is { } file) return file;
        Queue(absolute, purpose, version);
        return null;
    }

    private static Uri Queue(Uri absolute, string purpose, string? version)
    {
        QueueCache(absolute.AbsoluteUri, purpose, version, Path.GetFileName(absolute.LocalPath));
        return absolute;
    }

    private static Uri? Cached(Uri absolute, string? version) =>
        items.TryGetValue(KeyOf(absolute, version), out var item) && item.Status == "completed" && File.Exists(PathOf(item))
            ? new Uri(PathOf(item))
            : null;

    private static async Task DownloadAsync(AssetCacheSnapshot item)
    {
        await Slots.WaitAsync();
        try
        {
            Update(item = item with { Status = "downloading" }, false);
            var fileName = item.Key + Extension(item.Url);
            var partial = Path.Combine(folder!, fileName + ".part");
            using (var response = await Client.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var input = await response.Content.ReadAsStreamAsync();
                await using var output = File.Create(partial);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    Update(item = item with { BytesReceived = received, TotalBytes = total }, false);
                }
            }

            File.Move(partial, Path.Combine(folder!, fileName), overwrite: true);
            Update(item with { Status = "completed", FileName = fileName, TotalBytes = Math.Max(item.TotalBytes, item.BytesReceived) }, true);
        }
        catch (Exception exception)
        {
            Update(item with { Status = "failed", ErrorMessage = exception.Message }, false);
        }
        finally
        {
            Slots.Release();
        }
    }

    private static void Update(AssetCacheSnapshot snapshot, bool completedNow)
    {
        items[snapshot.Key] = snapshot;
        if (snapshot.Status is "completed" or "failed") SaveIndex();
        Raise(snapshot, completedNow);
    }

    private static void Raise(AssetCacheSnapshot snapshot, bool completedNow) => Changed?.Invoke(null, new AssetCacheChangedEventArgs(snapshot, completedNow));

    private static IEnumerable<AssetCacheSnapshot> LoadIndex()
    {
        var path = Path.Combine(folder!, IndexFileName);
        lock (IndexLock)
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<AssetCacheSnapshot>>(File.ReadAllText(path), JsonDefaults.Options) ?? []
                : [];
        }
    }

    private static void SaveIndex()
    {
        var known = items.Values.Where(item => item.Status is "completed" or "failed").ToList();
        lock (IndexLock)
        {
            File.WriteAllText(Path.Combine(folder!, IndexFileName), JsonSerializer.Serialize(known, JsonDefaults.Options));
        }
    }

    private static Uri? ToAbsolute(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https") return absolute;
        return host is not null && Uri.TryCreate(host, url.Trim(), out var relative) ? relative : null;
    }

    private static string KeyOf(Uri absolute, string? version) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(absolute.AbsoluteUri + "|" + version)))[..24].ToLowerInvariant();

    private static string PathOf(AssetCacheSnapshot item) => Path.Combine(folder!, item.FileName ?? item.Key);

    private static string Extension(string url)
    {
        var extension = Path.GetExtension(new Uri(url).LocalPath);
        return extension.Length is > 1 and <= 5 ? extension : ".bin";
    }
}
