// Stands in for Roblox's people services: users.roblox.com (names and ids), thumbnails.roblox.com
// (avatar pictures, headshots and the 3D avatar state), friends.roblox.com, presence.roblox.com,
// the picture host tr.rbxcdn.com (avatar/ and headshot/ paths) and the 3D avatar files on
// t0-t7.rbxcdn.com. Answers are computed from data/roblox-users.json.
using System.Text.Json.Nodes;

namespace Evnevan.Stubs;

public static class RobloxUsersStandIn
{
    public static void MapRobloxUsers(this WebApplication app)
    {
        var data = JsonNode.Parse(File.ReadAllText(StandIns.DataFile("roblox-users.json")))!;
        var users = data["users"]!.AsArray().Select(user => user!.AsObject()).ToList();
        JsonObject? User(long id) => users.FirstOrDefault(user => (long)user["id"]! == id);
        List<JsonObject> Asked(IEnumerable<long> ids) => ids.Select(User).OfType<JsonObject>().ToList();
        List<long> Ids(string? text) => (text ?? "").Split(',').Select(id => long.TryParse(id, out var n) ? n : 0).ToList();
        // hasVerifiedBadge is always false here, where Roblox gives each user's actual verified
        // status.
        JsonObject Named(JsonObject user) => new()
        {
            ["id"] = (long)user["id"]!, ["name"] = (string)user["name"]!, ["displayName"] = (string)user["displayName"]!,
            ["hasVerifiedBadge"] = false,
        };
        // The size text goes into the picture address as given, and the same stored picture is
        // served whatever size is asked, unlike Roblox, whose pictures follow the requested size.
        JsonObject Picture(JsonObject user, string kind, string? size) => user["picture"] is null
            ? new() { ["targetId"] = (long)user["id"]!, ["state"] = "Blocked", ["imageUrl"] = null }
            : new()
            {
                ["targetId"] = (long)user["id"]!, ["state"] = "Completed",
                ["imageUrl"] = $"https://tr.rbxcdn.com/{kind}/{(long)user["id"]!}/{size}/Png",
            };

        app.MapPost("/v1/usernames/users", (JsonObject body) => Results.Json(new JsonObject
        {
            ["data"] = new JsonArray(body["usernames"]!.AsArray().Select(asked => (string)asked!)
                .SelectMany(asked => users.Where(user => string.Equals((string)user["name"]!, asked, StringComparison.OrdinalIgnoreCase))
                    .Select(user => { var row = Named(user); row["requestedUsername"] = asked; return (JsonNode)row; }))
                .ToArray()),
        })).RequireHost("users.roblox.com");

        app.MapPost("/v1/users", (JsonObject body) => Results.Json(new JsonObject
        {
            ["data"] = new JsonArray(Asked(body["userIds"]!.AsArray().Select(id => (long)id!)).Select(user => (JsonNode)Named(user)).ToArray()),
        })).RequireHost("users.roblox.com");

        app.MapGet("/v1/users/avatar", (string? userIds, string? size) => Results.Json(new JsonObject
        {
            ["data"] = new JsonArray(Asked(Ids(userIds)).Select(user => (JsonNode)Picture(user, "avatar", size)).ToArray()),
        })).RequireHost("thumbnails.roblox.com");

        app.MapGet("/v1/users/avatar-headshot", (string? userIds, string? size) => Results.Json(new JsonObject
        {
            ["data"] = new JsonArray(Asked(Ids(userIds)).Select(user => (JsonNode)Picture(user, "headshot", size)).ToArray()),
        })).RequireHost("thumbnails.roblox.com");

        app.MapGet("/v1/users/avatar-3d", (long userId) => User(userId) is not { } user
            ? Results.BadRequest()
            : Results.Json(new JsonObject
            {
                ["targetId"] = userId, ["state"] = user["avatar3d"] is null ? "Blocked" : "Completed",
                ["imageUrl"] = user["avatar3d"]?.DeepClone(),
            })).RequireHost("thumbnails.roblox.com");

        app.MapGet("/v1/users/{userId:long}/friends", (long userId) => User(userId) is not { } user
            ? Results.BadRequest()
            : Results.Json(new JsonObject
            {
                ["data"] = new JsonArray(Asked(user["friends"]!.AsArray().Select(id => (long)id!)).Select(friend => (JsonNode)Named(friend)).ToArray()),
            })).RequireHost("friends.roblox.com");

        app.MapPost("/v1/presence/users", (JsonObject body) => Results.Json(new JsonObject
        {
            ["userPresences"] = new JsonArray(Asked(body["userIds"]!.AsArray().Select(id => (long)id!)).Select(user =>
            {
                var seen = user["presence"]!.AsObject();
                return (JsonNode)new JsonObject
                {
                    ["userPresenceType"] = (int)seen["type"]!, ["userId"] = (long)user["id"]!,
                    ["universeId"] = seen["universeId"]?.DeepClone(), ["rootPlaceId"] = seen["rootPlaceId"]?.DeepClone(),
                    ["placeId"] = seen["placeId"]?.DeepClone(), ["lastLocation"] = (int)seen["type"]! == 2 ? "Playing" : "",
                };
            }).ToArray()),
        })).RequireHost("presence.roblox.com");

        app.MapGet("/{kind}/{userId:long}/{size}/Png", (string kind, long userId) =>
            kind is "avatar" or "headshot" && User(userId)?["picture"] is { } picture
                ? Results.Bytes(Convert.FromBase64String((string)picture!), "image/png")
                : Results.NotFound()).RequireHost("tr.rbxcdn.com");

        app.MapGet("/{hash}", (string hash) => data["cdn"]![hash] switch
        {
            JsonObject { } file when file["json"] is { } json => Results.Json(json),
            JsonObject { } file when file["text"] is { } text => Results.Text((string)text!, "text/plain"),
            JsonObject { } file when file["png"] is { } png => Results.Bytes(Convert.FromBase64String((string)png!), "image/png"),
            _ => Results.NotFound(),
        }).RequireHost(Enumerable.Range(0, 8).Select(digit => $"t{digit}.rbxcdn.com").ToArray());
    }
}
