using System.Text.RegularExpressions;

namespace Evnevan.Core.Games;

/// <summary>
/// A game's gallery: its wide thumbnails from Roblox, kept under <c>public/gallery</c> and served
/// from the base address.
/// </summary>
public sealed partial class GameGalleryService(RobloxPublicApi? api, string publicRoot, string baseUrl, CancellationToken lifetime)
{
    public const int MaxPictures = 10;

    private readonly ImageCache pictures = new(publicRoot, "gallery", baseUrl);

    /// <summary>Whether a file name is one the gallery writes.</summary>
    public static bool IsGalleryFile(string fileName) => GalleryFile().IsMatch(fileName);

    /// <summary>The addresses of the game's gallery pictures, in Roblox's order; none without the
    /// public client (fixture hosts).</summary>
    public async Task<object> Get(string universeId, CancellationToken cancellation)
    {
        if (!GameIds.IsUniverseId(universeId))
        {
            throw new ArgumentException("Invalid universe id.", nameof(universeId));
        }
        var images = new List<string>();
        if (api is not null)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime);
            var sources = (await api.ThumbnailsAsync([universeId], MaxPictures, linked.Token)).GetValueOrDefault(universeId) ?? [];
            for (var index = 0; index < sources.Count; index++)
            {
                var stem = "gallery-" + universeId + "-" + index;
                if ((pictures.Find(stem, sources[index])
                    ?? pictures.Store(stem, sources[index], await api.DownloadImageAsync(sources[index], linked.Token))) is { } url)
                {
                    images.Add(url);
                }
            }
        }
        return new { universeId, images };
    }

    [GeneratedRegex(@"^gallery-[1-9][0-9]{0,19}-[0-9]{1,2}-[0-9a-f]{12}\.(?:png|jpg|webp)\z", RegexOptions.CultureInvariant)]
    private static partial Regex GalleryFile();
}
