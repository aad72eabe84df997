using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using GarnoNor.Core.Configuration;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.Infrastructure.Data;

namespace GarnoNor.Infrastructure.Media;

/// <summary>
/// Authorises a lesson, fetches it with Range from what the container already holds, encrypts it
/// while writing, seals its key with the device entropy and keeps the record in LocalDatabase.
/// </summary>
public sealed class DownloadService(
    IApiService api,
    LocalDatabase database,
    IEncryptionService encryption,
    IDeviceService device,
    IOfflineRecoveryService recovery,
    AppOptions options) : IDownloadService
{
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly ConcurrentDictionary<long, CancellationTokenSource> active = new();
    private readonly ConcurrentDictionary<long, bool> pauseRequested = new();

    public event EventHandler<long>? DownloadsChanged;

    public event EventHandler<DownloadProgressChangedEventArgs>? ProgressChanged;

    public async Task StartDownloadAsync(DownloadRequest request, IProgress<DownloadProgress> progress, CancellationToken cancellationToken)
    {
        var id = request.LessonId;
        var existing = await GetDownloadAsync(id, cancellationToken);
        if (existing is { Status: DownloadStatuses.Completed } && File.Exists(existing.FilePath)) return;
        // A resume from the Downloads page names no thumbnail: the stored one stays.
        request = request with { ThumbnailUrl = request.ThumbnailUrl ?? existing?.ThumbnailPath };
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (!active.TryAdd(id, cancellation)) return;
        pauseRequested.TryRemove(id, out _);
        try
        {
            var authorization = await api.PostAsync<DownloadAuthorization>($"lessons/{id}/download", new { quality = request.Quality }, cancellation.Token);
            var folder = Path.Combine(JsonDefaults.ExpandPath(options.DownloadsPath), $"course-{request.CourseId}");
            Directory.CreateDirectory(folder);
            var filePath = Path.Combine(folder, $"lesson-{id}.gnv");
            var keyPath = Path.ChangeExtension(filePath, ".key");
            var (key, iv) = LoadOrSaveKey(id, keyPath, authorization);
            long offset = 0;
            try
            {
                if (File.Exists(filePath)) offset = encryption.InspectContainer(filePath, repair: true).PlaintextLength;
            }
            catch (InvalidDataException exception)
            {
                throw new DownloadContainerRecoveryRequiredException(id, exception);
            }

            var record = Record(request, filePath, keyPath, DownloadStatuses.Downloading, offset, 0);
            await SaveAsync(record);
            using var message = new HttpRequestMessage(HttpMethod.Get, authorization.DownloadUrl);
            if (offset > 0) message.Headers.Range = new RangeHeaderValue(offset, null);
            using var response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentRange?.Length ?? offset + (response.Content.Headers.ContentLength ?? 0);
            await SaveAsync(record.With(new { totalBytes = total }));
            await using var body = await response.Content.ReadAsStreamAsync(cancellation.Token);
            var received = offset;
            var clock = Stopwatch.StartNew();
            long stored;
            try
            {
                stored = await encryption.AppendEncryptedChunksAsync(body, filePath, key, iv, offset, written =>
                {
                    received += written;
                    var speed = (received - offset) / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                    Report(id, progress, new DownloadProgress(received, total, speed, received >= total ? null : TimeSpan.FromSeconds((total - received) / Math.Max(speed, 1))));
                    return Task.CompletedTask;
                }, cancellation.Token);
            }
            catch (InvalidDataException exception)
            {
                throw new DownloadContainerRecoveryRequiredException(id, exception);
            }

            if (stored != total) throw new IOException("دریافت فایل پیش از پایان قطع شد. دانلود را دوباره ادامه دهید.");
            encryption.MarkContainerComplete(filePath, total);
            await using (var file = File.OpenRead(filePath))
            {
                record = Record(request, filePath, keyPath, DownloadStatuses.Completed, total, total).With(new
                {
                    encryptedFileSha256 = Convert.ToHexString(await SHA256.HashDataAsync(file)).ToLowerInvariant(),
                    fileSize = file.Length,
                    maxOfflineDays = authorization.MaxOfflineDays
                });
            }

            await SaveAsync(record);
            encryption.WipeKeyFromMemory(key);
            Report(id, progress, new DownloadProgress(total, total, 0, TimeSpan.Zero));
            try
            {
                await recovery.EnrollDownloadAsync(id, CancellationToken.None);
            }
            catch (Exception)
            {
                // The download itself is complete; a failed enrolment is made again at the next sign-in.
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            await SetStatusAsync(id, DownloadStatuses.Paused, null);
            if (!pauseRequested.ContainsKey(id)) throw;
        }
        catch (Exception exception) when (exception is not DownloadRecoveryRequiredException)
        {
            await SetStatusAsync(id, DownloadStatuses.Failed, exception.Message);
            throw;
        }
        finally
        {
            active.TryRemove(id, out _);
            pauseRequested.TryRemove(id, out _);
        }
    }

    public async Task PauseDownloadAsync(long lessonId)
    {
        if (active.TryGetValue(lessonId, out var cancellation))
        {
            pauseRequested[lessonId] = true;
            await cancellation.CancelAsync();
        }
    }

    public async Task ResumeDownloadAsync(long lessonId)
    {
        if (await GetDownloadAsync(lessonId) is not { } record) return;
        await StartDownloadAsync(new DownloadRequest(record.LessonId, record.CourseId, record.Quality, record.Title, record.CourseTitle, record.ThumbnailPath, record.FileType), new Progress<DownloadProgress>(), CancellationToken.None);
    }

    public async Task DeleteDownloadAsync(long lessonId)
    {
        await PauseDownloadAsync(lessonId);
        for (var wait = 0; active.ContainsKey(lessonId) && wait < 100; wait++) await Task.Delay(50);
        if (await GetDownloadAsync(lessonId) is { } record)
        {
            foreach (var path in new[] { record.FilePath, record.KeyFilePath, record.RecoveryManifestPath })
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path);
            }
        }

        await database.DeleteAsync(LocalDatabase.Downloads, lessonId.ToString());
        DownloadsChanged?.Invoke(this, lessonId);
    }

    public async Task<bool> IsDownloadedAsync(long lessonId) =>
        await GetDownloadAsync(lessonId) is { Status: DownloadStatuses.Completed } record && File.Exists(record.FilePath);

    public async Task<DownloadedLesson?> GetDownloadAsync(long lessonId, CancellationToken cancellationToken = default) =>
        await database.GetAsync<DownloadedLesson>(LocalDatabase.Downloads, lessonId.ToString(), cancellationToken) is { } record ? WithLiveStatus(record) : null;

    public async Task<IReadOnlyList<DownloadedLesson>> GetDownloadsAsync(CancellationToken cancellationToken = default) =>
        (await database.ListAsync<DownloadedLesson>(LocalDatabase.Downloads, cancellationToken)).Select(WithLiveStatus).ToList();

    public bool HasActiveDownloads() => !active.IsEmpty;

    /// <summary>
    /// A key file from an earlier start must still open with this device's entropy; otherwise the
    /// partial download cannot be continued.
    /// </summary>
    private (byte[] Key, byte[] Iv) LoadOrSaveKey(long lessonId, string keyPath, DownloadAuthorization authorization)
    {
        if (File.Exists(keyPath))
        {
            try
            {
                return encryption.LoadKeySecurely(keyPath, device.GetDeviceEntropy());
            }
            catch (CryptographicException exception)
            {
                throw new DownloadKeyRecoveryRequiredException(lessonId, exception);
            }
        }

        var key = Convert.FromBase64String(authorization.EncryptionKey);
        var iv = Convert.FromBase64String(authorization.Iv);
        encryption.SaveKeySecurely(keyPath, key, iv, device.GetDeviceEntropy());
        return (key, iv);
    }

    /// <summary>
    /// A record still saying downloading with nothing running in this process (the program ended
    /// during the download) reads as paused, so it can be resumed from what the container holds.
    /// </summary>
    private DownloadedLesson WithLiveStatus(DownloadedLesson record) =>
        record.Status == DownloadStatuses.Downloading && !active.ContainsKey(record.LessonId) ? record.With(new { status = DownloadStatuses.Paused }) : record;

    private void Report(long lessonId, IProgress<DownloadProgress> progress, DownloadProgress value)
    {
        progress.Report(value);
        ProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs(lessonId, value));
    }

    private async Task SaveAsync(DownloadedLesson record)
    {
        await database.SetAsync(LocalDatabase.Downloads, record.LessonId.ToString(), record);
        DownloadsChanged?.Invoke(this, record.LessonId);
    }

    private async Task SetStatusAsync(long lessonId, string status, string? error)
    {
        if (await GetDownloadAsync(lessonId) is not { } record) return;
        var bytes = File.Exists(record.FilePath) ? encryption.InspectContainer(record.FilePath).PlaintextLength : 0;
        await SaveAsync(record.With(new { status, errorMessage = error, bytesReceived = bytes }));
    }

    private static DownloadedLesson Record(DownloadRequest request, string filePath, string keyPath, string status, long received, long total) => new()
    {
        LessonId = request.LessonId,
        CourseId = request.CourseId,
        Title = request.Title,
        CourseTitle = request.CourseTitle,
        FileType = request.FileType,
        Quality = request.Quality,
        FilePath = filePath,
        KeyFilePath = keyPath,
        ThumbnailPath = request.ThumbnailUrl,
        Status = status,
        BytesReceived = received,
        TotalBytes = total,
        DownloadedAt = DateTimeOffset.UtcNow,
        LastValidatedAt = DateTimeOffset.UtcNow
    };
}
