namespace Evnevan.Core.Social;

/// <summary>The signed-in person's friends as one friends check found them.</summary>
public sealed record FriendsSeen(string UserId, IReadOnlyList<Friend> Friends);

/// <summary>A friend who started playing a game since the check before.</summary>
public sealed record FriendStart(string FriendId, string DisplayName, string UniverseId);

/// <summary>
/// Remembers what each friend was playing at the last check, and tells who started a game since.
/// The first check, another person's friends, or a check after a long gap only set the slate, so
/// nothing old is announced.
/// </summary>
public sealed class FriendActivity
{
    /// <summary>A check older than this no longer counts as the one before.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(5);

    private readonly object gate = new();
    private string? userId;
    private DateTimeOffset seenAt;
    private Dictionary<string, string?> playing = new(StringComparer.Ordinal);

    public IReadOnlyList<FriendStart> Observe(FriendsSeen seen, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(seen);
        var next = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var friend in seen.Friends)
            next.TryAdd(friend.Id, Game(friend));
        lock (gate)
        {
            var follows = userId == seen.UserId && now >= seenAt && now - seenAt <= StaleAfter;
            var before = playing;
            (userId, seenAt, playing) = (seen.UserId, now, next);
            if (!follows) return [];
            return seen.Friends
                .Where(friend => next[friend.Id] is { } game && before.TryGetValue(friend.Id, out var was) && was != game)
                .DistinctBy(friend => friend.Id)
                .Select(friend => new FriendStart(friend.Id, friend.DisplayName, next[friend.Id]!))
                .ToList();
        }
    }

    /// <summary>The universe a friend is playing, when their presence shows one.</summary>
    private static string? Game(Friend friend) =>
        friend.Presence is { State: "playing", Game: { UniverseId: var universe } } && SocialJson.IsRobloxId(universe)
            ? universe : null;
}
