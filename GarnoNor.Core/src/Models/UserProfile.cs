namespace GarnoNor.Core.Models;

/// <summary>
/// The signed-in user as the session holds it.
/// </summary>
public sealed record UserProfile(long Id, string Name, string? EnglishName = null);

/// <summary>
/// What sign-in returns: the bearer token and its user.
/// </summary>
public sealed record StoredSession(string Token, UserProfile User);
