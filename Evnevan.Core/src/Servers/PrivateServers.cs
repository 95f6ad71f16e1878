using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evnevan.Core.Games;

namespace Evnevan.Core.Servers;

/// <summary>
/// The private servers the user saved from their share links, kept in <c>servers.json</c> under
/// the data root. Each is saved with the game its place belongs to, and joins by its link code.
/// </summary>
public sealed partial class PrivateServers(
    string dataRoot,
    Func<string, CancellationToken, Task<string?>> universeOf,
    GamesClock? clock,
    CancellationToken lifetime) : IDisposable
{
    public const int MaxServers = 200;
    public const int MaxNameLength = 50;
    public const string GoneMessage = "That server is no longer saved.";
    public const string LinkMessage = "Paste a private server link from Roblox (it has privateServerLinkCode in it).";
    public const string NameMessage = "Give the server a name of 1 to 50 characters.";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Server(string Id, string Name, string PlaceId, string UniverseId, string LinkCode,
        string AddedAt, string? JoinedAt);

    private readonly string file = Path.Combine(dataRoot, "servers.json");
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly GamesClock clock = clock ?? GamesClock.Real;

    /// <summary>The universe id of <c>{}</c> or <c>{"universeId": id}</c>.</summary>
    public static string? ListArgs(JsonElement args)
    {
        var values = Strings(args, "Send nothing, or the universe id of one game.", [], ["universeId"]);
        var universeId = values.GetValueOrDefault("universeId");
        if (universeId is not null && !GameIds.IsUniverseId(universeId))
        {
            throw new ArgumentException("Universe ids must be 1 to 20 digits without a leading zero.");
        }
        return universeId;
    }

    /// <summary>Place id, link code and name from <c>{"link": share link, "name": name}</c>.</summary>
    public static (string PlaceId, string LinkCode, string Name) AddArgs(JsonElement args)
    {
        var values = Strings(args, "Send the server's link and a name.", ["link", "name"], []);
        var link = values["link"].Trim();
        var match = ShareLink().Match(link);
        if (link.Length > 500 || !match.Success)
        {
            throw new ArgumentException(LinkMessage);
        }
        return (match.Groups["place"].Value, match.Groups["code"].Value, Name(values["name"]));
    }

    /// <summary>Id and new name from <c>{"id": id, "name": name}</c>.</summary>
    public static (string Id, string Name) RenameArgs(JsonElement args)
    {
        var values = Strings(args, "Send the server's id and its new name.", ["id", "name"], []);
        return (Id(values["id"]), Name(values["name"]));
    }

    /// <summary>The id of <c>{"id": id}</c>.</summary>
    public static string DeleteArgs(JsonElement args) =>
        Id(Strings(args, "Send the id of one saved server.", ["id"], [])["id"]);

    public static bool IsServerId(string? value) => value is not null && ServerId().IsMatch(value);

    /// <summary>The saved servers, the game's only when a universe id is given, last joined first.</summary>
    public object List(string? universeId)
    {
        var servers = Read().Where(server => universeId is null || server.UniverseId == universeId)
            .OrderByDescending(server => server.JoinedAt ?? server.AddedAt, StringComparer.Ordinal);
        return new { servers = servers.Select(Shown).ToList() };
    }

    /// <summary>Saves a server, once per link code; its place must belong to a game.</summary>
    public async Task<object> AddAsync(string placeId, string linkCode, string name, CancellationToken cancellation)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime);
        var universeId = await universeOf(placeId, linked.Token)
            ?? throw new ServersException("Roblox knows no game with that server's place.");
        return Change(servers =>
        {
            if (servers.Any(server => server.LinkCode == linkCode))
            {
                throw new ServersException("That server is already saved.");
            }
            if (servers.Count >= MaxServers)
            {
                throw new ServersException("You have saved as many servers as Evnevan keeps. Delete one first.");
            }
            var server = new Server(Guid.NewGuid().ToString("N"), name, placeId, universeId, linkCode, Now(), null);
            servers.Add(server);
            return Shown(server);
        });
    }

    public object Rename(string id, string name) =>
        Change(servers => Replace(servers, id, server => server with { Name = name }));

    public void Delete(string id) =>
        Change(servers => servers.RemoveAll(server => server.Id == id) > 0 ? null : throw new ServersException(GoneMessage));

    /// <summary>The join link of a saved server.</summary>
    public PrivateServerJoin Join(string id)
    {
        var server = Read().FirstOrDefault(server => server.Id == id) ?? throw new ServersException(GoneMessage);
        return new PrivateServerJoin(server.Id, server.PlaceId,
            CoreService.PlaceLinkPrefix + server.PlaceId + "&linkCode=" + server.LinkCode);
    }

    /// <summary>Notes that the server was just joined.</summary>
    public void Joined(string id) =>
        Change(servers => Replace(servers, id, server => server with { JoinedAt = Now() }));

    public void Dispose() => gate.Dispose();

    private static object Shown(Server server) => new
    {
        id = server.Id,
        name = server.Name,
        placeId = server.PlaceId,
        universeId = server.UniverseId,
        addedAt = server.AddedAt,
        joinedAt = server.JoinedAt,
    };

    private static object Replace(List<Server> servers, string id, Func<Server, Server> change)
    {
        var index = servers.FindIndex(server => server.Id == id);
        if (index < 0)
        {
            throw new ServersException(GoneMessage);
        }
        servers[index] = change(servers[index]);
        return Shown(servers[index]);
    }

    private string Now() => clock.UtcNow.ToString("o", CultureInfo.InvariantCulture);

    private List<Server> Read()
    {
        gate.Wait(lifetime);
        try { return Load(); }
        finally { gate.Release(); }
    }

    /// <summary>Reads, changes and writes the file under the gate; the change's result is returned.</summary>
    private object Change(Func<List<Server>, object?> change)
    {
        gate.Wait(lifetime);
        try
        {
            var servers = Load();
            var result = change(servers);
            var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(servers, Json));
                File.Move(temporary, file, overwrite: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw new ServersException("Evnevan could not save your servers.");
            }
            finally
            {
                File.Delete(temporary);
            }
            return result ?? servers.Count;
        }
        finally
        {
            gate.Release();
        }
    }

    private List<Server> Load()
    {
        if (!File.Exists(file))
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<List<Server>>(File.ReadAllBytes(file), Json) ?? [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new ServersException("Evnevan could not read your saved servers.");
        }
    }

    private static Dictionary<string, string> Strings(JsonElement args, string message, string[] required, string[] optional)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (args.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException(message);
        }
        foreach (var property in args.EnumerateObject())
        {
            if (!(required.Contains(property.Name) || optional.Contains(property.Name))
                || property.Value.ValueKind != JsonValueKind.String
                || !values.TryAdd(property.Name, property.Value.GetString()!))
            {
                throw new ArgumentException(message);
            }
        }
        if (!required.All(values.ContainsKey))
        {
            throw new ArgumentException(message);
        }
        return values;
    }

    private static string Id(string value) => IsServerId(value) ? value : throw new ArgumentException(GoneMessage);

    private static string Name(string value)
    {
        var name = RobloxPublicApi.Clean(value).Trim();
        return name.Length is > 0 and <= MaxNameLength ? name : throw new ArgumentException(NameMessage);
    }

    [GeneratedRegex(@"^[0-9a-f]{32}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ServerId();

    // https://www.roblox.com/games/<place>[/<slug>]?privateServerLinkCode=<code>, the link Roblox shares.
    [GeneratedRegex(@"^https://(?:www\.)?roblox\.com/games/(?<place>[1-9][0-9]{0,18})(?:/[A-Za-z0-9_-]*)?/?\?privateServerLinkCode=(?<code>[0-9]{1,64})\z", RegexOptions.CultureInvariant)]
    private static partial Regex ShareLink();
}
