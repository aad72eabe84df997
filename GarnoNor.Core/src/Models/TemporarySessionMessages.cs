/*
 * Persian notices for a sign-in made without Windows secure storage. They say login details are
 * not saved and offline download and playback stay off, while earlier downloads are kept. A
 * limited session lasts at most 12 hours.
 */
namespace GarnoNor.Core.Models;

public static class TemporarySessionMessages
{
    public const string LoginNotice =
        "ورود موقت با موفقیت انجام شد. سرویس ذخیره‌سازی امن ویندوز در این حساب در دسترس نیست؛ بنابراین اطلاعات ورود روی دستگاه ذخیره نشد و پس از بستن کامل GARNONOR باید دوباره وارد شوید. پخش آنلاین قابل استفاده است، اما دانلود و پخش آفلاین تا رفع مشکل غیرفعال خواهد بود.";

    public const string OfflineUnavailable =
        "دانلود و پخش آفلاین در ورود موقت در دسترس نیست، چون ویندوز امکان ذخیره امن کلید فایل‌ها را فراهم نکرده است. فایل‌های دانلودشده قبلی حذف نشده‌اند. پس از اتصال به شبکه سازمانی یا VPN، یک‌بار از ویندوز خارج و دوباره وارد شوید و سپس GARNONOR را اجرا کنید.";

    public const string LimitedSessionNotice =
        "ورود انجام شد، اما تأیید نهایی ذخیره امن نشست کامل نشد. این نشست حداکثر تا ۱۲ ساعت معتبر است و پس از آن باید دوباره وارد شوید.";
}
