using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;

namespace GarnoNor.Infrastructure.Media;

/// <summary>
/// Starts a download; when its partial file or key can no longer be used, deletes it and starts
/// once more from the beginning.
/// </summary>
public static class DownloadRecoveryCoordinator
{
    public static async Task StartAsync(IDownloadService downloads, DownloadRequest request, IProgress<DownloadProgress> progress, CancellationToken cancellationToken)
    {
        try
        {
            await downloads.StartDownloadAsync(request, progress, cancellationToken);
        }
        catch (DownloadRecoveryRequiredException)
        {
            await downloads.DeleteDownloadAsync(request.LessonId);
            await downloads.StartDownloadAsync(request, progress, cancellationToken);
        }
    }
}
