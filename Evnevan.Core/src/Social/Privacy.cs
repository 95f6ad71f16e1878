using System.Text.Json.Serialization;

namespace Evnevan.Core.Social;

/// <summary>
/// Who sees the profile ("public", "friends" or "private") and what of it they see. A private
/// profile shares nothing, whatever the switches say.
/// </summary>
public sealed record Privacy(
    [property: JsonPropertyName("visibility")] string Visibility,
    [property: JsonPropertyName("showFavorites")] bool ShowFavorites,
    [property: JsonPropertyName("showPlaytime")] bool ShowPlaytime,
    [property: JsonPropertyName("showCurrentGame")] bool ShowCurrentGame);
