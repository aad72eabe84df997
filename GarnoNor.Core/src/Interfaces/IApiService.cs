using GarnoNor.Core.Models;

namespace GarnoNor.Core.Interfaces;

public interface IApiService
{
    Task<TResponse> GetAsync<TResponse>(string endpoint, CancellationToken cancellationToken = default);

    Task<TResponse> PostAsync<TResponse>(string endpoint, object? body = null, CancellationToken cancellationToken = default);

    Task<TResponse> PutAsync<TResponse>(string endpoint, object body, CancellationToken cancellationToken = default);

    Task<TResponse> DeleteAsync<TResponse>(string endpoint, CancellationToken cancellationToken = default);

    Task<TResponse> PostMultipartAsync<TResponse>(
        string endpoint,
        IReadOnlyDictionary<string, string?> fields,
        UploadFile? file = null,
        CancellationToken cancellationToken = default);

    void SetAuthToken(string token);

    void ClearAuthToken();

    /// <summary>
    /// Cheap conditional GET path. Default implementation falls back to a normal GET
    /// for implementations (e.g. test doubles) that do not support entity tags.
    /// </summary>
    async Task<ConditionalGetResult<TResponse>> GetConditionalAsync<TResponse>(
        string endpoint,
        string? entityTag = null,
        CancellationToken cancellationToken = default)
    {
        // The fallback always performs a full GET whatever tag is passed.
        var value = await GetAsync<TResponse>(endpoint, cancellationToken);
        // The false flag and null tag tell callers no conditional request happened, so they must
        // treat the value as fresh and keep no tag.
        return new ConditionalGetResult<TResponse>(false, value, null);
    }
}

public sealed class NotificationActivatedEventArgs : EventArgs
{
    public NotificationActivatedEventArgs(
        long? messageId,
        string actionType = "none",
        string? actionValue = null,
        string? link = null)
    {
        MessageId = messageId;
        ActionType = actionType;
        ActionValue = actionValue;
        Link = link;
    }

    public long? MessageId { get; }
    public string ActionType { get; }
    public string? ActionValue { get; }
    public string? Link { get; }
}
