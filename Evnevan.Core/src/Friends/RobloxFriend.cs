/*
 * Immutable records for friend data: a friend ready for display with presence and mark, one user's
 * friend list with timestamps, loading flag and error, and a stored state that keeps each
 * account's friend ids apart from the shared person records they point to.
 */
namespace Evnevan.Core.Friends;

public sealed record RobloxFriend(
    string UserId,
    string Username,
    string DisplayName,
    string Headshot,
    FriendPresence Presence,
    EvnevanMark Evnevan
);

public sealed record RobloxFriendsList(
    string UserId,
    IReadOnlyList<RobloxFriend> Friends,
    string? UpdatedAt,
    string? PresenceAt,
    bool Loading,
    string? Error
)
{
    /// <summary>
    /// Builds a list for the given user with no friends, no timestamps, not loading and no error.
    /// </summary>
    public static RobloxFriendsList Empty(string userId) => new(userId, [], null, null, false, null);
}

public sealed record FriendsOfAccount(
    string UserId,
    IReadOnlyList<string> FriendIds,
    DateTimeOffset ListedAt
);

public sealed record FriendRecord(
    string UserId,
    string Username,
    string DisplayName,
    string HeadshotUrl,
    DateTimeOffset? CheckedAt
);

public sealed record RobloxFriendsState(
    IReadOnlyList<FriendsOfAccount> Accounts,
    IReadOnlyList<FriendRecord> People
)
{
    /// <summary>
    /// One shared empty state, with no accounts and no people.
    /// </summary>
    public static readonly RobloxFriendsState Empty = new([], []);
}
