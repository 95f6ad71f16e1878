using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Core.Activity;
using Evnevan.Core.Discover;
using Evnevan.Core.Games;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

/// <summary>
/// The Discover surface: a game's about page and the trending board.
/// </summary>
public sealed class DiscoverModule : IRpcModule
{
    public const string UniverseMessage = "Send the universe id of one game.";

    private readonly HostContext context;

    /// <summary>
    /// Starts the trending service in the background when the host builds this module.
    /// </summary>
    public DiscoverModule(HostContext context)
    {
        this.context = context;
        // The constructor returns before Start runs. A failure in that task is not observed here.
        _ = Task.Run(() => Trending(context).Start());
    }

    public IReadOnlySet<string> Methods { get; } = new[]
    {
        "games_about",
        "trending_get",
    }.ToFrozenSet(StringComparer.Ordinal);

    public static TrendingService Trending(HostContext context)
        => context.Shared(CreateTrending);

    public static GameAboutService About(HostContext context)
        => context.Shared(CreateAbout);

    private static TrendingService CreateTrending(HostContext context)
    {
        // A fixture host gets no public API, so trending works from the played-games list and the
        // data root alone.
        var service = new TrendingService(
            context.DataRoot,
            GamesModule.Live(context) ? GamesModule.PublicApi(context) : null,
            () => MostPlayed(context),
            context.Lifetime);
        // Every change is posted to the page as a "trending" event, not only answers to
        // trending_get.
        service.Changed += answer => context.Events.Post("trending", answer);
        return service;
    }

    /// <summary>
    /// Live hosts get the public API and, when an API origin is configured, the
    /// game links lookup. Fixture hosts get neither.
    /// </summary>
    private static GameAboutService CreateAbout(HostContext context)
    {
        var live = GamesModule.Live(context);
        GameLinksSource? links = null;
        if (live && context.Services.ApiOrigin is { } origin)
        {
            var api = GameLinksApi.CreateDefault(origin, GamesModule.ProductVersion());
            // The links client lives as long as the host and is disposed with its lifetime.
            context.Lifetime.Register(api.Dispose);
            links = new GameLinksSource(api.LinksAsync);
        }
        return new GameAboutService(
            live ? GamesModule.PublicApi(context) : null,
            links,
            context.Lifetime,
            signedIn: () => SocialModule.Service(context)?.SignedIn == true);
    }

    /// <summary>
    /// The account's played games, by time played and then recency.
    /// </summary>
    private static IReadOnlyList<string> MostPlayed(HostContext context)
    {
        var stats = ActivityModule.Service(context).Stats(DateTimeOffset.UtcNow, TimeZoneInfo.Local);
        var mostPlayed = new List<string>();
        // Two games at 600 seconds each are ordered by LastPlayedAt strings compared ordinally,
        // with the later-sorting string first.
        mostPlayed.AddRange(stats.Games.OrderByDescending(game => game.TotalSeconds)
            .ThenByDescending(game => game.LastPlayedAt, StringComparer.Ordinal)
            .Select(game => game.UniverseId));
        return mostPlayed;
    }

    public RpcLock LockFor(string method) => RpcLock.None;

    public async Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        switch (method)
        {
            case "games_about":
                // A bad universe id throws here, before any work is queued.
                var universeId = UniverseFrom(args);
                return await Task.Run(() => About(context).Get(universeId, call.Cancellation));
            case "trending_get":
                // Only an empty object is accepted.
                if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Any())
                {
                    throw new ArgumentException(
                        "This desktop action does not accept arguments.");
                }
                return await Task.Run(() => Trending(context).Get(call.Cancellation));
            default:
                throw new ArgumentException("Unsupported application request.");
        }
    }

    /// <summary>Exactly one key, a Roblox universe id. Any other name is refused.</summary>
    private static string UniverseFrom(JsonElement args)
    {
        // The count check refuses any extra key, even next to a valid universeId.
        if (args.ValueKind != JsonValueKind.Object
            || args.EnumerateObject().Count() != 1
            || !args.TryGetProperty("universeId", out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            throw new ArgumentException(UniverseMessage);
        }
        var id = value.GetString();
        if (!GameIds.IsUniverseId(id))
        {
            throw new ArgumentException(
                "Universe ids must be 1 to 20 digits without a leading zero.");
        }
        // This is not null, because the value's kind was checked as string.
        return id!;
    }
}
