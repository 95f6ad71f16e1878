namespace Evnevan.Core.Discord;

/// <summary>
/// The game a Rich Presence card shows: the catalog's name, creator and icon for the universe
/// being played, and the root place its Play button opens.
/// </summary>
public sealed record PresenceGame(string UniverseId, string RootPlaceId, string Name, string? Creator, string? IconUrl);
