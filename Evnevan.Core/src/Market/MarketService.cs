using System.Globalization;
using Evnevan.Core.Games;

namespace Evnevan.Core.Market;

/// <summary>The market as the page sees it: catalogue searches and item pages with their art,
/// and who owns a game. Art is fetched once in the background and served from the cache site
/// from then on. With no client (fixture mode) there is nothing to find and nobody is asked.</summary>
public sealed class MarketService
{
    /// <summary>How long a search or item page waits for its lane before it answers with the
    /// limit instead: the pacing between calls, not a window's worth.</summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(3);
    private readonly RobloxMarketApi? api;
    private readonly CancellationToken lifetime;
    private readonly object gate = new();
    private readonly Queue<string> queue = new();
    private readonly HashSet<string> queued = new(StringComparer.Ordinal);
    private Task? worker;

    public MarketService(RobloxMarketApi? api, MarketImages images, CancellationToken lifetime)
    {
        this.api = api;
        Images = images ?? throw new ArgumentNullException(nameof(images));
        this.lifetime = lifetime;
    }

    /// <summary>Raised with the keys whose art has just been cached, and the address of each.</summary>
    public event Action<IReadOnlyDictionary<string, string>>? ImagesChanged;

    /// <summary>The cached art.</summary>
    public MarketImages Images { get; }

    /// <summary>Whether an id is one a group can have.</summary>
    public static bool CanAskAbout(string groupId) => MarketRules.IsId(groupId);

    /// <summary>One page of the catalogue, each item with its cached art where there is some yet.</summary>
    public async Task<MarketPage> Search(MarketQuery query, CancellationToken cancellation)
    {
        var fetchedAt = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        if (api == null)
        {
            return new MarketPage([], "", fetchedAt);
        }
        var (items, cursor) = await api.SearchAsync(query, MaxWait, cancellation);
        return new MarketPage(Dressed(items), cursor, fetchedAt);
    }

    /// <summary>An item's details page, or null when Roblox has nothing at that id.</summary>
    public async Task<MarketItemDetails?> Item(string itemType, string id, CancellationToken cancellation)
    {
        if (api == null)
        {
            return null;
        }
        var details = await api.DetailsAsync(itemType, id, MaxWait, cancellation);
        return details == null ? null : details with { Item = Dressed([details.Item])[0] };
    }

    /// <summary>The creator of each game, by universe id; unknown games are absent.</summary>
    public Task<IReadOnlyDictionary<string, MarketCreator>> Owners(IReadOnlyList<string> universeIds,
        CancellationToken cancellation) => api == null
        ? Task.FromResult<IReadOnlyDictionary<string, MarketCreator>>(new Dictionary<string, MarketCreator>())
        : api.CreatorsAsync(universeIds, cancellation);

    /// <summary>Asks for the art of these keys in the background; <see cref="ImagesChanged"/> tells
    /// when it lands. A key already on its way is not asked for twice.</summary>
    public void RequestImages(IReadOnlyList<string> keys)
    {
        if (api == null)
        {
            return;
        }
        lock (gate)
        {
            foreach (var key in keys)
            {
                if (MarketImages.IsKey(key) && queued.Add(key))
                {
                    queue.Enqueue(key);
                }
            }
            if (queue.Count > 0 && (worker == null || worker.IsCompleted))
            {
                worker = Task.Run(WorkAsync);
            }
        }
    }

    private List<MarketItem> Dressed(IReadOnlyList<MarketItem> items)
    {
        var dressed = items.Select(item => item with { ImageUrl = Images.Url(item.Key) }).ToList();
        RequestImages(dressed.Where(item => item.ImageUrl == null).Select(item => item.Key).ToList());
        return dressed;
    }

    private async Task WorkAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            string[] keys;
            lock (gate)
            {
                if (queue.Count == 0)
                {
                    break;
                }
                keys = queue.ToArray();
                queue.Clear();
            }
            var landed = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                // One thumbnails request a kind (asset, bundle, group) for all its ids.
                foreach (var kind in keys.GroupBy(key => key[..key.IndexOf('-')]))
                {
                    var art = await api!.ThumbnailsAsync(kind.Key,
                        kind.Select(key => key[(kind.Key.Length + 1)..]).ToList(), lifetime);
                    foreach (var (id, status) in art)
                    {
                        var key = kind.Key + "-" + id;
                        if (status.ImageUrl is not { } source || Images.HasFrom(key, source))
                        {
                            continue;
                        }
                        try
                        {
                            if (Images.Store(key, source, await api.DownloadImageAsync(source, lifetime)) is { } url)
                            {
                                landed[key] = url;
                            }
                        }
                        catch (RobloxApiException)
                        {
                            // That picture stays on its catalogue page; the rest still come.
                        }
                    }
                }
            }
            catch (Exception exception) when (exception is RobloxApiException or HttpRequestException or OperationCanceledException)
            {
                // These keys are asked for again the next time they are shown.
            }
            finally
            {
                lock (gate)
                {
                    queued.ExceptWith(keys);
                }
            }
            if (landed.Count > 0)
            {
                RaiseImagesChanged(landed);
            }
        }
    }

    private void RaiseImagesChanged(IReadOnlyDictionary<string, string> landed)
    {
        if (ImagesChanged is not { } handler)
        {
            return;
        }
        foreach (Action<IReadOnlyDictionary<string, string>> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(landed);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // One broken subscriber must not keep the rest from hearing it.
            }
        }
    }
}
