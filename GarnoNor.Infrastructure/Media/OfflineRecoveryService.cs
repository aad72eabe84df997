/*
 * Lets a lesson's encrypted download be recovered after a reinstall, in three stages. Enrollment
 * sends the download's hash and size to the hub and writes the manifest the hub returns beside the
 * encrypted file. Scanning finds those manifests under a folder and re-hashes each file against
 * its manifest. Restoring needs a recovery session that the caller has started and verified first.
 * Each recoverable candidate then receives a key from the hub, and its download record is rebuilt
 * in LocalDatabase. Scan and restore mark each candidate's status in place, so RestoreAsync must
 * be given the scan result it is meant to act on.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.Infrastructure.Data;

namespace GarnoNor.Infrastructure.Media;

/// <summary>
/// Offline recovery: each completed download gets a manifest signed by the hub beside its
/// encrypted file, so after a reinstall a folder can be scanned and, once the user is verified, the
/// lessons' keys restored for this device.
/// </summary>
public sealed class OfflineRecoveryService(IApiService api, LocalDatabase database, IEncryptionService encryption, IDeviceService device) : IOfflineRecoveryService
{
    /// <summary>
    /// The manifest path is the encrypted file's full path with this suffix added, so
    /// ScanFolderAsync can recover the file path just by cutting the suffix off.
    /// </summary>
    private const string ManifestSuffix = ".recovery.json";

    public async Task EnrollDownloadAsync(long lessonId, CancellationToken cancellationToken = default)
    {
        // Download records are keyed by the lesson id as a string, which is the same key
        // RestoreAsync writes under.
        var record = await database.GetAsync<DownloadedLesson>(LocalDatabase.Downloads, lessonId.ToString(), cancellationToken);
        // Returns without doing anything when there is no record, the download is not completed,
        // or its file is gone, so callers can enroll any lesson id freely.
        if (record is not { Status: DownloadStatuses.Completed } || !File.Exists(record.FilePath)) return;
        // A hash already stored on the record is reused, so a large file is only read again when
        // no hash was stored; HashAsync yields lowercase hex.
        var hash = record.EncryptedFileSha256 ?? await HashAsync(record.FilePath, cancellationToken);
        // The manifest the hub returns, not the one sent, is what gets written to disk and what
        // later supplies the recovery id.
        var manifest = await api.PostAsync<OfflineRecoveryManifest>("offline-recovery/enroll", new OfflineRecoveryManifest
        {
            RecoveryId = record.RecoveryId,
            LessonId = record.LessonId,
            CourseId = record.CourseId,
            Quality = record.Quality,
            FileSha256 = hash,
            EncryptedFileSize = new FileInfo(record.FilePath).Length
        }, cancellationToken);
        var manifestPath = record.FilePath + ManifestSuffix;
        // The manifest is written before the record is updated, so a failed write leaves the
        // record unenrolled and EnrollExistingDownloadsAsync tries it again.
        await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(manifest, JsonDefaults.Options), cancellationToken);
        // Marking the record "enrolled" is what makes EnrollExistingDownloadsAsync skip it on
        // later runs.
        await database.SetAsync(LocalDatabase.Downloads, lessonId.ToString(), record.With(new
        {
            recoveryState = "enrolled",
            recoveryId = manifest.RecoveryId,
            recoveryManifestPath = manifestPath,
            encryptedFileSha256 = hash
        }), cancellationToken);
    }

    /// <summary>
    /// Enrolls one record at a time, and an exception from any one stops the loop, leaving later
    /// records for the next call.
    /// </summary>
    public async Task EnrollExistingDownloadsAsync(CancellationToken cancellationToken = default)
    {
        foreach (var record in await database.ListAsync<DownloadedLesson>(LocalDatabase.Downloads, cancellationToken))
        {
            if (record.Status == DownloadStatuses.Completed && record.RecoveryState != "enrolled")
            {
                await EnrollDownloadAsync(record.LessonId, cancellationToken);
            }
        }
    }

    public async Task<OfflineRecoveryScanResult> ScanFolderAsync(string folderPath, IProgress<OfflineRecoveryProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Searches every subfolder, so a whole backup tree can be chosen at once; a folder that
        // does not exist makes Directory.GetFiles throw.
        var manifests = Directory.GetFiles(folderPath, "*" + ManifestSuffix, SearchOption.AllDirectories);
        var candidates = new List<OfflineRecoveryCandidate>();
        foreach (var manifestPath in manifests)
        {
            // Strips the suffix, so for example "D:\backup\12.bin.recovery.json" gives
            // "D:\backup\12.bin".
            var filePath = manifestPath[..^ManifestSuffix.Length];
            // The key path swaps the file's last extension for ".key", so "12.bin" pairs with
            // "12.key" in the same folder; JSON that deserializes to null becomes an empty
            // manifest, while malformed JSON throws and ends the scan.
            var candidate = new OfflineRecoveryCandidate
            {
                FilePath = filePath,
                KeyFilePath = Path.ChangeExtension(filePath, ".key"),
                ManifestPath = manifestPath,
                Manifest = JsonSerializer.Deserialize<OfflineRecoveryManifest>(await File.ReadAllTextAsync(manifestPath, cancellationToken), JsonDefaults.Options) ?? new()
            };
            // A missing file and a hash mismatch are both recorded as statuses rather than
            // exceptions, so a single bad entry does not stop the scan.
            if (!File.Exists(filePath))
            {
                (candidate.Status, candidate.Message) = ("missing", "فایل رمزشده این درس در پوشه نیست.");
            }
            else if (!string.Equals(await HashAsync(filePath, cancellationToken), candidate.Manifest.FileSha256, StringComparison.OrdinalIgnoreCase))
            {
                (candidate.Status, candidate.Message) = ("mismatch", "فایل با پشتیبان ثبت‌شده مطابقت ندارد.");
            }
            else
            {
                (candidate.Status, candidate.Message) = ("recoverable", "قابل بازیابی");
            }

            candidates.Add(candidate);
            // Progress counts manifests checked so far against the total found, so the last report
            // is n of n.
            progress?.Report(new OfflineRecoveryProgress(candidates.Count, manifests.Length, $"بررسی {Path.GetFileName(filePath)}"));
        }

        var recoverable = candidates.Count(candidate => candidate.Status == "recoverable");
        // Everything not recoverable, whether missing or mismatched, is counted together as the
        // second number.
        return new OfflineRecoveryScanResult(folderPath, candidates, manifests.Length, recoverable, candidates.Count - recoverable);
    }

    /// <summary>
    /// Opens the session whose id RestoreAsync needs; VerifyRecoverySessionAsync must succeed with
    /// the user's code before the restore calls are expected to be authorized.
    /// </summary>
    public Task<OfflineRecoverySessionResponse> StartRecoverySessionAsync(CancellationToken cancellationToken = default) =>
        api.PostAsync<OfflineRecoverySessionResponse>("offline-recovery/sessions", null, cancellationToken);

    public Task VerifyRecoverySessionAsync(string sessionId, string code, CancellationToken cancellationToken = default) =>
        api.PostAsync<OfflineRecoveryOperationResponse>($"offline-recovery/sessions/{sessionId}/verify", new { code }, cancellationToken);

    public async Task<OfflineRecoveryResult> RestoreAsync(OfflineRecoveryScanResult scan, string sessionId, IProgress<OfflineRecoveryProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Only candidates the scan marked recoverable are attempted, and their Status and Message
        // are overwritten below, which changes the scan result the caller holds.
        var candidates = scan.Candidates.Where(candidate => candidate.Status == "recoverable").ToList();
        var messages = new List<string>();
        var restored = 0;
        foreach (var candidate in candidates)
        {
            try
            {
                // The hub returns a download authorization for this manifest, carrying the content
                // key and IV as base64.
                var authorization = await api.PostAsync<DownloadAuthorization>($"offline-recovery/sessions/{sessionId}/restore", new
                {
                    manifest = candidate.Manifest,
                    fileSha256 = candidate.Manifest.FileSha256
                }, cancellationToken);
                var key = Convert.FromBase64String(authorization.EncryptionKey);
                // The key is saved bound to this device's entropy and then wiped from memory, so
                // only the saved key file outlives this iteration.
                encryption.SaveKeySecurely(candidate.KeyFilePath, key, Convert.FromBase64String(authorization.Iv), device.GetDeviceEntropy());
                encryption.WipeKeyFromMemory(key);
                var (title, courseTitle, fileType) = await TitlesAsync(candidate.Manifest, cancellationToken);
                // The container header supplies the plaintext length, which fills both
                // BytesReceived and TotalBytes, while FileSize stays the encrypted file's size on
                // disk.
                var length = encryption.InspectContainer(candidate.FilePath).PlaintextLength;
                // The record is rebuilt from scratch under the lesson id, replacing any record
                // already stored for that lesson, and it is marked enrolled with the existing
                // manifest path so it is not enrolled again.
                await database.SetAsync(LocalDatabase.Downloads, candidate.Manifest.LessonId.ToString(), new DownloadedLesson
                {
                    LessonId = candidate.Manifest.LessonId,
                    CourseId = candidate.Manifest.CourseId,
                    Title = title,
                    CourseTitle = courseTitle,
                    FileType = fileType,
                    Quality = candidate.Manifest.Quality,
                    FilePath = candidate.FilePath,
                    KeyFilePath = candidate.KeyFilePath,
                    Status = DownloadStatuses.Completed,
                    RecoveryState = "enrolled",
                    RecoveryId = candidate.Manifest.RecoveryId,
                    RecoveryManifestPath = candidate.ManifestPath,
                    EncryptedFileSha256 = candidate.Manifest.FileSha256,
                    BytesReceived = length,
                    TotalBytes = length,
                    FileSize = new FileInfo(candidate.FilePath).Length,
                    DownloadedAt = DateTimeOffset.FromUnixTimeSeconds(candidate.Manifest.RegisteredAt),
                    LastValidatedAt = DateTimeOffset.UtcNow,
                    MaxOfflineDays = authorization.MaxOfflineDays
                }, cancellationToken);
                (candidate.Status, candidate.Message) = ("restored", "بازیابی شد");
                // The count rises only after the key and the record are both saved; any exception
                // before that point leaves the candidate failed.
                restored++;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                (candidate.Status, candidate.Message) = ("failed", exception.Message);
                messages.Add(exception.Message);
            }

            // Processed is restored plus failed, so every report, success or failure, advances the
            // count against the number of recoverable candidates.
            progress?.Report(new OfflineRecoveryProgress(restored + messages.Count, candidates.Count, candidate.Message));
        }

        return new OfflineRecoveryResult(restored, messages.Count, messages);
    }

    /// <summary>
    /// The manifest names only ids; the titles come from the course when the hub has it.
    /// </summary>
    private async Task<(string Title, string CourseTitle, string FileType)> TitlesAsync(OfflineRecoveryManifest manifest, CancellationToken cancellationToken)
    {
        try
        {
            var course = await api.GetAsync<CourseDetail>($"courses/{manifest.CourseId}", cancellationToken);
            var file = course.Sections.SelectMany(section => section.Videos).FirstOrDefault(video => video.Id == manifest.LessonId);
            // When the lesson is not found in any section, the lesson id stands in for the title
            // and the type defaults to video, but the course title is still used.
            return (file?.Title ?? $"درس {manifest.LessonId}", course.Title, file?.FileType ?? "video");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure other than cancellation, such as the hub being unreachable, gives a
            // placeholder title and an empty course title, so a missing title never blocks a
            // restore.
            return ($"درس {manifest.LessonId}", string.Empty, "video");
        }
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var file = File.OpenRead(path);
        // Gives 64 lowercase hex characters; ScanFolderAsync compares ignoring case, so a manifest
        // hash in uppercase still matches.
        return Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken)).ToLowerInvariant();
    }
}
