using System.Text.Json.Serialization;

namespace Evnevan.Core.Social;

/// <summary>
/// Game is always an object, never a bare string.
/// </summary>
public sealed record PresenceGame(
    [property: JsonPropertyName("universeId")] string UniverseId);

/// <summary>
/// Times stay raw strings; a field absent from the JSON becomes null here rather than failing.
/// </summary>
public sealed record Presence(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("game")] PresenceGame Game,
    [property: JsonPropertyName("since")] string Since,
    [property: JsonPropertyName("lastSeenAt")] string LastSeenAt);
