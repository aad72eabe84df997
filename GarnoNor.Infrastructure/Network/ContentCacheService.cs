/*
 * Keeps each cached response as raw JSON, along with its ETag and the time it was stored, so any
 * model type can be read back from it. RefreshAsync sends the stored tag, answers a 304 from the
 * cache, and otherwise replaces the entry and reports whether the content changed.
 */
using System.Text.Json;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.Infrastructure.Data;

namespace GarnoNor.Infrastructure.Network;

/// <summary>
/// Keeps the last copy of each endpoint with its ETag and time in LocalDatabase, refreshed with a
/// conditional GET.
/// </summary>
public sealed class ContentCacheService(IApiService api, LocalDatabase database) : IContentCacheService
{
    /// <summary>
    /// The value is stored as a JsonElement, so the target type is chosen only when a caller reads
    /// the entry.
    /// </summary>
    private sealed record Entry(JsonElement Value, string? EntityTag, DateTimeOffset CachedAt);

    public async Task<CachedContent<T>?> ReadAsync<T>(string cacheKey, CancellationToken cancellationToken = default)
    {
        var entry = await database.GetAsync<Entry>(LocalDatabase.ContentCache, cacheKey, cancellationToken);
        return entry is null ? null : new CachedContent<T>(entry.Value.Deserialize<T>(JsonDefaults.Options)!, entry.CachedAt);
    }

    public async Task<ContentRefreshResult<T>> RefreshAsync<T>(string cacheKey, string endpoint, CancellationToken cancellationToken = default)
    {
        var entry = await database.GetAsync<Entry>(LocalDatabase.ContentCache, cacheKey, cancellationToken);
        var result = await api.GetConditionalAsync<JsonElement>(endpoint, entry?.EntityTag, cancellationToken);
        // A 304 returns the cached value marked unchanged, with its original CachedAt time.
        if (result.IsNotModified && entry is not null)
        {
            return new ContentRefreshResult<T>(entry.Value.Deserialize<T>(JsonDefaults.Options)!, false, entry.CachedAt);
        }

        // Modified compares raw JSON text, so a new ETag with an identical body is still reported
        // unchanged, although the entry is rewritten with a new time.
        var modified = entry is null || entry.Value.GetRawText() != result.Value.GetRawText();
        var stored = new Entry(result.Value, result.EntityTag, DateTimeOffset.UtcNow);
        await database.SetAsync(LocalDatabase.ContentCache, cacheKey, stored, cancellationToken);
        return new ContentRefreshResult<T>(stored.Value.Deserialize<T>(JsonDefaults.Options)!, modified, stored.CachedAt);
    }

    public Task RemoveAsync(string cacheKey, CancellationToken cancellationToken = default) =>
        database.DeleteAsync(LocalDatabase.ContentCache, cacheKey, cancellationToken);
}
