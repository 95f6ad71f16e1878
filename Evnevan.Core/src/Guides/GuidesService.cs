/*
 * Keeps the user's guides as one JSON file each, answers the page's guides_* requests through
 * DispatchAsync, and holds a summary index of the folder in memory. Reads and writes of the index,
 * the problems list and the guide files happen under gate. The index is built on first use and
 * then kept in step by Save and Delete. Trello imports and refreshes fetch outside the lock under
 * an overall budget, then save under it. Arguments pass Fields and per-field validators that turn
 * bad input into an ArgumentException with a sentence for the user, and View rewrites card covers
 * before a guide is returned.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Evnevan.Core.Games;

namespace Evnevan.Core.Guides;

/// <summary>
/// The user's guides: one JSON document each under <c>guides</c> in the data folder, an index of
/// them kept in memory, boards imported from Trello with their card covers cached under the
/// public folder, and the builtin suggestions that are not among the guides yet.
/// </summary>
public sealed partial class GuidesService : IDisposable
{
    public const string FolderName = "guides";
    public const int MaxTitleLength = 100;
    public const int MaxNotesLength = 20_000;
    public const int MaxListLength = 50;
    public const int MaxItems = 200;
    public const int MaxProgress = 5_000;
    public const int MaxLinks = 20;
    public const int MaxGuides = 500;
    private const int MaxDocumentBytes = 16 * 1024 * 1024;

    /// <summary>The sentence the page shows for a guide id that names no guide.</summary>
    public const string MissingMessage = "That guide doesn't exist anymore.";

    /// <summary>
    /// Web defaults give camelCase, case-insensitive names. An unknown member, or a null in a
    /// non-nullable property, throws JsonException, so such a document or change is refused rather
    /// than half read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true,
        MaxDepth = 32,
    };

    private readonly GuidesServiceOptions options;
    private readonly TrelloOptions trello;
    private readonly string folder;
    private readonly HttpClient client;
    private readonly TrelloCoverCache covers;
    private readonly object gate = new();
    /// <summary>
    /// Null until Index first runs. From then on it is the one in-memory copy of the folder's
    /// state, changed by Save and Delete.
    /// </summary>
    private Dictionary<string, GuideIndexEntry>? index;
    /// <summary>
    /// Replaced, not appended to, each time the index is built, so it lists only the files refused
    /// in that one scan.
    /// </summary>
    private List<GuideFileProblem> problems = [];

    public GuidesService(GuidesServiceOptions options)
    {
        this.options = options;
        trello = options.Trello ?? new TrelloOptions();
        // DataRoot is made absolute once, so later changes to the working directory do not move
        // the folder.
        folder = Path.Combine(Path.GetFullPath(options.DataRoot), FolderName);
        // Timeout is infinite: each request has its own deadline.
        client = new HttpClient(options.Handler ?? new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false },
            disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
        // The cover cache gets this same client, which the service disposes.
        covers = new TrelloCoverCache(options.PublicRoot, trello, client, options.CoverConcurrency,
            options.MaxCoversPerBoard, options.CoverBytesPerBoard);
    }

    /// <summary>Raised with a guide's id after the guide is deleted.</summary>
    public event Action<string>? Deleted;

    /// <summary>Answers one of the eight <c>guides_*</c> requests.</summary>
    public async Task<object?> DispatchAsync(string method, JsonElement args, CancellationToken cancellation)
    {
        switch (method)
        {
            case "guides_list":
                // With no allowed names, any key is refused, so these requests take only an empty
                // object.
                Fields(args);
                lock (gate)
                {
                    // problems is read under gate because building the index replaces it.
                    return new { guides = List(), problems = problems.ToArray() };
                }
            case "guides_get":
                // Load throws MissingMessage for an unknown id; View then points covers at their
                // cached copies.
                return View(Load(GuideId(Fields(args, "id"))));
            case "guides_create":
                return Create(Fields(args, "title", "universeId"));
            case "guides_import_trello":
                return await ImportAsync(Fields(args, "url", "universeId"), cancellation);
            case "guides_refresh":
                return await RefreshAsync(GuideId(Fields(args, "id")), cancellation);
            case "guides_update":
                return Update(Fields(args, "id", "patch"));
            case "guides_delete":
                return Delete(GuideId(Fields(args, "id")));
            case "guides_suggested":
                Fields(args);
                return Suggested();
            default:
                throw new ArgumentException("Unsupported application request.");
        }
    }

    /// <summary>Every guide, the most recently changed first.</summary>
    public IReadOnlyList<GuideSummary> List()
    {
        lock (gate)
        {
            // UpdatedAt strings come from Stamp, which has a fixed width in UTC, so ordinal
            // comparison sorts them by time. Ties fall back to the id, which keeps the order
            // stable between calls.
            return Index().Values.Select(entry => entry.Summary)
                .OrderByDescending(summary => summary.UpdatedAt, StringComparer.Ordinal)
                .ThenBy(summary => summary.Id, StringComparer.Ordinal)
                .ToArray();
        }
    }

    /// <summary>The most recently changed guide linked to a universe, or null.</summary>
    public GuideSummary? ForUniverse(string universeId)
        => List().FirstOrDefault(summary => summary.LinkedUniverseIds.Contains(universeId));

    public void Dispose() => client.Dispose();

    private Guide Create(Dictionary<string, JsonElement> fields)
    {
        var title = Title(Required(fields, "title"));
        var now = Now();
        // A manual guide starts with an empty board named after itself, no source, no pins,
        // progress, checklists or counters, and equal created and updated times.
        Guide guide = new(NewId(), title, null, new GuideBoard("", "", title, "", [], [], ""), [],
            new Dictionary<string, bool>(), [], [], null, Linked(fields), now, now);
        lock (gate)
        {
            // The count check and the write share one lock, so two creations at 499 guides cannot
            // both pass.
            ThrowIfFull();
            Save(new StoredGuide(guide, TrelloSync.None));
        }
        return guide;
    }

    private async Task<Guide> ImportAsync(Dictionary<string, JsonElement> fields, CancellationToken cancellation)
    {
        var shortLink = ShortLink(Required(fields, "url"));
        var linked = Linked(fields);
        lock (gate)
        {
            // The count is checked before the network work, so a full store fails fast.
            ThrowIfFull();
        }
        // The id is chosen before the fetch because covers are cached under it while the board
        // loads.
        var id = NewId();
        var board = await WithBudgetAsync(async budget =>
        {
            var fetched = await FetchBoardAsync(shortLink, budget);
            await covers.FillAsync(id, fetched.Cards, budget);
            return fetched;
        }, cancellation);
        var now = Now();
        // An unnamed board is titled "Trello board", and a longer name is cut to 100 characters.
        Guide guide = new(id, board.Name.Length == 0 ? "Trello board" : Clip(board.Name, MaxTitleLength), board.Url,
            board, [], new Dictionary<string, bool>(), [], [], null, linked, now, now);
        lock (gate)
        {
            Save(new StoredGuide(guide, Sync(board)));
        }
        return View(new StoredGuide(guide, Sync(board)));
    }

    /// <summary>
    /// Fetches the board again unless it was fetched within the board cache time, and fetches the
    /// covers that are missing. Pins and progress of cards that left the board are dropped.
    /// </summary>
    private async Task<Guide> RefreshAsync(string id, CancellationToken cancellation)
    {
        var stored = Load(id);
        if (stored.Trello.ShortLink is not { } shortLink)
        {
            throw new GuidesException("This guide did not come from Trello.");
        }
        // The stored board counts as fresh only when FetchedAt parses and is younger than
        // BoardCacheTime. A board fetched 10 minutes ago with a 15-minute cache time is reused,
        // and only its covers are filled.
        var fresh = stored.Trello.FetchedAt is { } fetchedAt
            && DateTimeOffset.TryParse(fetchedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            && Clock() - at < options.BoardCacheTime;
        var board = await WithBudgetAsync(async budget =>
        {
            // A fresh board is reused as stored; covers are filled in either case.
            var fetched = fresh ? stored.Guide.Board : await FetchBoardAsync(shortLink, budget);
            await covers.FillAsync(id, fetched.Cards, budget);
            return fetched;
        }, cancellation);
        lock (gate)
        {
            // The guide may have changed or gone while the board was fetched.
            var current = Load(id);
            // Pins and progress keys survive only for cards still on the board. A progress key is
            // matched by its card part through CardOf.
            var cards = board.Cards.Select(card => card.Id).ToHashSet(StringComparer.Ordinal);
            var guide = current.Guide with
            {
                Board = board,
                PinnedCardIds = current.Guide.PinnedCardIds.Where(cards.Contains).ToArray(),
                Progress = current.Guide.Progress.Where(pair => cards.Contains(CardOf(pair.Key)))
                    .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
                UpdatedAt = fresh ? current.Guide.UpdatedAt : Now(),
            };
            var sync = fresh ? current.Trello : Sync(board);
            Save(new StoredGuide(guide, sync));
            // Passes the cover ids that the saved sync lists.
            covers.Remove(id, sync.CoverIds.ToHashSet(StringComparer.Ordinal));
            return View(new StoredGuide(guide, sync));
        }
    }

    private Guide Update(Dictionary<string, JsonElement> fields)
    {
        var id = GuideId(fields);
        // Only these patch keys are accepted, each at most once.
        var patch = Fields(Required(fields, "patch"), "title", "pinnedCardIds", "progress", "checklists",
            "counters", "notes", "linkedUniverseIds");
        lock (gate)
        {
            var stored = Load(id);
            var guide = stored.Guide;
            var cards = guide.Board.Cards.Select(card => card.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var (name, value) in patch)
            {
                // Keys apply in the order they appear in the patch, and the board's card ids bound
                // pins and progress. The fallback arm can only be linkedUniverseIds, the one
                // allowed key left, and Linked reads it from the patch.
                guide = name switch
                {
                    "title" => guide with { Title = Title(value) },
                    "notes" => guide with { Notes = Notes(value) },
                    "pinnedCardIds" => guide with { PinnedCardIds = Pins(value, cards) },
                    "progress" => guide with { Progress = Progress(value, cards) },
                    "checklists" => guide with { Checklists = Checklists(value) },
                    "counters" => guide with { Counters = Counters(value) },
                    _ => guide with { LinkedUniverseIds = Linked(patch) },
                };
            }
            // Every update, even an empty patch, moves UpdatedAt to now and the guide to the top
            // of List.
            guide = guide with { UpdatedAt = Now() };
            Save(stored with { Guide = guide });
            return View(stored with { Guide = guide });
        }
    }

    private GuideDeleted Delete(string id)
    {
        lock (gate)
        {
            // Remove returns false for an id not in the index; then nothing is deleted and false
            // comes back.
            if (!Index().Remove(id))
            {
                return new GuideDeleted(false);
            }
            // The file is deleted after the index entry is removed, and covers.Remove is called
            // with no set of cover ids.
            File.Delete(PathOf(id));
            covers.Remove(id, null);
        }
        // Raised outside the lock, so handlers never run while gate is held.
        Deleted?.Invoke(id);
        return new GuideDeleted(true);
    }

    /// <summary>
    /// The builtin suggestions whose universe no guide is linked to and whose board no guide
    /// came from. A missing or unreadable file suggests nothing.
    /// </summary>
    private IReadOnlyList<SuggestedGuide> Suggested()
    {
        SuggestedGuide[] builtin;
        try
        {
            // The suggestions file is read outside the lock. Any IO, permission or JSON failure
            // yields an empty list.
            using var stream = File.OpenRead(options.SuggestedPath);
            builtin = JsonSerializer.Deserialize<SuggestedGuide[]>(stream, Json) ?? [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
        lock (gate)
        {
            var entries = Index().Values;
            // A suggestion is hidden when any guide links its universe, or when a guide's short
            // link equals its own. A suggestion without a short link is judged by universe only,
            // and one whose universe id GameIds.IsUniverseId refuses is dropped.
            var universes = entries.SelectMany(entry => entry.Summary.LinkedUniverseIds).ToHashSet(StringComparer.Ordinal);
            var boards = entries.Select(entry => entry.ShortLink).ToHashSet(StringComparer.Ordinal);
            return builtin.Where(suggestion => GameIds.IsUniverseId(suggestion.UniverseId)
                    && !universes.Contains(suggestion.UniverseId)
                    && (suggestion.ShortLink is null || !boards.Contains(suggestion.ShortLink)))
                .ToArray();
        }
    }

    /// <summary>The guide as the page reads it: card covers point at the cached copies, or are empty.</summary>
    private Guide View(StoredGuide stored)
    {
        // Maps cover ids to the names of this guide's cached files.
        var files = covers.Files(stored.Guide.Id);
        var cards = stored.Guide.Board.Cards.Select(card => card with
        {
            CoverUrl = card.CoverUrl.Length > 0 && files.TryGetValue(TrelloCoverCache.CoverId(card.CoverUrl), out var name)
                ? covers.Address(name)
                : "",
        }).ToArray();
        return stored.Guide with { Board = stored.Guide.Board with { Cards = cards } };
    }

    private StoredGuide Load(string id)
    {
        // Monitor locks are reentrant, so RefreshAsync and Update can call Load while already
        // holding gate.
        lock (gate)
        {
            // A guide must be in the index and its file must still parse, so a file removed or
            // broken outside the service reads as missing.
            if (!Index().ContainsKey(id) || Read(PathOf(id)) is not { } stored)
            {
                throw new GuidesException(MissingMessage);
            }
            return stored;
        }
    }

    /// <summary>Writes a guide's document through a temporary file, then updates the index.</summary>
    private void Save(StoredGuide stored)
    {
        // Creates the folder on the first save.
        Directory.CreateDirectory(folder);
        var path = PathOf(stored.Guide.Id);
        // The temporary name ends in ".tmp", which the "*.json" scan in Index skips.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(stored, Json));
            // The document is written in full before it is moved over the old one, so a write that
            // throws leaves the previous file in place.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete on a
            // missing file does nothing. After a failure, this removes the partial file.
            File.Delete(temporary);
        }
        // The index changes only after the file is in place, so a save that throws leaves the
        // index matching disk.
        Index()[stored.Guide.Id] = Entry(stored);
    }

    /// <summary>Reads the folder once; documents that refuse to parse are kept as problems.</summary>
    private Dictionary<string, GuideIndexEntry> Index()
    {
        // The folder is scanned once per service; later calls return the cached dictionary.
        if (index is not null)
        {
            return index;
        }
        Dictionary<string, GuideIndexEntry> found = new(StringComparer.Ordinal);
        List<GuideFileProblem> refused = [];
        if (Directory.Exists(folder))
        {
            foreach (var path in Directory.EnumerateFiles(folder, "*.json"))
            {
                var name = Path.GetFileName(path);
                var id = Path.GetFileNameWithoutExtension(name);
                try
                {
                    // A file name must be 32 lowercase hex digits, as NewId makes, and the
                    // document's own id must equal that name.
                    if (!IdPattern().IsMatch(id))
                    {
                        refused.Add(new GuideFileProblem(name, "The file name is not a guide id."));
                    }
                    else if (Read(path) is not { } stored || stored.Guide.Id != id)
                    {
                        refused.Add(new GuideFileProblem(name, "The file is not a guide."));
                    }
                    else
                    {
                        found[id] = Entry(stored);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // IO and permission failures mark the problem Unreadable; a parse failure
                    // comes back from Read as null instead.
                    refused.Add(new GuideFileProblem(name, "The file could not be read.", Unreadable: true));
                }
            }
        }
        problems = refused;
        return index = found;
    }

    private static StoredGuide? Read(string path)
    {
        var info = new FileInfo(path);
        // A file over 16 MiB is treated as not a guide without being read.
        if (!info.Exists || info.Length > MaxDocumentBytes)
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<StoredGuide>(File.ReadAllBytes(path), Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static GuideIndexEntry Entry(StoredGuide stored)
    {
        var guide = stored.Guide;
        return new GuideIndexEntry(
            new GuideSummary(guide.Id, guide.Title, guide.Source, guide.Board.Cards.Count, guide.PinnedCardIds.Count,
                guide.LinkedUniverseIds, guide.UpdatedAt, stored.Trello.FetchedAt),
            stored.Trello.ShortLink ?? "", stored.Trello.CoverIds);
    }

    /// <summary>
    /// Cover ids are de-duplicated, so several cards sharing one cover count once.
    /// </summary>
    private TrelloSync Sync(GuideBoard board) => new(board.ShortLink, board.FetchedAt,
        board.Cards.Where(card => card.CoverUrl.Length > 0)
            .Select(card => TrelloCoverCache.CoverId(card.CoverUrl)).Distinct().ToArray());

    private void ThrowIfFull()
    {
        // At 500 guides, new ones are refused.
        if (Index().Count >= MaxGuides)
        {
            throw new GuidesException($"Evnevan keeps up to {MaxGuides} guides. Delete one first.");
        }
    }

    /// <summary>Runs the board work under the operation budget; running out of it is a guides error.</summary>
    private async Task<T> WithBudgetAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken cancellation)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One budget covers the board fetch and all cover downloads together, apart from each
        // request's own deadline.
        budget.CancelAfter(options.OperationBudget);
        try
        {
            return await work(budget.Token);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // The caller's token tells the budget running out apart from the caller cancelling; a
            // caller's cancellation propagates unchanged.
            throw new GuidesException("Trello took too long to answer. Try again later.");
        }
    }

    private string PathOf(string id) => Path.Combine(folder, id + ".json");

    private DateTimeOffset Clock() => options.Now?.Invoke() ?? DateTimeOffset.UtcNow;

    private string Now() => Stamp(Clock());

    private static string Stamp(DateTimeOffset at)
        => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// 32 lowercase hex digits with no dashes, the form IdPattern accepts.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    private static string CardOf(string progressKey)
        => progressKey.IndexOf('/') is var slash and > 0 ? progressKey[..slash] : "";

    private static string Clip(string text, int length) => text.Length <= length ? text : text[..length];

    /// <summary>The arguments as an object holding only the named keys.</summary>
    private static Dictionary<string, JsonElement> Fields(JsonElement args, params string[] allowed)
    {
        if (args.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("This guides request needs an object.");
        }
        Dictionary<string, JsonElement> fields = new(StringComparer.Ordinal);
        foreach (var property in args.EnumerateObject())
        {
            // Unknown names throw, and so does a repeated name, because TryAdd fails on the second
            // copy of a key.
            if (!allowed.Contains(property.Name) || !fields.TryAdd(property.Name, property.Value))
            {
                throw new ArgumentException($"This guides request does not take \"{property.Name}\".");
            }
        }
        return fields;
    }

    private static JsonElement Required(Dictionary<string, JsonElement> fields, string name)
        => fields.TryGetValue(name, out var value)
            ? value
            : throw new ArgumentException($"This guides request needs \"{name}\".");

    private static string GuideId(Dictionary<string, JsonElement> fields)
        => Required(fields, "id") is { ValueKind: JsonValueKind.String } value && IdPattern().IsMatch(value.GetString()!)
            ? value.GetString()!
            : throw new ArgumentException(MissingMessage);

    private static string Title(JsonElement value)
        => value.ValueKind == JsonValueKind.String && value.GetString()!.Trim() is { Length: > 0 and <= MaxTitleLength } title
            ? title
            : throw new ArgumentException($"A guide's title is 1 to {MaxTitleLength} characters.");

    /// <summary>
    /// Null clears the notes; a string of up to 20,000 characters is kept as sent, untrimmed.
    /// </summary>
    private static string? Notes(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.String when value.GetString()!.Length <= MaxNotesLength => value.GetString(),
        _ => throw new ArgumentException($"Notes are at most {MaxNotesLength} characters."),
    };

    private static string[] Linked(Dictionary<string, JsonElement> fields)
    {
        // Create and import send "universeId", and patches send "linkedUniverseIds". When neither
        // is present, the guide has no links.
        if (!fields.TryGetValue("universeId", out var given) && !fields.TryGetValue("linkedUniverseIds", out given))
        {
            return [];
        }
        // A string is one id, and an array holds up to 20 strings. Any other kind becomes a single
        // empty id and goes through the same check.
        string[] ids = given.ValueKind switch
        {
            JsonValueKind.String => [given.GetString()!],
            JsonValueKind.Array => Strings(given, MaxLinks),
            _ => [""],
        };
        // Every id must pass before duplicates are dropped, so one bad id refuses the whole list.
        return ids.All(GameIds.IsUniverseId)
            ? ids.Distinct(StringComparer.Ordinal).ToArray()
            : throw new ArgumentException("That is not a Roblox universe id.");
    }

    private static string[] Pins(JsonElement value, HashSet<string> cards)
    {
        // At most 200 entries are allowed before de-duplication, and every one must be a card id
        // on the board.
        var pins = Strings(value, MaxItems).Distinct(StringComparer.Ordinal).ToArray();
        return pins.All(cards.Contains) ? pins : throw new ArgumentException("Only cards on the guide's board can be pinned.");
    }

    private static Dictionary<string, bool> Progress(JsonElement value, HashSet<string> cards)
    {
        // The count is checked before any key, so more than 5,000 properties throw at once.
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Count() > MaxProgress)
        {
            throw new ArgumentException($"Progress is an object of up to {MaxProgress} done states.");
        }
        Dictionary<string, bool> progress = new(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            // A key may be up to 200 characters, its part before the first '/' must be a card on
            // the board, and its value must be a boolean. "c1/boss": true passes when c1 is a
            // card.
            if (property.Name.Length > 200 || !cards.Contains(CardOf(property.Name))
                || property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw new ArgumentException("Progress keys are \"cardId/condition\" for a card on the board, set to true or false.");
            }
            // If a key repeats, the later value wins.
            progress[property.Name] = property.Value.GetBoolean();
        }
        return progress;
    }

    private static Checklist[] Checklists(JsonElement value)
    {
        // The strict Json options apply here, so an unknown member or a null in a non-nullable one
        // makes the whole change invalid.
        var lists = Parse<Checklist[]>(value);
        // Up to 50 lists of at most 200 items each. Each list title is 1 to 100 characters and
        // each item text 1 to 500, with no trimming.
        if (lists.Length > MaxListLength || lists.Any(list => list.Items is null || list.Items.Count > MaxItems
            || Text(list.Title, 1, MaxTitleLength) is null || list.Items.Any(item => Text(item.Text, 1, 500) is null)))
        {
            throw new ArgumentException($"Up to {MaxListLength} checklists, each titled, of up to {MaxItems} items with text.");
        }
        // Ids that fail ItemIdPattern are replaced with fresh ones; valid ids sent by the page are
        // kept.
        return lists.Select(list => list with
        {
            Id = ItemId(list.Id),
            Items = list.Items.Select(item => item with { Id = ItemId(item.Id) }).ToArray(),
        }).ToArray();
    }

    private static Counter[] Counters(JsonElement value)
    {
        var counters = Parse<Counter[]>(value);
        // The name is 1 to 60 characters and the unit up to 30, with null counting as empty. Both
        // step and goal must be at least 1.
        if (counters.Length > MaxListLength || counters.Any(counter => Text(counter.Name, 1, 60) is null
            || Text(counter.Unit ?? "", 0, 30) is null || counter.Step < 1 || counter.Goal < 1))
        {
            throw new ArgumentException($"Up to {MaxListLength} counters, each named, with a step of at least 1.");
        }
        // A null unit is stored as "".
        return counters.Select(counter => counter with { Id = ItemId(counter.Id), Unit = counter.Unit ?? "" }).ToArray();
    }

    private static T Parse<T>(JsonElement value)
    {
        try
        {
            // A JSON null deserializes to null and is refused like malformed input.
            return value.Deserialize<T>(Json) ?? throw new ArgumentException("This guide change is not valid.");
        }
        catch (JsonException)
        {
            throw new ArgumentException("This guide change is not valid.");
        }
    }

    /// <summary>
    /// Bounds are inclusive, and null is refused whatever min is.
    /// </summary>
    private static string? Text(string? text, int min, int max) => text is not null && text.Length >= min && text.Length <= max ? text : null;

    /// <summary>An item's own id when it has a usable one, else a new one.</summary>
    private static string ItemId(string? id) => id is not null && ItemIdPattern().IsMatch(id) ? id : NewId()[..12];

    /// <summary>
    /// The array may hold at most max entries, all of them strings; otherwise the whole value is
    /// refused.
    /// </summary>
    private static string[] Strings(JsonElement value, int max)
        => value.ValueKind == JsonValueKind.Array && value.GetArrayLength() <= max
            && value.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String)
            ? value.EnumerateArray().Select(item => item.GetString()!).ToArray()
            : throw new ArgumentException($"Send a list of up to {max} ids.");

    /// <summary>
    /// \z anchors at the true end of the text, so a trailing newline does not pass.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-f]{32}\z", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();

    /// <summary>
    /// Item ids are 1 to 64 letters, digits, '_' or '-'. ItemId falls back to the first 12 hex
    /// digits of a new guid.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ItemIdPattern();
}
