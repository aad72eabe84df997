/*
 * Immutable records for the start and poll replies of a Bale sign-in exchange; JsonPropertyName
 * maps the keys start_url, expires_in and poll_token.
 */
using System.Text.Json.Serialization;

namespace GarnoNor.Core.Models;

public sealed record BaleStartResponse(bool Ok, string? Message, [property: JsonPropertyName("start_url")] string? StartUrl, [property: JsonPropertyName("expires_in")] int? ExpiresIn = null, [property: JsonPropertyName("poll_token")] string? PollToken = null);

public sealed record BalePollResponse(bool Ok, string Status, bool Complete, [property: JsonPropertyName("expires_in")] int? ExpiresIn = null);
