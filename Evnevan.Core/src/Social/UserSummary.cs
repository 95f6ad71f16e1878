/*
 * Non-sealed base profile record that Friend extends and FriendRequest embeds; each property is
 * required, so every object initializer must set all five.
 */
using System.Text.Json.Serialization;

namespace Evnevan.Core.Social;

/// <summary>
/// Micro user profile — exactly five fields.
/// </summary>
public record UserSummary
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("robloxUserId")]
    public required string RobloxUserId { get; init; }

    [JsonPropertyName("username")]
    public required string Username { get; init; }

    [JsonPropertyName("displayName")]
    public required string DisplayName { get; init; }

    /// <summary>
    /// Required and non-nullable, unlike Friend.Picture, which may be null.
    /// </summary>
    [JsonPropertyName("avatarUrl")]
    public required string AvatarUrl { get; init; }
}
