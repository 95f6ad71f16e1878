using System.Globalization;
using System.Text.Json;
using Evnevan.Core.Games;

namespace Evnevan.Core.Discover;

/// <summary>
/// The trending board: games like the ones played most (For you), Roblox's trending sort and the
/// games most played right now. The last board is kept in <c>trending.json</c> and shown at once;
/// it is fetched again when older than <see cref="FreshFor"/>, and marked stale until then.
/// </summary>
public sealed class TrendingService(string dataRoot, RobloxPublicApi? api, Func<IReadOnlyList<string>> mostPlayed, CancellationToken lifetime)
{
    public const int ShelfSize = 12;
    public const int Seeds = 3;
    public static readonly TimeSpan FreshFor = TimeSpan.FromHours(1);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string file = Path.Combine(dataRoot, "trending.json");
    private readonly SemaphoreSlim fetching = new(1, 1);
    private TrendingAnswer? answer;

    /// <summary>Raised with each new board.</summary>
    public event Action<TrendingAnswer>? Changed;

    /// <summary>Loads the kept board and fetches a new one when it is due.</summary>
    public async Task Start() => await Get(lifetime);

    /// <summary>The board, fetched first when it is due; the kept one, stale, when Roblox fails.</summary>
    public async Task<TrendingAnswer> Get(CancellationToken cancellation)
    {
        await fetching.WaitAsync(cancellation);
        try
        {
            answer ??= Load();
            if (api is null || !Due(answer))
            {
                return answer with { Stale = Due(answer) && answer.UpdatedAt is not null };
            }
            try
            {
                answer = await FetchAsync(api, cancellation);
            }
            catch (RobloxApiException)
            {
                return answer with { Stale = answer.UpdatedAt is not null };
            }
            Save(answer);
        }
        finally
        {
            fetching.Release();
        }
        Changed?.Invoke(answer);
        return answer;
    }

    private async Task<TrendingAnswer> FetchAsync(RobloxPublicApi api, CancellationToken cancellation)
    {
        var sorts = await api.SortsAsync(cancellation);
        var seeds = mostPlayed().Where(GameIds.IsUniverseId).Distinct(StringComparer.Ordinal).Take(Seeds).ToList();
        var names = seeds.Count == 0 ? [] : (await api.GamesAsync(seeds, cancellation))
            .ToDictionary(game => game.UniverseId, game => game.Name, StringComparer.Ordinal);
        var forYou = new List<TrendingGame>();
        foreach (var seed in seeds.Where(names.ContainsKey))
        {
            foreach (var game in await api.RecommendationsAsync(seed, cancellation))
            {
                if (forYou.Count < ShelfSize && !seeds.Contains(game.UniverseId) && forYou.All(other => other.UniverseId != game.UniverseId))
                {
                    forYou.Add(Card(game, "Because you play " + names[seed], seed));
                }
            }
        }
        return new TrendingAnswer(
            DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            false,
            forYou,
            Shelf(sorts, "top-trending", "Trending on Roblox"),
            Shelf(sorts, "top-playing-now", "Popular right now"));
    }

    private static List<TrendingGame> Shelf(IReadOnlyDictionary<string, IReadOnlyList<PublicListing>> sorts, string sortId, string reason) =>
        (sorts.GetValueOrDefault(sortId) ?? []).Take(ShelfSize).Select(game => Card(game, reason, "")).ToList();

    private static TrendingGame Card(PublicListing game, string reason, string like) =>
        new(game.UniverseId, game.PlaceId, game.Name, game.PlayerCount, reason, like);

    private static bool Due(TrendingAnswer answer) =>
        !DateTimeOffset.TryParse(answer.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
        || DateTimeOffset.UtcNow - at > FreshFor;

    private TrendingAnswer Load()
    {
        try
        {
            return JsonSerializer.Deserialize<TrendingAnswer>(File.ReadAllBytes(file), Json) ?? TrendingAnswer.Empty;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // Nothing kept yet, or nothing readable: the board starts empty.
            return TrendingAnswer.Empty;
        }
    }

    // A board that cannot be kept is fetched again next time.
    private void Save(TrendingAnswer board)
    {
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(board, Json));
            File.Move(temporary, file, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temporary); } catch (IOException) { }
        }
    }
}
