namespace Evnevan.Core.Social;

/// <summary>What the social service is given by the app that hosts it.</summary>
public sealed class SocialServiceOptions
{
    /// <summary>Where the session and the chosen games are kept.</summary>
    public required string DataRoot { get; init; }

    /// <summary>The folder the page reads pictures from, under <see cref="CacheBaseUrl"/>.</summary>
    public required string PublicRoot { get; init; }

    /// <summary>The Evnevan service, <c>https://host[:port]</c> or <c>http://127.0.0.1:port</c>.</summary>
    public required string? ApiOrigin { get; init; }

    /// <summary>The Roblox OAuth client id that signing in asks consent for.</summary>
    public required string? ClientId { get; init; }

    public required string UserAgent { get; init; }

    /// <summary>Opens Roblox's consent page in the browser; null where no browser may open.</summary>
    public Action<Uri>? OpenBrowser { get; init; }

    /// <summary>Tells the page of a change: a new <see cref="SocialStatus"/> or a <see cref="SocialEvent"/>.</summary>
    public Action<object>? Post { get; init; }

    /// <summary>Hands on every friends check, for the friend-activity toasts.</summary>
    public Action<FriendsSeen>? FriendsLoaded { get; init; }

    public required SocialSources Sources { get; init; }

    /// <summary>The address the page sees <see cref="PublicRoot"/> under.</summary>
    public string CacheBaseUrl { get; init; } = "https://evnevan-cache.example/";

    /// <summary>Fetches a Roblox avatar picture; null keeps to the pictures already saved.</summary>
    public Func<string, CancellationToken, Task<byte[]>>? DownloadAvatar { get; init; }
}
