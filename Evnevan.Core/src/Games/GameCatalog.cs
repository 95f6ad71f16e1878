using System.Text.Json;

namespace Evnevan.Core.Games;

/// <summary>
/// The games the app has looked up: facts kept in <c>games.json</c> under the data root, icons
/// and thumbnails under <c>public/games</c>, served at the image base address. Facts younger than
/// <see cref="FreshFor"/> are answered from the cache; art is fetched in the background and
/// <see cref="Changed"/> names the games whose facts or art landed.
/// </summary>
public sealed class GameCatalog
{
    public const int MaxIds = 100;
    public static readonly TimeSpan FreshFor = TimeSpan.FromHours(1);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Entry(GameInfo Game, string? IconSource, string? ThumbnailSource, DateTimeOffset FetchedAt);

    private sealed record Saved(Dictionary<string, Entry> Games, Dictionary<string, string> Places);

    private readonly string file;
    private readonly RobloxPublicApi? api;
    private readonly CancellationToken lifetime;
    private readonly ImageCache art;
    private readonly object gate = new();
    private readonly Saved saved;
    private readonly HashSet<string> fetchingArt = new(StringComparer.Ordinal);

    /// <summary>Raised with the universe ids whose facts or art changed.</summary>
    public event Action<IReadOnlyList<string>>? Changed;

    public GameCatalog(string dataRoot, string publicRoot, string imageBaseUrl, RobloxPublicApi? api, CancellationToken lifetime)
    {
        file = Path.Combine(dataRoot, "games.json");
        this.api = api;
        this.lifetime = lifetime;
        art = new ImageCache(publicRoot, "games", imageBaseUrl);
        saved = Load(file);
    }

    /// <summary>A catalog that answers only from what is already cached.</summary>
    public static GameCatalog CacheOnly(string dataRoot, string publicRoot, string imageBaseUrl, CancellationToken lifetime) =>
        new(dataRoot, publicRoot, imageBaseUrl, null, lifetime);

