namespace Evnevan.Core.Market;

/// <summary>The owner of each game asked about, by universe id; null where Roblox named none.</summary>
public sealed class GameGroups
{
    public Dictionary<string, MarketCreator?> Creators { get; } = new(StringComparer.Ordinal);
}
