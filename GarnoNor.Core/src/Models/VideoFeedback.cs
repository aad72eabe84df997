/*
 * Defines the three accepted feedback rating strings, a feedback record, and the records that wrap
 * feedback when it is loaded or saved; only VideoId and UpdatedAt carry explicit snake_case JSON
 * names.
 */
using System.Text.Json.Serialization;

namespace GarnoNor.Core.Models;

public static class VideoFeedbackRatings
{
    public const string Excellent = "excellent";
    public const string Average = "average";
    public const string Poor = "poor";

    /// <summary>
    /// The string comparison is ordinal and case-sensitive, so "Excellent" or null returns false.
    /// </summary>
    public static bool IsValid(string value) => value == Excellent || value == Average || value == Poor;
}

public sealed record VideoFeedback(
    long Id,
    [property: JsonPropertyName("video_id")] long VideoId,
    string Rating,
    string Comment,
    string Source,
    [property: JsonPropertyName("updated_at")] DateTimeOffset? UpdatedAt);

public sealed record VideoFeedbackResponse(VideoFeedback Feedback);
public sealed record VideoFeedbackSaveResponse(bool Ok, string Message, VideoFeedback Feedback);

public sealed record VideoFeedbackLoadResult(VideoFeedback Feedback, bool FromServer, string? Message = null);

public sealed record VideoFeedbackSaveResult(
    VideoFeedback Feedback,
    bool Synced,
    bool PermanentFailure,
    string Message);
