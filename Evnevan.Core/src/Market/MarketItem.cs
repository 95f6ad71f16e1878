namespace Evnevan.Core.Market;

/// <summary>
/// One row of the Roblox Market.
/// </summary>
public sealed record MarketItem(
    string Key,
    string ItemType,
    string Id,
    string Name,
    string Kind,
    MarketCreator Creator,
    long? Price,
    bool Limited,
    long? Remaining,
    long? Resale,
    long Favorites,
    string ImageUrl);
