using System.Text.Json;
using Evnevan.Core.Market;
using Evnevan.Stubs;

namespace Evnevan.Tests.Market;

/// <summary>The market jobs through MarketService and GroupService as MarketModule builds them,
/// against the Roblox market stand-in, on a temporary public root.</summary>
public sealed class MarketServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Built from a new Guid instead of a created temp directory; InitializeAsync creates it.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "evnevan-market-" + Guid.NewGuid().ToString("N"));
    private readonly CancellationTokenSource lifetime = new();
    private StandIns standIns = null!;
    private MarketService market = null!;
    private GroupService groups = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(root);
        standIns = await StandIns.StartAsync();
        var api = new RobloxMarketApi(standIns.Handler(), "1.0");
        market = new MarketService(api, new MarketImages(root, "https://evnevan-cache.example/"), lifetime.Token);
        // GroupService is handed the same MarketService, and group emblems are reported through
        // the market's ImagesChanged.
        groups = new GroupService(api, market, lifetime.Token);
    }

    public async Task DisposeAsync()
    {
        lifetime.Cancel();
        await standIns.DisposeAsync();
        Directory.Delete(root, recursive: true);
    }

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>
    /// TrySetResult keeps only the first batch, RunContinuationsAsynchronously keeps the test's
    /// continuation off the thread that raised the event, and a batch that doesn't come within ten
    /// seconds throws TimeoutException.
    /// </summary>
    private Task<IReadOnlyDictionary<string, string>> NextImages()
    {
        var landed = new TaskCompletionSource<IReadOnlyDictionary<string, string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        market.ImagesChanged += keys => landed.TrySetResult(keys);
        return landed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task SearchesPageByPageAndCachesTheArtThatIsAnImage()
    {
        var images = NextImages();
        var first = await market.Search(MarketRules.QueryFrom(Json("""{"keyword":"cap","sort":"PriceAsc"}""")), default);
        // The second page is requested with the first page's NextCursor and the same keyword and
        // sort.
        var second = await market.Search(MarketRules.QueryFrom(Json($$"""{"keyword":"cap","sort":"PriceAsc","cursor":"{{first.NextCursor}}"}""")), default);

        Assert.Equal(["Red Cap", "Blue Cap"], first.Items.Select(item => item.Name));
        Assert.Equal(["Cap Makers Shirt"], second.Items.Select(item => item.Name));
        // An empty NextCursor marks the last page.
        Assert.Equal("", second.NextCursor);
        Assert.Equal(new MarketCreator("7001", "Cap Makers", "Group", true), first.Items[0].Creator);
        // The red cap's picture is a page of text: nothing is cached for it.
        var landed = await images;
        // Only one key lands in the batch, so only one of the searched items had art that was
        // stored.
        Assert.Equal(["asset-1001"], landed.Keys);
        Assert.StartsWith("https://evnevan-cache.example/market/asset-1001-", landed["asset-1001"]);
        // The last segment of the served URL is the file name under root/market.
        Assert.True(File.Exists(Path.Combine(root, "market", landed["asset-1001"].Split('/')[^1])));
        Assert.Null(market.Images.Url("asset-1002"));
    }

    [Fact]
    public async Task ShowsAnItemsDetails()
    {
        var (itemType, id) = MarketRules.ItemFrom(Json("""{"itemType":"Bundle","id":"501"}"""));
        var details = await market.Item(itemType, id, default);

        Assert.NotNull(details);
        // The key joins the lower-cased type and the id, so Bundle 501 becomes "bundle-501".
        Assert.Equal(("bundle-501", "Knight Body", "Body", 250L), (details.Item.Key, details.Item.Name, details.Item.Kind, details.Item.Price));
        Assert.Equal("Armour from head to toe.", details.Description);
        Assert.Equal(["Knight Head", "Knight Torso", "Knight"], details.Contents.Select(content => content.Name));
        // An unknown item gives null instead of throwing.
        Assert.Null(await market.Item("Asset", "999", default));
    }

    [Fact]
    public async Task ShowsAGroupAndThenItsEmblem()
    {
        var images = NextImages();
        // The group is returned before its emblem is cached; the emblem lands later as group-7001,
        // and a second Get carries the cached URL.
        var group = await groups.Get("7001", default);

        Assert.Equal(("Cap Makers", 1520L, "capmaker"), (group.Name, group.MemberCount, group.Owner?.Username));
        Assert.Equal(["group-7001"], (await images).Keys);
        Assert.StartsWith("https://evnevan-cache.example/market/group-7001-", (await groups.Get("7001", default)).EmblemUrl);
    }

    [Fact]
    public async Task TellsWhoOwnsEachGameAndFetchesTheirGroups()
    {
        var changed = new TaskCompletionSource<IReadOnlyList<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        groups.Changed += ids => changed.TrySetResult(ids);
        // Each universe maps to its creator, or to null when unknown as for "3999"; Changed lists
        // only the group ids it went on to fetch.
        var owners = await groups.ForGames(["1000001", "1000002", "3999"], default);

        Assert.True(owners.Creators["1000001"]!.IsGroup);
        Assert.Equal("3000001", owners.Creators["1000001"]!.CreatorId);
        Assert.False(owners.Creators["1000002"]!.IsGroup);
        Assert.Null(owners.Creators["3999"]);
        Assert.Equal(["3000001"], await changed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task AGroupPastRobloxsLimitIsRefusedWithTheWait()
    {
        // The stand-in allows two group lookups a minute; each client paces only itself.
        for (var i = 0; i < 2; i++)
        {
            await Client().Get("7002", default);
        }
        var limited = await Assert.ThrowsAsync<MarketLimitException>(() => Client().Get("7002", default));

        Assert.Equal(429, limited.StatusCode);
        // The wait taken from the refusal lies between one second and one minute.
        Assert.InRange(limited.RetryAfter, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(1));
        Assert.Contains("group lookups", limited.Message);

        GroupService Client() => new(new RobloxMarketApi(standIns.Handler(), "1.0"), market, lifetime.Token);
    }

    /// <summary>
    /// Refused: an unknown category or sort, a malformed cursor, a non-string keyword, a keyword
    /// given twice, an unknown property and an array.
    /// </summary>
    [Theory]
    [InlineData("""{"category":"Hats"}""")]
    [InlineData("""{"sort":"Cheapest"}""")]
    [InlineData("""{"cursor":"next page"}""")]
    [InlineData("""{"keyword":5}""")]
    [InlineData("""{"keyword":"cap","keyword":"hat"}""")]
    [InlineData("""{"page":2}""")]
    [InlineData("[]")]
    public void RefusesASearchOutsideTheRules(string json) =>
        Assert.Throws<ArgumentException>(() => MarketRules.QueryFrom(Json(json)));
}
