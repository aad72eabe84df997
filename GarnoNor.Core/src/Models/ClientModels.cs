/*
 * Defines the client's data shapes: small result records for operations and for cached or
 * conditionally fetched content, a banner announcement, course catalog types, learning statistics
 * and certificate status. Every property is set once at creation, either positionally or through
 * init. The course types compute their price, discount and access flags from the stored fields
 * instead of storing them. List properties default to empty arrays, so callers can enumerate them
 * without null checks.
 */
namespace GarnoNor.Core.Models;

public sealed record OperationResponse(bool Ok, string? Message = null);
/// <summary>
/// Value is nullable, so an instance can carry only IsNotModified and an EntityTag with no payload.
/// </summary>
public sealed record ConditionalGetResult<T>(bool IsNotModified, T? Value, string? EntityTag);
public sealed record CachedContent<T>(T Value, DateTimeOffset CachedAt);
public sealed record ContentRefreshResult<T>(T Value, bool IsModified, DateTimeOffset CachedAt);
/// <summary>
/// Only the four attributed properties are bound to snake_case JSON keys; Id, Title and Body use
/// the serializer's default naming.
/// </summary>
public sealed record Announcement(
    long Id,
    string Title,
    string Body,
    [property: System.Text.Json.Serialization.JsonPropertyName("background_color")] string BackgroundColor,
    [property: System.Text.Json.Serialization.JsonPropertyName("text_color")] string TextColor,
    [property: System.Text.Json.Serialization.JsonPropertyName("action_type")] string? ActionType,
    [property: System.Text.Json.Serialization.JsonPropertyName("action_value")] string? ActionValue);

public sealed class CategorySummary
{
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
}

