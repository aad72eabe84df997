/*
 * Data carried through the download flow: the server's grant to download a lesson, the reply to an
 * offline access check, the stored record of a downloaded lesson, container sizes, and progress
 * events tagged with their lesson.
 */
namespace GarnoNor.Core.Models;

public sealed class DownloadAuthorization
{
    public bool Ok { get; init; }
    public long LessonId { get; init; }
    public string DownloadUrl { get; init; } = string.Empty;
    public string EncryptionKey { get; init; } = string.Empty;
    public string Iv { get; init; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; init; }
    public DateTimeOffset OfflineValidUntil { get; init; }
    /// <summary>
    /// Falls back to 45 when the value is never assigned, whereas
    /// OfflineRevalidationResponse.MaxOfflineDays has no fallback and stays 0.
    /// </summary>
    public int MaxOfflineDays { get; init; } = 45;
}

public sealed class OfflineRevalidationResponse
{
    public bool Ok { get; init; }
    public long LessonId { get; init; }
    public bool HasAccess { get; init; }
    public string Reason { get; init; } = string.Empty;
    public int MaxOfflineDays { get; init; }
    public DateTimeOffset CheckedAt { get; init; }
    public DateTimeOffset OfflineValidUntil { get; init; }
}

public sealed class DownloadedLesson
{
    public long LessonId { get; init; }
    public long CourseId { get; init; }
    public string Title { get; init; } = string.Empty;
    public string CourseTitle { get; init; } = string.Empty;
    public string FileType { get; init; } = "video";
    public string Quality { get; init; } = "1080p";
    public string FilePath { get; init; } = string.Empty;
    public string KeyFilePath { get; init; } = string.Empty;
    public string Status { get; init; } = "completed";
    public string RecoveryState { get; init; } = "pending";
    public string? RecoveryId { get; init; }
    public string? RecoveryManifestPath { get; init; }
    public string? EncryptedFileSha256 { get; init; }
    public long BytesReceived { get; init; }
    public long TotalBytes { get; init; }
    public long FileSize { get; init; }
    public string? ThumbnailPath { get; init; }
    public DateTimeOffset DownloadedAt { get; init; }
    public DateTimeOffset LastValidatedAt { get; init; }
    public int MaxOfflineDays { get; init; }
    public string? ErrorMessage { get; init; }
    public bool IsRevoked { get; init; }
    /// <summary>
    /// Yields 0 when the total is zero or negative, which avoids dividing by zero. Otherwise
    /// integer division truncates and the clamp keeps the result between 0 and 100. For example,
    /// 512 of 2048 bytes gives 51200 / 2048 = 25, and 3000 of 2048 gives 146, which is clamped to
    /// 100.
    /// </summary>
    public int ProgressPercent => TotalBytes <= 0 ? 0 : (int)Math.Clamp(BytesReceived * 100 / TotalBytes, 0, 100);
}

/// <summary>
/// Holds a container's plaintext and encrypted lengths side by side, along with a completeness
/// flag.
/// </summary>
public sealed record EncryptedContainerInfo(
    long PlaintextLength,
    long EncryptedLength,
    bool IsComplete);

public sealed class DownloadProgressChangedEventArgs : EventArgs
{
    public DownloadProgressChangedEventArgs(long lessonId, DownloadProgress progress)
    {
        LessonId = lessonId;
        Progress = progress;
    }

    public long LessonId { get; }
    public DownloadProgress Progress { get; }
}
