namespace Evnevan.Core.Discover;

/// <summary>
/// One card of a trending shelf.
/// </summary>
public sealed record TrendingGame(
    string UniverseId,
    string PlaceId,
    string Name,
    long PlayerCount,
    string Reason,
    string Like);

/// <summary>
/// The three shelves with their freshness.
/// </summary>
public sealed record TrendingAnswer(
    string? UpdatedAt,
    bool Stale,
    IReadOnlyList<TrendingGame> ForYou,
    IReadOnlyList<TrendingGame> Trending,
    IReadOnlyList<TrendingGame> Popular)
{
    /// <summary>Three empty shelves, not stale.</summary>
    public static readonly TrendingAnswer Empty = new(null, false, [], [], []);
}
