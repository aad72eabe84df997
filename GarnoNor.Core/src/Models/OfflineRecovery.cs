/*
 * Models for restoring downloaded lessons from a folder: a manifest per file, the candidates a
 * scan finds with their file, key and manifest paths, scan totals, progress, server session and
 * operation replies, and the final tally.
 */
namespace GarnoNor.Core.Models;

public sealed class OfflineRecoveryManifest
{
    public int Version { get; init; } = 1;
    public string? RecoveryId { get; init; }
    public long LessonId { get; init; }
    public long CourseId { get; init; }
    public string Quality { get; init; } = "1080p";
    public string FileSha256 { get; init; } = string.Empty;
    public long EncryptedFileSize { get; init; }
    public int ContainerVersion { get; init; } = 1;
    public long RegisteredAt { get; init; }
    public string? Signature { get; init; }
}

public sealed class OfflineRecoveryCandidate
{
    /// <summary>
    /// The required members must be set in the object initializer, so a candidate can't exist
    /// without all three paths and a manifest.
    /// </summary>
    public required string FilePath { get; init; }
    public required string KeyFilePath { get; init; }
    public required string ManifestPath { get; init; }
    /// <summary>
    /// Unlike the paths, Manifest, Status and Message are settable, so a candidate can be updated
    /// after it is created. Status starts as pending.
    /// </summary>
    public required OfflineRecoveryManifest Manifest { get; set; }
    public string Status { get; set; } = "pending";
    public string Message { get; set; } = string.Empty;
}

public sealed record OfflineRecoveryScanResult(
    string FolderPath,
    IReadOnlyList<OfflineRecoveryCandidate> Candidates,
    int FilesFound,
    int RecoverableCount,
    int UnavailableCount);

public sealed record OfflineRecoveryProgress(int Completed, int Total, string Message);

public sealed class OfflineRecoverySessionResponse
{
    public bool Ok { get; init; }
    public string SessionId { get; init; } = string.Empty;
    public bool OtpRequired { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public string Message { get; init; } = string.Empty;
    public int? OtpExpiresIn { get; init; }
}

public sealed class OfflineRecoveryOperationResponse
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
}

public sealed record OfflineRecoveryResult(
    int RestoredCount,
    int FailedCount,
    IReadOnlyList<string> Messages);
