using Evnevan.Core.Social;

namespace Evnevan.Core.Friends;

/// <summary>Where a Roblox friend is, as Roblox's presence says.</summary>
/// <param name="State">offline, online, in_game or in_studio.</param>
/// <param name="PlaceId">The place to join, in_game only.</param>
/// <param name="UniverseId">The experience, in_game only.</param>
public sealed record FriendPresence(string State, string? PlaceId, string? UniverseId)
{
    public static readonly FriendPresence Offline = new("offline", null, null);
}

/// <summary>Whether a Roblox friend holds an Evnevan identity, and with Pro.</summary>
/// <param name="UserId">The Evnevan id, or null for none.</param>
/// <param name="Pro">Whether that identity has Evnevan Pro.</param>
public sealed record EvnevanMark(string? UserId, bool Pro)
{
    public static readonly EvnevanMark None = new(null, false);

    public static EvnevanMark Of(EvnevanUserMark? mark) => mark is null ? None : new(mark.UserId, mark.Pro);
}
