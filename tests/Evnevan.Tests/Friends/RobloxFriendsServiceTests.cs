using Evnevan.Core.Avatar;
using Evnevan.Core.Friends;
using Evnevan.Core.Games;
using Evnevan.Core.Social;
using Evnevan.Stubs;
using Evnevan.Tests.Avatar;

namespace Evnevan.Tests.Friends;

public sealed class RobloxFriendsServiceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test keeps its saved lists and pictures apart.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("evnevan-friends-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>The service as RobloxFriendsModule builds it, for the account 1001, without its loop.</summary>
    private RobloxFriendsService Service(RobloxFriendsApi? api, RobloxAvatarApi? pictures = null) => new(new RobloxFriendsOptions
    {
        DataRoot = root,
        PublicRoot = Path.Combine(root, "public"),
        CacheBaseUrl = RobloxFriendsOptions.DefaultCacheBaseUrl,
        Api = api,
        DownloadHeadshot = pictures is null ? null : (url, token) => pictures.DownloadPictureAsync(url, 1048576, token),
        ActiveAccount = () => "1001",
        KnownAccounts = () => ["1001"],
        WindowVisible = () => true,
        EvnevanMarks = (_, ids, _) => Task.FromResult<IReadOnlyList<EvnevanUserMark>>(
            ids.Contains("1002") ? [new EvnevanUserMark("1002", "ben-3", true)] : []),
        Loop = false,
    });

    [Fact]
    public async Task ListsTheFriendsWithPresenceMarksAndHeadshotsAndKeepsThem()
    {
        await using var standIns = await StandIns.StartAsync();
        using var pictures = new RobloxAvatarApi(standIns.Handler(), "1.0.0");
        using var service = Service(new RobloxFriendsApi(standIns.Handler(), "1.0.0"), pictures);
        var changed = new List<RobloxFriendsList>();
        // Collecting every posted list lets Assert.Single below show that one refresh raises
        // exactly one change.
        service.Changed += changed.Add;

        var list = await service.Refresh();
        Assert.Null(list.Error);
        var friends = list.Friends.ToDictionary(friend => friend.Username);
        // Order() sorts the names because the dictionary's key order is not fixed.
        Assert.Equal(["benbuilds", "caiRuns", "dex_b"], friends.Keys.Order());
        Assert.Equal(new FriendPresence("in_game", "2000001", "1000001"), friends["benbuilds"].Presence);
        Assert.Equal(("in_studio", "caiRuns"), (friends["caiRuns"].Presence.State, friends["caiRuns"].DisplayName));
        Assert.Equal("offline", friends["dex_b"].Presence.State);
        Assert.Equal((new EvnevanMark("ben-3", true), EvnevanMark.None), (friends["benbuilds"].Evnevan, friends["dex_b"].Evnevan));
        Assert.StartsWith("https://evnevan-cache.example/friends/1002-", friends["benbuilds"].Headshot);
        // The file name is the URL's last segment, so the headshot must exist under public/friends
        // in the root.
        Assert.True(File.Exists(Path.Combine(root, "public", "friends", friends["benbuilds"].Headshot.Split('/')[^1])));
        // A friend without a headshot gets an empty string, not null.
        Assert.Equal("", friends["dex_b"].Headshot);
        Assert.Single(changed);

        // With no API, this second service can only answer from the list the first one saved under
        // root.
        using var later = Service(null);
        Assert.Equal(["benbuilds", "caiRuns", "dex_b"], later.List().Friends.Select(friend => friend.Username).Order());
    }

    [Fact]
    public async Task ALimitedRobloxShowsAsTheListsError()
    {
        using var service = Service(new RobloxFriendsApi(new Limited(), "1.0.0", new GamesClock(new Hurried())));

        var list = await service.Refresh();
        Assert.Equal("Roblox is limiting requests right now. Try again in a minute.", list.Error);
        Assert.Empty(list.Friends);
    }
}
