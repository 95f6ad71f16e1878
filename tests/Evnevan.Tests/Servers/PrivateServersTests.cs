using System.Text.Json;
using Evnevan.Core.Games;
using Evnevan.Core.Servers;
using Evnevan.Stubs;

namespace Evnevan.Tests.Servers;

public sealed class PrivateServersTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("evnevan-servers-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>
    /// Serializing each result lets the tests read it by its JSON property names.
    /// </summary>
    private static JsonElement Answer(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public async Task AddsListsRenamesJoinsAndDeletesAServer()
    {
        await using var standIns = await StandIns.StartAsync();
        using var api = new RobloxPublicApi(standIns.Handler(), "1.0.0");
        var catalog = new GameCatalog(root, root, "https://evnevan-cache.example/", api, CancellationToken.None);
        // As ServersModule joins them: the catalog answers for the place.
        using var servers = new PrivateServers(root, async (placeId, cancellation) =>
            (await catalog.Resolve([placeId], cancellation)).FirstOrDefault(place => place.PlaceId == placeId)?.Game?.UniverseId,
            null, CancellationToken.None);

        // AddArgs takes the place id from the path and the privateServerLinkCode from the query of
        // a roblox.com games link, and trims the name.
        var (place, code, name) = PrivateServers.AddArgs(Json(
            """{"link":"https://www.roblox.com/games/2000011/Harbor-Run?privateServerLinkCode=0417","name":" Dock crew "}"""));
        var id = Answer(await servers.AddAsync(place, code, name, CancellationToken.None)).GetProperty("id").GetString()!;
        // The server is listed under universe 1000001, which the catalog resolved from place
        // 2000011.
        var listed = Answer(servers.List("1000001")).GetProperty("servers");
        Assert.Equal(("Dock crew", "2000011"), (listed[0].GetProperty("name").GetString(), listed[0].GetProperty("placeId").GetString()));
        Assert.Equal(0, Answer(servers.List("1000002")).GetProperty("servers").GetArrayLength());

        var (renamedId, newName) = PrivateServers.RenameArgs(Json("{\"id\":\"" + id + "\",\"name\":\"Night shift\"}"));
        Assert.Equal("Night shift", Answer(servers.Rename(renamedId, newName)).GetProperty("name").GetString());
        Assert.Equal(new PrivateServerJoin(id, "2000011", "roblox://placeId=2000011&linkCode=0417"), servers.Join(id));
        servers.Joined(id);
        // Joined stamps joinedAt, and List(null) lists servers from every universe.
        Assert.NotNull(Answer(servers.List(null)).GetProperty("servers")[0].GetProperty("joinedAt").GetString());

        servers.Delete(PrivateServers.DeleteArgs(Json("{\"id\":\"" + id + "\"}")));
        Assert.Equal(0, Answer(servers.List(null)).GetProperty("servers").GetArrayLength());
        // Once deleted, every operation on the id fails with ServersException.
        Assert.Throws<ServersException>(() => servers.Join(id));
        Assert.Throws<ServersException>(() => servers.Joined(id));
        Assert.Throws<ServersException>(() => servers.Rename(id, "Gone"));
        Assert.Throws<ServersException>(() => servers.Delete(id));
    }

    [Fact]
    public async Task RefusesAPlaceWithNoGameAndALinkSavedTwice()
    {
        // Only place "1" resolves, to universe "10".
        using var servers = new PrivateServers(root, (placeId, _) => Task.FromResult(placeId == "1" ? "10" : null),
            null, CancellationToken.None);
        await Assert.ThrowsAsync<ServersException>(() => servers.AddAsync("2", "55", "Nowhere", CancellationToken.None));
        await servers.AddAsync("1", "55", "Once", CancellationToken.None);
        // The same place and link code are refused a second time even under another name.
        await Assert.ThrowsAsync<ServersException>(() => servers.AddAsync("1", "55", "Twice", CancellationToken.None));
    }

    /// <summary>
    /// Refused: an empty name, a name too long, a link with no code, another host, plain http, an
    /// extra property and a missing link.
    /// </summary>
    [Theory]
    [InlineData("""{"link":"https://www.roblox.com/games/1/x?privateServerLinkCode=12","name":""}""")]
    [InlineData("""{"link":"https://www.roblox.com/games/1/x?privateServerLinkCode=12","name":"this name is far too long to be shown in any list at all"}""")]
    [InlineData("""{"link":"https://www.roblox.com/games/1/x","name":"No code"}""")]
    [InlineData("""{"link":"https://evil.example/games/1/x?privateServerLinkCode=12","name":"Elsewhere"}""")]
    [InlineData("""{"link":"http://www.roblox.com/games/1/x?privateServerLinkCode=12","name":"Plain"}""")]
    [InlineData("""{"link":"https://www.roblox.com/games/1/x?privateServerLinkCode=12","name":"A","more":"B"}""")]
    [InlineData("""{"name":"No link"}""")]
    public void RefusesBadServerArguments(string json) =>
        Assert.Throws<ArgumentException>(() => PrivateServers.AddArgs(Json(json)));

    /// <summary>
    /// The id must be a string of the server-id form; a made-up string, a number or no id is
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("""{"id":"nope"}""")]
    [InlineData("""{"id":1}""")]
    [InlineData("{}")]
    public void RefusesABadServerId(string json) =>
        Assert.Throws<ArgumentException>(() => PrivateServers.DeleteArgs(Json(json)));
}
