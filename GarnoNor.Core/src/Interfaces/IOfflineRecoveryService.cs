using GarnoNor.Core.Models;

namespace GarnoNor.Core.Interfaces;

public interface IOfflineRecoveryService
{
    /// <summary>
    /// ثبت یا به‌روزرسانی پشتیبان بازیابی آفلاین برای یک درس دانلودشده.
    /// </summary>
    Task EnrollDownloadAsync(long lessonId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enrolls every lesson already downloaded, not just new ones.
    /// </summary>
    Task EnrollExistingDownloadsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// بازرسی پوشهٔ انتخاب‌شده بدون تغییر در فایل‌ها. تأیید اصلاح نمی‌کند؛ تصمیم
    /// نهایی فقط با تطبیق azk و فایل‌های فیزیکی در سمت سرور گرفته می‌شود.
    /// </summary>
    Task<OfflineRecoveryScanResult> ScanFolderAsync(
        string folderPath,
        IProgress<OfflineRecoveryProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the session whose id, together with a code, is passed to VerifyRecoverySessionAsync.
    /// That same id is later passed to RestoreAsync.
    /// </summary>
    Task<OfflineRecoverySessionResponse> StartRecoverySessionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The session should be verified before RestoreAsync is called with its id.
    /// </summary>
    Task VerifyRecoverySessionAsync(string sessionId, string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// بازیابی واقعی فقط پس از بازرسی موفق و تطبیق فهرست فیلم‌های سرور انجام می‌شود.
    /// </summary>
    Task<OfflineRecoveryResult> RestoreAsync(
        OfflineRecoveryScanResult scan,
        string sessionId,
        IProgress<OfflineRecoveryProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
