/*
 * Adds presence, a pro flag and an optional picture to the inherited profile; record equality also
 * compares the inherited fields.
 */
using System.Text.Json.Serialization;

namespace Evnevan.Core.Social;

public sealed record Friend : UserSummary
{
    [JsonPropertyName("presence")]
    public required Presence Presence { get; init; }

    [JsonPropertyName("pro")]
    public bool Pro { get; init; }

    [JsonPropertyName("picture")]
    public string? Picture { get; init; }
}
