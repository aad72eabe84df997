/*
 * Pins the derived properties of the core models with table-driven cases: course and section
 * prices, ownership, certificate texts, screen-capture rule normalization, installments, payment
 * methods, media flags, review stars, device titles and download percentages. Each row sets only
 * the inputs a rule reads and asserts the computed members.
 */
using GarnoNor.Core.Models;

namespace GarnoNor.Tests;

public class ModelRulesTests
{
    /// <summary>
    /// A sale price of 350000 below 500000 becomes the effective price and is a discount. A sale
    /// price of 600000, above the price, is ignored. A sale price of 0 makes the course free with a
    /// discount, and null falls back to the list price.
    /// </summary>
    [Theory]
    [InlineData(500000L, 350000L, 350000L, true, false)]
    [InlineData(500000L, 600000L, 500000L, false, false)]
    [InlineData(500000L, 0L, 0L, true, true)]
    [InlineData(500000L, null, 500000L, false, false)]
    public void CoursePriceAndDiscount(long price, long? salePrice, long effective, bool discount, bool free)
    {
        // Summary and detail must apply the same price rule.
        var summary = new CourseSummary { Price = price, SalePrice = salePrice };
        var detail = new CourseDetail { Price = price, SalePrice = salePrice };
        Assert.Equal((effective, discount, free), (summary.EffectivePrice, summary.HasDiscount, summary.IsFree));
        Assert.Equal((effective, discount, free), (detail.EffectivePrice, detail.HasDiscount, detail.IsFree));
    }

    /// <summary>
    /// A non-zero purchase price wins, so 150000 against a price of 200000 is a discount. With
    /// purchase and sale prices both 0 the list price applies. A sale price of 250000, above the
    /// price, is used but is not a discount.
    /// </summary>
    [Theory]
    [InlineData(150000L, 100000L, 200000L, 150000L, true)]
    [InlineData(0L, 0L, 200000L, 200000L, false)]
    [InlineData(0L, 250000L, 200000L, 250000L, false)]
    public void SectionPriceAndDiscount(long purchasePrice, long salePrice, long price, long effective, bool discount)
    {
        var section = new CourseSection { PurchasePrice = purchasePrice, SalePrice = salePrice, Price = price };
        Assert.Equal(effective, section.EffectivePrice);
        Assert.Equal(discount, section.HasDiscount);
    }

    /// <summary>
    /// Access counts as ownership for type full or for a percent set without a type. Type "Section"
    /// with 30 percent is not ownership but section access, which lists the owned section titles
    /// and changes the button text. Null access is neither.
    /// </summary>
    [Theory]
    [InlineData(null, 0, false, false, "")]
    [InlineData("full", 100, true, false, "")]
    [InlineData(null, 40, true, false, "")]
    [InlineData("Section", 30, false, true, "کلاس\u200Cهای فعال: الف، ب")]
    public void OwnershipAndSectionAccess(string? type, int percent, bool owned, bool sectionAccess, string titles)
    {
        var course = new CourseSummary
        {
            Access = type is null && percent == 0 ? null : new CourseAccess { Type = type, Percent = percent },
            OwnedSections = [new CourseSection { Title = "الف" }, new CourseSection { Title = "ب" }]
        };
        Assert.Equal(owned, course.IsOwned);
        Assert.Equal(sectionAccess, course.HasSectionAccess);
        Assert.Equal(titles, course.OwnedSectionTitles);
        Assert.Equal(sectionAccess ? "مشاهده کلاس" : "ادامه یادگیری", course.ContinueButtonText);
    }

    /// <summary>
    /// Without a certificate, 20 percent remaining and not eligible shows the remaining text.
    /// Eligible with a negative remaining shows the ready text and allows issuing. An existing
    /// certificate blocks issuing, and one issued by an admin switches both texts and shows 100
    /// percent.
    /// </summary>
    [Theory]
    [InlineData(false, "", 20, false, "مشاهده\u200Cشده: 60%", "20% مانده", false)]
    [InlineData(false, "", -5, true, "مشاهده\u200Cشده: 60%", "آماده صدور", true)]
    [InlineData(false, "https://hub/c.pdf", 0, true, "مشاهده\u200Cشده: 60%", "آماده صدور", false)]
    [InlineData(true, "https://hub/c.pdf", 20, false, "صادر شده توسط مدیریت", "قابل دانلود", false)]
    public void CertificateStatusTexts(bool byAdmin, string url, int remaining, bool eligible, string progress, string remainingText, bool canIssue)
    {
        var status = new CourseCertificateStatus
        {
            ProgressPercent = 60,
            RemainingPercent = remaining,
            Eligible = eligible,
            Certificate = url == "" ? null : new IssuedCertificate { DownloadUrl = url, IssuedByAdmin = byAdmin }
        };
        Assert.Equal(progress, status.ProgressText);
        Assert.Equal(remainingText, status.RemainingText);
        Assert.Equal(canIssue, status.CanIssue);
        Assert.Equal(byAdmin ? 100 : 60, status.DisplayProgressPercent);
    }

