/*
 * Contract for lesson downloads keyed by lesson id. A download can be started with progress and
 * cancellation, paused, resumed or deleted, and stored downloads can be queried. One event carries
 * the id of a lesson whose download changed, and another carries progress updates.
 */
using GarnoNor.Core.Models;

namespace GarnoNor.Core.Interfaces;

public interface IDownloadService
{
    Task StartDownloadAsync(
        DownloadRequest request,
        IProgress<DownloadProgress> progress,
        CancellationToken cancellationToken);

    Task PauseDownloadAsync(long lessonId);

    Task ResumeDownloadAsync(long lessonId);

    Task DeleteDownloadAsync(long lessonId);

    Task<bool> IsDownloadedAsync(long lessonId);

    Task<DownloadedLesson?> GetDownloadAsync(
        long lessonId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DownloadedLesson>> GetDownloadsAsync(
        CancellationToken cancellationToken = default);

    bool HasActiveDownloads();

    event EventHandler<long>? DownloadsChanged;

    event EventHandler<DownloadProgressChangedEventArgs>? ProgressChanged;
}
