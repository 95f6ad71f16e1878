/*
 * Settings for the friends code, set once at creation: required data and public folder roots,
 * required callbacks for the active account and window visibility, plus optional hooks for the
 * API, headshot downloads, mark lookup and a clock. Cache address, tick and loop have defaults.
 */
using Evnevan.Core.Games;
using Evnevan.Core.Social;

namespace Evnevan.Core.Friends;

public sealed class RobloxFriendsOptions
{
    /// <summary>The address the cached headshots are served under, the public folder's host.</summary>
    public const string DefaultCacheBaseUrl = "https://evnevan-cache.example/";

    public required string DataRoot { get; init; }

    public required string PublicRoot { get; init; }

    public RobloxFriendsApi? Api { get; init; }

    /// <summary>
    /// Optional; left null when no downloader is given.
    /// </summary>
    public Func<string, CancellationToken, Task<byte[]>>? DownloadHeadshot { get; init; }

    public required Func<string?> ActiveAccount { get; init; }

    public Func<IReadOnlyCollection<string>>? KnownAccounts { get; init; }

    public required Func<bool> WindowVisible { get; init; }

    /// <summary>
    /// Optional lookup taking a string, a list of ids and a token, returning marks asynchronously.
    /// </summary>
    public Func<string, IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<EvnevanUserMark>>>? EvnevanMarks { get; init; }

    public GamesClock? Clock { get; init; }

    public CancellationToken Lifetime { get; init; }

    /// <summary>
    /// Uses DefaultCacheBaseUrl unless set at creation.
    /// </summary>
    public string CacheBaseUrl { get; init; } = DefaultCacheBaseUrl;

    /// <summary>
    /// Defaults to five seconds.
    /// </summary>
    public TimeSpan Tick { get; init; } = TimeSpan.FromSeconds(5);

    public bool Loop { get; init; } = true;
}