    /// <summary>
    /// The display name is the id in upper case, so every rule built here has a non-blank name.
    /// </summary>
    private static ScreenCaptureRule Rule(string id, params string[] names) => new() { Id = id, DisplayName = id.ToUpperInvariant(), ProcessNames = names };

    [Fact]
    public void NormalizeKeepsAValidRuleSet()
    {
        // Process names are trimmed, lower-cased and stripped of .exe, and the id is lower-cased.
        // Detection stays on because the set is valid.
        var settings = new ScreenCaptureGuardSettings
        {
            Enabled = true,
            WindowCaptureProtectionEnabled = true,
            ProcessDetectionEnabled = true,
            Rules = [Rule("OBS", " OBS64.EXE ", "obs32"), Rule("bandicam", "bdcam.exe")]
        }.Normalize();
        Assert.True(settings.ProcessDetectionEnabled);
        Assert.True(settings.WindowCaptureProtectionEnabled);
        Assert.Equal(["obs64", "obs32"], settings.Rules[0].ProcessNames);
        Assert.Equal("obs", settings.Rules[0].Id);
    }

    /// <summary>
    /// Each row breaks one rule: an interval of 15 seconds, zero hits, version 0, no rules, an id
    /// starting with an underscore, ids that differ only in case, two rules claiming the same
    /// process after normalization, or a blank process name.
    /// </summary>
    [Theory]
    [InlineData("interval")]
    [InlineData("hits")]
    [InlineData("version")]
    [InlineData("no-rules")]
    [InlineData("bad-id")]
    [InlineData("duplicate-id")]
    [InlineData("shared-process")]
    [InlineData("blank-name")]
    public void NormalizeTurnsDetectionOff(string cause)
    {
        var rules = cause switch
        {
            "no-rules" => [],
            "bad-id" => [Rule("_obs", "obs64")],
            "duplicate-id" => [Rule("obs", "obs64"), Rule("OBS", "obs32")],
            "shared-process" => [Rule("obs", "obs64"), Rule("other", "OBS64.exe")],
            "blank-name" => [Rule("obs", " ")],
            _ => new[] { Rule("obs", "obs64") }
        };
        var settings = new ScreenCaptureGuardSettings
        {
            Enabled = true,
            ProcessDetectionEnabled = true,
            ScanIntervalSeconds = cause == "interval" ? 15 : 3,
            ConsecutiveHitsRequired = cause == "hits" ? 0 : 2,
            RulesVersion = cause == "version" ? 0 : 1,
            Rules = rules
        }.Normalize();
        // Any violation turns process detection off, and the numeric settings still end within 2
        // to 10 seconds, 1 to 3 hits and a version of at least 1.
        Assert.False(settings.ProcessDetectionEnabled);
        Assert.InRange(settings.ScanIntervalSeconds, 2, 10);
        Assert.InRange(settings.ConsecutiveHitsRequired, 1, 3);
        Assert.True(settings.RulesVersion >= 1);
    }

    /// <summary>
    /// Payable needs status pending or overdue, an installment number above 1 and a non-blank due
    /// date.
    /// </summary>
    [Theory]
    [InlineData("pending", 2, "1403/05/01", true)]
    [InlineData("overdue", 3, "1403/06/01", true)]
    [InlineData("pending", 1, "1403/05/01", false)]
    [InlineData("paid", 2, "1403/05/01", false)]
    [InlineData("pending", 2, " ", false)]
    public void InstallmentIsPayable(string status, int number, string due, bool payable)
    {
        Assert.Equal(payable, new InstallmentItem { Status = status, Number = number, DueAtJalali = due }.IsPayable);
    }

