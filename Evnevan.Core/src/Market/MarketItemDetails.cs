namespace Evnevan.Core.Market;

/// <summary>One content entry of a market item.</summary>
public sealed record MarketContent(
    string ItemType,
    string Id,
    string Name,
    string Kind);

/// <summary>
/// Item detail page.
/// </summary>
public sealed record MarketItemDetails(
    MarketItem Item,
    string Description,
    string CreatedAt,
    IReadOnlyList<MarketContent> Contents);
