// Stands in for Roblox's public game services: games.roblox.com (games, recommendations),
// thumbnails.roblox.com (game icons and thumbnails), apis.roblox.com (place → universe, home sorts)
// and the image CDN tr.rbxcdn.com. Answers are computed from data/roblox-games.json.
using System.Text.Json.Nodes;

namespace Evnevan.Stubs;

public static class RobloxGamesStandIn
{
    public static void MapRobloxGames(this WebApplication app)
    {
        var data = JsonNode.Parse(File.ReadAllText(StandIns.DataFile("roblox-games.json")))!;
        var games = data["games"]!.AsArray().Select(game => game!.AsObject()).ToList();
        JsonObject? Game(long id) => games.FirstOrDefault(game => (long)game["universeId"]! == id);
        List<JsonObject> Asked(string? ids) => (ids ?? "").Split(',')
            .Select(id => long.TryParse(id, out var n) ? Game(n) : null).OfType<JsonObject>().ToList();
        string Image(string hash) => "https://tr.rbxcdn.com/" + hash;
        JsonObject Picture(long target, string hash) => new()
        {
            ["targetId"] = target, ["state"] = "Completed", ["imageUrl"] = Image(hash),
        };
        JsonObject Listing(JsonObject game, string place) => new()
        {
            ["universeId"] = (long)game["universeId"]!, [place] = (long)game["rootPlaceId"]!,
            ["name"] = (string)game["name"]!, ["playerCount"] = (long)game["playing"]!,
        };

        app.MapGet("/v1/games", (string? universeIds) => Results.Json(new JsonObject
        {
            ["data"] = new JsonArray(Asked(universeIds).Select(game => (JsonNode)new JsonObject
            {
                // The creator's hasVerifiedBadge is always false here, whereas Roblox reports each
                // creator's actual verified status.
                ["id"] = (long)game["universeId"]!, ["rootPlaceId"] = (long)game["rootPlaceId"]!,
                ["name"] = (string)game["name"]!, ["description"] = (string)game["description"]!,
                ["creator"] = new JsonObject
                {
                    ["id"] = (long)game["creatorId"]!, ["name"] = (string)game["creator"]!,
                    ["type"] = (string)game["creatorType"]!, ["hasVerifiedBadge"] = false,
                },
                ["playing"] = (long)game["playing"]!, ["visits"] = (long)game["visits"]!,
                ["maxPlayers"] = (long)game["maxPlayers"]!, ["favoritedCount"] = (long)game["favorites"]!,
                ["created"] = (string)game["created"]!, ["updated"] = (string)game["updated"]!,
                ["genre"] = (string)game["genre"]!,
            }).ToArray()),
        })).RequireHost("games.roblox.com");

        app.MapGet("/v1/games/recommendations/game/{universeId:long}", (long universeId, int? maxRows) =>
            Game(universeId) is not { } game ? Results.NotFound() : Results.Json(new JsonObject
            {
                ["games"] = new JsonArray(game["similar"]!.AsArray().Select(id => Game((long)id!)).OfType<JsonObject>()
                    .Take(maxRows ?? 6).Select(similar => (JsonNode)Listing(similar, "placeId")).ToArray()),
            })).RequireHost("games.roblox.com");

        app.MapGet("/universes/v1/places/{placeId:long}/universe", (long placeId) => Results.Json(new JsonObject
        {
            ["universeId"] = games.FirstOrDefault(game => game["places"]!.AsArray().Any(place => (long)place! == placeId))
                ?["universeId"]?.DeepClone(),
        })).RequireHost("apis.roblox.com");

        app.MapGet("/explore-api/v1/get-sorts", () => Results.Json(new JsonObject
        {
            ["sorts"] = new JsonArray(
                Sort("top-trending", "Trending", games.OrderByDescending(game => (long)game["trend"]!)),
                Sort("top-playing-now", "Popular", games.OrderByDescending(game => (long)game["playing"]!))),
        })).RequireHost("apis.roblox.com");
        JsonNode Sort(string id, string title, IEnumerable<JsonObject> sorted) => new JsonObject
        {
            ["sortId"] = id, ["sortDisplayName"] = title,
            ["games"] = new JsonArray(sorted.Select(game => (JsonNode)Listing(game, "rootPlaceId")).ToArray()),
        };

        // Only universeIds is read: the size, format and isCircular parameters that Roblox uses to
        // pick the icon it returns are ignored here, so every size gets the same picture.
        app.MapGet("/v1/games/icons", (string? universeIds) => Results.Json(new JsonObject
        {
            ["data"] = new JsonArray(Asked(universeIds).Select(game =>
                (JsonNode)Picture((long)game["universeId"]!, (string)game["icon"]!)).ToArray()),
        })).RequireHost("thumbnails.roblox.com");

        app.MapGet("/v1/games/multiget/thumbnails", (string? universeIds, int? countPerUniverse) => Results.Json(new JsonObject
        {
            ["data"] = new JsonArray(Asked(universeIds).Select(game => (JsonNode)new JsonObject
            {
                ["universeId"] = (long)game["universeId"]!,
                ["thumbnails"] = new JsonArray(game["thumbnails"]!.AsArray().Take(countPerUniverse ?? 1)
                    .Select((hash, index) => (JsonNode)Picture(index + 1, (string)hash!)).ToArray()),
            }).ToArray()),
        })).RequireHost("thumbnails.roblox.com");

        app.MapGet("/{hash}", (string hash) =>
            data["images"]![hash] is { } image
                ? Results.Bytes(Convert.FromBase64String((string)image!), "image/png")
                : Results.NotFound()).RequireHost("tr.rbxcdn.com");
    }
}
