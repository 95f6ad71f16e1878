/*
 * Immutable records for profiles, presence, sign-in results and roster entries, plus an exception
 * type for data with the wrong shape.
 */
namespace Evnevan.Core.Social;

/// <summary>
/// A user as rendered in the app.
/// </summary>
public record PublicProfile : UserSummary
{
    public required Presence Presence { get; init; }
    public required Flair Flair { get; init; }
    public required IReadOnlyList<FavoriteGame> Favorites { get; init; }

    /// <summary>Summed playtime; null when not shared.</summary>
    public required long? TotalPlaytimeSeconds { get; init; }

    public required string MemberSince { get; init; }
    public required string Relationship { get; init; }
    public bool Pro { get; init; }
    public string? Picture { get; init; }
    public string? Banner { get; init; }
}

/// <summary>
/// Adds a required Privacy value to the public profile, so a Me can be passed wherever a
/// PublicProfile is expected.
/// </summary>
public sealed record Me : PublicProfile
{
    public required Privacy Privacy { get; init; }
}

public sealed record SocialStatus(bool Available, bool SignedIn, Me? Me);

public sealed record SignedIn(string Token, Me Me)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print Token, so the token is masked
    /// while Me still shows.
    /// </summary>
    public override string ToString() => $"SignedIn {{ Token = [hidden], Me = {Me} }}";
}

/// <summary>
/// Game defaults to null, so a beat can carry only a state.
/// </summary>
public sealed record PresenceBeat(string State, PresenceGame? Game = null);
public sealed record SharedGames(IReadOnlyList<FavoriteGame> Favorites, long? TotalPlaytimeSeconds);

/// <summary>A roster entry: which Roblox account holds a Evnevan identity.</summary>
public sealed record EvnevanUserMark(string RobloxUserId, string UserId, bool Pro);

public sealed record SocialEvent(bool FriendsChanged, int PendingRequests);

/// <summary>
/// Derives from FormatException, so handlers catching FormatException also catch it.
/// </summary>
public sealed class SocialShapeException(string message) : FormatException(message);
