namespace Evnevan.Core.Guides;

/// <summary>
/// Where Trello's board API is, which hosts card covers may come from, and the address the cached
/// covers are served under.
/// </summary>
public sealed class TrelloOptions
{
    /// <summary>Trello's REST API, ending in a slash.</summary>
    public string ApiBaseUrl { get; init; } = "https://api.trello.com/1/";

    /// <summary>The https hosts a cover is fetched from.</summary>
    public IReadOnlySet<string> CoverHosts { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "trello.com", "trello-attachments.s3.amazonaws.com", "trello-backgrounds.s3.amazonaws.com" };

    /// <summary>The web address of the public folder, ending in a slash.</summary>
    public string CacheBaseUrl { get; init; } = "https://evnevan-cache.example/";

    /// <summary>The largest board answer that is read.</summary>
    public int MaxBoardBytes { get; init; } = 8 * 1024 * 1024;

    /// <summary>The largest single cover that is kept.</summary>
    public int MaxCoverBytes { get; init; } = 4 * 1024 * 1024;

    /// <summary>The deadline for one request.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(20);

    public string UserAgent { get; init; } = "Evnevan";
}
