/*
 * Exceptions that signal an offline download can't go on: two recovery cases tied to a lesson,
 * which share a base that exposes its id, and one for when secure key storage is missing.
 */
namespace GarnoNor.Core.Models;

/// <summary>
/// Catching this base handles both recovery cases and still yields the affected lesson through
/// LessonId, while the original failure stays in InnerException.
/// </summary>
public abstract class DownloadRecoveryRequiredException : Exception
{
    protected DownloadRecoveryRequiredException(long lessonId, string message, Exception innerException)
        : base(message, innerException)
    {
        LessonId = lessonId;
    }

    public long LessonId { get; }
}

public sealed class DownloadKeyRecoveryRequiredException : DownloadRecoveryRequiredException
{
    public DownloadKeyRecoveryRequiredException(long lessonId, Exception innerException)
        : base(lessonId, "کلید امنیتی دانلود ناقص دیگر در این ویندوز قابل استفاده نیست. فایل ناقص را حذف و دانلود را از ابتدا آغاز کنید.", innerException)
    {
    }
}

public sealed class DownloadContainerRecoveryRequiredException : DownloadRecoveryRequiredException
{
    public DownloadContainerRecoveryRequiredException(long lessonId, Exception innerException)
        : base(lessonId, "فایل رمز\u200Cشده این دانلود ناقص یا آسیب\u200Cدیده است. فایل ناقص را حذف و دانلود را از ابتدا آغاز کنید.", innerException)
    {
    }
}

/// <summary>
/// Derives from InvalidOperationException rather than the recovery base, so it carries no lesson
/// id, and any handler for InvalidOperationException also catches it.
/// </summary>
public sealed class SecureOfflineStorageUnavailableException : InvalidOperationException
{
    public SecureOfflineStorageUnavailableException()
        : base("دانلود و پخش آفلاین در ورود موقت در دسترس نیست، چون ویندوز امکان ذخیره امن کلید فایل\u200Cها را فراهم نکرده است. فایل\u200Cهای دانلودشده قبلی حذف نشده\u200Cاند. پس از اتصال به شبکه سازمانی یا VPN، یک\u200Cبار از ویندوز خارج و دوباره وارد شوید و سپس GARNONOR را اجرا کنید.")
    {
    }
}
