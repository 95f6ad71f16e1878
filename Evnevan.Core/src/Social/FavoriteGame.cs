/*
 * Value-compared record of a universe id and playtime in seconds, which may be null.
 */
namespace Evnevan.Core.Social;

public sealed record FavoriteGame(string UniverseId, long? PlaytimeSeconds);
