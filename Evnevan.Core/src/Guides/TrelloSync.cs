namespace Evnevan.Core.Guides;

/// <summary>
/// What a guide binds to on Trello: the board's short link, when it was last fetched, and the
/// covers its cards had then. A guide made by hand has no short link and was never fetched.
/// </summary>
/// <param name="CoverIds">The cover ids (<see cref="TrelloCoverCache.CoverId"/>) of the board's cards.</param>
public sealed record TrelloSync(string? ShortLink, string? FetchedAt, IReadOnlyList<string> CoverIds)
{
    /// <summary>The binding of a guide that did not come from Trello.</summary>
    public static TrelloSync None { get; } = new(null, null, []);
}
