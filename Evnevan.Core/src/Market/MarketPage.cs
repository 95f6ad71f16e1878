namespace Evnevan.Core.Market;

/// <summary>Result page of the Roblox Market.</summary>
public sealed record MarketPage(
    IReadOnlyList<MarketItem> Items,
    string NextCursor,
    string FetchedAt);
