using Evnevan.Core.Games;

namespace Evnevan.Core.Market;

/// <summary>Roblox's limit, or the lane's own, holds a request back for longer than the caller
/// would wait. The message says how long; <see cref="RetryAfter"/> is the same wait.</summary>
public sealed class MarketLimitException(string message, TimeSpan retryAfter)
    : RobloxApiException(message, 429)
{
    /// <summary>How long until the lane takes requests again.</summary>
    public TimeSpan RetryAfter { get; } = retryAfter;
}
