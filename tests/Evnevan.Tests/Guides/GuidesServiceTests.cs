using System.Text.Json;
using Evnevan.Core.Guides;
using Evnevan.Stubs;

namespace Evnevan.Tests.Guides;

public sealed class GuidesServiceTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("evnevan-guides-").FullName;
    /// <summary>
    /// A fixed starting time; tests add to it to move the service's clock.
    /// </summary>
    private DateTimeOffset now = new(2026, 12, 14, 8, 0, 0, TimeSpan.Zero);

    public void Dispose() => Directory.Delete(root, recursive: true);

    private GuidesService Service(StandIns? standIns = null)
    {
        Directory.CreateDirectory(Path.Combine(root, "public"));
        return new(new GuidesServiceOptions
        {
            DataRoot = Path.Combine(root, "data"),
            PublicRoot = Path.Combine(root, "public"),
            SuggestedPath = Path.Combine(root, "suggested.json"),
            Handler = standIns?.Handler(),
            Now = () => now,
        });
    }

    /// <summary>
    /// The dispatch result is cast to the type the test expects, so the wrong type throws
    /// InvalidCastException.
    /// </summary>
    private static async Task<T> Call<T>(GuidesService service, string method, string args)
        => (T)(await service.DispatchAsync(method, JsonDocument.Parse(args).RootElement, CancellationToken.None))!;

    /// <summary>
    /// Builds guides_update arguments by joining strings; the id goes in unescaped, which holds for
    /// the hex ids used here.
    /// </summary>
    private static string Change(string id, string patch) => "{\"id\":\"" + id + "\",\"patch\":" + patch + "}";

    [Fact]
    public async Task CreatesListsGetsUpdatesAndDeletesAGuide()
    {
        using var service = Service();
        // The title is trimmed on create, so " Shiny hunt " is stored as "Shiny hunt".
        var made = await Call<Guide>(service, "guides_create", """{"title":" Shiny hunt ","universeId":"994732206"}""");
        Assert.Equal("Shiny hunt", Assert.Single(service.List()).Title);
        Assert.Equal(made.Id, service.ForUniverse("994732206")?.Id);

        await Call<Guide>(service, "guides_update", Change(made.Id, """
            {"title":"Shinies","notes":"dusk only","counters":[{"name":"Shiny","count":3,"goal":10,"step":1,"unit":"found"}],
             "checklists":[{"title":"Missable","items":[{"text":"Moon stone","done":true}]}],"linkedUniverseIds":[]}
            """));
        var read = await Call<Guide>(service, "guides_get", $$"""{"id":"{{made.Id}}"}""");
        Assert.Equal(("Shinies", "dusk only", 3L), (read.Title, read.Notes, Assert.Single(read.Counters).Count));
        Assert.True(Assert.Single(Assert.Single(read.Checklists).Items).Done);
        // The patch set linkedUniverseIds to empty, which removes the link from the create, so
        // ForUniverse now finds nothing.
        Assert.Null(service.ForUniverse("994732206"));

        string? deleted = null;
        service.Deleted += id => deleted = id;
        Assert.True((await Call<GuideDeleted>(service, "guides_delete", $$"""{"id":"{{made.Id}}"}""")).Deleted);
        Assert.Equal(made.Id, deleted);
        // After deletion a get fails with GuidesException, a missing guide, and not with
        // ArgumentException, which is kept for badly shaped arguments.
        await Assert.ThrowsAsync<GuidesException>(() => Call<Guide>(service, "guides_get", $$"""{"id":"{{made.Id}}"}"""));
    }

    [Fact]
    public async Task ImportsABoardAndRefreshesItOnceTheCacheTimeHasPassed()
    {
        await using var standIns = await StandIns.StartAsync();
        using var service = Service(standIns);
        var guide = await Call<Guide>(service, "guides_import_trello", """{"url":"https://trello.com/b/GhostHnt/ghost-hunt"}""");
        Assert.Equal(("Ghost Hunt: every badge", 2, 2), (guide.Title, guide.Board.Lists.Count, guide.Board.Cards.Count));
        var lantern = guide.Board.Cards[0];
        Assert.Equal(["North lantern", "South lantern"], Assert.Single(lantern.Checklists).Items.Select(item => item.Name));
        // The cover's file name is the last segment of its cached URL, stored under public/guides.
        var cover = Path.Combine(root, "public", "guides", lantern.CoverUrl.Split('/')[^1]);
        Assert.StartsWith("https://evnevan-cache.example/guides/", lantern.CoverUrl);
        Assert.True(File.Exists(cover));

        using (var trello = new HttpClient(standIns.Handler()))
        {
            (await trello.PutAsync($"https://api.trello.com/1/cards/{lantern.Id}?name=Lantern%20hall", null)).EnsureSuccessStatusCode();
        }
        // The cover is deleted so the refresh below must write it again even while the board comes
        // from cache.
        File.Delete(cover);
        var cached = await Call<Guide>(service, "guides_refresh", $$"""{"id":"{{guide.Id}}"}""");
        // Still inside the cache time, the refresh returns the stored name and not the rename.
        Assert.Equal("Lantern room", cached.Board.Cards[0].Name);
        Assert.True(File.Exists(cover));

        // 31 minutes carries the clock past the cache time, so the next refresh fetches the board
        // and sees the new name.
        now += TimeSpan.FromMinutes(31);
        var fresh = await Call<Guide>(service, "guides_refresh", $$"""{"id":"{{guide.Id}}"}""");
        Assert.Equal("Lantern hall", fresh.Board.Cards[0].Name);
    }

    [Fact]
    public async Task ABoardThatIsGoneLeavesTheGuideAsItWas()
    {
        await using var standIns = await StandIns.StartAsync();
        using var service = Service(standIns);
        // An unknown short link fails the import, and a bare short link is accepted in place of a
        // full URL.
        await Assert.ThrowsAsync<GuidesException>(() => Call<Guide>(service, "guides_import_trello", """{"url":"NoSuchBd"}"""));
        var guide = await Call<Guide>(service, "guides_import_trello", """{"url":"PetSimTg"}""");
        using (var trello = new HttpClient(standIns.Handler()))
        {
            (await trello.DeleteAsync($"https://api.trello.com/1/boards/{guide.Board.BoardId}")).EnsureSuccessStatusCode();
        }

        // An hour on, the refresh goes to Trello, finds the board gone and throws, and the stored
        // board with its one card stays.
        now += TimeSpan.FromHours(1);
        await Assert.ThrowsAsync<GuidesException>(() => Call<Guide>(service, "guides_refresh", $$"""{"id":"{{guide.Id}}"}"""));
        Assert.Equal("Golden egg", Assert.Single((await Call<Guide>(service, "guides_get", $$"""{"id":"{{guide.Id}}"}""")).Board.Cards).Name);
    }

    [Fact]
    public async Task SuggestsOnlyWhatIsNotAmongTheGuides()
    {
        // Of three suggestions, universe "2" already has a guide and "03" has a leading zero and
        // no title; only "1" is expected back.
        File.WriteAllText(Path.Combine(root, "suggested.json"), """
            [{"universeId":"1","shortLink":"GhostHnt","title":"Ghost Hunt"},
             {"universeId":"2","shortLink":null,"title":"Eggs"},{"universeId":"03","shortLink":null,"title":null}]
            """);
        using var service = Service();
        await Call<Guide>(service, "guides_create", """{"title":"Mine","universeId":"2"}""");

        var suggested = await Call<IReadOnlyList<SuggestedGuide>>(service, "guides_suggested", "{}");

        Assert.Equal("1", Assert.Single(suggested).UniverseId);
    }

    /// <summary>
    /// Each case breaks one rule: a path-like id, a numeric id, an extra property, an array, a
    /// blank title, universe "0", a host other than Trello, an unknown patch field, and guides_open
    /// with empty arguments.
    /// </summary>
    [Theory]
    [InlineData("guides_get", """{"id":"../../secrets"}""")]
    [InlineData("guides_get", """{"id":7}""")]
    [InlineData("guides_get", """{"id":"0123456789abcdef0123456789abcdef","extra":1}""")]
    [InlineData("guides_list", "[]")]
    [InlineData("guides_create", """{"title":"   "}""")]
    [InlineData("guides_create", """{"title":"A","universeId":"0"}""")]
    [InlineData("guides_import_trello", """{"url":"https://evil.example/b/GhostHnt"}""")]
    [InlineData("guides_update", """{"id":"0123456789abcdef0123456789abcdef","patch":{"color":"red"}}""")]
    [InlineData("guides_open", "{}")]
    public async Task RefusesBadIdsAndShapes(string method, string args)
    {
        using var service = Service();
        await Assert.ThrowsAsync<ArgumentException>(() => Call<object>(service, method, args));
    }

    [Fact]
    public async Task RefusesChangesTheGuideCannotHold()
    {
        using var service = Service();
        var guide = await Call<Guide>(service, "guides_create", """{"title":"Mine"}""");
        // A pinned card absent from the board, an unknown progress key, a counter with step 0 and
        // a checklist with no title are each refused as arguments.
        foreach (var patch in new[] { """{"pinnedCardIds":["nope"]}""", """{"progress":{"nope/done":true}}""",
            """{"counters":[{"name":"Tally","count":0,"step":0,"unit":""}]}""", """{"checklists":[{"title":"","items":[]}]}""" })
        {
            await Assert.ThrowsAsync<ArgumentException>(() => Call<Guide>(service, "guides_update", Change(guide.Id, patch)));
        }
        // A well-formed id that names no guide fails with GuidesException, not ArgumentException.
        await Assert.ThrowsAsync<GuidesException>(() => Call<Guide>(service, "guides_update",
            Change("0123456789abcdef0123456789abcdef", """{"title":"X"}""")));
    }

    /// <summary>
    /// A cover name is 32 hex digits, a dash, 32 hex digits and .png or .webp; other extensions and
    /// other names are not covers.
    /// </summary>
    [Theory]
    [InlineData("0123456789abcdef0123456789abcdef-0123456789abcdef0123456789abcdef.png", true)]
    [InlineData("0123456789abcdef0123456789abcdef-0123456789abcdef0123456789abcdef.webp", true)]
    [InlineData("0123456789abcdef0123456789abcdef-0123456789abcdef0123456789abcdef.gif", false)]
    [InlineData("notes.png", false)]
    public void KnowsItsOwnCoverFiles(string name, bool cover) => Assert.Equal(cover, TrelloCoverCache.IsCoverFile(name));
}
