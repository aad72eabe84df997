/*
 * Runs DownloadService end to end against the fixture's hub. Each test signs in, builds its own
 * installation with InstallAsync, downloads a lesson and checks that the stored container decrypts
 * to HubState.LessonBytes for that id. Pauses are triggered from inside a progress report, so a
 * download stops partway through. Other tests cover resuming after a restart, a forbidden lesson,
 * a key tied to an old device id, recovery on a new install through an OTP session, and update
 * checks with hash verification.
 */
using GarnoNor.Core.Configuration;
using GarnoNor.Core.Exceptions;
using GarnoNor.Core.Models;
using GarnoNor.HubStub;
using GarnoNor.Infrastructure;
using GarnoNor.Infrastructure.Data;
using GarnoNor.Infrastructure.Media;
using GarnoNor.Infrastructure.Network;

namespace GarnoNor.Tests;

public class DownloadTests(StubFixture stub) : IClassFixture<StubFixture>
{
    /// <summary>
    /// Keeps every report and runs a callback on it synchronously, so a test can pause the download
    /// or inspect another installation while it is running.
    /// </summary>
    private sealed class Probe(Action<DownloadProgress> onReport) : IProgress<DownloadProgress>
    {
        public List<DownloadProgress> Reports { get; } = [];
        public void Report(DownloadProgress value) { Reports.Add(value); onReport(value); }
    }

    /// <summary>
    /// The services as the program joins them, for one installation (its own database, device id
    /// and downloads folder).
    /// </summary>
    private async Task<(DownloadService Downloads, OfflineRecoveryService Recovery, EncryptionService Encryption, DeviceService Device)> InstallAsync(string name, ApiService api)
    {
        // The database, and the device id beside it, live under root, so two installs with the
        // same name share them. Downloads go to a separate folder for each name.
        var root = Path.Combine(stub.Folder, name);
        var options = new AppOptions { DatabasePath = Path.Combine(root, "garnonor.db"), DownloadsPath = Path.Combine(stub.Folder, "Downloads-" + name) };
        var database = new LocalDatabase(options);
        await database.InitializeAsync();
        var encryption = new EncryptionService();
        var device = new DeviceService(options);
        var recovery = new OfflineRecoveryService(api, database, encryption, device);
        return (new DownloadService(api, database, encryption, device, recovery, options), recovery, encryption, device);
    }

    private static DownloadRequest Lesson(long id, long courseId = 2) => new(id, courseId, "720p", "lesson " + id, "course");

    private static async Task<byte[]> DecryptAsync(EncryptionService encryption, DeviceService device, DownloadedLesson record)
    {
        // Key and IV come from the record's key file, unwrapped with this installation's device
        // entropy.
        var (key, iv) = encryption.LoadKeySecurely(record.KeyFilePath, device.GetDeviceEntropy());
        await using var stream = await encryption.CreateDecryptingReadStreamAsync(record.FilePath, key, iv);
        using var copy = new MemoryStream();
        await stream.CopyToAsync(copy);
        return copy.ToArray();
    }

    [Fact]
    public async Task LessonDownloadsEncryptedAndDecryptsToTheServedBytes()
    {
        var api = stub.NewApi();
        await stub.SignInAsync(api);
        var (downloads, _, encryption, device) = await InstallAsync("plain", api);
        var probe = new Probe(_ => { });
        await downloads.StartDownloadAsync(Lesson(211), probe, CancellationToken.None);

        var record = (await downloads.GetDownloadAsync(211))!;
        Assert.Equal(DownloadStatuses.Completed, record.Status);
        // Only the final report has a zero remaining estimate, and every earlier report must be
        // non-zero.
        Assert.Equal(TimeSpan.Zero, probe.Reports.Last().EstimatedRemaining);
        Assert.DoesNotContain(probe.Reports.SkipLast(1), report => report.EstimatedRemaining == TimeSpan.Zero);
        Assert.Equal(HubState.LessonBytes(211), await DecryptAsync(encryption, device, record));
        Assert.True(await downloads.IsDownloadedAsync(211));

        await downloads.DeleteDownloadAsync(211);
        Assert.Null(await downloads.GetDownloadAsync(211));
        Assert.False(File.Exists(record.FilePath) || File.Exists(record.KeyFilePath));
    }

