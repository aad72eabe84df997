using GarnoNor.Core.Models;

namespace GarnoNor.Core.Interfaces;

public interface IVideoFeedbackService
{
    /// <summary>
    /// Feedback is looked up per user and per video.
    /// </summary>
    Task<VideoFeedbackLoadResult> GetAsync(long userId, long videoId, CancellationToken cancellationToken = default);

    /// <param name="rating">liked، disliked یا null برای حذف انتخاب</param>
    /// <param name="comment">متن دلخواه؛ null یا خالی یعنی بدون تغییر دادن</param>
    Task<VideoFeedbackSaveResult> SaveAsync(long userId, long videoId, string? rating, string? comment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends feedback saved while offline for this user.
    /// </summary>
    Task SyncPendingAsync(long userId, CancellationToken cancellationToken = default);
}
