namespace Evnevan.Core.Games;

/// <summary>
/// The catalog's facts of one game. <see cref="Icon"/> and <see cref="Thumbnail"/> are the
/// addresses of the cached art, null until it has landed.
/// </summary>
public sealed record GameInfo(
    string UniverseId,
    string RootPlaceId,
    string Name,
    string? Creator,
    string? Updated,
    long Playing,
    long Visits,
    string? Icon,
    string? Thumbnail);

/// <summary>A place and the game it belongs to, or null when Roblox knows none.</summary>
public sealed record ResolvedPlace(string PlaceId, GameInfo? Game);
