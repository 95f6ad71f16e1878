// Stands in for Trello's REST API (api.trello.com/1) and its attachment host
// (trello-attachments.s3.amazonaws.com): public boards from data/trello-boards.json, read as the
// guides import and refresh read them, renamed a card at a time and deleted as Trello's own
// PUT /1/cards/{id} and DELETE /1/boards/{id} do.
using System.Text.Json.Nodes;

namespace Evnevan.Stubs;

public static class TrelloStandIn
{
    private const string ApiHost = "api.trello.com";
    private const string AttachmentHost = "trello-attachments.s3.amazonaws.com";

    public static void Map(WebApplication app)
    {
        // Each start gets its own copy, so what one run changes no other run sees.
        var boards = JsonNode.Parse(File.ReadAllText(StandIns.DataFile("trello-boards.json")))!["boards"]!.AsArray();
        var gate = new object();

        app.MapGet("/1/boards/{idOrShortLink}", (string idOrShortLink) =>
        {
            lock (gate)
            {
                return Find(boards, idOrShortLink) is { } board
                    ? Results.Json(Answer(board))
                    : Results.Text("The requested resource was not found.", statusCode: 404);
            }
        }).RequireHost(ApiHost);

        // No key or token is checked here, while Trello refuses such writes without them.
        app.MapPut("/1/cards/{id}", (string id, string name) =>
        {
            lock (gate)
            {
                var card = boards.SelectMany(board => board!["cards"]!.AsArray())
                    .FirstOrDefault(card => (string?)card!["id"] == id);
                if (card is null)
                {
                    return Results.Text("The requested resource was not found.", statusCode: 404);
                }
                card["name"] = name;
                return Results.Json(new { id, name });
            }
        }).RequireHost(ApiHost);

        app.MapDelete("/1/boards/{id}", (string id) =>
        {
            lock (gate)
            {
                return Find(boards, id) is { } board && boards.Remove(board)
                    ? Results.Json(new { _value = (string?)null })
                    : Results.Text("The requested resource was not found.", statusCode: 404);
            }
        }).RequireHost(ApiHost);

        app.MapGet("/{boardId}/{cardId}/{attachmentId}/{name}", (string boardId, string cardId, string attachmentId, string name) =>
        {
            lock (gate)
            {
                var cover = Find(boards, boardId)?["cards"]!.AsArray()
                    .FirstOrDefault(card => (string?)card!["id"] == cardId)?["cover"];
                return cover is not null && (string?)cover["id"] == attachmentId && (string?)cover["name"] == name
                    ? Results.Bytes(Convert.FromBase64String((string)cover["png"]!), "image/png")
                    : Results.Text("Access Denied", statusCode: 403);
            }
        }).RequireHost(AttachmentHost);
    }

    private static JsonNode? Find(JsonArray boards, string idOrShortLink)
        => boards.FirstOrDefault(board => (string?)board!["id"] == idOrShortLink || (string?)board!["shortLink"] == idOrShortLink);

    /// <summary>The board as Trello answers it: board fields, lists, cards with their cover attachment, and checklists.</summary>
    private static JsonObject Answer(JsonNode board)
    {
        var boardId = (string)board["id"]!;
        var shortLink = (string)board["shortLink"]!;
        JsonArray cards = [];
        JsonArray checklists = [];
        foreach (var card in board["cards"]!.AsArray())
        {
            var id = (string)card!["id"]!;
            var cover = card["cover"];
            JsonArray attachments = [];
            if (cover is not null)
            {
                var url = $"https://{AttachmentHost}/{boardId}/{id}/{cover["id"]}/{cover["name"]}";
                // The preview's width and height are fixed at 1 here, where Trello gives each
                // preview's real size.
                attachments.Add(new JsonObject
                {
                    ["id"] = (string?)cover["id"],
                    ["url"] = url,
                    ["previews"] = new JsonArray(new JsonObject { ["url"] = url, ["width"] = 1, ["height"] = 1 }),
                });
            }
            // Card URLs here end in the card id's last eight characters, not the card's own short
            // link and name slug that Trello uses.
            cards.Add(new JsonObject
            {
                ["id"] = id,
                ["name"] = (string?)card["name"],
                ["desc"] = (string?)card["desc"],
                ["idList"] = (string?)card["idList"],
                ["labels"] = card["labels"]!.DeepClone(),
                ["url"] = $"https://trello.com/c/{id[^8..]}",
                ["due"] = (string?)card["due"],
                ["idAttachmentCover"] = (string?)cover?["id"],
                ["attachments"] = attachments,
            });
            foreach (var list in card["checklists"]!.AsArray())
            {
                var answer = list!.DeepClone().AsObject();
                answer["idCard"] = id;
                checklists.Add(answer);
            }
        }
        return new JsonObject
        {
            ["id"] = boardId,
            ["name"] = (string?)board["name"],
            ["shortLink"] = shortLink,
            ["url"] = $"https://trello.com/b/{shortLink}",
            ["lists"] = board["lists"]!.DeepClone(),
            ["cards"] = cards,
            ["checklists"] = checklists,
        };
    }
}
