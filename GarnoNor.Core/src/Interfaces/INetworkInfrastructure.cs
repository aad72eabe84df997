/*
 * Declares two contracts. The first reports the online state, re-checks it and raises an event
 * with the new state. The second reads, refreshes from an endpoint and removes cached content by
 * key.
 */
namespace GarnoNor.Core.Interfaces;

public interface IConnectivityService
{
    bool IsOnline { get; }

    event EventHandler<bool>? ConnectivityChanged;

    Task<bool> CheckAsync(CancellationToken cancellationToken = default);
}

public interface IContentCacheService
{
    Task<GarnoNor.Core.Models.CachedContent<T>?> ReadAsync<T>(string cacheKey, CancellationToken cancellationToken = default);
    Task<GarnoNor.Core.Models.ContentRefreshResult<T>> RefreshAsync<T>(string cacheKey, string endpoint, CancellationToken cancellationToken = default);
    Task RemoveAsync(string cacheKey, CancellationToken cancellationToken = default);
}