    /// <summary>Each place with its game, in the order asked.</summary>
    public async Task<IReadOnlyList<ResolvedPlace>> Resolve(IReadOnlyList<string> placeIds, CancellationToken cancellation)
    {
        Check(placeIds, GameIds.IsPlaceId, "place");
        var universes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var placeId in placeIds.Distinct(StringComparer.Ordinal))
        {
            string? universeId;
            lock (gate) saved.Places.TryGetValue(placeId, out universeId);
            if (universeId is null && api is not null)
            {
                universeId = await api.UniverseOfAsync(placeId, cancellation);
                if (universeId is not null)
                {
                    lock (gate)
                    {
                        saved.Places[placeId] = universeId;
                        Save();
                    }
                }
            }
            if (universeId is not null) universes[placeId] = universeId;
        }
        var games = (await Get(universes.Values.Distinct(StringComparer.Ordinal).ToList(), cancellation))
            .ToDictionary(game => game.UniverseId, StringComparer.Ordinal);
        return placeIds.Select(placeId => new ResolvedPlace(placeId,
            universes.TryGetValue(placeId, out var universeId) ? games.GetValueOrDefault(universeId) : null)).ToList();
    }

    /// <summary>The games known for these ids, fetched when missing or older than <see cref="FreshFor"/>.</summary>
    public Task<IReadOnlyList<GameInfo>> Get(IReadOnlyList<string> universeIds, CancellationToken cancellation) =>
        Fetch(universeIds, force: false, cancellation);

    /// <summary>The games for these ids, fetched from Roblox whatever the cache holds.</summary>
    public Task<IReadOnlyList<GameInfo>> Refresh(IReadOnlyList<string> universeIds, CancellationToken cancellation) =>
        Fetch(universeIds, force: true, cancellation);

    /// <summary>The Roblox address of the game's icon, when the catalog has one.</summary>
    public string? IconSourceUrl(string universeId)
    {
        lock (gate) return saved.Games.GetValueOrDefault(universeId)?.IconSource;
    }

    /// <summary>Cleanup removed the art: forget it, so it is fetched again when next asked for.</summary>
    public void ArtRemoved()
    {
        List<string> ids;
        lock (gate)
        {
            foreach (var (id, entry) in saved.Games.ToList())
            {
                saved.Games[id] = entry with { Game = entry.Game with { Icon = null, Thumbnail = null } };
            }
            ids = saved.Games.Keys.ToList();
            Save();
        }
        if (ids.Count > 0) Changed?.Invoke(ids);
    }

    /// <summary>The place ids of <c>{"placeIds": [...]}</c>, 1 to 100 of them.</summary>
    public static IReadOnlyList<string> PlaceIdsFrom(JsonElement args) =>
        IdsFrom(args, "placeIds", GameIds.IsPlaceId, "Send 1 to 100 place ids, each 1 to 20 digits without a leading zero.");

    /// <summary>The universe ids of <c>{"universeIds": [...]}</c>, 1 to 100 of them.</summary>
    public static IReadOnlyList<string> UniverseIdsFrom(JsonElement args) =>
        IdsFrom(args, "universeIds", GameIds.IsUniverseId, "Send 1 to 100 universe ids, each 1 to 20 digits without a leading zero.");

    private async Task<IReadOnlyList<GameInfo>> Fetch(IReadOnlyList<string> universeIds, bool force, CancellationToken cancellation)
    {
        Check(universeIds, GameIds.IsUniverseId, "universe");
        var ids = universeIds.Distinct(StringComparer.Ordinal).ToList();
        List<string> stale;
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            stale = ids.Where(id => force || !saved.Games.TryGetValue(id, out var entry) || now - entry.FetchedAt > FreshFor).ToList();
        }
        if (api is not null && stale.Count > 0)
        {
            var games = await api.GamesAsync(stale, cancellation);
            var icons = await api.IconsAsync(stale, cancellation);
            var thumbnails = await api.ThumbnailsAsync(stale, 1, cancellation);
            var now = DateTimeOffset.UtcNow;
            lock (gate)
            {
                foreach (var game in games)
                {
                    var iconSource = icons.GetValueOrDefault(game.UniverseId);
                    var thumbnailSource = thumbnails.GetValueOrDefault(game.UniverseId)?.FirstOrDefault();
                    saved.Games[game.UniverseId] = new Entry(
                        new GameInfo(game.UniverseId, game.RootPlaceId, game.Name, game.Creator, game.Updated,
                            game.Playing, game.Visits,
                            iconSource is null ? null : art.Find("icon-" + game.UniverseId, iconSource),
                            thumbnailSource is null ? null : art.Find("thumb-" + game.UniverseId, thumbnailSource)),
                        iconSource, thumbnailSource, now);
                    saved.Places[game.RootPlaceId] = game.UniverseId;
                }
                Save();
            }
            if (games.Count > 0) Changed?.Invoke(games.Select(game => game.UniverseId).ToList());
        }
        List<Entry> found;
        lock (gate) found = ids.Select(id => saved.Games.GetValueOrDefault(id)).OfType<Entry>().ToList();
        var missingArt = found.Where(entry => (entry.Game.Icon is null && entry.IconSource is not null)
            || (entry.Game.Thumbnail is null && entry.ThumbnailSource is not null)).Select(entry => entry.Game.UniverseId).ToList();
        if (api is not null && missingArt.Count > 0)
        {
            _ = Task.Run(() => FetchArtAsync(missingArt), lifetime);
        }
        return found.Select(entry => entry.Game).ToList();
    }

    /// <summary>Downloads the missing icons and thumbnails, then names the games whose art landed.</summary>
    private async Task FetchArtAsync(IReadOnlyList<string> universeIds)
    {
        var landed = new List<string>();
        foreach (var id in universeIds)
        {
            Entry? entry;
            lock (gate)
            {
                if (!fetchingArt.Add(id)) continue;
                entry = saved.Games.GetValueOrDefault(id);
            }
            try
            {
                if (entry is null) continue;
                var icon = entry.Game.Icon ?? await StoreAsync("icon-" + id, entry.IconSource);
                var thumbnail = entry.Game.Thumbnail ?? await StoreAsync("thumb-" + id, entry.ThumbnailSource);
                lock (gate)
                {
                    if (saved.Games.GetValueOrDefault(id) is not { } current || (current.Game.Icon == icon && current.Game.Thumbnail == thumbnail)) continue;
                    saved.Games[id] = current with { Game = current.Game with { Icon = icon, Thumbnail = thumbnail } };
                    Save();
                }
                landed.Add(id);
            }
            catch (Exception error) when (error is RobloxApiException or OperationCanceledException)
            {
                // The art is asked for again the next time the game is.
            }
            finally
            {
                lock (gate) fetchingArt.Remove(id);
            }
        }
        if (landed.Count > 0) Changed?.Invoke(landed);
    }

    private async Task<string?> StoreAsync(string stem, string? sourceUrl) =>
        sourceUrl is null ? null : art.Store(stem, sourceUrl, await api!.DownloadImageAsync(sourceUrl, lifetime));

    private static void Check(IReadOnlyList<string> ids, Func<string?, bool> valid, string kind)
    {
        if (ids is null || ids.Count > MaxIds || !ids.All(valid))
        {
            throw new ArgumentException($"Send at most {MaxIds} {kind} ids, each 1 to 20 digits without a leading zero.");
        }
    }

    private static IReadOnlyList<string> IdsFrom(JsonElement args, string name, Func<string?, bool> valid, string message)
    {
        if (args.ValueKind != JsonValueKind.Object
            || args.EnumerateObject().Count() != 1
            || !args.TryGetProperty(name, out var list)
            || list.ValueKind != JsonValueKind.Array
            || list.GetArrayLength() is 0 or > MaxIds
            || list.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String || !valid(item.GetString())))
        {
            throw new ArgumentException(message);
        }
        return list.EnumerateArray().Select(item => item.GetString()!).Distinct(StringComparer.Ordinal).ToList();
    }

    private static Saved Load(string file)
    {
        try
        {
            return JsonSerializer.Deserialize<Saved>(File.ReadAllBytes(file), Json) is { Games: not null, Places: not null } found
                ? found with
                {
                    Games = new(found.Games, StringComparer.Ordinal),
                    Places = new(found.Places, StringComparer.Ordinal),
                }
                : Empty();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // No cache yet, or one that cannot be read: the games are looked up again.
            return Empty();
        }
    }

    private static Saved Empty() => new(new(StringComparer.Ordinal), new(StringComparer.Ordinal));

    // Called under the gate. A cache that cannot be written is only a cache.
    private void Save()
    {
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(saved, Json));
            File.Move(temporary, file, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temporary); } catch (IOException) { }
        }
    }
}
