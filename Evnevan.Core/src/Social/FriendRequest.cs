/*
 * Positional record for a friend request whose Direction and CreatedAt stay raw strings, unparsed
 * and unchecked in this type.
 */
using System.Text.Json.Serialization;

namespace Evnevan.Core.Social;

public sealed record FriendRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("user")] UserSummary User,
    [property: JsonPropertyName("direction")] string Direction,
    [property: JsonPropertyName("createdAt")] string CreatedAt);
