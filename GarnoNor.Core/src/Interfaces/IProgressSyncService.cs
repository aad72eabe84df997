/*
 * Contract for lesson playback progress in whole seconds: save a position with its duration and
 * completion flag, read the resume position, and sync pending saves.
 */
namespace GarnoNor.Core.Interfaces;

public interface IProgressSyncService
{
    Task SaveAsync(
        long lessonId,
        int positionSeconds,
        int durationSeconds,
        bool completed = false,
        CancellationToken cancellationToken = default);

    Task<int> GetResumePositionAsync(
        long lessonId,
        CancellationToken cancellationToken = default);

    Task SyncPendingAsync(CancellationToken cancellationToken = default);
}