    [Fact]
    public async Task PauseEndsTheStartAndResumeFinishesTheSameBytes()
    {
        var api = stub.NewApi();
        await stub.SignInAsync(api);
        var (downloads, _, encryption, device) = await InstallAsync("pause", api);
        // The first progress report pauses the lesson synchronously, so the start call returns
        // with part of the bytes written (between 1 and total minus 1).
        var probe = new Probe(_ => downloads.PauseDownloadAsync(212).Wait());
        await downloads.StartDownloadAsync(Lesson(212), probe, CancellationToken.None);

        var paused = (await downloads.GetDownloadAsync(212))!;
        Assert.Equal(DownloadStatuses.Paused, paused.Status);
        Assert.InRange(paused.BytesReceived, 1, paused.TotalBytes - 1);
        // A paused download no longer counts as active.
        Assert.False(downloads.HasActiveDownloads());

        await downloads.ResumeDownloadAsync(212);
        var record = (await downloads.GetDownloadAsync(212))!;
        Assert.Equal(DownloadStatuses.Completed, record.Status);
        Assert.Equal(HubState.LessonBytes(212), await DecryptAsync(encryption, device, record));
    }

    [Fact]
    public async Task DownloadCutOffByTheProgramsEndReadsAsPausedAndResumesWithItsThumbnail()
    {
        var api = stub.NewApi();
        await stub.SignInAsync(api);
        var (running, _, _, _) = await InstallAsync("restart", api);
        // The next run of the program: same database and folder, nothing downloading in it.
        var (next, _, encryption, device) = await InstallAsync("restart", api);
        string? seenByNextRun = null;
        await running.StartDownloadAsync(Lesson(222) with { ThumbnailUrl = "cover.png" }, new Probe(_ =>
        {
            // This is captured once, during the first report. While the first install is still
            // downloading, the second install, which has no active download of its own, reads the
            // record as paused.
            seenByNextRun ??= next.GetDownloadsAsync().Result.Single().Status;
            running.PauseDownloadAsync(222).Wait();
        }), CancellationToken.None);
        Assert.Equal(DownloadStatuses.Paused, seenByNextRun);

        // The Downloads page resumes with a request that names no thumbnail.
        await next.StartDownloadAsync(Lesson(222), new Probe(_ => { }), CancellationToken.None);
        var record = (await next.GetDownloadAsync(222))!;
        // The thumbnail stored by the first request is kept even though the restart named none.
        Assert.Equal(("cover.png", DownloadStatuses.Completed), (record.ThumbnailPath, record.Status));
        Assert.Equal(HubState.LessonBytes(222), await DecryptAsync(encryption, device, record));
    }

    [Fact]
    public async Task LessonTheUserMayNotHaveFailsWithoutARecord()
    {
        var api = stub.NewApi();
        await stub.SignInAsync(api);
        var (downloads, _, _, _) = await InstallAsync("forbidden", api);
        // Lesson 312 of course 3 is refused with 403, and no download record may be left behind.
        var error = await Assert.ThrowsAsync<ApiException>(() => downloads.StartDownloadAsync(Lesson(312, 3), new Probe(_ => { }), CancellationToken.None));
        Assert.Equal(403, error.StatusCode);
        Assert.Null(await downloads.GetDownloadAsync(312));
    }

    [Fact]
    public async Task KeyOfAnotherDeviceNeedsRecoveryAndTheCoordinatorStartsAgain()
    {
        var api = stub.NewApi();
        await stub.SignInAsync(api);
        var (first, _, _, _) = await InstallAsync("device-a", api);
        await first.StartDownloadAsync(Lesson(213), new Probe(_ => first.PauseDownloadAsync(213).Wait()), CancellationToken.None);

        // The same database and folder under another device id, as after copying the profile.
        File.Delete(Path.Combine(stub.Folder, "device-a", "device.id"));
        // With device.id removed, this install gets a new device id but keeps the database and the
        // partial file.
        var (second, _, encryption, device) = await InstallAsync("device-a", api);
        // A plain start refuses to continue because the stored key belongs to the old device id.
        await Assert.ThrowsAsync<DownloadKeyRecoveryRequiredException>(() => second.StartDownloadAsync(Lesson(213), new Probe(_ => { }), CancellationToken.None));

        // The coordinator gets past the recovery-required state and starts the lesson again, so
        // the finished record decrypts under the new device.
        await DownloadRecoveryCoordinator.StartAsync(second, Lesson(213), new Probe(_ => { }), CancellationToken.None);
        Assert.Equal(HubState.LessonBytes(213), await DecryptAsync(encryption, device, (await second.GetDownloadAsync(213))!));
    }

