/*
 * Init-only models for a page of user messages, an unread total and each message; computed
 * properties on UserMessage derive media, action and preview state from the raw fields.
 */
using System.Text.Json.Serialization;

namespace GarnoNor.Core.Models;

public sealed class MessagePage
{
    public IReadOnlyList<UserMessage> Data { get; init; } = Array.Empty<UserMessage>();
    public int CurrentPage { get; init; }
    public int LastPage { get; init; }
    public int Total { get; init; }
    public int UnreadCount { get; init; }
    public long? LatestId { get; init; }
}

public sealed class UserMessage
{
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? NotificationTitle { get; init; }
    public string Body { get; init; } = string.Empty;
    public string? NotificationBody { get; init; }
    public string? MediaType { get; init; }
    public string? MediaUrl { get; init; }
    public string ActionType { get; init; } = "none";
    public string? Link { get; init; }
    public string? Action { get; init; }
    public string? ActionValue { get; init; }
    public bool IsRead { get; init; }
    public string? CreatedAtJalali { get; init; }
    public int UnreadCount { get; init; }

    public bool HasMedia => !string.IsNullOrWhiteSpace(MediaUrl);
    /// <summary>
    /// Any media not tagged "video" counts as an image, including a null or unknown MediaType.
    /// </summary>
    public bool IsImage => HasMedia && !string.Equals(MediaType, "video", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Needs both an ActionType other than "none" and a non-blank ActionValue; the comparison is
    /// case-sensitive, so "None" passes.
    /// </summary>
    public bool HasAction => ActionType != "none" && !string.IsNullOrWhiteSpace(ActionValue);
    /// <summary>
    /// A 121-char body gives its first 120 chars plus "...", while a body of 120 chars or fewer is
    /// returned unchanged.
    /// </summary>
    public string Summary => Body.Length > 120 ? Body[..120] + "..." : Body;
}

public sealed class UnreadCountResponse
{
    public int UnreadCount { get; init; }
}
