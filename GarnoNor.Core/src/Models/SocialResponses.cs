/*
 * Response and request shapes for continue-watching, articles, content search, playback, reviews,
 * bookmarks, offline policy, user ranks and leaderboards, plus a download request record. Most
 * types only carry deserialized values. ContentSearchResult turns Type and FileType into a label
 * and an icon glyph, and CourseReview clamps Rating to 0..5 before building its star strings and
 * text. ArticleDetail extends ArticleSummary, so a detail can be used wherever a summary is
 * expected. Collections default to empty arrays, so a missing list enumerates as empty instead of
 * null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarnoNor.Core.Models;

public sealed class ContinueWatchingResponse
{
    /// <summary>
    /// Nullable: a reply without Data means there is nothing to resume.
    /// </summary>
    public ContinueWatchingItem? Data { get; init; }
}

public sealed class ContinueWatchingItem
{
    public long FileId { get; init; }
    public long CourseId { get; init; }
    public long SectionId { get; init; }
    public string CourseTitle { get; init; } = string.Empty;
    public string SectionTitle { get; init; } = string.Empty;
    public string FileTitle { get; init; } = string.Empty;
    public string? CoverUrl { get; init; }
    public int ProgressSeconds { get; init; }
    public int DurationSeconds { get; init; }
    public int ProgressPercent { get; init; }
}

public sealed class ArticlePage
{
    public int CurrentPage { get; init; }

    public int LastPage { get; init; }

    public int Total { get; init; }
    public IReadOnlyList<ArticleSummary> Data { get; init; } = Array.Empty<ArticleSummary>();
}

public class ArticleSummary
{
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? Excerpt { get; init; }
    public string? CoverUrl { get; init; }
    public string? PublishedAtJalali { get; init; }
    public IReadOnlyList<ArticleAttachment> Attachments { get; init; } = Array.Empty<ArticleAttachment>();
}

/// <summary>
/// Keeps every summary field and adds only the optional body.
/// </summary>
public sealed class ArticleDetail : ArticleSummary
{
    public string? Body { get; init; }
}

public sealed class ContentSearchResponse
{
    public string Query { get; init; } = string.Empty;

    public long? CourseId { get; init; }

    public int Count { get; init; }
    public IReadOnlyList<ContentSearchResult> Data { get; init; } = Array.Empty<ContentSearchResult>();
}

public sealed class ContentSearchResult
{
    public string Type { get; init; } = string.Empty;
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? Summary { get; init; }
    public string? Path { get; init; }

    public long? CourseId { get; init; }

    public string? CourseTitle { get; init; }

    public long? SectionId { get; init; }

    public string? SectionTitle { get; init; }

    public int? PartNumber { get; init; }

    public string? FileType { get; init; }

    public string? CoverUrl { get; init; }

    /// <summary>
    /// Type picks the label, and for "file" the FileType narrows it. "text" and "document" share
    /// one label, while any other or null FileType falls to the generic part label. An unrecognized
    /// Type gives the generic content label.
    /// </summary>
    public string TypeLabel => Type switch
    {
        "course" => "دوره",
        "section" => "بخش دوره",
        "file" => FileType switch
        {
            "audio" => "فایل صوتی",
            "text" or "document" => "فایل متنی",
            _ => "پارت آموزشی",
        },
        "article" => "مقاله",
        _ => "محتوا",
    };

    /// <summary>
    /// Follows the same branching as TypeLabel but returns fixed glyph codes. A "section" and a
    /// text or document file share the same glyph.
    /// </summary>
    public string IconGlyph => Type switch
    {
        "course" => "\uE7BE",
        "section" => "\uE8A5",
        "file" => FileType == "audio" ? "\uE8D6" : FileType is "text" or "document" ? "\uE8A5" : "\uE768",
        "article" => "\uE70B",
        _ => "\uE721",
    };
}

public sealed class ArticleAttachment
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;

    public string DownloadUrl { get; init; } = string.Empty;

    public string? MimeType { get; init; }

    public long SizeBytes { get; init; }
}

public sealed class PlaybackResponse
{
    /// <summary>
    /// Falls back to "video" when the reply has no type.
    /// </summary>
    public string Type { get; init; } = "video";
    public string Title { get; init; } = string.Empty;

    public string? StreamUrl { get; init; }

    public string? Content { get; init; }

    public string? AttachmentUrl { get; init; }

    public int ProgressSeconds { get; init; }

    public int ResumeSeconds { get; init; }

    public int DurationSeconds { get; init; }

    public bool Completed { get; init; }
}

public sealed class CourseReviewsResponse
{
    public ReviewStats Stats { get; init; } = new();

    public bool CanSubmit { get; init; }

    public IReadOnlyList<CourseReview> Data { get; init; } = Array.Empty<CourseReview>();
}

public sealed class ReviewStats
{
    public int Count { get; init; }

    public double AverageRating { get; init; }
}

public sealed class CourseReview
{
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public int Rating { get; init; }
    public string Status { get; init; } = string.Empty;

    public bool IsMine { get; init; }

    public string? CreatedAtJalali { get; init; }

    public ReviewUser User { get; init; } = new();

    /// <summary>
    /// Adds the rank title in parentheses only when it is non-blank. For example, a name with a
    /// blank rank shows the name alone.
    /// </summary>
    public string UserDisplayName => string.IsNullOrWhiteSpace(User.RankTitle)
        ? User.Name
        : $"{User.Name} ({User.RankTitle})";
    /// <summary>
    /// Clamping keeps the count in 0..5, so a negative Rating never reaches the string constructor,
    /// which throws on a negative count. A Rating of 7 gives five stars.
    /// </summary>
    public string RatingStars => new string('★', Math.Clamp(Rating, 0, 5));
    /// <summary>
    /// Fills the rest up to five with the same character: a Rating of 3 gives 3 stars here and 3 in
    /// RatingStars, making 5 together.
    /// </summary>
    public string RatingEmptyStars => new string('★', Math.Max(0, 5 - Math.Clamp(Rating, 0, 5)));
    /// <summary>
    /// Shows the clamped number with a fixed Persian suffix, so a Rating of -2 shows as "0 از ۵".
    /// </summary>
    public string RatingText => $"{Math.Clamp(Rating, 0, 5)} از ۵";
}

public sealed class ReviewUser
{
    public string Name { get; init; } = string.Empty;

    public string? AvatarUrl { get; init; }

    public string? RankTitle { get; init; }

    public string? RankIcon { get; init; }
}

public sealed class BookmarkPage
{
    public IReadOnlyList<long> Ids { get; init; } = Array.Empty<long>();
    public IReadOnlyList<BookmarkItem> Data { get; init; } = Array.Empty<BookmarkItem>();
}

public sealed class BookmarkItem
{
    public long Id { get; init; }

    public long VideoId { get; init; }

    public string Title { get; init; } = string.Empty;
    public CategorySummary? Course { get; init; }

    /// <summary>
    /// Reads the JSON key "class" into Section, since the payload uses that name for the section.
    /// </summary>
    [JsonPropertyName("class")]
    public CategorySummary? Section { get; init; }
}

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, where
/// System.Text.Json looks for it. Ok has no attribute, so its JSON name follows the serializer's
/// settings. CheckedAt must parse as a date and time, or deserialization throws a JsonException.
/// </summary>
public sealed record OfflinePolicy(
    bool Ok,
    [property: JsonPropertyName("max_offline_days")] int MaxOfflineDays,
    [property: JsonPropertyName("checked_at")] DateTimeOffset CheckedAt,
    [property: JsonPropertyName("license_check_endpoint")] string? LicenseCheckEndpoint,
    [property: JsonPropertyName("file_revalidate_endpoint_template")] string? FileRevalidateEndpointTemplate);

public sealed class UserRank
{
    public int Index { get; init; }
    public int TotalRanks { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? Icon { get; init; }
    public bool HasIcon { get; init; }
    public int WatchedSeconds { get; init; }

    public int ReferenceSeconds { get; init; }

    public int ProgressPercent { get; init; }
    public IReadOnlyList<UserRankStep> Ranks { get; init; } = Array.Empty<UserRankStep>();

    public string? NextTitle { get; init; }

    public int SecondsToNext { get; init; }
}

public sealed class UserRankStep
{
    public int Index { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? Icon { get; init; }

    public int RequiredSeconds { get; init; }
}

public sealed class RankLeaderboardResponse
{
    public IReadOnlyList<RankLeaderboardTab> Tabs { get; init; } = Array.Empty<RankLeaderboardTab>();
}

public sealed class RankLeaderboardTab
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
    public IReadOnlyList<RankLeaderboardItem> Items { get; init; } = Array.Empty<RankLeaderboardItem>();
}

public sealed class RankLeaderboardItem
{
    public int Position { get; init; }

    /// <summary>
    /// Each field of a leaderboard entry gives its JSON key explicitly, apart from Position.
    /// </summary>
    [JsonPropertyName("display_name")]
    public string DisplayName { get; init; } = string.Empty;

    [JsonPropertyName("rank_title")]
    public string RankTitle { get; init; } = string.Empty;

    [JsonPropertyName("rank_icon")]
    public string? RankIcon { get; init; }

    [JsonPropertyName("watched_seconds")]
    public int WatchedSeconds { get; init; }
}

/// <summary>
/// A positional record, so two requests with equal values compare equal. ThumbnailUrl defaults to
/// null and FileType to "video" when left out.
/// </summary>
public sealed record DownloadRequest(long LessonId, long CourseId, string Quality, string Title, string CourseTitle, string? ThumbnailUrl = null, string FileType = "video");
