namespace Evnevan.Core.Market;

/// <summary>Who made an item or owns a game: a user or a group.</summary>
public sealed record MarketCreator(
    string CreatorId,
    string Name,
    string Type,
    bool Verified)
{
    /// <summary>Whether the creator is a group rather than a user.</summary>
    public bool IsGroup => Type == "Group";
}
