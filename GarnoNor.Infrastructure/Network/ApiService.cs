/*
 * Wraps one HttpClient for the hub's JSON API and attaches the current bearer token to each
 * request it builds. POST, PUT, DELETE and multipart calls are sent once and go through SendAsync.
 * GET calls go through GetConditionalAsync, which can send an If-None-Match tag, retries network
 * failures with a growing delay, and reports a 304 as a result without a value. Every response
 * passes through ReadAsync, which turns a failure status into ApiException and deserializes a
 * success body.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GarnoNor.Core.Configuration;
using GarnoNor.Core.Exceptions;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;

namespace GarnoNor.Infrastructure.Network;

/// <summary>
/// The hub's HTTP API on ApiOptions.BaseUrl: snake_case JSON, the bearer token once set, retries
/// of a GET on a network failure, and failure statuses as ApiException.
/// </summary>
public sealed class ApiService : IApiService
{
    /// <summary>
    /// One client serves every call; relative endpoints are resolved against its base address.
    /// </summary>
    private readonly HttpClient client;
    private readonly int retryCount;
    /// <summary>
    /// Volatile because the token is set or cleared from sign-in code while requests are being
    /// built elsewhere; CreateRequest reads it fresh for every request.
    /// </summary>
    private volatile string? token;

    public ApiService(ApiOptions options)
    {
        client = new HttpClient
        {
            BaseAddress = new Uri(options.BaseUrl.EndsWith('/') ? options.BaseUrl : options.BaseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds)
        };
        // A negative retry count is treated as zero, which means a single attempt.
        retryCount = Math.Max(0, options.RetryCount);
    }

    public void SetAuthToken(string token) => this.token = token;

    public void ClearAuthToken() => token = null;

    /// <summary>
    /// Sends no tag, so the value of an ordinary response is returned; the null-forgiving operator
    /// covers the empty value of a 304.
    /// </summary>
    public async Task<TResponse> GetAsync<TResponse>(string endpoint, CancellationToken cancellationToken = default) =>
        (await GetConditionalAsync<TResponse>(endpoint, null, cancellationToken)).Value!;

    /// <summary>
    /// The body is serialized by its runtime type, so the properties of anonymous objects are kept;
    /// a null body sends no content at all.
    /// </summary>
    public Task<TResponse> PostAsync<TResponse>(string endpoint, object? body = null, CancellationToken cancellationToken = default) =>
        SendAsync<TResponse>(HttpMethod.Post, endpoint, body is null ? null : JsonContent.Create(body, body.GetType(), options: JsonDefaults.Options), cancellationToken);

    public Task<TResponse> PutAsync<TResponse>(string endpoint, object body, CancellationToken cancellationToken = default) =>
        SendAsync<TResponse>(HttpMethod.Put, endpoint, JsonContent.Create(body, body.GetType(), options: JsonDefaults.Options), cancellationToken);

    public Task<TResponse> DeleteAsync<TResponse>(string endpoint, CancellationToken cancellationToken = default) =>
        SendAsync<TResponse>(HttpMethod.Delete, endpoint, null, cancellationToken);

    public Task<TResponse> PostMultipartAsync<TResponse>(
        string endpoint,
        IReadOnlyDictionary<string, string?> fields,
        UploadFile? file = null,
        CancellationToken cancellationToken = default)
    {
        var content = new MultipartFormDataContent();
        foreach (var (name, value) in fields)
        {
            // Fields with a null value are left out of the form rather than sent empty.
            if (value is not null) content.Add(new StringContent(value), name);
        }

        if (file is not null)
        {
            var part = new ByteArrayContent(file.Content);
            part.Headers.ContentType = MediaTypeHeaderValue.Parse(file.ContentType);
            content.Add(part, "file", file.FileName);
        }

        return SendAsync<TResponse>(HttpMethod.Post, endpoint, content, cancellationToken);
    }

    public async Task<ConditionalGetResult<TResponse>> GetConditionalAsync<TResponse>(
        string endpoint,
        string? entityTag = null,
        CancellationToken cancellationToken = default)
    {
        // With retryCount 2 there are up to three attempts, and the delays between them are 250 ms
        // and then 500 ms.
        for (var attempt = 0; ; attempt++)
        {
            // A new request is built on each attempt because an HttpRequestMessage cannot be sent
            // twice.
            using var request = CreateRequest(HttpMethod.Get, endpoint, null);
            if (!string.IsNullOrEmpty(entityTag)) request.Headers.TryAddWithoutValidation("If-None-Match", entityTag);
            try
            {
                using var response = await client.SendAsync(request, cancellationToken);
                var tag = response.Headers.ETag?.ToString();
                // On 304 no body is read; the caller's tag is kept when the server sends none
                // back, so the next refresh can still be conditional.
                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    return new ConditionalGetResult<TResponse>(true, default, tag ?? entityTag);
                }

                return new ConditionalGetResult<TResponse>(false, await ReadAsync<TResponse>(response, cancellationToken), tag);
            }
            catch (Exception exception) when (attempt < retryCount && IsNetworkFailure(exception, cancellationToken))
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250 * (attempt + 1)), cancellationToken);
            }
        }
    }

    /// <summary>
    /// A TaskCanceledException while the caller's token is not cancelled comes from the client's
    /// own timeout, so it counts as a network failure and can be retried.
    /// </summary>
    private static bool IsNetworkFailure(Exception exception, CancellationToken cancellationToken) =>
        exception is HttpRequestException || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested);

    private async Task<TResponse> SendAsync<TResponse>(HttpMethod method, string endpoint, HttpContent? content, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(method, endpoint, content);
        using var response = await client.SendAsync(request, cancellationToken);
        return await ReadAsync<TResponse>(response, cancellationToken);
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string endpoint, HttpContent? content)
    {
        // A leading slash is trimmed because "/x" would resolve from the host root and drop the
        // base path.
        var request = new HttpRequestMessage(method, endpoint.TrimStart('/')) { Content = content };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (token is { } current) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current);
        return request;
    }

    private static async Task<TResponse> ReadAsync<TResponse>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is read in full before the status is checked, so an error response can supply
        // its own message.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            string? message = null, code = null;
            // An error body that is not valid JSON is ignored, and the generic message with the
            // status code is used instead.
            try
            {
                using var error = JsonDocument.Parse(body);
                message = error.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                code = error.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            }
            catch (JsonException)
            {
            }

            throw new ApiException(string.IsNullOrWhiteSpace(message) ? $"پاسخ نامعتبر از سرور (کد {(int)response.StatusCode})." : message, (int)response.StatusCode, code);
        }

        // An empty or whitespace body yields default(T), which is null for reference types,
        // instead of a JSON error.
        return string.IsNullOrWhiteSpace(body) ? default! : JsonSerializer.Deserialize<TResponse>(body, JsonDefaults.Options)!;
    }
}
