/*
 * Exercises the social service end to end against a local StandIns server that the server-backed
 * tests each start for themselves. Every service is built over a fresh temporary data root and
 * signs in through an OpenBrowser callback that follows the consent redirect. Commands then go
 * through DispatchAsync by name with JSON arguments, and the service reports back through the Post
 * and FriendsLoaded callbacks into two lists the assertions read. Sign-in has to come before the
 * friend, loop and checkout checks. The last two tests check helpers with no server at all.
 */
using System.Text.Json;
using Evnevan.Core.Activity;
using Evnevan.Core.Social;
using Evnevan.Stubs;

namespace Evnevan.Tests.Social;

public sealed class SocialServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory and the
    /// session file one test writes cannot reach another; Dispose removes it with everything the
    /// service wrote below it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("evnevan-social-").FullName;
    /// <summary>
    /// Both lists are filled from callbacks the service may raise off the test's thread, so every
    /// append takes a lock on the list.
    /// </summary>
    private readonly List<object> posted = [];
    private readonly List<FriendsSeen> seen = [];

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Defaults to an empty object, the argument shape that commands without parameters are given.
    /// </summary>
    private static JsonElement Args(string json = "{}") => JsonDocument.Parse(json).RootElement;

    /// <summary>The service as SocialModule builds it, with a browser that consents as <paramref name="robloxId"/>.</summary>
    private SocialService Service(StandIns standIns, string robloxId = "1001") => new(new SocialServiceOptions
    {
        DataRoot = root,
        PublicRoot = Path.Combine(root, "public"),
        ApiOrigin = standIns.Origin,
        ClientId = "1234567890",
        UserAgent = "Evnevan/0.0.0",
        OpenBrowser = uri => _ = Task.Run(async () =>
        {
            // The consent request goes through the StandIns handler so it reaches the local
            // server, and the appended as= value picks the Roblox user the server consents as;
            // RefusesAnAnswerOfTheWrongShape passes 1005 to get an answer sign-in rejects.
            using var roblox = new HttpClient(standIns.Handler());
            using var consent = await roblox.GetAsync(new Uri(uri + "&as=" + robloxId));
            // A plain client follows the Location header of the consent answer, completing the
            // redirect the service waits on; the whole round trip runs in a discarded task, so
            // OpenBrowser returns at once.
            using var back = new HttpClient();
            (await back.GetAsync(consent.Headers.Location)).Dispose();
        }),
        Post = change => { lock (posted) posted.Add(change); },
        FriendsLoaded = friends => { lock (seen) seen.Add(friends); },
        Sources = new SocialSources
        {
            Activity = () => new CurrentActivity(true, new Session("s1", "606", "4924922222", "2026-12-14T07:00:00.000Z", null!, 0)),
            Playtime = _ => new PlaytimeStats([new GamePlaytime("4924922222", 3600, "2026-12-14T07:00:00.000Z")], 3600),
            Workspace = _ => Task.FromResult(new WorkspaceFacts([new LibraryGame("4924922222", "606", "Brookhaven", true, "2026-12-01T00:00:00.000Z")], null)),
            WindowVisible = () => true,
        },
        DownloadAvatar = new Evnevan.Core.Games.RobloxPublicApi(standIns.Handler(), "0.0.0").DownloadImageAsync,
    });

    /// <summary>
    /// social_sign_in answers with the new SocialStatus once the round trip has finished, as the
    /// first test checks.
    /// </summary>
    private static async Task<SocialStatus> SignInAsync(SocialService service) =>
        (SocialStatus)(await service.DispatchAsync("social_sign_in", Args(), CancellationToken.None))!;

    [Fact]
    public async Task SignsInThroughTheBrowserKeepsTheSessionAndSignsOut()
    {
        await using var standIns = await StandIns.StartAsync();
        using var service = Service(standIns);
        // Before sign-in the first field is true here, while UnavailableAsync further down answers
        // false in that place; SignedIn is false and Me is null.
        Assert.Equal(new SocialStatus(true, false, null), await service.DispatchAsync("social_status", Args(), default));

        var status = await SignInAsync(service);

        Assert.True(status.SignedIn);
        Assert.Equal(("ana-7", "1001"), (status.Me!.Id, status.Me.RobloxUserId));
        // A second service on the same root reads the saved session, so sign-in outlives the
        // instance that made it.
        using (var again = Service(standIns))
            Assert.Equal("ana-7", ((SocialStatus)(await again.DispatchAsync("social_status", Args(), default))!).Me?.Id);
        Assert.False(((SocialStatus)(await service.DispatchAsync("social_sign_out", Args(), default))!).SignedIn);
        // Signing out removes the session file from the data root as well as clearing the
        // in-memory state.
        Assert.False(File.Exists(Path.Combine(root, SocialService.SessionFileName)));
    }

    [Fact]
    public async Task ListsFriendsAndAcceptsARequest()
    {
        await using var standIns = await StandIns.StartAsync();
        using var service = Service(standIns);
        await SignInAsync(service);

        var lists = (FriendLists)(await service.DispatchAsync("social_friends", Args(), default))!;
        Assert.Equal(["ben-3"], lists.Friends.Select(friend => friend.Id));
        // The friend's Roblox picture is kept under the public folder and shown from there.
        var picture = lists.Friends[0].AvatarUrl;
        // The URL's last segment is the file name, and the next line finds that file under
        // public/social.
        Assert.StartsWith("https://evnevan-cache.example/social/avatar-", picture);
        Assert.True(File.Exists(Path.Combine(root, "public", "social", picture.Split('/')[^1])));
        Assert.Equal(("rq-1", "cai-9", "incoming"), (lists.Requests[0].Id, lists.Requests[0].User.Id, lists.Requests[0].Direction));

        // Answering returns the refreshed lists, so a separate social_friends call is not needed.
        lists = (FriendLists)(await service.DispatchAsync("social_friend_answer", Args("""{"id":"rq-1","accept":true}"""), default))!;

        Assert.Equal(["ben-3", "cai-9"], lists.Friends.Select(friend => friend.Id).Order());
        Assert.Empty(lists.Requests);
        // The accepted friend is also pushed through FriendsLoaded; seen[^1] is the latest push.
        Assert.Equal(["ben-3", "cai-9"], seen[^1].Friends.Select(friend => friend.Id).Order());
        // Accepting also posts a SocialEvent(true, 0) through Post.
        Assert.Contains(new SocialEvent(true, 0), posted);
    }

    [Fact]
    public async Task TheLoopSendsThePresenceBeatAndSharesGames()
    {
        await using var standIns = await StandIns.StartAsync();
        using var service = Service(standIns);
        await SignInAsync(service);

        // Start runs the loop in the background, so the test cannot await its beat and polls the
        // status instead.
        service.Start();

        Me? me = null;
        // At most 150 tries of 100 ms, about 15 seconds, ending early once the presence reads
        // playing and favorites have arrived.
        for (var tries = 0; tries < 150 && (me?.Presence.State != "playing" || me.Favorites.Count == 0); tries++)
        {
            await Task.Delay(100);
            me = ((SocialStatus)(await service.DispatchAsync("social_status", Args(), default))!).Me;
        }
        // The presence comes from the Activity source, whose session names universe 4924922222.
        Assert.Equal(("playing", "4924922222"), (me!.Presence.State, me.Presence.Game?.UniverseId));
        // The favorite's 3600 seconds come from the Playtime source.
        Assert.Equal([new FavoriteGame("4924922222", 3600)], me.Favorites);
    }

    [Fact]
    public async Task BillingAnswersUnpaidUntilTheTestPays()
    {
        await using var standIns = await StandIns.StartAsync();
        using var service = Service(standIns);
        // Billing answers even when signed out: available, not signed in, not Pro, with two plans
        // offered.
        var signedOut = (BillingStatus)(await service.DispatchBillingAsync("billing_status", Args(), null, default))!;
        Assert.Equal((true, false, false, 2), (signedOut.Available, signedOut.SignedIn, signedOut.Pro.Active, signedOut.Plans.Count));
        Assert.False(await service.IsProAsync(default));
        await SignInAsync(service);
        var proChanged = 0;
        // Counts ProChanged so the test can check it fires once, only when Pro actually turns on.
        service.ProChanged += () => proChanged++;

        Assert.False(await service.IsProAsync(default));
        // Checkout here reports opened as false, so the payment is posted straight to the StandIns
        // pro endpoint below.
        Assert.Equal("{\"opened\":false}", JsonSerializer.Serialize(
            await service.DispatchBillingAsync("billing_checkout", Args("""{"plan":"monthly"}"""), null, default)));
        using var http = new HttpClient();
        (await http.PostAsync(standIns.Origin + "/stand-in/pro", JsonContent(new { userId = "ana-7", plan = "yearly" }))).EnsureSuccessStatusCode();

        Assert.True(await service.IsProAsync(default));
        // The earlier false answers raised nothing, so the single call comes from the change to
        // Pro.
        Assert.Equal(1, proChanged);
    }

    private static StringContent JsonContent(object body) =>
        new(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");

    [Fact]
    public async Task RefusesAnAnswerOfTheWrongShape()
    {
        await using var standIns = await StandIns.StartAsync();
        using var service = Service(standIns, robloxId: "1005");

        // The consent for user 1005 comes back in a shape sign-in refuses, and it throws
        // SocialShapeException.
        await Assert.ThrowsAsync<SocialShapeException>(() => SignInAsync(service));

        // The refused answer leaves the service signed out rather than half signed in.
        Assert.False(service.SignedIn);
    }

    [Fact]
    public async Task SignedOutCallsAreRefusedOrEmpty()
    {
        await using var standIns = await StandIns.StartAsync();
        using var service = Service(standIns);

        // While signed out, friend commands throw, the marks lookup returns empty, and the static
        // UnavailableAsync answers only social_status.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DispatchAsync("social_friends", Args(), default));
        Assert.Empty(await service.EvnevanMarksAsync("1001", ["1002"], default));
        Assert.Equal(new SocialStatus(false, false, null), await SocialService.UnavailableAsync("social_status", Args()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => SocialService.UnavailableAsync("social_friends", Args()));
    }

    [Fact]
    public async Task ALostConnectionKeepsTheSession()
    {
        // Not await using, because the test shuts the server down halfway to cut the connection.
        var standIns = await StandIns.StartAsync();
        using var service = Service(standIns);
        await SignInAsync(service);
        Assert.Equal(["ben-3"], (await service.EvnevanMarksAsync("1001", ["1002", "1004"], default)).Select(mark => mark.UserId));
        await standIns.DisposeAsync();

        // With no server, no response arrives, so the exception carries status 0.
        var lost = await Assert.ThrowsAsync<EvnevanApiException>(() => service.DispatchAsync("social_friends", Args(), default));

        Assert.Equal(0, lost.Status);
        // The page is shown the messages of argument and operation failures alone.
        Assert.IsAssignableFrom<InvalidOperationException>(lost);
        // A lost connection is kept apart from a refusal, so the session survives.
        Assert.True(service.SignedIn);
    }

    /// <summary>
    /// Only the exact https host on the default port counts: a longer lookalike host, a user-info
    /// prefix, an explicit port, plain http, an uppercase host and a space in the path are all
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("https://checkout.stripe.com/c/pay/cs_1", "checkout.stripe.com", true)]
    [InlineData("https://billing.stripe.com/p/session/1", "billing.stripe.com", true)]
    [InlineData("https://checkout.stripe.com.evil.example/c", "checkout.stripe.com", false)]
    [InlineData("https://checkout.stripe.com@evil.example/c", "checkout.stripe.com", false)]
    [InlineData("https://checkout.stripe.com:8443/c", "checkout.stripe.com", false)]
    [InlineData("http://checkout.stripe.com/c", "checkout.stripe.com", false)]
    [InlineData("https://CHECKOUT.stripe.com/c", "checkout.stripe.com", false)]
    [InlineData("https://checkout.stripe.com/c d", "checkout.stripe.com", false)]
    public void OpensOnlyStripesOwnPages(string address, string host, bool opens) =>
        Assert.Equal(opens, SocialJson.IsStripeAddress(address, host));

    [Fact]
    public void FriendActivityAnnouncesOnlyNewStarts()
    {
        // A null universe becomes a null game, as for a friend who is online but not in a game.
        static Friend Friend(string id, string state, string? universe) => new()
        {
            Id = id, RobloxUserId = "1", Username = id, DisplayName = id.ToUpperInvariant(), AvatarUrl = "",
            Presence = new Presence(state, universe is null ? null! : new PresenceGame(universe), "", ""),
        };
        var activity = new FriendActivity();
        var now = DateTimeOffset.UtcNow;

        // The first observation only sets the baseline, so ben, already playing, is not announced.
        Assert.Empty(activity.Observe(new("ana-7", [Friend("ben", "playing", "9"), Friend("cai", "online", null)]), now));
        // Cai going from online to playing is announced with its display name and universe 7.
        Assert.Equal([new FriendStart("cai", "CAI", "7")],
            activity.Observe(new("ana-7", [Friend("ben", "playing", "9"), Friend("cai", "playing", "7")]), now.AddMinutes(1)));
        // Ben moving to universe 8 and cai dropping back to online announce nothing.
        Assert.Empty(activity.Observe(new("ana-7", [Friend("ben", "playing", "8"), Friend("cai", "online", null)]), now.AddMinutes(20)));
    }
}
