/*
 * Fetches a public Trello board in one request and maps its JSON into a GuideBoard. ShortLink
 * pulls the board key out of what the user pasted. FetchBoardAsync builds the request URL and
 * hands the bytes to Board, while TrelloGetAsync does the HTTP exchange with a deadline and a byte
 * cap. Board joins checklists to cards by card id and picks each card's cover from its cover
 * attachment's previews. Lookups through Items and Text turn missing or mistyped properties into
 * empty values.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evnevan.Core.Guides;

/// <summary>
/// The board half of <see cref="GuidesService"/>: one GET of a public Trello board with its open
/// lists, open cards, the cards' cover attachments and every checklist.
/// </summary>
public sealed partial class GuidesService
{
    /// <summary>
    /// Asks Trello to embed the open lists and open cards, each card's cover attachment and every
    /// checklist, with just the fields Board reads, so the whole board arrives in one answer.
    /// </summary>
    private const string BoardQuery = "?fields=name,shortLink,url&lists=open&list_fields=name&cards=open"
        + "&card_fields=name,desc,idList,labels,url,due,idAttachmentCover&card_attachments=cover"
        + "&checklists=all&checklist_fields=name,idCard&checkItem_fields=name,state";

    /// <summary>
    /// The short link of a board address (<c>https://trello.com/b/{shortLink}/…</c>) or of a bare
    /// short link.
    /// </summary>
    private static string ShortLink(JsonElement value)
    {
        // Non-string input is matched as empty text, so it fails the pattern.
        var text = value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";
        var match = BoardAddress().Match(text);
        return match.Success
            ? match.Groups["link"].Value
            : throw new ArgumentException("Paste the address of a Trello board, like https://trello.com/b/AbCd1234.");
    }

    private async Task<GuideBoard> FetchBoardAsync(string shortLink, CancellationToken cancellation)
    {
        // A null body means a 401, 403 or 404 answer, and all three are told to the user as a
        // missing or private board.
        var bytes = await TrelloGetAsync(client, trello, new Uri(trello.ApiBaseUrl + "boards/" + shortLink + BoardQuery),
            "application/json", trello.MaxBoardBytes, cancellation)
            ?? throw new GuidesException("That Trello board is gone, or it is not public.");
        try
        {
            return Board(bytes, Now());
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // Parse errors and unexpected shapes become one readable guides error. For example,
            // TryGetProperty on a non-object root throws InvalidOperationException.
            throw new GuidesException("Trello sent a board Evnevan could not read.");
        }
    }

    /// <summary>
    /// One GET with its own deadline and a byte cap. 200 gives the body; 401, 403 and 404 give
    /// null; anything else, and failing to reach the host, is a guides error.
    /// </summary>
    internal static async Task<byte[]?> TrelloGetAsync(HttpClient client, TrelloOptions trello, Uri uri, string accept,
        int maxBytes, CancellationToken cancellation)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        request.Headers.TryAddWithoutValidation("User-Agent", trello.UserAgent);
        request.Headers.TryAddWithoutValidation("Accept", accept);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Each request gets its own deadline from TrelloOptions.RequestTimeout, linked to the
        // caller's token so either one can stop it.
        deadline.CancelAfter(trello.RequestTimeout);
        try
        {
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    break;
                case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound:
                    // Missing and private boards both answer with these statuses, so they are
                    // reported as absent instead of as failures.
                    return null;
                case HttpStatusCode.TooManyRequests:
                    throw new GuidesException("Trello is busy. Try again in a minute.");
                default:
                    throw new GuidesException($"Trello answered {(int)response.StatusCode}.");
            }
            // The byte cap has two stages: a declared oversize length is refused before reading,
            // and an absent length falls through to the loop below.
            if (response.Content.Headers.ContentLength > maxBytes)
            {
                throw new GuidesException("Trello's answer is too large.");
            }
            await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            using MemoryStream buffer = new();
            var chunk = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(chunk, deadline.Token)) > 0)
            {
                // A body of exactly maxBytes is accepted. A larger one is refused as soon as the
                // chunk that crosses the cap arrives.
                if (buffer.Length + read > maxBytes)
                {
                    throw new GuidesException("Trello's answer is too large.");
                }
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // A cancellation with the caller's token untouched means the deadline fired.
            throw new GuidesException("Trello did not answer in time.");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            throw new GuidesException("Could not reach Trello.");
        }
    }

    /// <summary>The board answer as a guide board; each card's cover is its cover attachment's largest preview.</summary>
    private static GuideBoard Board(byte[] bytes, string fetchedAt)
    {
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
        var board = document.RootElement;
        // Groups checklists by the card they belong to. Indexing the lookup with a card id that
        // has no checklists yields an empty sequence, so such a card gets an empty array.
        var checklists = Items(board, "checklists").ToLookup(list => Text(list, "idCard"), list => new TrelloChecklist(
            Text(list, "id"), Text(list, "name"),
            Items(list, "checkItems").Select(item => new TrelloChecklistItem(Text(item, "id"), Text(item, "name"), Text(item, "state")))
                .ToArray()));
        var cards = Items(board, "cards").Select(card => new TrelloCard(
            Text(card, "id"), Text(card, "name"), Text(card, "desc"), Text(card, "idList"),
            Items(card, "labels").Select(label => new TrelloLabel(Text(label, "name"), Text(label, "color"))).ToArray(),
            Text(card, "url"), checklists[Text(card, "id")].ToArray(), Text(card, "due"), Cover(card))).ToArray();
        // Lists keep only their id and name. Which cards belong to which list is left to each
        // card's idList.
        return new GuideBoard(Text(board, "id"), Text(board, "shortLink"), Text(board, "name"), Text(board, "url"),
            Items(board, "lists").Select(list => new GuideList(Text(list, "id"), Text(list, "name"))).ToArray(),
            cards, fetchedAt);
    }

    private static string Cover(JsonElement card)
    {
        // Text gives "" for a missing cover id, so a card with no cover gets an empty URL.
        var cover = Text(card, "idAttachmentCover");
        if (cover.Length == 0)
        {
            return "";
        }
        var attachment = Items(card, "attachments").FirstOrDefault(item => Text(item, "id") == cover);
        if (attachment.ValueKind != JsonValueKind.Object)
        {
            return "";
        }
        // Previews are sorted widest first, with a missing or non-integer width counting as 0, and
        // the first one with a non-empty URL is taken. When none has a URL, FirstOrDefault gives
        // null, which falls back to the attachment's own URL.
        var preview = Items(attachment, "previews")
            .OrderByDescending(item => item.TryGetProperty("width", out var width) && width.TryGetInt32(out var w) ? w : 0)
            .Select(item => Text(item, "url")).FirstOrDefault(url => url.Length > 0);
        return preview ?? Text(attachment, "url");
    }

    private static IEnumerable<JsonElement> Items(JsonElement element, string name)
        => element.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array ? items.EnumerateArray() : [];

    /// <summary>
    /// Never null: a missing or non-string property reads as "".
    /// </summary>
    private static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    /// <summary>
    /// Matches eight ASCII letters or digits, optionally after the board prefix and optionally
    /// followed by a path without whitespace, '?' or '#'. \z forbids the trailing newline that $
    /// would allow.
    /// </summary>
    [GeneratedRegex(@"^(?:https://trello\.com/b/)?(?<link>[A-Za-z0-9]{8})(?:/[^\s?#]*)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex BoardAddress();
}