    /// <summary>
    /// The effective method falls back to Key when PaymentMethodKey is empty, and Kind
    /// "Installment" marks an installment method.
    /// </summary>
    [Theory]
    [InlineData("wallet", "", "online", "wallet", false)]
    [InlineData("zibal-main", "zibal", "online", "zibal", false)]
    [InlineData("snapppay", "snapppay", "Installment", "snapppay", true)]
    public void PaymentMethodRules(string key, string method, string kind, string effective, bool installment)
    {
        var payment = new PaymentMethod { Key = key, PaymentMethodKey = method, Kind = kind };
        Assert.Equal(effective, payment.EffectivePaymentMethod);
        Assert.Equal(installment, payment.IsInstallment);
    }

    /// <summary>
    /// A null media type with a URL still counts as an image, while type image with a blank URL
    /// does not. An action needs a type other than none and a non-empty value. A 200-character body
    /// gives a 123-character summary.
    /// </summary>
    [Theory]
    [InlineData(null, "https://hub/a.png", "course", "5", true, true)]
    [InlineData("video", "https://hub/a.mp4", "none", "5", false, false)]
    [InlineData("image", " ", "article", "", false, false)]
    public void MessageMediaAndActionFlags(string? mediaType, string mediaUrl, string actionType, string actionValue, bool isImage, bool hasAction)
    {
        var message = new UserMessage { MediaType = mediaType, MediaUrl = mediaUrl, ActionType = actionType, ActionValue = actionValue, Body = new string('x', 200) };
        Assert.Equal(isImage, message.IsImage);
        Assert.Equal(hasAction, message.HasAction);
        Assert.Equal(123, message.Summary.Length);
    }

    /// <summary>
    /// Type "IMAGE" counts as an image, a null type does not, and a video needs a non-empty URL.
    /// </summary>
    [Theory]
    [InlineData(null, "https://hub/a.png", false, false)]
    [InlineData("IMAGE", "https://hub/a.png", true, false)]
    [InlineData("video", "https://hub/a.mp4", false, true)]
    [InlineData("video", "", false, false)]
    public void PopupMediaFlags(string? mediaType, string mediaUrl, bool isImage, bool isVideo)
    {
        var popup = new AppPopup { MediaType = mediaType, MediaUrl = mediaUrl };
        Assert.Equal((isImage, isVideo), (popup.IsImage, popup.IsVideo));
    }

    /// <summary>
    /// The rating is kept within 0 to 5, so 7 gives five filled stars and -2 gives five empty ones,
    /// and the text shows the kept value.
    /// </summary>
    [Theory]
    [InlineData(3, "★★★", "★★", "3 از ۵")]
    [InlineData(7, "★★★★★", "", "5 از ۵")]
    [InlineData(-2, "", "★★★★★", "0 از ۵")]
    public void ReviewStars(int rating, string filled, string empty, string text)
    {
        var review = new CourseReview { Rating = rating };
        Assert.Equal((filled, empty, text), (review.RatingStars, review.RatingEmptyStars, review.RatingText));
    }

    /// <summary>
    /// The trimmed display name wins, then the device name. With neither, a windows device gets
    /// "Windows PC" and any other type gets a fixed text.
    /// </summary>
    [Theory]
    [InlineData(" Laptop ", "PC", "windows", "Laptop")]
    [InlineData(" ", "PC", "windows", "PC")]
    [InlineData(null, null, "windows", "Windows PC")]
    [InlineData(null, null, "android", "دستگاه ناشناس")]
    public void DeviceTitles(string? displayName, string? deviceName, string type, string title)
    {
        var device = new DeviceItem { DisplayName = displayName!, DeviceName = deviceName!, Type = type, DeviceCategory = "Desktop", BrowserName = "Chrome", ScreenLabel = "chrome" };
        Assert.Equal(title, device.DisplayTitle);
        Assert.Equal("Desktop · Chrome", device.DetailsTitle);
    }

    /// <summary>
    /// The percent is truncated (999 of 1000 gives 99), capped at 100, and 0 when the total is 0.
    /// </summary>
    [Theory]
    [InlineData(999, 1000, 99)]
    [InlineData(1500, 1000, 100)]
    [InlineData(10, 0, 0)]
    public void DownloadProgressPercent(long received, long total, int percent)
    {
        Assert.Equal(percent, new DownloadedLesson { BytesReceived = received, TotalBytes = total }.ProgressPercent);
    }
}