public sealed class CourseSummary
{
    public long Id { get; init; }
    public string? Slug { get; init; }
    public string? ShortDescription { get; init; }
    public string? CoverUrl { get; init; }
    public CategorySummary? Category { get; init; }
    public long Price { get; init; }
    public long? SalePrice { get; init; }
    public int DurationSeconds { get; init; }
    public int SectionsCount { get; init; }
    public int FilesCount { get; init; }
    public int? ParticipantsCount { get; init; }
    public bool ShowParticipantsCount { get; init; }
    public bool InstallmentsEnabled { get; init; }
    public bool SectionsArePurchasable { get; init; }
    public int UserProgressPercent { get; init; }
    public int WatchedSeconds { get; init; }
    public int RemainingSeconds { get; init; }
    public int ViewedFilesCount { get; init; }
    public int AccessibleDurationSeconds { get; init; }
    public CourseAccess? Access { get; init; }
    /// <summary>
    /// A sale price is used only when it is non-negative and strictly below Price. With Price
    /// 500000, a SalePrice of 350000 gives 350000. A null, negative or higher SalePrice falls back
    /// to 500000. A SalePrice of 0 gives 0, which makes IsFree true.
    /// </summary>
    public long EffectivePrice => SalePrice is >= 0 && SalePrice.Value < Price ? SalePrice.Value : Price;
    /// <summary>
    /// Uses the same test as EffectivePrice, so this is true exactly when EffectivePrice comes from
    /// SalePrice.
    /// </summary>
    public bool HasDiscount => SalePrice is >= 0 && SalePrice < Price;
    public bool IsFree => EffectivePrice == 0;
    /// <summary>
    /// Requires an Access with Percent above zero whose Type is not "section", compared ignoring
    /// case. A null Type therefore counts as full ownership. Access {Type = "Section", Percent =
    /// 100} gives false here and true for HasSectionAccess, so the two flags are never both true.
    /// </summary>
    public bool IsOwned => Access is { Percent: > 0 } && !string.Equals(Access.Type, "section", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Ignores Percent: any Access whose Type is "section" qualifies, even at 0 percent.
    /// </summary>
    public bool HasSectionAccess => Access is not null && string.Equals(Access.Type, "section", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Both this label and the button text below switch on HasSectionAccess alone; IsOwned does not
    /// affect them.
    /// </summary>
    public string AccessBadgeText => HasSectionAccess ? "دسترسی کلاس" : "دسترسی فعال";
    public string ContinueButtonText => HasSectionAccess ? "مشاهده کلاس" : "ادامه یادگیری";
    /// <summary>
    /// Returns an empty string unless there is section access and at least one owned section.
    /// Otherwise it prefixes a fixed label to the titles joined by an Arabic comma, so two sections
    /// "A" and "B" yield the label followed by "A، B".
    /// </summary>
    public string OwnedSectionTitles => HasSectionAccess && OwnedSections.Count > 0
        ? "کلاس\u200Cهای فعال: " + string.Join("، ", OwnedSections.Select(section => section.Title))
        : string.Empty;
    public string Title { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to 30 when the source supplies no value.
    /// </summary>
    public int InstallmentSecondDueDays { get; init; } = 30;
    public IReadOnlyList<CourseSection> Sections { get; init; } = Array.Empty<CourseSection>();
    public IReadOnlyList<CourseSection> OwnedSections { get; init; } = Array.Empty<CourseSection>();
}

public sealed class CourseDetail
{
    public long Id { get; init; }
    public string? Slug { get; init; }
    public string? ShortDescription { get; init; }
    public string? Description { get; init; }
    public string? CoverUrl { get; init; }
    public CategorySummary? Category { get; init; }
    public long Price { get; init; }
    public long? SalePrice { get; init; }
    public int DurationSeconds { get; init; }
    public int SectionsCount { get; init; }
    public int FilesCount { get; init; }
    public int? ParticipantsCount { get; init; }
    public bool InstallmentsEnabled { get; init; }
    public bool SectionsArePurchasable { get; init; }
    /// <summary>
    /// Stored as a plain flag here, unlike CourseSummary, which derives ownership from Access.
    /// </summary>
    public bool IsOwned { get; init; }
    /// <summary>
    /// Same pricing rule as CourseSummary.EffectivePrice, so both give the same result for the same
    /// Price and SalePrice.
    /// </summary>
    public long EffectivePrice => SalePrice is >= 0 && SalePrice.Value < Price ? SalePrice.Value : Price;
    public bool HasDiscount => SalePrice is >= 0 && SalePrice < Price;
    public bool IsFree => EffectivePrice == 0;
    public string Title { get; init; } = string.Empty;
    public int InstallmentSecondDueDays { get; init; } = 30;
    public IReadOnlyList<CourseSummary> GiftCourses { get; init; } = Array.Empty<CourseSummary>();
    public IReadOnlyList<CourseSection> Sections { get; init; } = Array.Empty<CourseSection>();
}

public sealed class CourseSection
{
    public long Id { get; init; }
    public string? SiteIdentifier { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? CoverUrl { get; init; }
    public long Price { get; init; }
    public long? SalePrice { get; init; }
    public long PurchasePrice { get; init; }
    public bool IsOwned { get; init; }
    public bool IsPurchasable { get; init; }
    public int FilesCount { get; init; }
    public int DurationSeconds { get; init; }
    public int ProgressPercent { get; init; }
    /// <summary>
    /// Picks the first positive value in order: PurchasePrice, then SalePrice, then Price. Unlike
    /// the course types, a SalePrice of 0 is skipped here rather than making the price zero. For
    /// example, PurchasePrice 0, SalePrice 0 and Price 200000 give 200000.
    /// </summary>
    public long EffectivePrice => PurchasePrice > 0 ? PurchasePrice : (SalePrice is > 0 ? SalePrice.Value : Price);
    /// <summary>
    /// Needs a positive SalePrice below Price, so a zero sale price never counts as a discount.
    /// </summary>
    public bool HasDiscount => SalePrice is > 0 && SalePrice < Price;
    public IReadOnlyList<CourseFile> Videos { get; init; } = Array.Empty<CourseFile>();
}

public sealed class CourseFile
{
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? Description { get; init; }
    public int DurationSeconds { get; init; }
    public long FileSizeBytes { get; init; }
    /// <summary>
    /// Defaults to "video" when the source gives no file type.
    /// </summary>
    public string FileType { get; init; } = "video";
    public bool IsFree { get; init; }
    public bool Accessible { get; init; }
    public int ProgressPercent { get; init; }
    public bool Completed { get; init; }
}

public sealed class CourseAccess
{
    public string Status { get; init; } = string.Empty;
    public string? Type { get; init; }
    public int Percent { get; init; }
    public string? ExpiresAt { get; init; }
    public string? ExpiresAtJalali { get; init; }
}

public sealed class LearningStatsResponse
{
    /// <summary>
    /// Summary and Series start as empty instances, so their counters and series lists read as zero
    /// or empty when not supplied.
    /// </summary>
    public LearningStatsSummary Summary { get; init; } = new();
    public LearningStatsSeries Series { get; init; } = new();
    public IReadOnlyList<LearningStatsCourse> Courses { get; init; } = Array.Empty<LearningStatsCourse>();
}

public sealed class LearningStatsSummary
{
    public int CoursesCount { get; init; }
    public int DurationSeconds { get; init; }
    public int WatchedSeconds { get; init; }
    public int RemainingSeconds { get; init; }
    public int ProgressPercent { get; init; }
    public int ViewedFilesCount { get; init; }
    public int FilesCount { get; init; }
    /// <summary>
    /// Null when there is no best day to report.
    /// </summary>
    public LearningStatsBestDay? BestDay { get; init; }
}

public sealed class LearningStatsBestDay
{
    public string Bucket { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public int Seconds { get; init; }
}

public sealed class LearningStatsSeries
{
    public IReadOnlyList<LearningStatsPoint> Daily { get; init; } = Array.Empty<LearningStatsPoint>();
    public IReadOnlyList<LearningStatsPoint> Weekly { get; init; } = Array.Empty<LearningStatsPoint>();
    public IReadOnlyList<LearningStatsPoint> Monthly { get; init; } = Array.Empty<LearningStatsPoint>();
}

public sealed class LearningStatsPoint
{
    public string Bucket { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public int Seconds { get; init; }
}

public sealed class LearningStatsCourse
{
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? CoverUrl { get; init; }
    public int DurationSeconds { get; init; }
    public int WatchedSeconds { get; init; }
    public int RemainingSeconds { get; init; }
    public int ProgressPercent { get; init; }
    public int FilesCount { get; init; }
    public int ViewedFilesCount { get; init; }
}

public sealed class CertificatesResponse
{
    /// <summary>
    /// When true, the EnglishName field is expected to be supplied; it stays null when absent.
    /// </summary>
    public bool RequiresEnglishName { get; init; }
    public string? EnglishName { get; init; }
    public int DefaultRequiredPercent { get; init; }
    public IReadOnlyList<CourseCertificateStatus> Courses { get; init; } = Array.Empty<CourseCertificateStatus>();
}
