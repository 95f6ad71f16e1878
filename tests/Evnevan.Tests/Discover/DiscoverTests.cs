using System.Text.Json;
using Evnevan.Core.Discover;
using Evnevan.Core.Games;
using Evnevan.Stubs;

namespace Evnevan.Tests.Discover;

public sealed class DiscoverTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes to and then deletes its own
    /// directory.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("evnevan-discover-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Serialising to JsonElement lets the assertions read the property names the services actually
    /// emit.
    /// </summary>
    private static JsonElement Answer(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// The signed-in delegate decides the links: signed in yields the game's two links, signed out
    /// none.
    /// </summary>
    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 0)]
    public async Task AboutShowsTheGameAndItsLinksOnlyWhenSignedIn(bool signedIn, int links)
    {
        await using var standIns = await StandIns.StartAsync();
        using var api = new RobloxPublicApi(standIns.Handler(), "1.0.0");
        using var linksApi = new GameLinksApi(standIns.Origin, standIns.Handler(), "Evnevan/1.0.0");
        var about = Answer(await new GameAboutService(api, new GameLinksSource(linksApi.LinksAsync), CancellationToken.None, () => signedIn)
            .Get("1000001", CancellationToken.None));
        Assert.Equal("Race cargo boats around a busy harbor.", about.GetProperty("description").GetString());
        Assert.Equal(1250, about.GetProperty("playing").GetInt64());
        Assert.Equal(links, about.GetProperty("links").GetArrayLength());
    }

    [Fact]
    public async Task TrendingFillsThreeShelvesAndKeepsThemForTheNextStart()
    {
        await using var standIns = await StandIns.StartAsync();
        using var api = new RobloxPublicApi(standIns.Handler(), "1.0.0");
        // Universe 1000002 is the one game the player plays; ForYou is built from it and must
        // leave it out.
        var trending = new TrendingService(root, api, () => ["1000002"], CancellationToken.None);
        TrendingAnswer? posted = null;
        // The captured answer shows that Start publishes the same board a later Get returns.
        trending.Changed += answer => posted = answer;
        await trending.Start();

        var board = await trending.Get(CancellationToken.None);
        Assert.Equal(posted, board);
        Assert.Equal(("Harbor Run", "Because you play Lantern Hollow", "1000002"),
            (board.ForYou[0].Name, board.ForYou[0].Reason, board.ForYou[0].Like));
        Assert.DoesNotContain(board.ForYou, game => game.UniverseId == "1000002");
        Assert.Equal("Lantern Hollow", board.Trending[0].Name);
        Assert.Equal(["Sky Relay", "Harbor Run", "Lantern Hollow"], board.Popular.Select(game => game.Name));

        // With no API and no played games, this service can only read the board saved under root,
        // so the same UpdatedAt and Stale false prove it was kept.
        var kept = await new TrendingService(root, null, () => [], CancellationToken.None).Get(CancellationToken.None);
        Assert.Equal((board.UpdatedAt, false), (kept.UpdatedAt, kept.Stale));
        Assert.Equal(board.Popular, kept.Popular);
    }

    [Fact]
    public async Task GalleryKeepsTheGamesPicturesUnderThePublicRoot()
    {
        await using var standIns = await StandIns.StartAsync();
        using var api = new RobloxPublicApi(standIns.Handler(), "1.0.0");
        // The cache base URL makes each saved picture addressable as base plus gallery/ plus file
        // name.
        var gallery = Answer(await new GameGalleryService(api, root, "https://evnevan-cache.example/", CancellationToken.None)
            .Get("1000001", CancellationToken.None));
        Assert.Equal(2, gallery.GetProperty("images").GetArrayLength());
        Assert.StartsWith("https://evnevan-cache.example/gallery/gallery-1000001-0-", gallery.GetProperty("images")[0].GetString());
        // Every file the service left in the gallery folder must pass its own naming check.
        Assert.All(Directory.GetFiles(Path.Combine(root, "gallery")), file => Assert.True(GameGalleryService.IsGalleryFile(Path.GetFileName(file))));
    }
}