    [Fact]
    public async Task DownloadIsEnrolledScannedVerifiedAndRestoredOnANewDevice()
    {
        var api = stub.NewApi();
        await stub.SignInAsync(api);
        var (downloads, _, _, _) = await InstallAsync("old-install", api);
        await downloads.StartDownloadAsync(Lesson(221), new Probe(_ => { }), CancellationToken.None);
        var original = (await downloads.GetDownloadAsync(221))!;
        // A completed download is enrolled for recovery.
        Assert.Equal("enrolled", original.RecoveryState);
        var folder = Path.GetDirectoryName(original.FilePath)!;

        var (fresh, recovery, encryption, device) = await InstallAsync("new-install", api);
        // Write times of every file are captured so the scan can be shown to leave the folder
        // unmodified.
        var before = Directory.GetFiles(folder).ToDictionary(path => path, File.GetLastWriteTimeUtc);
        var scan = await recovery.ScanFolderAsync(folder);
        // Expects one file found, one recoverable and none unavailable.
        Assert.Equal((1, 1, 0), (scan.FilesFound, scan.RecoverableCount, scan.UnavailableCount));
        Assert.Equal(before, Directory.GetFiles(folder).ToDictionary(path => path, File.GetLastWriteTimeUtc));

        var session = await recovery.StartRecoverySessionAsync();
        Assert.True(session.OtpRequired);
        // Picks a code that always differs from the one the hub last issued, so verification must
        // fail.
        var wrong = stub.State.LastRecoveryCode == "000000" ? "111111" : "000000";
        await Assert.ThrowsAsync<ApiException>(() => recovery.VerifyRecoverySessionAsync(session.SessionId, wrong));
        await recovery.VerifyRecoverySessionAsync(session.SessionId, stub.State.LastRecoveryCode!);
        var result = await recovery.RestoreAsync(scan, session.SessionId);

        Assert.Equal((1, 0), (result.RestoredCount, result.FailedCount));
        var restored = (await fresh.GetDownloadAsync(221))!;
        Assert.Equal(DownloadStatuses.Completed, restored.Status);
        Assert.Equal(HubState.LessonBytes(221), await DecryptAsync(encryption, device, restored));
    }

    [Fact]
    public async Task UpdateIsFoundWhenNewerAndAMismatchedPackageIsDeleted()
    {
        var api = stub.NewApi();
        // Version 2.0.0 is offered no update, and version 1.5.0 is offered 2.0.0.
        Assert.Null(await new UpdateService(api, "2.0.0").CheckForUpdateAsync());
        var update = (await new UpdateService(api, "1.5.0").CheckForUpdateAsync())!;
        Assert.Equal("2.0.0", update.Version);

        var path = Path.Combine(stub.Folder, "package.zip");
        var percents = new List<int>();
        // Progress is reported in percent and ends at 100.
        await new UpdateService(api, "1.5.0").DownloadPackageAsync(update, path, new Probe<int>(percents.Add));
        Assert.Equal(100, percents.Last());

        // With the altered hash the download throws InvalidOperationException and the package file
        // it wrote is deleted.
        var tampered = update with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => new UpdateService(api, "1.5.0").DownloadPackageAsync(tampered, path, new Probe<int>(_ => { })));
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// Generic progress sink for the percent reports of the update test.
    /// </summary>
    private sealed class Probe<T>(Action<T> onReport) : IProgress<T>
    {
        public void Report(T value) => onReport(value);
    }
}
