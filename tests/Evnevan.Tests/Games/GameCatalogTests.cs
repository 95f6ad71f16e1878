using System.Net;
using System.Text.Json;
using Evnevan.Core.Games;
using Evnevan.Stubs;

namespace Evnevan.Tests.Games;

public sealed class GameCatalogTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, so cached files from one test never reach
    /// another.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("evnevan-games-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// The catalog takes the data root, the public folder where served art is written, the cache
    /// base URL and an optional API; without an API it can answer only from what is already stored.
    /// </summary>
    private GameCatalog Catalog(RobloxPublicApi? api)
    {
        Directory.CreateDirectory(Path.Combine(root, "public"));
        return new(root, Path.Combine(root, "public"), "https://evnevan-cache.example/", api, CancellationToken.None);
    }

    [Fact]
    public async Task ResolvesAPlaceGetsTheGameAndKeepsItsArtForTheCache()
    {
        await using var standIns = await StandIns.StartAsync();
        using var api = new RobloxPublicApi(standIns.Handler(), "1.0.0");
        var catalog = Catalog(api);
        var changed = new List<string>();
        // Changed can fire from the catalog's background work, so the list is read and written
        // only under a lock.
        catalog.Changed += ids => { lock (changed) changed.AddRange(ids); };
        int Heard() { lock (changed) return changed.Count; }

        var place = Assert.Single(await catalog.Resolve(["2000011"], CancellationToken.None));
        Assert.Equal(("2000011", "1000001", "2000001", "Harbor Run", "Dockworks"),
            (place.PlaceId, place.Game!.UniverseId, place.Game.RootPlaceId, place.Game.Name, place.Game.Creator));
        // An unknown place still yields one entry, with a null Game, instead of an error or an
        // empty result.
        Assert.Null(Assert.Single(await catalog.Resolve(["9999999"], CancellationToken.None)).Game);
        // Polls at most 100 times at 100 ms, about ten seconds, until the thumbnail is stored and
        // two Changed notices have arrived.
        for (var wait = 0; wait < 100 && ((await catalog.Get(["1000001"], CancellationToken.None))[0].Thumbnail is null || Heard() < 2); wait++)
            await Task.Delay(100);
        lock (changed) Assert.Equal(["1000001", "1000001"], changed);

        // A second catalog built with CacheOnly shares the same folders, so finding the icon
        // proves the art was written to disk.
        var cached = Assert.Single(await GameCatalog.CacheOnly(root, Path.Combine(root, "public"), "https://evnevan-cache.example/",
            CancellationToken.None).Get(["1000001"], CancellationToken.None));
        Assert.StartsWith("https://evnevan-cache.example/games/icon-1000001-", cached.Icon);
        // Only files that IsArtFile accepts may appear in public/games.
        Assert.All(Directory.GetFiles(Path.Combine(root, "public", "games")), file => Assert.True(ImageCache.IsArtFile(Path.GetFileName(file))));
        // IconSourceUrl keeps the upstream CDN address, while Icon points at the cache.
        Assert.StartsWith("https://tr.rbxcdn.com/", catalog.IconSourceUrl("1000001"));
    }

    [Theory]
    [InlineData(429, 429)]
    [InlineData(500, 500)]
    [InlineData(0, null)]
    public async Task TurnsALimitAFailureOrASilenceIntoARobloxApiException(int status, int? expected)
    {
        // A 200 ms timeout makes the silent handler (status 0) end as a timeout instead of hanging
        // the test.
        using var api = new RobloxPublicApi(new Answer(status), "1.0.0", TimeSpan.FromMilliseconds(200));
        var error = await Assert.ThrowsAsync<RobloxApiException>(() => Catalog(api).Get(["1000001"], CancellationToken.None));
        Assert.Equal(expected, error.StatusCode);
        // The page is shown the messages of argument and operation failures alone.
        Assert.IsAssignableFrom<InvalidOperationException>(error);
        // 0 maps to TimeoutMessage, 429 to LimitedMessage and 500 to UnreadableMessage, and only
        // 429 and 500 carry a StatusCode.
        Assert.Equal(status == 0 ? RobloxPublicApi.TimeoutMessage : status == 429 ? RobloxPublicApi.LimitedMessage : RobloxPublicApi.UnreadableMessage,
            error.Message);
    }

    /// <summary>
    /// Valid ids have 1 to 20 digits and no leading zero; a trailing newline, letters, empty or
    /// null are refused, and universe and place ids follow the same rules.
    /// </summary>
    [Theory]
    [InlineData("1", true)]
    [InlineData("12345678901234567890", true)]
    [InlineData("0", false)]
    [InlineData("0123", false)]
    [InlineData("123456789012345678901", false)]
    [InlineData("12a", false)]
    [InlineData("12\n", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void TakesOnlyRobloxIds(string? id, bool valid)
    {
        Assert.Equal(valid, GameIds.IsUniverseId(id));
        Assert.Equal(valid, GameIds.IsPlaceId(id));
    }

    /// <summary>
    /// PlaceIdsFrom wants an object whose only property is a non-empty placeIds array of valid
    /// string ids; each case breaks exactly one of these.
    /// </summary>
    [Theory]
    [InlineData("""{"placeIds":[]}""")]
    [InlineData("""{"placeIds":["0"]}""")]
    [InlineData("""{"placeIds":[1]}""")]
    [InlineData("""{"placeIds":["1"],"more":1}""")]
    [InlineData("""{"universeIds":["1"]}""")]
    [InlineData("[]")]
    public void RefusesBadPlaceArguments(string json) =>
        Assert.Throws<ArgumentException>(() => GameCatalog.PlaceIdsFrom(JsonDocument.Parse(json).RootElement));

    /// <summary>
    /// The kind comes from scheme, host and path: discord.gg gives Discord, roblox.com/communities
    /// gives RobloxGroup and youtube.com gives YouTube, while a games path, any other host, plain
    /// http, or a title of only a direction mark and a space give no link.
    /// </summary>
    [Theory]
    [InlineData("Our Discord", "https://discord.gg/abc", "Discord")]
    [InlineData("Group", "https://www.roblox.com/communities/1/Name", "RobloxGroup")]
    [InlineData("Clips", "https://youtube.com/@game", "YouTube")]
    [InlineData("Group", "https://www.roblox.com/games/1/Name", null)]
    [InlineData("Site", "https://example.com/", null)]
    [InlineData("Plain", "http://discord.gg/abc", null)]
    [InlineData("\u202e ", "https://discord.gg/abc", null)]
    public void DerivesALinksKindFromItsAddress(string title, string url, string? kind) =>
        Assert.Equal(kind, GameLinks.Checked(title, url)?.Kind);

    /// <summary>Answers every request with one status, or (0) never.</summary>
    private sealed class Answer(int status) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Waiting with an infinite delay on the request's token means the call ends only when
            // the client's timeout cancels it.
            if (status == 0) await Task.Delay(Timeout.Infinite, cancellationToken);
            return new HttpResponseMessage((HttpStatusCode)status);
        }
    }
}
