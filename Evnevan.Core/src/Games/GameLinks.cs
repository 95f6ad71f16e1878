namespace Evnevan.Core.Games;

/// <summary>One of a game's social links: its kind (the site), title and https address.</summary>
public sealed record GameLink(string Kind, string Title, string Url);

/// <summary>Where the about page gets a game's links from; null when the service has none.</summary>
public delegate Task<IReadOnlyList<GameLink>?> GameLinksSource(string universeId, CancellationToken cancellation);

/// <summary>
/// The social links a Roblox game may show, one kind a site: Facebook, Twitter, YouTube, Twitch,
/// Discord, Guilded and the game's Roblox group.
/// </summary>
public static class GameLinks
{
    public const int MaxTitleLength = 50;
    public const int MaxUrlLength = 500;

    /// <summary>The link when its title can be shown and its address is an https page of a known
    /// site; its kind comes from the address, never from what the sender claims.</summary>
    public static GameLink? Checked(string? title, string? url)
    {
        if (title is null || url is null || url.Length > MaxUrlLength
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length != 0
            || uri.HostNameType != UriHostNameType.Dns)
        {
            return null;
        }
        var shown = RobloxPublicApi.Clean(title);
        if (shown.Length is 0 or > MaxTitleLength)
        {
            return null;
        }
        var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        string? kind = host.ToLowerInvariant() switch
        {
            "facebook.com" => "Facebook",
            "twitter.com" or "x.com" => "Twitter",
            "youtube.com" or "youtu.be" => "YouTube",
            "twitch.tv" => "Twitch",
            "discord.gg" or "discord.com" => "Discord",
            "guilded.gg" => "Guilded",
            "roblox.com" when uri.AbsolutePath.StartsWith("/groups/", StringComparison.OrdinalIgnoreCase)
                || uri.AbsolutePath.StartsWith("/communities/", StringComparison.OrdinalIgnoreCase) => "RobloxGroup",
            _ => null,
        };
        return kind is null ? null : new GameLink(kind, shown, uri.AbsoluteUri);
    }
}
