// Stands in for Roblox's public marketplace services as RobloxMarketApi asks them: catalog.roblox.com
// (search, item details), groups.roblox.com (a group), thumbnails.roblox.com (asset, bundle and group
// art) and the tr.rbxcdn.com pictures the art answers name. Games by universe id, with their
// creators, are the Roblox games stand-in's.
// Everything is computed from data/roblox-market.json; past a host's requests a minute there, it
// answers 429 with a Retry-After, as Roblox does. Its search pages are at most the data's pageSize
// long, so a few items already span pages.
using System.Text.Json.Nodes;

namespace Evnevan.Stubs;

public static class RobloxMarket
{
    private static readonly string[] Hidden = ["category", "sales", "updated", "picture"];
    private static readonly int[] Limits = [10, 28, 30, 50, 60, 100, 120];

    public static void MapRobloxMarket(this WebApplication app)
    {
        var data = JsonNode.Parse(File.ReadAllText(StandIns.DataFile("roblox-market.json")))!.AsObject();
        var items = data["items"]!.AsArray().Select(item => item!.AsObject()).ToList();
        var groups = data["groups"]!.AsArray().Select(group => group!.AsObject()).ToList();
        var pictures = data["pictures"]!.AsObject();
        var perMinute = data["perMinute"]!.AsObject();
        var pageSize = (int)data["pageSize"]!;
        var asked = new Dictionary<string, Queue<DateTimeOffset>>();

        // Roblox's own count: requests to a host in the last minute, 429 past the data's number.
        IResult? Limited(HttpContext context)
        {
            var host = context.Request.Host.Host;
            var now = DateTimeOffset.UtcNow;
            lock (asked)
            {
                var starts = asked.TryGetValue(host, out var held) ? held : asked[host] = new();
                while (starts.Count > 0 && starts.Peek() < now.AddMinutes(-1)) starts.Dequeue();
                if (starts.Count < (int)perMinute[host]!)
                {
                    starts.Enqueue(now);
                    return null;
                }
                var wait = starts.Peek().AddMinutes(1) - now;
                context.Response.Headers.RetryAfter = Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds)).ToString();
                return Results.StatusCode(429);
            }
        }

        app.MapGet("/v2/search/items/details", (HttpContext context) =>
        {
            if (Limited(context) is { } limited) return limited;
            var query = context.Request.Query;
            var category = query["Category"].ToString();
            var keyword = query["Keyword"].ToString();
            var cursor = query["Cursor"].ToString();
            if (!int.TryParse(query["SortType"], out var sort) || sort is < 0 or > 5
                || !int.TryParse(query["Limit"], out var limit) || !Limits.Contains(limit)
                || (category != "All" && items.All(item => (string)item["category"]! != category)))
                return Results.BadRequest();
            var offset = 0;
            // Cursors here are the text next_ followed by an offset, where Roblox hands out opaque
            // cursor strings; any other non-empty cursor gets a 400.
            if (cursor.Length > 0 && (!cursor.StartsWith("next_") || !int.TryParse(cursor[5..], out offset) || offset < 0))
                return Results.BadRequest();
            var found = items.Where(item => (category == "All" || (string)item["category"]! == category)
                && ((string)item["name"]!).Contains(keyword, StringComparison.OrdinalIgnoreCase));
            found = sort switch
            {
                1 => found.OrderByDescending(item => (long)item["favoriteCount"]!),
                2 => found.OrderByDescending(item => (long)item["sales"]!),
                3 => found.OrderByDescending(item => (string)item["updated"]!, StringComparer.Ordinal),
                4 => found.OrderBy(item => (long?)item["price"] ?? long.MaxValue),
                5 => found.OrderByDescending(item => (long?)item["price"] ?? long.MinValue),
                _ => found,
            };
            var all = found.ToList();
            limit = Math.Min(limit, pageSize);
            var next = offset + limit < all.Count ? "next_" + (offset + limit) : null;
            // previousPageCursor is always null here, even past the first page, unlike Roblox,
            // which gives a cursor back to the previous page.
            return Json(new JsonObject
            {
                ["keyword"] = keyword,
                ["previousPageCursor"] = null,
                ["nextPageCursor"] = next,
                ["data"] = new JsonArray(all.Skip(offset).Take(limit).Select(Row).ToArray()),
            });
        }).RequireHost("catalog.roblox.com");

        app.MapGet("/v1/catalog/items/{id:long}/details", (HttpContext context, long id, string itemType) =>
        {
            if (Limited(context) is { } limited) return limited;
            var item = items.FirstOrDefault(item => (long)item["id"]! == id && (string)item["itemType"]! == itemType);
            return item is null ? Results.BadRequest() : Json(Row(item));
        }).RequireHost("catalog.roblox.com");

        app.MapGet("/v1/groups/{id:long}", (HttpContext context, long id) =>
        {
            if (Limited(context) is { } limited) return limited;
            var group = groups.FirstOrDefault(group => (long)group["id"]! == id);
            return group is null ? Results.BadRequest() : Json(Row(group));
        }).RequireHost("groups.roblox.com");

        // Art: Completed with a CDN address where the data has a picture, Blocked where it has none.
        IResult Art(HttpContext context, string? ids, IEnumerable<JsonObject> known)
        {
            if (Limited(context) is { } limited) return limited;
            var wanted = (ids ?? "").Split(',');
            if (wanted.Length > 100 || wanted.Any(id => !long.TryParse(id, out _))) return Results.BadRequest();
            var rows = wanted.Select(id => long.Parse(id)).Distinct().Select(id =>
            {
                var entry = known.FirstOrDefault(entry => (long)entry["id"]! == id);
                var picture = (string?)entry?["picture"];
                // Every picture address is fixed at 420 by 420 PNG here, whatever size or format
                // is asked, while Roblox's thumbnail endpoints follow those parameters.
                return (JsonNode)new JsonObject
                {
                    ["targetId"] = id,
                    ["state"] = entry is null ? "Error" : picture is null ? "Blocked" : "Completed",
                    ["imageUrl"] = picture is null ? "" : "https://tr.rbxcdn.com/market-art/" + picture + "/420/420/Image/Png",
                };
            });
            return Json(new JsonObject { ["data"] = new JsonArray(rows.ToArray()) });
        }

        app.MapGet("/v1/assets", (HttpContext context, string? assetIds) =>
            Art(context, assetIds, items.Where(item => (string)item["itemType"]! == "Asset"))).RequireHost("thumbnails.roblox.com");
        app.MapGet("/v1/bundles/thumbnails", (HttpContext context, string? bundleIds) =>
            Art(context, bundleIds, items.Where(item => (string)item["itemType"]! == "Bundle"))).RequireHost("thumbnails.roblox.com");
        app.MapGet("/v1/groups/icons", (HttpContext context, string? groupIds) =>
            Art(context, groupIds, groups)).RequireHost("thumbnails.roblox.com");

        app.MapGet("/market-art/{name}/{**size}", (string name) =>
            pictures[name] is { } picture
                ? Results.Bytes(Convert.FromBase64String((string)picture!), "image/png")
                : Results.NotFound()).RequireHost("tr.rbxcdn.com");

    }

    // What Roblox would show of a data entry: everything but the stand-in's own fields.
    private static JsonNode Row(JsonObject entry)
    {
        var row = entry.DeepClone().AsObject();
        foreach (var name in Hidden) row.Remove(name);
        return row;
    }

    private static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");
}
