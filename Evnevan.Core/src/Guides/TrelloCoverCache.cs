using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Evnevan.Core.Games;

namespace Evnevan.Core.Guides;

/// <summary>
/// Card covers of Trello guides, kept under the public folder's <c>guides</c> folder as
/// <c>{guideId}-{coverId}.{png|jpg|webp}</c>, the cover id standing for the address the picture
/// came from.
/// </summary>
public sealed partial class TrelloCoverCache
{
    public const string FolderName = "guides";

    private readonly string publicRoot;
    private readonly string folder;
    private readonly TrelloOptions trello;
    private readonly HttpClient client;
    private readonly int concurrency;
    private readonly int maxCovers;
    private readonly long maxBytes;

    public TrelloCoverCache(string publicRoot, TrelloOptions trello, HttpClient client, int concurrency, int maxCovers,
        long maxBytes)
    {
        this.publicRoot = Path.GetFullPath(publicRoot);
        folder = Path.Combine(this.publicRoot, FolderName);
        this.trello = trello;
        this.client = client;
        this.concurrency = concurrency;
        this.maxCovers = maxCovers;
        this.maxBytes = maxBytes;
    }

    /// <summary>
    /// Fetches the covers of a guide's cards that are not cached yet, a few at a time, up to the
    /// board's count and byte caps. A cover that cannot be fetched or is not a picture is skipped:
    /// its card shows none.
    /// </summary>
    public async Task FillAsync(string guideId, IReadOnlyList<TrelloCard> cards, CancellationToken cancellation)
    {
        var cached = Files(guideId);
        var wanted = cards.Select(card => card.CoverUrl).Where(url => url.Length > 0).Distinct(StringComparer.Ordinal)
            .Take(maxCovers).Where(url => !cached.ContainsKey(CoverId(url)) && IsAllowed(url)).ToArray();
        if (wanted.Length == 0 || !Directory.Exists(publicRoot) || IsLink(publicRoot))
        {
            return;
        }
        Directory.CreateDirectory(folder);
        if (IsLink(folder))
        {
            return;
        }
        long spent = 0;
        await Parallel.ForEachAsync(wanted,
            new ParallelOptions { MaxDegreeOfParallelism = concurrency, CancellationToken = cancellation },
            async (url, token) =>
            {
                byte[]? bytes;
                try
                {
                    bytes = await GuidesService.TrelloGetAsync(client, trello, new Uri(url),
                        "image/png,image/jpeg,image/webp", trello.MaxCoverBytes, token);
                }
                catch (GuidesException)
                {
                    return;
                }
                var extension = bytes is null ? null : ImageCache.Detect(bytes) switch
                {
                    ImageFormat.Png => ".png",
                    ImageFormat.Jpeg => ".jpg",
                    ImageFormat.WebP => ".webp",
                    _ => null,
                };
                if (extension is null || Interlocked.Add(ref spent, bytes!.Length) > maxBytes)
                {
                    return;
                }
                var path = Path.Combine(folder, guideId + "-" + CoverId(url) + extension);
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await File.WriteAllBytesAsync(temporary, bytes, token);
                    File.Move(temporary, path, overwrite: true);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A cover that cannot be written is simply not cached.
                }
                finally
                {
                    File.Delete(temporary);
                }
            });
    }

    /// <summary>The cached covers of a guide: cover id → file name.</summary>
    public Dictionary<string, string> Files(string guideId)
    {
        Dictionary<string, string> files = new(StringComparer.Ordinal);
        if (Directory.Exists(folder))
        {
            foreach (var path in Directory.EnumerateFiles(folder, guideId + "-*"))
            {
                var name = Path.GetFileName(path);
                if (IsCoverFile(name))
                {
                    files[name.Substring(33, 32)] = name;
                }
            }
        }
        return files;
    }

    /// <summary>The web address of a cached cover.</summary>
    public string Address(string fileName) => trello.CacheBaseUrl + FolderName + "/" + fileName;

    /// <summary>Removes a guide's covers, all of them or those not in <paramref name="keep"/>.</summary>
    public void Remove(string guideId, IReadOnlySet<string>? keep)
    {
        foreach (var (coverId, name) in Files(guideId))
        {
            if (keep is null || !keep.Contains(coverId))
            {
                try
                {
                    File.Delete(Path.Combine(folder, name));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Left for cleanup to find.
                }
            }
        }
    }

    /// <summary>Whether a file name is one this cache writes, so cleanup may remove it.</summary>
    public static bool IsCoverFile(string fileName) => fileName is not null && CoverFile().IsMatch(fileName);

    /// <summary>The id of the cover at an address: the first 32 hex digits of its SHA-256.</summary>
    public static string CoverId(string sourceUrl)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sourceUrl)))[..32];

    /// <summary>Only https on the default port, to one of the cover hosts.</summary>
    private bool IsAllowed(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
            && trello.CoverHosts.Contains(uri.Host);

    private static bool IsLink(string path) => new DirectoryInfo(path).LinkTarget is not null;

    [GeneratedRegex(@"^[0-9a-f]{32}-[0-9a-f]{32}\.(?:png|jpg|webp)\z", RegexOptions.CultureInvariant)]
    private static partial Regex CoverFile();
}
