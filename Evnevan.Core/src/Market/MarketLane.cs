namespace Evnevan.Core.Market;

/// <summary>The kinds of marketplace request, each paced on a lane of its own.</summary>
public enum MarketLane
{
    Search,
    Details,
    Group,
    Thumbnails,
    Games,
}
